/*
 * Keeps a list of activation profiles and license server URLs, and decides at validation time
 * whether this machine matches an activated profile. Validate first looks for a profile already
 * activated here. Failing that, TryActivate tries a configured code, the servers or extendable
 * child limits, and the result decides whether child limits go through base validation. Activation
 * and deactivation at the servers send ACTIVATE or DEACTIVATE requests to each server in turn and
 * gather failures into a ValidationRecord. They run directly or through an IActivationTracker
 * wrapping the object[]-taking core methods. MatchActiveProfile sets _validMachine and
 * _activeProfile, ClearActivationState resets the flag and the profiles, and context.ExtraValues
 * carries flags such as "Activating" and "skipForm" between steps.
 */
using System;
using System.Xml;
using System.Collections;
using System.Text;
using System.Web;
using System.ComponentModel;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Limit that restricts usage to an activated hardware profile.
	/// </summary>
	[Serializable()]
	internal class ActivationLimit : SuperFormLimit, IServerLimit
	{
		/// <summary>
		/// Set true by MatchActiveProfile or SetActivation and reset by ClearActivationState;
		/// Validate reads it after TryActivate to decide whether child limits can be skipped.
		/// </summary>
		private bool _validMachine = false;
		/// <summary>
		/// Defaults to true; WriteToXml writes it only when false, and ReadFromXml treats a missing
		/// attribute as true, so the default survives a round trip.
		/// </summary>
		private bool _canActivateByCode = true;
		/// <summary>
		/// Same default-true pattern as _canActivateByCode, stored under the attribute name
		/// "dontValidateChildren".
		/// </summary>
		private bool _dontValidateChildrenWhenActivated = true;
		private bool _hideExtendButton;
		private bool _hideManualButton;
		private bool _canDeactivate;
		private bool _canDeactivateWithoutServer;
		/// <summary>
		/// The profile found by the last successful MatchActiveProfile; stays null until a match
		/// happens.
		/// </summary>
		private ActivationProfile _activeProfile;

		/// <summary>
		/// Default is not written to XML; other values are stored as their integer value.
		/// </summary>
		private FormDisplayMode _shouldShowForm = FormDisplayMode.Default;
					
		/// <summary>
		/// The constructor adds one empty profile and ReadFromXml re-adds one after loading none,
		/// so Profiles[0], used by TryActivate, always exists.
		/// </summary>
		private ActivationProfileCollection _profiles = new ActivationProfileCollection();
		private UriCollection _servers = new UriCollection();
		/// <summary>
		/// Not range-checked by its setter; written to XML only when greater than zero.
		/// </summary>
		private int _serverRetries = 0;
		/// <summary>
		/// NotSet is reported by the CodeAlgorithm getter as ActivationCode, and neither value is
		/// written to XML.
		/// </summary>
		private CodeAlgorithm _codeAlgorithm = CodeAlgorithm.NotSet;
		private string _codeMask = null;
		private bool _autoActivate = false;
		private string _logoResource;
		/// <summary>
		/// The setter rejects negative values; zero is the default and is not written to XML.
		/// </summary>
		private int _continueDelay;

		public ActivationLimit() : base()
		{
			// The handler is attached before the default profile is added, so that profile also
			// gets a reference id and a back link to this limit through OnProfilesChanged.
			_profiles.Changed += new LicenseStatusHandler(this.OnProfilesChanged);
			_profiles.Add(new ActivationProfile());

			this._servers.Changed += new LicenseStatusHandler(this.OnServersChanged);
		}

		/// <summary>
		/// Forwards any change to the server list as a child change named "Servers", the same way
		/// profile changes are reported as "Profiles".
		/// </summary>
		private void OnServersChanged(object sender, CollectionChangeArgs e)
		{
			RaiseChildChanged(sender, "Servers", e);
		}

		private void OnProfilesChanged(object sender, CollectionChangeArgs e)
		{
			// Only additions are adjusted; every other action is just forwarded below.
			if (e.Action == CollectionChangeAction.Add)
			{
				ActivationProfile profile = e.Element as ActivationProfile;
				// A _referenceId of 0 counts as unassigned and becomes one more than the highest
				// id in the collection. For example, existing ids 0 and 3 give the new profile 4;
				// a profile that already has a non-zero id keeps it.
				if (profile._referenceId == 0)
				{
					int nextId = 0;
					foreach (ActivationProfile existing in _profiles)
					{
						if (existing._referenceId >= nextId)
						{
							nextId = existing._referenceId + 1;
						}
					}
					profile._referenceId = nextId;
				}
				// Every added profile, numbered or not, gets this limit as its owner.
				profile._limit = this;
			}

			RaiseChildChanged(sender, "Profiles", e);
			// Without an owning license only the child change is raised; the subscription needs
			// License to be set.
			if (this.License != null)
			{
				this.License.SubscribeChildChanges(e);
			}
		}

		/// <summary>
		/// Human-readable description for this limit.
		/// </summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_ActivationLimitDescription");
			}
		}

		/// <summary>
		/// Name of the limit.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Activation";
			}
		}

		public FormDisplayMode ShouldShowForm
		{
			get
			{
				return _shouldShowForm;
			}
			set
			{
				this.EnsureWritable();
				// Like the other setters, EnsureWritable runs first, and a change notification is
				// raised only when the stored value actually differs.
				if (_shouldShowForm != value)
				{
					_shouldShowForm = value;
					this.RaisePropertyChanged("ShouldShowForm");
				}
			}
		}

		/// <summary>
		/// Returns the live collection; adding to it goes through OnProfilesChanged, which assigns
		/// ids and owners.
		/// </summary>
		public ActivationProfileCollection Profiles
		{
			get
			{
				return _profiles;
			}
		}

		/// <summary>
		/// List of server URLs that will be used to activate the limit.
		/// </summary>
		public UriCollection Servers
		{
			// Returns the live list; activation and deactivation contact its servers in this order
			// and stop at the first that answers successfully.
			get
			{
				return _servers;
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
				this.EnsureWritable();
				if (_serverRetries != value)
				{
				   _serverRetries = value;
				   this.RaisePropertyChanged("ServerRetries");
				}
			}
		}

		/// <summary>
		/// Type of activation code that is used to activate the limit. Default is
		/// <see cref="CodeAlgorithm.ActivationCode" />. 
		/// </summary>
		public CodeAlgorithm CodeAlgorithm
		{
			get
			{
				// Maps the unset state to the default algorithm, so callers never see NotSet.
				return this._codeAlgorithm == CodeAlgorithm.NotSet ? CodeAlgorithm.ActivationCode : _codeAlgorithm;
			}
			set
			{
				this.EnsureWritable();
				if (_codeAlgorithm != value)
				{
					_codeAlgorithm = value;
					this.RaisePropertyChanged("CodeAlgorithm");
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
				this.EnsureWritable();
				// A null mask means no "codeMask" attribute is written.
				if (_codeMask != value)
				{
					_codeMask = value;
					this.RaisePropertyChanged("CodeMask");
				}
			}
		}

		public bool AutoActivate
		{
			get
			{
				return _autoActivate;
			}
			set
			{
				this.EnsureWritable();
				if (_autoActivate != value)
				{
					_autoActivate = value;
					this.RaisePropertyChanged("AutoActivate");
				}
			}
		}

		/// <summary>
		/// True as soon as any profile holds a stored machine profile or machine code; an empty
		/// collection gives false. Validate uses it to pick between the mismatch and not-activated
		/// messages.
		/// </summary>
		public bool HasProfileCodes
		{
			get
			{
				foreach (ActivationProfile profile in _profiles)
				{
					if (profile._machineProfile != null || profile._machineCode != null)
					{
						return true;
					}
				}

				return false;
			}
		}

		public string LogoResource
		{
			get
			{
				return _logoResource;
			}
			set
			{
				this.EnsureWritable();
				if (_logoResource != value)
				{
					// The resource check runs only when the value changes and before the field is
					// assigned.
					Hashing.CheckResourceUri(value, true);
					_logoResource = value;
					this.RaisePropertyChanged("LogoResource");
				}
			}
		}

		public int ContinueDelay
		{
			get
			{
				return _continueDelay;
			}
			set
			{
				this.EnsureWritable();
				// The range check runs before the equality test, so a negative value is rejected
				// even when nothing would change.
				ArgumentGuard.AtLeast(value, 0, "ContinueDelay");
				if (_continueDelay != value)
				{
					_continueDelay = value;
					this.RaisePropertyChanged("ContinueDelay");
				}
			}
		}

		public bool HideExtendButton
		{
			get
			{
				return _hideExtendButton;
			}
			set
			{
				this.EnsureWritable();
				if (_hideExtendButton != value)
				{
					_hideExtendButton = value;
					this.RaisePropertyChanged("HideExtendButton");
				}
			}
		}

		/// <summary>
		/// BuildAboutText only describes manual (telephone or email) activation when this is false.
		/// </summary>
		public bool HideManualButton
		{
			get
			{
				return _hideManualButton;
			}
			set
			{
				this.EnsureWritable();
				if (_hideManualButton != value)
				{
					_hideManualButton = value;
					this.RaisePropertyChanged("HideManualButton");
				}
			}
		}

		/// <summary>
		/// With CanActivateByCode, decides which transport text BuildAboutText produces.
		/// </summary>
		public bool CanActivateByCode
		{
			get
			{
				return _canActivateByCode;
			}
			set
			{
				this.EnsureWritable();
				if (_canActivateByCode != value)
				{
					_canActivateByCode = value;
					this.RaisePropertyChanged("CanActivateByCode");
				}
			}
		}

		/// <summary>
		/// DeactivateCore and DeactivateOnServersCore both refuse to do anything while this is
		/// false.
		/// </summary>
		public bool CanDeactivate
		{
			get
			{
				return _canDeactivate;
			}
			set
			{
				this.EnsureWritable();
				if (_canDeactivate != value)
				{
					_canDeactivate = value;
					this.RaisePropertyChanged("CanDeactivate");
				}
			}
		}

		/// <summary>
		/// Lets DeactivateCore report success after the servers fail, but only for
		/// DeactivationPhase.none; in other phases a server failure does not block success anyway.
		/// </summary>
		public bool CanDeactivateWithoutServer
		{
			get
			{
				return _canDeactivateWithoutServer;
			}
			set
			{
				this.EnsureWritable();
				if (_canDeactivateWithoutServer != value)
				{
					_canDeactivateWithoutServer = value;
					this.RaisePropertyChanged("CanDeactivateWithoutServer");
				}
			}
		}

		public bool DontValidateChildrenWhenActivated
		{
			get
			{
				return _dontValidateChildrenWhenActivated;
			}
			set
			{
				this.EnsureWritable();
				if (_dontValidateChildrenWhenActivated != value)
				{
					_dontValidateChildrenWhenActivated = value;
					this.RaisePropertyChanged("DontValidateChildrenWhenActivated");
				}
			}
		}

		/// <summary>
		/// Read-only; only MatchActiveProfile assigns it.
		/// </summary>
		public ActivationProfile ActiveProfile
		{
			get
			{
				return _activeProfile;
			}
		}

		/// <summary>
		/// Whether this limit takes part in deactivation: it must allow deactivation.
		/// </summary>
		internal bool TakesPartInDeactivation
		{
			get
			{
				return _canDeactivate;
			}
		}

		/// <summary>
		/// Whether there is an activation to deactivate: some profile carries codes.
		/// </summary>
		internal bool HasActivationToDeactivate
		{
			get
			{
				return this.HasProfileCodes;
			}
		}

		/// <summary>
		/// Sets whether this machine counts as activated. clearProfiles first clears the activation
		/// state of every profile, as ClearActivationState does.
		/// </summary>
		internal void SetActivation(bool activated, bool clearProfiles)
		{
			// Clearing happens before the flag is set, so SetActivation(true, true) leaves every
			// profile cleared but the machine flagged as activated.
			if (clearProfiles)
			{
				this.ClearActivationState();
			}
			_validMachine = activated;
		}

		/// <summary>
		/// Takes the latest _lastActivated over all profiles.
		/// </summary>
		public DateTime LastActivatedDate
		{
			get
			{
				// Returns DateTime.MinValue when no profile has a later _lastActivated.
				DateTime latest = DateTime.MinValue;
				foreach (ActivationProfile profile in this._profiles)
				{
					if (profile._lastActivated > latest)
					{
						latest = profile._lastActivated;
					}
				}
				return latest;
			}
		}

		/// <summary>
		/// Has three outcomes: an already-activated profile, a successful TryActivate, or a failure
		/// message raised through the context. Only the first two can reach base.Validate, and only
		/// when child validation is not skipped.
		/// </summary>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
		   // Validate the activation if we have an active profile
		   if (MatchActiveProfile(context))
		   {
			   // With _dontValidateChildrenWhenActivated set, a matched profile is enough;
			   // otherwise the child limits still have to pass base validation.
			   return this._dontValidateChildrenWhenActivated ? ValidationResult.Valid : base.Validate(context);
		   }

			ValidationResult result = this.TryActivate(context);
			// Retry comes from a server reply and is passed up unchanged.
			if (result == ValidationResult.Retry)
			{
				return result;
			}
			else if (result == ValidationResult.Valid)
			{
				// _validMachine is only true here if TryActivate matched a profile; a success from
				// extensions alone leaves it false and falls through.
				if (this._dontValidateChildrenWhenActivated && this._validMachine)
				{
					return ValidationResult.Valid;
				}
				else if (LicenseChecker.IsWebRequest && ((bool)context.ExtraValues["skipForm"] == true))
				{
					// TryActivate stores skipForm as true for plain web requests, so those end
					// here without base validation.
					return ValidationResult.Valid;
				}

				return base.Validate(context);
			}
			else
			{
				// A profile with stored codes that did not match this machine gives a mismatch; no
				// stored codes at all means the machine was never activated.
				if (this.HasProfileCodes)
				{
					return context.RaiseMessage("E_MachineMismatch", this);
				}
				else
				{
					return context.RaiseMessage("E_MachineNotActivated", this);
				}
			}
		}

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			return base.Granted(context);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			return base.Peek(context);
		}

		/// <summary>
		/// Profiles are checked in collection order and the first that reports activation on this
		/// machine wins. With no match, _validMachine and _activeProfile are left as they were.
		/// </summary>
		protected bool MatchActiveProfile(SecureLicenseContext context)
		{
			foreach (ActivationProfile profile in _profiles)
			{
				if (profile.IsActivatedOnThisMachine(context))
				{
					this._validMachine = true;
					this._activeProfile = profile;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Attempts to activate the limit with a configured activation code, the license servers or extendable child limits.
		/// </summary>
		public ValidationResult TryActivate(SecureLicenseContext context)
		{
			// The finally block resets the "Activating" flag on every exit path, including the
			// early returns.
			try 
			{
				// Validate all profiles that have codes
				foreach (ActivationProfile profile in this._profiles)
				{
					// Only profiles that hold a machine profile or code have their activation
					// expiry checked.
					if (profile._machineProfile != null || profile._machineCode != null)
					{
						profile.CheckActivationExpiry(context, true);
					}
				}

				// Marks an activation in progress for the duration of the checks below.
				context.ExtraValues["Activating"] = "true";

				// Only plain web requests try any activation here; service requests, web services
				// and non-web callers always get Invalid.
				if (!context.IsServiceRequest && !context.IsWebService && context.IsWebRequest)
				{ 
					context.ExtraValues["skipForm"] = true;
					// Registers this limit in the context under "<LimitId>.AttachedToWeb".
					context.ExtraValues[this.LimitId + ".AttachedToWeb"] = this;

					// Do we have a serial Code?
					if (!String.IsNullOrEmpty(context.LicenseConfig.ServerUrl))
					{
						 // The configured ServerUrl string is checked as a code starting with the
						 // first profile; CheckActivationCode then tries the other profiles.
						 if (!this.CheckActivationCode(context, context.LicenseConfig.ServerUrl, this.Profiles[0]))
						 {
							 return ValidationResult.Invalid;
						 }
						else
						{
							// An accepted code still has to match this machine before the form is
							// marked as shown and success recorded.
							if (this.MatchActiveProfile(context))
							{
								context.ExtraValues["SuccessActivation"] = true;

								this.FormShown = true;
								return ValidationResult.Valid;
							}  

							// If no profile matches, extendable child limits can still activate;
							// otherwise control falls through to Invalid.
							if (this.CanActivateWithExtensions(context))
							{
								return ValidationResult.Valid;
							}						 
						}

					}
					else if (context.LicenseConfig.UseProxy)
					{
						// With a proxy configured, activation goes to the servers using the first
						// profile, with errors reported.
						return this.ActivateOnServers(context, true, this.Profiles[0]);
					}
					else if (this.CanActivateWithExtensions(context))
					{
						return ValidationResult.Valid;
					}
				}

				return ValidationResult.Invalid;
			}
			finally
			{
				context.ExtraValues["Activating"] = null;
			}
		}

		protected virtual ValidationResult ActivateFromRequest(SecureLicenseContext context)
		{
			HttpContext httpContext = context.GetHttpContext();
			// The value is "<LimitId>" for server activation, or "<LimitId>,<code>,<profile _profileId>"
			// for a code, e.g. "X,ABCD,2". Two parts are rejected.
			string value = httpContext.Request.QueryString["__activate"];
			// Only values beginning with this limit's LimitId are handled; any other or missing
			// value gives Invalid.
			if (value != null && value.StartsWith(this.LimitId))
			{
				string[] parts = value.Split(',');
				if (parts.Length == 1)
				{
					// A null profile makes ActivateOnServersCore pick one from ExtraValues or
					// GetCandidateProfiles.
					return this.ActivateOnServers(context, true, null);
				}
				else if (parts.Length < 3)
				{
					return ValidationResult.Invalid;
				}

				// Parts beyond the third are ignored.
				string serial = parts[1];
				string id = parts[2];

				ActivationProfile p = null;
				try
				{
					// A non-numeric id makes Int32.Parse throw, and the catch turns the exception
					// text into a raised message.
					int profileId = Int32.Parse(id);
					foreach (ActivationProfile candidate in this._profiles)
					{
						if (candidate._profileId == profileId)
						{
							p = candidate;
							break;
						}
					}
				}
				catch (Exception e)
				{
					return context.RaiseMessage(ValidationRecord.GetExceptionText(e), this);
				}

				// An id that matches no profile's _profileId gives Invalid without raising a
				// message.
				if (p == null)
				{
					return ValidationResult.Invalid;
				}

				// The code may be accepted by a different profile; see CheckActivationCode.
				if (this.CheckActivationCode(context, serial, p))
				{
					return ValidationResult.Valid;
				}
				return context.RaiseMessage("E_ActivationCodeInvalid", this);
			}
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Contacts the list of license servers in order to activate the limit.
		/// </summary>
		public ValidationResult ActivateOnServers(SecureLicenseContext context, bool reportErrors, ActivationProfile profile)
		{
			// Packs the profile into the object[] that the core method shares with BeginActivate.
			return this.ActivateOnServersCore(context, reportErrors, new object[] { profile });
		}

		/// <summary>
		/// The arguments are packed in object[] so this method fits the ValidationStep delegate
		/// used by BeginActivate; args[0] is the profile or null.
		/// </summary>
		private ValidationResult ActivateOnServersCore(SecureLicenseContext context, bool reportErrors, object[] args)
		{
			// Collects one sub-record per failure; it is only used when no server produces a
			// result.
			ValidationRecord record = new ValidationRecord("E_CouldNotActivateAtServer",
				this, null, ErrorSeverity.Normal);

			try
			{
				// With no servers, the only sub-record is E_NoServersDefined and the method ends
				// with Invalid.
				if (_servers.Count == 0)
				{
					record.SubRecords.AddNew("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					// The profile comes from the argument first, then from
					// ExtraValues["ActiveProfile"], then from GetCandidateProfiles.
					ActivationProfile p = args[0] as ActivationProfile;
					if (p == null)
					{
						p = context.ExtraValues["ActiveProfile"] as ActivationProfile;
					}

					if (p == null)
					{
						ActivationProfileCollection candidates = this.GetCandidateProfiles();
						// Candidates are used only when ExtraValues holds nothing under
						// "ActiveProfile". One candidate, or an attended context, takes
						// candidates[0], which GetCandidateProfiles puts first as the best match.
						// An unattended context with several candidates ends with Canceled.
						if (candidates.Count > 0 && context.ExtraValues["ActiveProfile"] == null)
						{
							if (candidates.Count == 1 || !context.IsUnattended)
							{
								p = candidates[0];
							}
							else
							{
								return ValidationResult.Canceled;
							}
						}
					}

					LicenseValuesDictionary values = new LicenseValuesDictionary();
					// The profile is sent by its _profileId, or as null when none was chosen.
					values["ActiveProfile"] = p == null ? null : p._profileId.ToString();

					// Servers are tried in order. A failed request adds a sub-record and moves on,
					// while the first successful reply ends the method.
					foreach (string server in this._servers)
					{
						ServerResult sr = context.SendServerRequest("ACTIVATE", server,
							this, null, values, false);

						if (!sr.Success)
						{
							SecureLicenseException slex = sr.Error as SecureLicenseException;
							// SecureLicenseException errors are recorded by their own ErrorId
							// unless ShowFullServerErrors is set; other errors, or all errors with
							// that setting, use the generic message with the exception attached.
							if (slex == null || context.LicenseConfig.ShowFullServerErrors)
							{
								record.SubRecords.AddNew("E_UnexpectedErrorFromServer", this, sr.Error, ErrorSeverity.High, server);
							}
							else
							{
								record.SubRecords.AddNew(slex.ErrorId, this, null, ErrorSeverity.High, server);
							}

							continue;
						}

						if (sr.Retry)
						{
							return ValidationResult.Retry;
						}
						else
						{
							// The server returns a copy of the license. Its newest profile by _lastActivated
							// is copied into the local profile with the same _referenceId, under
							// CacheLock, and the machine is then matched again against the updated
							// profile.
							ActivationLimit secureCopy = sr.CopyLicense.Limits.GetLimitById(((Limit)this).LimitId) as ActivationLimit;
							// If the returned license has no ActivationLimit with this LimitId, or
							// no local profile shares the newest profile's reference id, the whole
							// returned license is applied instead.
							if (secureCopy != null)
							{
								ActivationProfile newestProfile = null;
								foreach (ActivationProfile serverProfile in secureCopy.Profiles)
								{
									// Newest means the greatest _lastActivated; on a tie the
									// earlier profile is kept.
									if (newestProfile == null || newestProfile._lastActivated < serverProfile._lastActivated)
									{
										newestProfile = serverProfile;
									}
								}

								ActivationProfile clientAP = null;
								foreach (ActivationProfile cp in this._profiles)
								{
									// Local and server profiles are paired by _referenceId, the
									// number OnProfilesChanged assigns.
									if (cp._referenceId == newestProfile._referenceId)
									{
										clientAP = cp;
									}
								}

								if (clientAP != null)
								{
									// The profile data and the license signature are updated
									// together while holding CacheLock.
									lock (SecureLicenseProvider.CacheLock)
									{
										clientAP.CopyFrom(newestProfile);
										this.License.Signature = sr.CopyLicense.Signature;
									}
									
									// The flag is set again before re-matching, as TryActivate
									// does around its own checks.
									context.ExtraValues["Activating"] = "true";
									if (!MatchActiveProfile(context))
									{
										record.SubRecords.AddNew("E_MachineMismatch", this, null, ErrorSeverity.Normal);
										if (reportErrors)
										{
											context.Invalidate(record);
										}
										return ValidationResult.Invalid;
									}
									else
									{
										return ValidationResult.Valid;
									}
								}
							}

							// Falls back to letting the context apply the server's license by its
							// file source and id.
							return context.ApplyServerLicense(sr.CopyLicense.FileSource, sr.CopyLicense.LicenseId);
						}
					}
				}
			}
			catch (System.Threading.ThreadAbortException te)
			{
				// An aborted thread is recorded with low severity.
				record.SubRecords.AddNew("E_AbortedByUser", this, te, ErrorSeverity.Low);
			}

			// With reportErrors set, the failure record is pushed into the context; otherwise the caller only
			// gets Invalid.
			if (reportErrors)
			{
				context.Invalidate(record);
			}

			return ValidationResult.Invalid;
		}

		public IActivationTracker BeginActivate(SecureLicenseContext context, bool reportErrors, ActivationProfile profile, EventHandler callback)
		{
			// Passes ActivateOnServersCore and the packed profile to the tracker, so the same
			// logic as ActivateOnServers runs under the callback-based tracker.
			return new IActivationTracker(new ValidationStep(this.ActivateOnServersCore), context, reportErrors, new object[] { profile }, callback);
		}

		public bool CheckActivationCode(SecureLicenseContext context, string code, ActivationProfile profile)
		{
			// The given profile is tried first, and if it accepts the code the result is true
			// without re-matching. Otherwise the first other profile that accepts the code decides
			// the result through MatchActiveProfile, and if none accepts it the result is false.
			if (!profile.Activate(context, code))
			{
				foreach (ActivationProfile other in _profiles)
				{
					if (other != profile && other.Activate(context, code))
					{
						return this.MatchActiveProfile(context);
					}
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// Activation through extensions needs at least one child limit that implements
		/// IExtendableLimit and a Peek result other than Unknown or Invalid.
		/// </summary>
		public bool CanActivateWithExtensions(SecureLicenseContext context)
		{
			if (!this.HasLimits)
			{
				return false;
			}

			Limit[] limits = this.Limits.GetLimitsOfType(typeof(IExtendableLimit), true);
			if (limits == null || limits.Length == 0)
			{
				return false;
			}

			// Uses this limit's Peek, which passes straight to the base class.
			PeekResult peek = this.Peek(context);
			if (peek == PeekResult.Unknown || peek == PeekResult.Invalid)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Deactivates the limit, notifying the license servers when any are defined.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult Deactivate(SecureLicenseContext context, bool reportErrors, DeactivationPhase phase)
		{
			// Packs the phase into the object[] that DeactivateCore shares with BeginDeactivate.
			return this.DeactivateCore(context, reportErrors, new object[] { phase });
		}

		/// <summary>
		/// args[0] holds the DeactivationPhase; the object[] form lets this method serve as a
		/// ValidationStep for BeginDeactivate.
		/// </summary>
		private ValidationResult DeactivateCore(SecureLicenseContext context, bool reportErrors, object[] args)
		{
			// Refuses up front, raising an error only when reportErrors is set.
			if (!this._canDeactivate)
			{
				if (reportErrors)
				{
					context.RaiseError("E_CannotDeactivate", this, null, ErrorSeverity.High);
				}
				return ValidationResult.Invalid;
			}

			try
			{
				DeactivationPhase phase = (DeactivationPhase)args[0];

				// On Commit the local activation is cleared before the servers are contacted, so
				// it stays cleared even if the servers then fail.
				if (phase == DeactivationPhase.Commit)
				{
					this.ClearActivationState();
				}

				// Only fails when servers exist, server deactivation did not succeed, the phase is
				// none and deactivation without a server is not allowed; every other combination
				// reaches Valid.
				if (_servers.Count > 0 && this.DeactivateOnServers(context, reportErrors, phase) != ValidationResult.Valid && phase == DeactivationPhase.none && !this._canDeactivateWithoutServer)
				{
					return ValidationResult.Invalid;
				}

				if (phase == DeactivationPhase.Commit)
				{
					// After a committed deactivation the license watcher is started.
					License.StartWatcher();
				}
			}
			catch (Exception er)
			{
				throw er;
			}

			return ValidationResult.Valid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public IActivationTracker BeginDeactivate(SecureLicenseContext context, bool reportErrors, DeactivationPhase phase, EventHandler callback)
		{
			// Runs DeactivateCore with the packed phase through a tracker.
			return new IActivationTracker(new ValidationStep(DeactivateCore), context, reportErrors, new object[] { phase }, callback);
		}

		/// <summary>
		/// Contacts the list of license servers in order to deactivate the limit.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult DeactivateOnServers(SecureLicenseContext context, bool reportErrors, DeactivationPhase phase)
		{
			return this.DeactivateOnServersCore(context, reportErrors, new object[] { phase });
		}

		private ValidationResult DeactivateOnServersCore(SecureLicenseContext context, bool reportErrors, object[] args)
		{
			ValidationRecord record = new ValidationRecord("E_CouldNotDeactivateAtServer",
				this, null, ErrorSeverity.Normal);
			try
			{
				// The permission and server checks are repeated here because DeactivateOnServers
				// is public and can be called without DeactivateCore.
				if (!this._canDeactivate)
				{
					record.SubRecords.AddNew("E_CannotDeactivate", this, null, ErrorSeverity.Low);
				}
				else if (this._servers.Count == 0)
				{
					record.SubRecords.AddNew("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					LicenseValuesDictionary values = new LicenseValuesDictionary();
					// The request carries a confirmation code built by the context for this limit,
					// plus the phase name.
					values["ConfirmationCode"] = context.BuildActivationCode(this);
					values["DeactivationPhase"] = ((DeactivationPhase)args[0]).ToString();

					foreach (string server in this._servers)
					{
						ServerResult sr = context.SendServerRequest("DEACTIVATE", server,
							this, null, values, false);

						// The first server that succeeds ends the call with Valid; later servers
						// are not contacted.
						if (sr.Success)
						{
							return ValidationResult.Valid;
						}
						else
						{
							SecureLicenseException slex = sr.Error as SecureLicenseException;
							if (slex == null || context.LicenseConfig.ShowFullServerErrors)
							{
								record.SubRecords.AddNew("E_UnexpectedErrorFromServer", this, sr.Error, ErrorSeverity.High, server);
							}
							else
							{
								record.SubRecords.AddNew(slex.ErrorId, this, sr.Error, ErrorSeverity.High, server);
							}
						}
					}
				}
			}
			catch (System.Threading.ThreadAbortException te)
			{
				record.SubRecords.AddNew("E_AbortedByUser", this, te, ErrorSeverity.Low);
			}

			// Errors are reported only when reportErrors is set; Invalid is returned either way.
			if (reportErrors)
			{
				// Unlike activation, the failure is reported through LicenseSettings2.ReportError
				// using the record's message.
				LicenseSettings2.ReportError(record.Message, context, true);
			}

			return ValidationResult.Invalid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public IActivationTracker BeginDeactivateAtServers(SecureLicenseContext context, bool reportErrors, DeactivationPhase phase, EventHandler callback)
		{
			// Runs DeactivateOnServersCore with the packed phase through a tracker.
			return new IActivationTracker(new ValidationStep(DeactivateOnServersCore), context, reportErrors, new object[] { phase }, callback);
		}

		/// <summary>
		/// Gets the code keys of the <see cref="Profiles" />, used to validate hardware IDs before the license key is decoded.
		/// </summary>
		internal string[] GetCodeKeys()
		{
			// Returns null when ArgumentGuard.IsFullyTrusted reports true; otherwise builds the
			// list below.
			if (ArgumentGuard.IsFullyTrusted())
			{
				return null;
			}

			ArrayList keys = new ArrayList();

			foreach (ActivationProfile p in this._profiles)
			{
				// Keys are prefixed "SC." for a system code and "UC." for an activation code, so a
				// profile holding both contributes two entries. Profiles without codes add
				// nothing, and no codes gives an empty array.
				if (p._systemCode != null)
				{
					keys.Add("SC." + p._systemCode);
				}
				
				if (p._activationCode != null)
				{
					keys.Add("UC." + p._activationCode);
				}
			}
	
			return keys.ToArray(typeof(string)) as string[];
		}

		/// <summary>
		/// Clears the activation state of every profile.
		/// </summary>
		public void ClearActivationState()
		{
			// Only the machine flag and each profile's own state are reset here.
			_validMachine = false;

			foreach (ActivationProfile profile in this._profiles)
			{
				profile.ClearActivation();
			}
		}

		internal void OnProfileActivated(SecureLicenseContext context, ActivationProfile p)
		{
			if (ArgumentGuard.IsFullyTrusted())
			{
				return;
			}
		}
		#region >> XML Saving/Loading

		/// <summary>
		/// This method is called when saving Limit to XML. Limit serializes all of its properties.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			// All profiles must list the same number of hardware entries with the same _type in each
			// position. The check runs before any attribute is written, so a mismatch throws
			// without writing partial output.
			if (this._profiles.Count > 1)
			{
				// Make sure that the profiles don't use different profile types, which is not supported
				ActivationProfile firstProfile = this._profiles[0];
				// Example: profiles with entry types [A, B] and [A, C] pass the count check but
				// throw at j = 1.
				for (int i = 1; i < this._profiles.Count; i++)
				{
					ActivationProfile ap = this._profiles[i];
					if (ap._entries.Count != firstProfile._entries.Count)
					{
						throw new SecureLicenseException("E_HardwareListInconsistent");
					}

					for (int j = 0; j < firstProfile._entries.Count; j++)
					{
						if (firstProfile._entries[j]._type != ap._entries[j]._type)
						{
							throw new SecureLicenseException("E_HardwareListInconsistent");
						}
					}
				}
			}

			// Only values that differ from their defaults are written; ReadFromXml's comparisons
			// map missing attributes back to those defaults.
			if (!this._canActivateByCode)
			{
				writer.WriteAttributeString("canActivateByCode", "false");
			}

			if (this._canDeactivate)
			{
				writer.WriteAttributeString("canDeactivate", "true");
			}

			if (this._canDeactivateWithoutServer)
			{
				writer.WriteAttributeString("canDeactivateWithoutServer", "true");
			}

			if (this._shouldShowForm != FormDisplayMode.Default)
			{
				// The enum is stored as its integer value and cast back on reading.
				writer.WriteAttributeString("shouldShowForm", ((int)this._shouldShowForm).ToString());
			}

			if (this._hideExtendButton)
			{
				writer.WriteAttributeString("hideExtendButton", "true");
			}

			if (this._hideManualButton)
			{
				writer.WriteAttributeString("hideManualButton", "true");
			}

			if (!this._dontValidateChildrenWhenActivated)
			{
				writer.WriteAttributeString("dontValidateChildren", "false");
			}

			if (this._autoActivate)
			{
				writer.WriteAttributeString("autoActivate", "true");
			}

			if (this._serverRetries > 0)
			{
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			}

			// Both ActivationCode and NotSet are omitted, so reading back gives NotSet, which the
			// getter reports as ActivationCode.
			if (this._codeAlgorithm != CodeAlgorithm.ActivationCode && this._codeAlgorithm != CodeAlgorithm.NotSet)
			{
				writer.WriteAttributeString("algorithm", ((int)this._codeAlgorithm).ToString());
			}

			if (this._codeMask != null)
			{
				writer.WriteAttributeString("codeMask", this._codeMask);
			}

			if (this._continueDelay != 0)
			{
				writer.WriteAttributeString("continueDelay", this._continueDelay.ToString());
			}

			if (this._logoResource != null)
			{
				writer.WriteAttributeString("logoResource", this._logoResource.ToString());
			}

			// Base attributes and content follow this limit's attributes; if the base write fails,
			// no profiles or servers are written.
			if (!base.WriteToXml(writer, signing))
			{
				return false;
			}

			foreach (ActivationProfile ap in this._profiles)
			{
				ap.WriteXml(writer, signing);
			}

			foreach (string server in this._servers)
			{
				writer.WriteStartElement("Server");
				// Addresses are URL-encoded here and decoded when read back.
				writer.WriteAttributeString("address", LicenseChecker.URLEncode(server));
				writer.WriteEndElement();
			}

			return true;
		} // of WriteToXml()

		/// <summary>
		/// This method is called when initializing a Limit from XML. Limit deserializes all of its properties.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Attributes are read while the reader is still on the limit element, before
			// base.ReadFromXml and the child loop move it.
			this._canActivateByCode = reader.GetAttribute("canActivateByCode") != "false";
			this._canDeactivate = reader.GetAttribute("canDeactivate") == "true";
			this._canDeactivateWithoutServer = reader.GetAttribute("canDeactivateWithoutServer") == "true";
			this._hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
			this._hideManualButton = reader.GetAttribute("hideManualButton") == "true";
			this._dontValidateChildrenWhenActivated = reader.GetAttribute("dontValidateChildren") != "false";
			this._codeMask = reader.GetAttribute("codeMask");

			// Loaded profiles replace the existing ones; the default profile is re-added at the
			// end only if none were loaded.
			this._profiles.Clear();

			this._autoActivate = reader.GetAttribute("autoActivate") == "true";
			this._servers.Clear();

			string s = reader.GetAttribute("serverRetries");
			if (s != null)
			{
				this._serverRetries = LicenseChecker.ParseInt32(s);
			}
			else
			{
				this._serverRetries = 0;
			}

			s = reader.GetAttribute("algorithm");
			if (s != null)
			{
				this._codeAlgorithm = (CodeAlgorithm)LicenseChecker.ParseInt32(s);
			}
			else
			{
				this._codeAlgorithm = CodeAlgorithm.NotSet;
			}

			s = reader.GetAttribute("shouldShowForm");
			if (s != null)
			{
				this._shouldShowForm = (FormDisplayMode)LicenseChecker.ParseInt32(s);
			}
			else
			{
				this._shouldShowForm = FormDisplayMode.Default;
			}

			s = reader.GetAttribute("continueDelay");
			if (s != null)
			{
				this._continueDelay = LicenseChecker.ParseInt32(s);
			}
			else
			{
				this._continueDelay = 0;
			}

			this._logoResource = LicenseChecker.URLDecode(reader.GetAttribute("logoResource"));			

			// The base class reads its part after this limit's attributes and before the child
			// elements.
			if (!base.ReadFromXml(reader))
			{
				return false;
			}

			if (!reader.IsEmptyElement)
			{
				// Move to firstchild
				reader.Read();
				// Child elements are handled until the first node that is not a start element,
				// which is the closing tag; the reader then moves past it.
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							case "Profile":
								ActivationProfile newAP = new ActivationProfile();
								// A failed profile, server or child limit stops loading with
								// false, leaving any items already added in place.
								if (!newAP.ReadXml(reader))
								{
									return false;
								}
								this._profiles.Add(newAP);
								break;
							case "Server":
								s = reader.GetAttribute("address");
								if (s == null)
								{
									return false;
								}
								this._servers.AddUri(LicenseChecker.URLDecode(s));
								// Moves past the Server element so the loop sees the next sibling.
								reader.Read();
								break;
							case "Limit":
								if (!this.ReadChildLimit(reader))
								{
									return false;
								}
								break;
							default:
								// Unknown elements are skipped with their content.
								reader.Skip();
								break;
						}
					}
					else
					{
						// Move back to EndElement
						reader.Read();
						break;
					}
				}
			}
			else
			{
				// Move back to EndElement
				reader.Read();
			}

			// Keeps the rule that at least one profile exists, which TryActivate relies on through
			// Profiles[0].
			if (this._profiles.Count == 0)
			{
				this._profiles.Add(new ActivationProfile());
			}
			return true;
		} // of ReadFromXml()

		#endregion

		protected internal override void MakeReadOnly()
		{
			// Both collections are locked along with the limit itself.
			base.MakeReadOnly();
			this._profiles.MakeReadOnly();
			this._servers.MakeReadOnly();
		}

		/// <summary>
		/// Returns the text that tells the user how the software can be activated.
		/// </summary>
		public static string BuildAboutText(ActivationLimit limit, SecureLicenseContext context)
		{
			string transport = null;
			if (limit != null)
			{
				// Manual activation with servers picks a combined "online" text by the contacts
				// available. For example, only an email address gives
				// UI_AboutActivationEmailOnline. With neither contact the transport stays null,
				// and the servers-only branch below is not reached.
				if (limit.CanActivateByCode && !limit.HideManualButton && limit.Servers.Count > 0)
				{
					if (context.LicenseValidator.Email != null && context.LicenseValidator.Phone != null)
					{
						transport = LicenseLog.GetMessage("UI_AboutActivationTelephoneEmailOnline");
					}
					else if (context.LicenseValidator.Email != null)
					{
						transport = LicenseLog.GetMessage("UI_AboutActivationEmailOnline");
					}
				   else if (context.LicenseValidator.Phone != null)
					{
						transport = LicenseLog.GetMessage("UI_AboutActivationTelephoneOnline");
					}
				}
				else if (limit.CanActivateByCode && !limit.HideManualButton )
				{
					if (context.LicenseValidator.Phone != null && context.LicenseValidator.Email != null)
					{
						transport = LicenseLog.GetMessage("UI_AboutActivationTelephoneEmail");
					}
					else if (context.LicenseValidator.Email != null)
					{
						transport = LicenseLog.GetMessage("UI_AboutActivationEmail");
					}
					else if (context.LicenseValidator.Phone != null)
					{
						transport =  LicenseLog.GetMessage("UI_AboutActivationTelephone");
					}
				}
				else if (limit.Servers.Count > 0)
				{
					transport = LicenseLog.GetMessage("UI_AboutActivationOnline");
				}			
			}

			StringBuilder limits = new StringBuilder();
			string immediately = null;
			// Without extendable activation, the text says the product must be activated
			// immediately; otherwise it lists the codes of the extendable child limits.
			if (limit == null || !limit.CanActivateWithExtensions(context))
			{
				limits.Append(LicenseLog.GetMessage("UI_AboutActivationImmediately", context.LicenseValidator.Product));
			}
			else
			{
				immediately = LicenseLog.GetMessage("UI_AboutActivationToActivate", context.LicenseValidator.Product);
				// The divider is M_Or when FindFirstOfType finds no OrLimit in the license, and
				// M_And otherwise.
				string divider = (limit.License.Limits.FindFirstOfType(typeof(OrLimit), true) == null
					  ? LicenseLog.GetMessage("M_Or") : LicenseLog.GetMessage("M_And"));

				foreach (Limit child in limit.Limits.GetAllExtendable())
				{
					IExtendableLimit extendable = (IExtendableLimit)child;
					// The divider goes only between items, so codes A and B give "A", divider,
					// "B", each separated by spaces.
					if (limits.Length > 0)
					{
						limits.Append(' ');
						limits.Append(divider);
						limits.Append(' ');
					}
					limits.Append(extendable.ComputeCode(context));
				}
			}

			// The limit list, the optional "to activate" text and the transport text are combined
			// into one summary message.
			return LicenseLog.GetMessage("UI_AboutActivationRequiredSummary", limits, immediately, transport);
		}

		/// <summary>
		/// Candidates are the profiles whose _kind is ActivationProfileKind.Any or SystemProfile.ProfileKind. The one with the
		/// lowest age among those with _locked false is moved to the front; the others keep their
		/// order.
		/// </summary>
		public ActivationProfileCollection GetCandidateProfiles()
		{
			ActivationProfileCollection candidates = new ActivationProfileCollection();

			ActivationProfile bestProfile = null;
			// Starts at int.MaxValue so any computed age beats it.
			int bestAge = int.MaxValue;

			foreach (ActivationProfile p in this.Profiles)
			{
				if (p._kind == ActivationProfileKind.Any || p._kind == SystemProfile.ProfileKind)
				{
					candidates.Add(p);

					// The first candidate is the default pick. If its _locked is set, bestAge stays at
					// int.MaxValue, so any later candidate with _locked false replaces it. For
					// example, ages 5 and 2 put the second profile first.
					if (bestProfile == null)
					{
						bestProfile = p;
						if (!bestProfile._locked)
						{
							// The age is the result of comparing the stored machine profile with
							// this machine's current one; lower wins, and a strict comparison
							// below keeps the earlier profile on a tie.
							bestAge = SystemProfile.Compare(p._machineProfile, p.GetMachineProfile(), false);
						}
					}
					else if (!p._locked)
					{
						int newAge = SystemProfile.Compare(p._machineProfile, p.GetMachineProfile(), false);
						if (newAge < bestAge)
						{
							bestAge = newAge;
							bestProfile = p;
						}
					}
				}
			}

			if (bestProfile != null)
			{
				// The chosen profile is removed and reinserted at index 0 so callers taking candidates[0]
				// get it.
				candidates.Remove(bestProfile);
				candidates.Insert(0, bestProfile);
			}

			return candidates;
		}
	}
}
