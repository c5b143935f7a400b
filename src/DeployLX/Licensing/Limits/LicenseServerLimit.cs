/*
 * Enforces a limit that passes when a server from an ordered URI list accepts a VALIDATE request
 * sent through the context. In periodic mode a pass can be cached: while the stored expiry is
 * later than the context's test date and the stored machine matches the current one, DelayValidate
 * returns Valid without contacting any server. A server reply may carry a license copy; its
 * matching limit supplies a new expiry, machine and signature, and a copy without one is handed to
 * the context to apply. ValidateAsync runs the same server walk on an IActivationTracker thread.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Xml;


namespace DeployLX.Licensing.Limits
{	
    [Serializable()]
    internal class LicenseServerLimit : DelayedLimit, IServerLimit
    {
		/// <summary>
		/// The constructor subscribes to this list's Changed event, so edits surface as a Servers
		/// child change of this limit.
		/// </summary>
		private UriCollection _servers;

		private int _serverRetries;

		private int _allowedFailures;

		private bool _isPeriodic;

		private string _validatedMachine = null;

		/// <summary>
		/// Cache period in hours, as RefreshCache adds it with AddHours; WriteToXml omits it at the
		/// default of 24.
		/// </summary>
		private int _cachePeriodLength = 24;

		/// <summary>
		/// MinValue marks that no period has started; it is never later than a test date, so the
		/// cache check fails and the servers are asked.
		/// </summary>
		private DateTime _cachePeriodExpires = DateTime.MinValue;

		

		

		// Constructors/Destructors

		public LicenseServerLimit() : base() 
		{
			// Initialize Members
			this._servers = new UriCollection();
			_servers.Changed += new LicenseStatusHandler(On_ServersChanged);
		}

		private void On_ServersChanged(object sender, CollectionChangeArgs e)
		{
			base.RaiseChildChanged(sender, "Servers", e);
		}

		// Public Properties

		public UriCollection Servers
		{
			get { return _servers; }
		}

		public int ServerRetries
		{
			get { return _serverRetries; }
			set 
			{
				// Each setter checks writability first and raises a change event only when the
				// value differs, so assigning the current value is silent.
				EnsureWritable();
				if (_serverRetries != value) 
				{
					_serverRetries = value;
					RaisePropertyChanged("ServerRetries");
				}
			}
		}

		public int AllowedFailures
		{
			get { return _allowedFailures; }
			set 
			{
				EnsureWritable();
				if (_allowedFailures != value) 
				{
					_allowedFailures = value;
					RaisePropertyChanged("AllowedFailures");
				}
			}
		}

		public bool IsPeriodic
		{
			get { return _isPeriodic; }
			set 
			{
				EnsureWritable();
				if (_isPeriodic != value) 
				{
					_isPeriodic = value;
					RaisePropertyChanged("IsPeriodic");
				}
			}
		}
        
		public int CachePeriodLength 
		{
			get { return _cachePeriodLength; }
			set 
			{
				EnsureWritable();
				if (_cachePeriodLength != value) 
				{
					_cachePeriodLength = value;
					RaisePropertyChanged("CachePeriodLength");
				}
			}
		}

		public DateTime CachePeriodExpires
		{
			get { return _cachePeriodExpires; }
			set
			{
				EnsureWritable();
				if (_cachePeriodExpires != value) 
				{
					_cachePeriodExpires = value;
					RaisePropertyChanged("CachePeriodExpires");
				}
			}
		}

		public string ValidatedMachine
		{
			get { return _validatedMachine; }
			set
			{
				EnsureWritable();
				if (_validatedMachine != value) 
				{
					_validatedMachine = value;
					RaisePropertyChanged("ValidatedMachine");
				}
			}
		}

		#region Implementation of Limit Abstract Members

		public override string Description
		{
			get { return LicenseLog.GetMessage("M_LicenseServerLimitDescription"); }
		}

		public override string Name
		{
			get
			{
				return "License Server";
			}
		}

		protected internal override string GetLimitName()
		{
			return "LicenseServer";
		}

		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly ();
			_servers.MakeReadOnly();
		}

		protected internal override ValidationResult DelayValidate(SecureLicenseContext context) 
		{
			bool validationStarted = true;
			bool success = false;
			// Example: with an expiry at noon and the same machine, a test date of 10:00 returns
			// Valid with no network call and marks LimitId plus PeriodValid in ExtraValues; at
			// 13:00 the servers are asked instead.
			if (_isPeriodic) 
			{
				// If cache period has not expired and last validated at this computer, do not validate by default.
				if (_validatedMachine != null && _cachePeriodExpires > context.TestDate && SystemProfile.Compare(_validatedMachine, SystemProfile.CurrentMachine, false) == 0) 
				{
					validationStarted = false;
					success = true;
					context.ExtraValues[LimitId + "PeriodValid"] = true;
				}
				if (validationStarted) 
				{
					// !success is always true here, because success is only set in the branch that
					// also clears validationStarted.
					ValidationResult result = ValidateOnServers(context, !success);
					// Retry is returned unchanged rather than folded into Invalid.
					if (result == ValidationResult.Retry) return result;
					success |= (result == ValidationResult.Valid);
				}
				if (success) 
					return ValidationResult.Valid;
				return ValidationResult.Invalid;
			} 
			else 
				return ValidateOnServers(context, true);
		}

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			return base.Granted (context);
		}

		#endregion

		#region Network Validation Methods

		/// <summary>
		/// Attempts to validate using the License Server servers and revalidate this limit using the result, or Invalidate 
		/// the license if failed to connect to any server and checkSuccess = true.
		/// </summary>
		public ValidationResult ValidateOnServers(SecureLicenseContext context, bool checkSuccess)
		{
			return InternalValidate(context, checkSuccess, null);
		}

		private ValidationResult InternalValidate(SecureLicenseContext context, bool checkSuccess, object[] parameters)
		{
			ValidationRecord failure = new ValidationRecord("E_CannotValidateAtServer", this, null, ErrorSeverity.Normal);
			// With no servers the method returns Invalid at once, without sending anything to the
			// context.
			if (_servers.Count == 0) 
			{
				failure.SubRecords.AddNew("E_NoServersDefined", this, null, ErrorSeverity.Low);
				return ValidationResult.Invalid;
			}
			ServerResult result; 
			LicenseServerLimit server = null;
			try 
			{
				// Servers are tried in list order and the first successful reply decides the
				// result; failed replies only add sub-records, and only when checkSuccess is set.
				foreach (string uri in _servers) 
				{
					result = context.SendServerRequest("VALIDATE", uri, this, null, null, false);
					if (result.Success) 
					{
						if (result.Retry) return ValidationResult.Retry;
						if (result.CopyLicense == null) return ValidationResult.Valid;
						// FindByName searches the copy's whole limit tree for this LimitId; if it
						// finds none, the copy's file source and license id go to
						// ApplyServerLicense, whose result is returned.
						server = result.CopyLicense.Limits.FindByName(this.LimitId) as LicenseServerLimit;
						if (server != null) 
						{
							// The three values are swapped together under
							// SecureLicenseProvider.CacheLock by assigning fields directly, which
							// skips EnsureWritable and change events.
							lock(SecureLicenseProvider.CacheLock) 
							{
								this._cachePeriodExpires = server._cachePeriodExpires;
								this._validatedMachine = server._validatedMachine;
								this.License.Signature = result.CopyLicense.Signature;
							}
							return ValidationResult.Valid;
						}
						else 
							return context.ApplyServerLicense(result.CopyLicense.FileSource, result.CopyLicense.LicenseId);
					}
					else if (checkSuccess) 
					{
						SecureLicenseException ex = result.Error as SecureLicenseException;
						// Outside developer mode a SecureLicenseException adds only its ErrorId;
						// any other error, or any error in developer mode, is recorded with the
						// exception under a generic id.
						if (ex != null && !context.LicenseConfig.DeveloperMode) 
							failure.SubRecords.AddNew(ex.ErrorId, this, null, ErrorSeverity.Normal, uri);
						else
							failure.SubRecords.AddNew("E_UnexpectedErrorFromServer", this, result.Error, ErrorSeverity.Normal, uri);
					}
				}
				// Reached only when no server succeeded; all collected sub-records reach the
				// context as one failure.
				if (checkSuccess) context.Invalidate(failure);
			}
			catch (ThreadAbortException ex)
			{
				// An abort of the thread running this loop, such as from
				// IActivationTracker.Cancel, lands here; the runtime rethrows ThreadAbortException
				// after this block unless the abort is reset, so the tracker's handler still sees
				// it.
				failure.SubRecords.AddNew("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}
			return ValidationResult.Invalid;
		}

		public IActivationTracker ValidateAsync(SecureLicenseContext context, bool checkSuccess, EventHandler callback)
		{
			// The tracker starts its thread in its constructor, so validation is already running
			// when this returns.
			return new IActivationTracker(new ValidationStep(this.InternalValidate), context, checkSuccess, null, callback);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Attributes missing from the XML reset their fields to defaults. The cache attributes are
		/// read only when isPeriodic is exactly true; otherwise those fields keep their current
		/// values.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			if (base.ReadFromXml(reader) == false) return false;
			// Reset collection
			_servers.Clear();
			// Read Limit Properties
			string s = reader.GetAttribute("allowedFailures" );
			if (s != null) 
				this._allowedFailures = LicenseChecker.ParseInt32(s);
			else 
				this._allowedFailures = 0;
			s = reader.GetAttribute("serverRetries" );
			if (s != null) 
				this._serverRetries = LicenseChecker.ParseInt32(s);
			else 
				this._serverRetries = 0;
			_isPeriodic = reader.GetAttribute("isPeriodic") == "true";
			if (this._isPeriodic) 
			{
				s = reader.GetAttribute("cachePeriodLength" );
				if (s != null) 
					this._cachePeriodLength = LicenseChecker.ParseInt32(s);
				else 
					this._cachePeriodLength = 24;
				s = reader.GetAttribute("cachePeriodExpires" );
				if (s != null) 
					this._cachePeriodExpires = LicenseChecker.ToDateTime(s);
				else
					this._cachePeriodExpires = DateTime.MinValue;
				this._validatedMachine = reader.GetAttribute("validatedMachine" );
			}
			if (reader.IsEmptyElement) 
			{
				reader.Read();
				return true;
			}
			reader.Read();
			// Reads Server and nested Limit children up to the first end tag, which closes this
			// element, and steps past it; a Server without an address fails the whole read.
			while (reader.EOF == false) 
			{
				if (reader.IsStartElement()) 
				{
					switch (reader.Name) 
					{
						case "Server":
							s = reader.GetAttribute("address");
							if (s == null) 
								return false;
							_servers.AddUri(LicenseChecker.URLDecode(s));
							reader.Read();
							break;
						case "Limit":
							if (this.ReadChildLimit(reader) == false) return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else 
				{
					reader.Read(); // move past end tag
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Writes only non-default values, matching the defaults ReadFromXml restores:
		/// allowedFailures when nonzero, serverRetries when above zero, and cache data only in
		/// periodic mode.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			base.WriteToXml (writer, signing);
			if (this._allowedFailures != 0) writer.WriteAttributeString("allowedFailures", _allowedFailures.ToString());
			if (this._isPeriodic) 
			{
				writer.WriteAttributeString("isPeriodic", "true");
				if (this._cachePeriodLength != 24) writer.WriteAttributeString("cachePeriodLength", _cachePeriodLength.ToString());
				if (this._validatedMachine != null) 
					writer.WriteAttributeString("validatedMachine", _validatedMachine);
                if (this._cachePeriodExpires != DateTime.MinValue)
                    writer.WriteAttributeString("cachePeriodExpires", LicenseChecker.FromDateTime(_cachePeriodExpires));
			}
			if (this._serverRetries > 0) writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			foreach (string uri in _servers) 
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", LicenseChecker.URLEncode(uri));
				writer.WriteEndElement();
			}
			return true;
		}

        /// <summary>
        /// Starts a new cache period from the context's TestDate, or from UTC now when none is
        /// given. For example, a base time T with a length of 12 expires at T plus 12 hours.
        /// Returns false and changes nothing when the limit is not periodic or machine is null.
        /// EnsureWritable runs before those checks.
        /// </summary>
        public bool RefreshCache(string machine, SecureLicenseContext context)
        {
            EnsureWritable();
            if (!IsPeriodic || machine == null) return false;
            DateTime periodStart = context == null ? DateTime.UtcNow : context.TestDate;
            // Goes through the property setters, so each changed value raises its change event.
            CachePeriodExpires = periodStart.AddHours(this.CachePeriodLength);
            ValidatedMachine = machine;
            return true;
        }

        public bool RefreshCacheDefault(string machine)
        {
            return RefreshCache(machine, null);
        }
        
        #endregion
    }

}
