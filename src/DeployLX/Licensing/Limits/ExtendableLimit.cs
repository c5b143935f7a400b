/*
 * Defines a base for limits whose ceiling can be raised after issue: by a code the context
 * validates, by a serial code the context parses, or by asking one of the configured servers.
 * Settings live in private fields that ReadFromXml and WriteToXml map to XML attributes, writing
 * only non-default values. Each public setter calls EnsureWritable first and raises a change event
 * only when the value actually differs. A second, in-memory ceiling in _realExtendableValue lets a
 * successful extension lift the effective ExtendableValue above the stored one without rewriting
 * it. ExtendAtServer, TryAutoExtend and BeginExtend share one server path, and ApplyExtension
 * reads the same dictionary keys that path sends.
 */
using System;
using System.Xml;
using System.ComponentModel;

namespace DeployLX.Licensing.Limits
{
	[Serializable]
	abstract class ExtendableLimit: SuperFormLimit, IExtendableLimit, IPurchaseLimit, IServerLimit
	{
		private bool _canExtendByCode;
		private bool _canExtend;
		/// <summary>
		/// Defaults to 1, matching the ReadFromXml fallback and the WriteToXml check that omits the
		/// attribute when it equals 1.
		/// </summary>
		private int _extensionAmount = 1;
		private UriCollection _servers;
		private bool _autoExtend;
		private int _serverRetries;
		private bool _useExtensionForm = false;
		private string _codeMask;
		private CodeAlgorithm _codeAlgorithm;
		private bool _isSubscription;

		private string _purchaseUrl;
		public static readonly string[] EmailTemplateVariables = new string[] {"SerialNumber", "LimitCode"};

		public abstract string ComputeCode(SecureLicenseContext context);

		protected ExtendableLimit()
		{
			// The collection is created once and never replaced, since Servers has no setter, so
			// the Changed hook attached next stays in force.
			this._servers = new UriCollection();
			this._servers.Changed += new LicenseStatusHandler(_servers_Changed);
		}

		private void _servers_Changed(object sender, CollectionChangeArgs e)
		{
			// Forwards collection edits as a child change named Servers, so listeners on this
			// limit see server list changes.
			this.RaiseChildChanged(sender, "Servers", e);
		}

		public bool CanExtendByCode
		{
			get 
			{
				// Both flags must be set, e.g. _canExtendByCode true with _canExtend false reads
				// back false; TryExtendWithCode checks the same two fields.
				return this._canExtendByCode && this._canExtend;
			}
			set
			{
				EnsureWritable();
				if (this._canExtendByCode != value)
				{
					this._canExtendByCode = value;
					this.RaisePropertyChanged("CanExtendByCode");
				}
			}
		}

		public bool CanExtend
		{
			get 
			{
				return this._canExtend;
			}
			set
			{
				EnsureWritable();
				if (this._canExtend != value)
				{
					this._canExtend = value;
					this.RaisePropertyChanged("CanExtend");
				}
			}
		}

		public int ExtensionAmount
		{
			get 
			{
				return this._extensionAmount;
			}
			set
			{
				EnsureWritable();
				if (this._extensionAmount != value)
				{
					this._extensionAmount = value;
					this.RaisePropertyChanged("ExtensionAmount");
				}
			}
		}

		public UriCollection Servers
		{
			get 
			{
				return this._servers;
			}
		}

		public bool AutoExtend
		{
			get 
			{
				return _autoExtend;
			}
			set
			{
				EnsureWritable();
				if (_autoExtend != value)
				{
					_autoExtend = value;
					this.RaisePropertyChanged("AutoExtend");
				}
			}
		}

		public int ServerRetries
		{
			get 
			{
				return _serverRetries;
			}
			set
			{
				EnsureWritable();
				if (_serverRetries != value)
				{
					this._serverRetries = value;
					this.RaisePropertyChanged("ServerRetries");
				}
			}
		}

		public bool UseExtensionForm
		{
			get 
			{
				return _useExtensionForm;
			}
			set
			{
				EnsureWritable();
				if (_useExtensionForm != value)
				{
					this._useExtensionForm = value;
					this.RaisePropertyChanged("UseExtensionForm");
				}
			}
		}

		public string CodeMask
		{
			get 
			{
				return _codeMask;
			}
			set
			{
				EnsureWritable();
				if (_codeMask != value)
				{
					this._codeMask = value;
					this.RaisePropertyChanged("CodeMask");
				}
			}
		}

		public CodeAlgorithm CodeAlgorithm
		{
			get 
			{
				// NotSet reads as Advanced, matching the ReadFromXml default and WriteToXml, which
				// writes neither of the two.
				return (this._codeAlgorithm == CodeAlgorithm.NotSet) ? CodeAlgorithm.Advanced : _codeAlgorithm;
			}
			set
			{
				EnsureWritable();
				if (_codeAlgorithm != value)
				{
					this._codeAlgorithm = value;
					this.RaisePropertyChanged("CodeAlgorithm");
				}
			}
		}

		public bool IsSubscription
		{
			get 
			{
				return this._isSubscription;
			}
			set
			{
				EnsureWritable();
				if (this._isSubscription != value)
				{
					this._isSubscription = value;
					this.RaisePropertyChanged("IsSubscription");
				}
			}
		}

		public string PurchaseUrl
		{
			get 
			{
				return this._purchaseUrl;
			}
			set
			{
				EnsureWritable();
				if (this._purchaseUrl != value)
				{
					// The URI check runs before assignment, so if it rejects the value the old URL
					// is kept and no change is raised.
					Hashing.CheckAbsoluteUri(value, true);
					this._purchaseUrl = value;
					this.RaisePropertyChanged("PurchaseUrl");
				}
			}
		}

		/// <summary>
		/// A value of -1 marks these caches as not yet filled; the getters below fill them lazily
		/// on first read.
		/// </summary>
		int _realExtendableValue = -1;
		int _minExtendableValue = -1;
		private int _extendableValue;
		int _currentValue = -1;
		int IExtendableLimit.ExtendableValue
		{
			get 
			{
				// A license that is missing or transient reports only the stored value and ignores
				// any in-memory extension.
				if (this.License == null || this.License.IsTransient)
				{
					return this._extendableValue;
				}
				// The first read seeds the in-memory ceiling from the stored one, then the larger
				// wins: stored 10 extended to 25 gives 25, but stored 30 later gives 30.
				if (this._realExtendableValue == -1)
				{
					this._realExtendableValue = this._extendableValue;
				}
				return Math.Max(this._realExtendableValue, this._extendableValue);
			}
			set
			{
				this.EnsureWritable();
				if (this._extendableValue != value)
				{
					this._extendableValue = value;
					this.RaisePropertyChanged("ExtendableValue");
				}
			}
		}

		int IExtendableLimit.MaximumValue
		{
			get 
			{
				// Because this is int.MaxValue, the upper-bound test in TrySetExtendableValue
				// never rejects an amount.
				return int.MaxValue;
			}
		}

		int IExtendableLimit.MinimumValue
		{
			get 
			{
				// Reads 0 until TrySetExtendableValue or TryExtendWithCode sets a floor.
				if (this._minExtendableValue == -1)
				{
					this._minExtendableValue = 0;
				}
				return this._minExtendableValue;
			}
		}

		/// <summary>
		/// True while an extension held in memory raises the ceiling above the stored value.
		/// </summary>
		bool IExtendableLimit.IsExtended
		{
			get
			{
				return ((IExtendableLimit)this).ExtendableValue > this._extendableValue;
			}
		}

		int IExtendableLimit.ComputeCurrentValue()
		{
			return this.ComputeCurrentValue();
		}

		protected virtual int ComputeCurrentValue()
		{
			// When ArgumentGuard.IsNotDesignMode returns false, usage reads as the maximum.
			if (!ArgumentGuard.IsNotDesignMode())
			{
				return ((IExtendableLimit)this).MaximumValue;
			}
			// The base version caches MinimumValue on the first call and does not recompute it
			// later; subclasses override this to report real usage.
			if (this._currentValue == -1)
			{
				this._currentValue = ((IExtendableLimit)this).MinimumValue;
			}
			return this._currentValue;
		}

		public virtual bool TryExtend(SecureLicenseContext context, string serialNumber)
		{
			int limitAmount;
			// The context validates the code for this limit and supplies the new amount, which is
			// applied in memory only (setToMax false), so the stored value does not change.
			if (!context.ValidateExtensionCode(serialNumber, this, out limitAmount))
			{
				return false;
			}
			return this.TrySetExtendableValue(limitAmount, false);
		}

		private bool TrySetExtendableValue(int limitAmount, bool setToMax)
		{
			if (!ArgumentGuard.IsNotDesignMode())
			{
				return true;
			}
			// The new amount must be strictly above the effective ceiling: with ceiling 10, an
			// amount of 10 fails and 15 passes.
			if (limitAmount <= ((IExtendableLimit)this).ExtendableValue || limitAmount > ((IExtendableLimit)this).MaximumValue)
			{
				return false;
			}
			// Rejects the amount if current usage already exceeds it or falls below the floor.
			if (this.CheckLimitReached(limitAmount))
			{
				return false;
			}
			// On success, current usage becomes the new floor, e.g. usage 4 with amount 15 sets
			// floor 4 and in-memory ceiling 15; the stored ceiling changes only when setToMax is
			// true.
			this._minExtendableValue = ComputeCurrentValue();
			this._realExtendableValue = limitAmount;
			if (setToMax)
			{
				this._extendableValue = limitAmount;
			}
			return true;
		}

		public virtual bool TryExtendWithCode(SecureLicenseContext context, string serialNumber, int cryptIndex)
		{
			ArgumentGuard.NotNull(serialNumber, "serialNumber");
			if (!ArgumentGuard.IsRegistered())
			{
				return false;
			}
			// The fields are read directly here, with the same meaning as the CanExtendByCode
			// getter.
			if (!this._canExtend || !this._canExtendByCode)
			{
				return false;
			}
			int outType;
			byte[] data;
			// The code is parsed against this license's own serial number, and a parse failure
			// ends the attempt.
			if (!context.TryParseSerialCode(serialNumber, this.License.SerialNumber, out outType, out data))
			{
				return false;
			}

			// Four bytes at cryptIndex in the parsed data, after masking, become the in-memory
			// ceiling directly, and the floor resets to 0.
			int extendValue = BitConverter.ToInt32(data, cryptIndex) & 0x7FFFFFF;
			this._realExtendableValue = extendValue;
			this._minExtendableValue = 0;
			return true;
		}

		public ValidationResult ExtendAtServer(SecureLicenseContext context, bool disposeContext)
		{
			return this.ExtendAtServer(context, disposeContext, null);
		}

		private ValidationResult ExtendAtServer(SecureLicenseContext context, bool disposeContext, object[] extensionParams)
		{
			// One error record collects a sub-record for each failed server; it reaches the
			// context only when disposeContext is true, and Invalid is returned once every server
			// has failed.
			ValidationRecord rec = new ValidationRecord("E_CannotExtendAtServer", this, null, ErrorSeverity.Normal, new object[0]);
			try
			{
				if (this.Servers.Count == 0)
				{
					rec.SubRecords.AddNew("E_NoServersDefined", this, null, ErrorSeverity.Low, new object[0]);
				}
				else
				{
					foreach (string uri in this.Servers)
					{
						// Every limit on the license is peeked, then sends its ceiling and current
						// value under LimitId + ".ExtendableValue" and ".CurrentValue", the keys
						// ApplyExtension reads.
						LicenseValuesDictionary values = new LicenseValuesDictionary();
						Limit[] limits = this.License.Limits.ToArray();
						if (limits != null)
						{
							foreach (Limit limit in limits)
							{
								IExtendableLimit xlim = (IExtendableLimit)limit;
								limit.Peek(context);
								values[limit.LimitId + ".ExtendableValue"] = xlim.ExtendableValue.ToString();
								values[limit.LimitId + ".CurrentValue"] = xlim.ComputeCurrentValue().ToString();
							}
						}
						ServerResult extension = context.SendServerRequest("EXTEND", uri, this, null, values, false);
						if (extension.Success)
						{
							if (extension.Retry)
							{
								// A retry answer is returned at once, without trying the remaining
								// servers.
								return ValidationResult.Retry;
							}
							else
							{
								// If the returned license holds this limit, only its ceiling is
								// copied in under the cache lock, and the invoice follows. If that
								// copy is refused, the loop moves on to the next server. Otherwise
								// the whole returned license is applied through the context.
								IExtendableLimit ext = extension.CopyLicense.Limits.GetLimitById(this.LimitId) as IExtendableLimit;
								if (ext != null)
								{
									lock (SecureLicenseProvider.CacheLock)
									{
										if (this.TrySetExtendableValue(ext.ExtendableValue, true))
										{
											this.License.Invoice = ext.License.Invoice;
											return ValidationResult.Valid;
										}
									}
								}
								else
								{
									return context.ApplyServerLicense(extension.CopyLicense.FileSource, extension.CopyLicense.LicenseId);
								}
							}

						}
						// Server errors are logged as critical with the server's URI; a
						// SecureLicenseException keeps its own error id.
						if (extension.Error != null)
						{
							SecureLicenseException secEx = extension.Error as SecureLicenseException;
							if (secEx == null)
							{
								rec.SubRecords.AddNew("E_UnexpectedErrorFromServer", this, extension.Error, ErrorSeverity.Critical, new object[] { uri });
							}
							else
							{
								rec.SubRecords.AddNew(secEx.ErrorId, this, extension.Error, ErrorSeverity.Critical, new object[] { uri });
							}
						}
					}
				}
			}
			catch (System.Threading.ThreadAbortException ex)
			{
				// An abort is recorded as a low-severity sub-record.
				rec.SubRecords.AddNew("E_AbortedByUser", this, ex, ErrorSeverity.Low, new object[0]);
			}
			if (disposeContext)
			{
				context.Invalidate(rec);
			}
			return ValidationResult.Invalid;
		}

		protected virtual bool CheckLimitReached(int maxAmount)
		{
			int current = ComputeCurrentValue();
			// For example, usage 12 with maxAmount 10 returns true, and usage 3 with a floor of 4
			// also returns true.
			return current > maxAmount || current < ((IExtendableLimit)this).MinimumValue;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			// A boolean attribute is true only for the exact text "true". Missing numeric
			// attributes fall back to 0, 1 and Advanced, the same values WriteToXml leaves out.
			this._canExtendByCode = reader.GetAttribute("canExtendByCode") == "true";
			this._canExtend = reader.GetAttribute("canExtend") == "true";
			this._autoExtend = reader.GetAttribute("autoExtend") == "true";
			string attribute = reader.GetAttribute("serverRetries");
			this._serverRetries = (attribute == null) ? 0 : LicenseChecker.ParseInt32(attribute);
			this._isSubscription = reader.GetAttribute("isSubscription") == "true";
			this._purchaseUrl = reader.GetAttribute("purchaseUrl");
			this._useExtensionForm = reader.GetAttribute("useExtensionForm") == "true";
			this._codeMask = reader.GetAttribute("codeMask");
			attribute = reader.GetAttribute("extendableValue");
			this._extendableValue = (attribute == null) ? 0 : LicenseChecker.ParseInt32(attribute);
			attribute = reader.GetAttribute("extensionAmount");
			this._extensionAmount = (attribute == null) ? 1 : LicenseChecker.ParseInt32(attribute);
			attribute = reader.GetAttribute("codeAlgorithm");
			this._codeAlgorithm = (attribute == null) ? CodeAlgorithm.Advanced : (CodeAlgorithm)LicenseChecker.ParseInt32(attribute);
			return base.ReadFromXml(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			// Only non-default values are written, so ReadFromXml restores each field.
			// serverRetries is written only when positive, so a negative value reads back as 0.
			// The in-memory caches are not serialized.
			if (this._extendableValue != 0)
			{
				writer.WriteAttributeString("extendableValue", this._extendableValue.ToString());
			}
			if (this._canExtendByCode)
			{
				writer.WriteAttributeString("canExtendByCode", "true");
			}
			if (this._canExtend)
			{
				writer.WriteAttributeString("canExtend", "true");
			}
			if (this._isSubscription)
			{
				writer.WriteAttributeString("isSubscription", "true");
			}
			if (this._autoExtend)
			{
				writer.WriteAttributeString("autoExtend", "true");
			}
			if (this._serverRetries > 0)
			{
				writer.WriteAttributeString("serverRetries", this._serverRetries.ToString());
			}
			if (this._extensionAmount != 1)
			{
				writer.WriteAttributeString("extensionAmount", this._extensionAmount.ToString());
			}
			if (this._useExtensionForm)
			{
				writer.WriteAttributeString("useExtensionForm", "true");
			}
			if (this._codeMask != null)
			{
				writer.WriteAttributeString("codeMask", this._codeMask);
			}
			if (this._codeAlgorithm != CodeAlgorithm.NotSet && this._codeAlgorithm != CodeAlgorithm.Advanced)
			{
				writer.WriteAttributeString("codeAlgorithm", ((int)this._codeAlgorithm).ToString());
			}
			if (this._purchaseUrl != null)
			{
				writer.WriteAttributeString("purchaseUrl", this._purchaseUrl);
			}
			return base.WriteToXml(writer, signing);
		}

		public virtual void GetLimits(SecureLicenseContext context, out int minExtendable, out int maxExtendable, out int currentExtendable)
		{
			// Returns the floor, the effective ceiling including any in-memory extension, and the
			// current usage.
			minExtendable = ((IExtendableLimit)this).MinimumValue;
			maxExtendable = ((IExtendableLimit)this).ExtendableValue;
			currentExtendable = this.ComputeCurrentValue();
		}

		protected ValidationResult TryAutoExtend(SecureLicenseContext context)
		{
			// The TriedAuto marker in context.ExtraValues limits automatic extension to one
			// attempt per context. It is set before the attempt, so a failure is not retried.
			if (this.AutoExtend && context.ExtraValues[QualifiedLimitId + ".TriedAuto"] == null)
			{
				context.ExtraValues[QualifiedLimitId + ".TriedAuto"] = true;
				// The server attempt is skipped only when UseExtensionForm, CanExtend and
				// IsUnattended are all true. It disposes the context with its errors on failure.
				if (!this.UseExtensionForm || !this.CanExtend || !context.IsUnattended)
				{
					ValidationResult ext = this.ExtendAtServer(context, true);
					if (ext != ValidationResult.Invalid)
					{
						return ext;
					}
				}
			}
			return ValidationResult.Invalid;
		}

		public IActivationTracker BeginExtend(SecureLicenseContext context, bool disposeContext, System.EventHandler onStart)
		{
			// The tracker runs the private three-argument ExtendAtServer as its step, the same
			// path ExtendAtServer and TryAutoExtend use.
			return new IActivationTracker(new ValidationStep(ExtendAtServer), context, disposeContext, null, onStart);
		}

		public virtual void ApplyExtension(LicenseValuesDictionary dict, int extension)
		{
			this.EnsureWritable();
			int currentExtendable = this._extendableValue;
			int activeCount = 0;
			if (dict[this.LimitId + ".ExtendableValue"] != null)
			{
				currentExtendable = int.Parse(dict[this.LimitId + ".ExtendableValue"]);
			}
			if (dict[this.LimitId + ".CurrentValue"] != null)
			{
				activeCount = int.Parse(dict[this.LimitId + ".CurrentValue"]);
			}

			// Take ExtensionAmount 5, reported ExtendableValue 10 and CurrentValue 3. Then -1
			// becomes -5, which is below -1 with a positive count, so the result is 3 + 5 = 8. An
			// extension of 4 gives 10 + 4 = 14. With -5 and no CurrentValue the count is 0, giving
			// 10 - 5 = 5.
			if (extension == -1)
			{
				extension = -this._extensionAmount;
			}

			if (extension < -1 && activeCount > 0)
			{
				this._extendableValue = activeCount + -extension;
			}
			else
			{
				this._extendableValue = currentExtendable + extension;
			}
		}
	}
}
