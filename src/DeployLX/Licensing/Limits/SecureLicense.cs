namespace DeployLX.Licensing.Limits {
	using System;
	using System.IO;
	using System.IO.IsolatedStorage;
	using System.ComponentModel;
	using System.Collections;
	using System.Security.Cryptography;
	using System.Security.Principal;
	using System.Security.Permissions;
	using System.Text;
	using System.Threading;
	using System.Web;
	using System.Windows.Forms;
	using System.Runtime.Serialization;
	using System.Runtime.InteropServices;
	using System.Xml;
	
	/// <summary>
	/// Represents a secure license.
	/// </summary>
	[ComVisible(true)]
	[Serializable()]
	sealed internal class SecureLicense : License, ISerializable, IChange {
		internal static readonly Version MinimumVersion = new Version(3, 0);
		
		internal static readonly Version[] SupportedVersions = new Version[] { MinimumVersion };
		public static readonly Version CurrentVersion = MinimumVersion;
		private static Hashtable _cacheEntries = new Hashtable();
		private static readonly byte[] HEADER = new byte[] { 60, 82, 111, 111, 116, 62 };
		private static Hashtable _versions = new Hashtable();
		
		string _licenseFileEncryptedData;
		private bool _needsReSigning = true;
		internal ArrayList pendingChanges;
		private byte[] _encryptionKey;
		private bool _singleFileMode;
		internal bool isLoaded;
		LicenseEventHandler _changed;
		LicenseEventHandler _changedHandler;
		EventHandler _onProcessExit;
		private string _keyName;
		private string _signature;
		internal LicenseFile licenseFile;
		
		Version _version = CurrentVersion;
		
		string _comments;
		string _licenseId = System.Guid.NewGuid().ToString("N");
		
		internal LimitCollection _limits;
		StringCollection _classNames;
		LicenseValuesDictionary _values;
		LicenseValuesDictionary _metaValues;
		LicenseValuesDictionary _editorState = new LicenseValuesDictionary();
		LicenseValuesDictionary _regInfo;

		LicenseResourceCollection _resources;
		string _eulaAddress, _type;
		LicenseAdminMode _reqdAdminOnFirstRun = LicenseAdminMode.Optional;
		bool _isAdminReqd;
		bool _isCurrentUserAdmin;
		bool _allowAuthenticatedWeb = true;
		bool _disallowImpersonationForWeb = true;
		SecureStorageRequirement _secureStorageRequirement = SecureStorageRequirement.Required;
		SerialNumberInfo _serialNumberInfo;
		bool _canUnlock;
		bool _hardFailureIfFormShown = true;
		bool _tagsEncrypted;
		bool _isTemplate;
		
		internal CacheEntry _cacheData;
		bool _isReadOnly;
		long _readOnlyTicks;
		bool _serialNumberChanged;
		bool _ignorePlatformDetection;
		bool _loading;
		bool _importInProgress;
		
		Thread _mutexThread;
		System.Collections.Hashtable _secureStorage;

		event LicenseEventHandler IChange.Changed {
			add {
				lock (this) {
					_changed += value;
				}
			}
			remove {
				lock (this) {
					_changed -= value;
				}
			}
		}

		private void OnChanged(object sender, string propertyName, object element, CollectionChangeAction action) {
			if (_changed != null) {
				ComponentChangedArgs args = new ComponentChangedArgs(propertyName, this, element, action);
				args.Chain.Push(sender);
				this.OnChildChanged(args);
			}
		}

		private void OnChanged(string propertyName) {
			if (_changed != null) {
				ComponentChangedArgs args = new ComponentChangedArgs(propertyName, this);
				this.OnChildChanged(args);
			}
		}

		private void OnChildChanged(ComponentChangedArgs e) {
			// Changes made while decrypted content is imported are neither recorded nor reported.
			if (_importInProgress) return;
			// During loading or while changes are pending, every change invalidates the signature
			// and the cached ciphertext.
			if (_loading || (pendingChanges != null && pendingChanges.Count > 0)) {
				_needsReSigning = true;
				_licenseFileEncryptedData = null;
			}
			else {
				// These properties live outside the signed and encrypted content (outer attributes
				// or Source-only sections), so changing them needs no re-signing.
				switch (e.PropertyName) {
					case "EditorState":
					case "MetaValues":
					case "RegistrationInfo":
					case "Signature":
					case "IsNew":
					case "KeyName":
						break;
					default:
						_needsReSigning = true;
						_licenseFileEncryptedData = null;
						break;
				}
			}
			if (_changed != null) _changed(this, e);
		}

		/// <summary>
		/// Discards the cached encrypted data of this license.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ClearEncryptedData() {
			_licenseFileEncryptedData = null;
		}

		/// <summary>
		/// Creates a new <see cref="SecureLicense" />.
		/// </summary>
		public SecureLicense() {
			this.init();
			_onProcessExit = new EventHandler(this.OnAppDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += _onProcessExit;
			AppDomain.CurrentDomain.ProcessExit += _onProcessExit;
			Application.ApplicationExit += _onProcessExit;
		}
		
		private void init() {
			_limits = new LimitCollection(this, this);
			_limits.BeginUse();
			_limits.Changed += new LicenseStatusHandler(this.OnLimitsChanged);
			
			_values = new LicenseValuesDictionary();
			_values.Changed += new LicenseStatusHandler(this.OnValuesChanged);
			
			_metaValues = new LicenseValuesDictionary();
			_metaValues.Changed += new LicenseStatusHandler(this.OnMetaValuesChanged);
			
			_regInfo = new LicenseValuesDictionary();
			_regInfo.Changed += new LicenseStatusHandler(this.OnRegInfoChanged);
			
			_classNames = new StringCollection();
			_classNames.Changed += new LicenseStatusHandler(this.OnClassesChanged);
			
			_resources = new LicenseResourceCollection();
			_resources.Changed += new LicenseStatusHandler(this.OnResourcesChanged);
			
			_serialNumberInfo = new SerialNumberInfo(this);
			((IChange)_serialNumberInfo).Changed += new LicenseEventHandler(this.OnSerialNumberChanged);
		}

		void OnSerialNumberChanged(object sender, ComponentChangedArgs e) {
			e.Chain.Push(sender);
			this.OnChildChanged(e);
		}

		void OnRegInfoChanged(object sender, CollectionChangeArgs e) {
			this.OnChanged(sender, "RegistrationInfo", e.Element, e.Action);
		}
		
		void OnLimitsChanged(object sender, CollectionChangeArgs e) {
			this.EnsureWritable();
			this.OnChanged(sender, "Limits", e.Element, e.Action);
			this.SubscribeChildChanges(e);
		}
		
		void OnItemChanged(object sender, ComponentChangedArgs e) {
			e.Chain.Push(sender);
			this.OnChildChanged(e);
		}

		void OnMetaValuesChanged(Object sender, CollectionChangeArgs e) {
			this.OnChanged(sender, "MetaValues", e.Element, e.Action);
		}
	
		void OnValuesChanged(Object sender, CollectionChangeArgs e) {
			this.OnChanged(sender, "Values", e.Element, e.Action);
		}
	
		void OnClassesChanged(Object sender, CollectionChangeArgs e) {
			this.OnChanged(sender, "Classes", e.Element, e.Action);
		}
		
		void OnResourcesChanged(object sender, CollectionChangeArgs e) {
			this.EnsureWritable();
			this.OnChanged(sender, "Resources", e.Element, e.Action);
			this.SubscribeChildChanges(e);
		}
		
		/// <summary>
		/// Releases all resources used by this <see cref="License"/>.
		/// </summary>
		public override void Dispose() {
			bool success;
			object syncRoot;
			System.Threading.Monitor.Enter(syncRoot = SecureLicenseProvider.SyncRoot);
			try {
				success = this._limits.EndUse();
				// At process exit, EndUse is repeated until it succeeds so the limits are always
				// disposed.
				if (!success && SecureLicenseProvider.IsProcessExiting) {
					while (!success) {
						success = this._limits.EndUse();
					}
				}
				if (success) {
					_isReadOnly = false;
					_signature = null;
					foreach (Limit lim in _limits) {
						lim.Dispose();
					}
					_limits.Clear();
					
					GC.SuppressFinalize(this);
				}
			}
			finally {
				System.Threading.Monitor.Exit(syncRoot);
			}
			// Single-file mode keeps its shutdown handlers attached after Dispose.
			if (!this._singleFileMode) {
				AppDomain.CurrentDomain.DomainUnload -= _onProcessExit;
				AppDomain.CurrentDomain.ProcessExit -= _onProcessExit;
				Application.ApplicationExit -= _onProcessExit;
			}
		}

		private void OnAppDomainUnload(object sender, EventArgs e) {
			//The AppDomain or Process is shutting down, so detach
			AppDomain.CurrentDomain.DomainUnload -= _onProcessExit;
			AppDomain.CurrentDomain.ProcessExit -= _onProcessExit;
			Application.ApplicationExit -= _onProcessExit;
			object syncRoot;
			System.Threading.Monitor.Enter(syncRoot = SecureLicenseProvider.SyncRoot);
			try {
				// Only a watcher thread blocked in a wait, sleep or join is aborted.
				if (_mutexThread != null && _mutexThread.ThreadState == ThreadState.WaitSleepJoin) {
					_mutexThread.Abort();
				}
			}
			finally {
				System.Threading.Monitor.Exit(syncRoot);
			}
		}

		/// <summary>
		/// Gets or sets the name of the key used to sign the license.
		/// </summary>
		public string KeyName {
			get {return _keyName;}
			set {
				// Encryption is ignored here because the key name is an outer attribute that is
				// readable while the content is still encrypted.
				this.CheckWritable(true);
				if (_keyName != value) {
					_keyName = value;
					this.OnChanged("KeyName");
				}
			}
		}
		
		/// <summary>
		/// Provides the Signature of the license.
		/// </summary>
		public string Signature {
			get {return _signature;}
			set {
				if (_signature != value) {
					_signature = value;
					this.OnChanged("Signature");
					if (_signature != null) this.OnChanged("IsNew");
				}
			}
		}
		
		/// <summary>
		/// Gets or sets the <see cref="Version">Version</see> of the license format.
		/// </summary>
		public Version Version{
			get {return _version;}
			set {
				this.EnsureWritable();
				// Both bounds are currently the same version, so only that version is accepted.
				if (value < MinimumVersion || value > CurrentVersion) throw new SecureLicenseException("E_InvalidVersion", new object[] { CurrentVersion });
				if (_version != value) {
					_version = value;
					this.OnChanged("Version");
				}
			}
		}
		
		/// <summary>
		/// Gets or sets user-defined comments, which are not secured or encrypted.
		/// </summary>
		public string Comments{
			get {return _comments;}
			set {
				this.EnsureWritable();
				if (_comments != value) {
					_comments = value;
					this.OnChanged("Comments");
				}
			}
		}
		
		/// <summary>
		/// Provides access to the <see cref="LicenseFile"/> that this license is a part of (or null).
		/// </summary>
		public LicenseFile FileSource {
			get {return licenseFile;}
		}
			
		/// <summary>
		/// Gets or sets the name of the person or company. This is a shortcut for access to <see cref="RegistrationInfo"/>["Name"].
		/// </summary>
		public string Name { 
			get {return this.RegistrationInfo["Name"];}
			set {this.RegistrationInfo["Name"] = value;}
		}

		/// <summary>
		/// Gets or sets the name of the organization. This is a shortcut for access to <see cref="RegistrationInfo"/>["Organization"].
		/// </summary>
		public string Organization { 
			get {return this.RegistrationInfo["Organization"];}
			set {this.RegistrationInfo["Organization"] = value;}
		}
		
		/// <summary>
		/// Gets or sets the LicenseId of this license, which can be used as a globally unique reference for the 
		/// specifc license.
		/// </summary>
		public string LicenseId { 
			get {return this._licenseId;}
			set {
				this.EnsureWritable();
				if (this._licenseId != value){
					if (value == null) throw new ArgumentNullException("LicenseId", LicenseLog.GetMessage("E_PropertyCannotBeNull", new object[] { "LicenseId" }));
					this._licenseId = value;
					this.OnChanged("LicenseId");
				}
			}
		}
		
		/// <summary>
		/// Gets the text representation of this license.
		/// </summary>
		public override string LicenseKey {
			get {
				if (licenseFile == null) return this.ExportXml();
				return licenseFile.GetLicenseKey();
			}
		}
		
		/// <summary>
		/// Gets the <see cref="LimitCollection"/> for this license.
		/// </summary>
		public LimitCollection Limits { 
			get {
				this.RequireNotEncrypted();
				return _limits;
			}
		}
		
		/// <summary>
		/// Gets the <see cref="StringCollection"/> of accepted classes for this license.
		/// </summary>
		public StringCollection Classes {
			get {return _classNames;}
		}
		
		/// <summary>
		/// Gets the <see cref="LicenseValuesDictionary"/> of all additional values for this license.
		/// These values are encrypted.
		/// </summary>
		public LicenseValuesDictionary Values { 
			get {
				this.RequireNotEncrypted();
				return _values;
			}
		}
		
		/// <summary>
		/// Gets the <see cref="LicenseValuesDictionary"/> of all meta-values for this license. Meta-values are not
		/// encrypted when a license is signed.
		/// </summary>
		public LicenseValuesDictionary MetaValues { 
			get {
				return _metaValues;
			}
		}
		
		/// <summary>
		/// Gets the <see cref="LicenseValuesDictionary"/> of editor state values. For internal use.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public LicenseValuesDictionary EditorStates { 
			get {
				return _editorState;
			}
		}
		
		/// <summary>
		/// Gets the <see cref="LicenseValuesDictionary"/> of all registration info for this license.
		/// </summary>
		public LicenseValuesDictionary RegistrationInfo { 
			get {
				return _regInfo;
			}
		}
		
		/// <summary>
		/// Gets the <see cref="LicenseResourceCollection"/> of this license.
		/// </summary>
		public LicenseResourceCollection Resources { 
			get {
				this.RequireNotEncrypted();
				return _resources;
			}
		}
		
		/// <summary>
		/// Gets or sets the address of the EULA.
		/// </summary>
		public string EulaAddress { 
			get {
				return _eulaAddress;
			}
			set {
				this.EnsureWritable();
				if (_eulaAddress != value) {
					Hashing.CheckAbsoluteUri(value, true);
					_eulaAddress = value;
					this.OnChanged("EulaAddress");
				}
			}
		}
		
		/// <summary>
		/// Gets or sets a string that identifies this type or group.
		/// </summary>
		public string LicenseType { 
			get {
				this.RequireNotEncrypted();
				return _type;
			}
			set {
				this.EnsureWritable();
				if (_type != value) {
					_type = value;
					this.OnChanged("Type");
				}
			}
		}
		
		/// <summary>
		/// Gets or sets whether or not an administrator will need to approve this license on the first run.
		/// </summary>
		public LicenseAdminMode AdminRequirement { 
			get {
				return _reqdAdminOnFirstRun;
			}
			set {
				this.EnsureWritable();
				if (_reqdAdminOnFirstRun != value) {
					_reqdAdminOnFirstRun = value;
					this.OnChanged("RequiredAdminOnFirstRun");
				}
				_reqdAdminOnFirstRun = value;
			}
		}
		
		/// <summary>
		/// Gets or sets whether or not web users will be demanded to have administrative credentials.
		/// </summary>
		public bool DemandCredentialsForWeb { 
			get {
				return _allowAuthenticatedWeb;
			}
			set {
				this.EnsureWritable();
				if (_allowAuthenticatedWeb != value) {
					_allowAuthenticatedWeb = value;
					this.OnChanged("DemandAuthenticationForWeb");
				}
			}
		}
		
		/// <summary>
		/// Gets or sets whether or not impersonation is disallowed for web users.
		/// </summary>
		public bool DisallowImpersonationForWeb { 
			get {
				return _disallowImpersonationForWeb;
			}
			set {
				this.EnsureWritable();
				if (_disallowImpersonationForWeb != value) {
					_disallowImpersonationForWeb = value;
					this.OnChanged("DisallowImpersonationForWeb");
				}
			}
		}
		
		/// <summary>
		/// Determines how secure storage is handled for the license.
		/// </summary>
		public SecureStorageRequirement SecureStorage {
			get {
				this.RequireNotEncrypted();
				return _secureStorageRequirement;
			}
			set {
				this.EnsureWritable();
				if (_secureStorageRequirement != value) {
					_secureStorageRequirement = value;
					this.OnChanged("FailOnNoSecureStorage");
				}
			}
		}
		
		/// <summary>
		/// Gets the <see cref="SerialNumberInfo"/> object of this license's serial number.
		/// </summary>
		public SerialNumberInfo SerialNumber {
			get {
				this.RequireNotEncrypted();
				return _serialNumberInfo;
			}
		}
		
		/// <summary>
		/// Gets or sets the Serial Number that can be used to activate the license.
		/// </summary>
		public string SerialNumberValue {
			get {
				this.RequireNotEncrypted();
				return _serialNumberInfo.Number;
			}
			set {
				_serialNumberInfo.Number = value;
			}
		}

		/// <summary>
		/// Gets or sets whether or not this license can be unlocked with a serial number.
		/// </summary>
		public bool UnlockBySerial { 
			get {
				this.RequireNotEncrypted();
				return _canUnlock;
			}
			set {
				this.EnsureWritable();
				if (_canUnlock != value) {
					_canUnlock = value;
					this.OnChanged("UnlockBySerial");
				}
			}
		}
		
		/// <summary>
		/// Gets or sets whether or not the software fails hard if a form is already shown.
		/// </summary>
		public bool HardFailureIfFormShown { 
			get {return this._hardFailureIfFormShown;}
			set {
				this.EnsureWritable();
				if (this._hardFailureIfFormShown != value) {
					this._hardFailureIfFormShown = value;
					this.OnChanged("HardFailureIfFormShown");
				}
			}
		}
		
		/// <summary>
		/// Gets whether or not the license is still encrypted.
		/// </summary>
		public bool IsEncrypted {
			get {return this._tagsEncrypted;}
		}
		
		/// <summary>
		/// Gets or sets a flag that determines whether or not the license is a template.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool IsTemplate {
			get {
				return this._isTemplate;
			}
			set {
				this.EnsureWritable();
				if (this._isTemplate != value) {
					this._isTemplate = value;
					this.OnChanged("IsTemplate");
				}
			}
		}
		
		/// <summary>
		/// Gets the cached values kept for this license.
		/// </summary>
		public Hashtable SessionStore {
			get {
				if (this._cacheData == null) {
					// Entries are keyed by LicenseId, so license objects with the same id share
					// one store.
					CacheEntry data = SecureLicense._cacheEntries[this._licenseId] as CacheEntry;
					if (data == null) {
						data = new CacheEntry();
						SecureLicense._cacheEntries[this._licenseId] = data;
						// Once there are more than 20 entries, entries idle longer than the
						// timeout are evicted.
						if (SecureLicense._cacheEntries.Count > 20) {
							// The timeout is 60 minutes, or the web session timeout when that is
							// longer. If reading the session fails, 60 is kept.
							int timeout = 60;
							try {
								if (LicenseChecker.IsWeb && HttpContext.Current.Session.Timeout > timeout) timeout = HttpContext.Current.Session.Timeout;
							}
							catch {}
							ArrayList expired = new ArrayList();
							foreach (DictionaryEntry entry in SecureLicense._cacheEntries) {
								if (((CacheEntry)entry.Value).LastAccess.AddMinutes(timeout) < DateTime.UtcNow) expired.Add(entry.Key);
							}
							foreach (object o in expired) SecureLicense._cacheEntries.Remove(o);
						}
					}
					this._cacheData = data;
				}
				this._cacheData.LastAccess = DateTime.UtcNow;
				if (!ArgumentGuard.HasReadPermission(typeof(Limit)) && !ArgumentGuard.CanWritePermission()) {
					this._signature = null;
					return null;
				}
				return this._cacheData.Table;
			}
		}
		
		/// <summary>
		/// Gets whether or not the license was read from a local file.
		/// </summary>
		public bool HasLicenseFile {
			get {return this.licenseFile != null && this.licenseFile.IsLocal;}
		}
		
		/// <summary>
		/// Gets whether or not the license is read-only.
		/// </summary>
		public bool IsReadOnly {
			get {return this._isReadOnly;}
		}
		
		/// <summary>
		/// Gets whether or not the license has no signature.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool IsUnsigned {
			get {
				return this._signature == null;
			}
		}
		
		/// <summary>
		/// Gets whether or not this license contains a <see cref="TrialLimit"/>.
		/// </summary>
		public bool HasTrialLimit {
			get {
				return this.Limits.FindFirstOfType(typeof(TrialLimit), true) != null;
			}
		}
		
		/// <summary>
		/// Gets whether or not this license contains an <see cref="UpgradeLimit"/>.
		/// </summary>
		public bool HasUpgradeLimit {
			get {
				return this.Limits.FindFirstOfType(typeof(UpgradeLimit), true) != null;
			}
		}
		
		/// <summary>
		/// Gets whether or not this license has been unlocked with a serial number.
		/// </summary>
		public bool IsSerialValid {
			get {
				this.RequireNotEncrypted();
				// The default serial number counts as not unlocked.
				return this.UnlockBySerial && this.SerialNumberValue != null && this.SerialNumberValue != this.SerialNumber.DefaultNumber;
			}
		}

		/// <summary>
		/// Gets whether or not this license has been unlocked with a changed serial number.
		/// </summary>
		public bool NeedsSerialSave {
			get {
				return this.IsSerialValid && this._serialNumberChanged;
			}
		}
		
		/// <summary>
		/// Gets whether or not any activation limit of this license has profile codes.
		/// </summary>
		public bool IsActivated {
			get {
				Limit[] ls = this.Limits.GetLimitsOfType(typeof(ActivationLimit), true);
				if (ls == null || ls.Length == 0) return false;
				ActivationLimit eLimit;
				foreach (Limit lim in ls) {
					eLimit = (ActivationLimit)lim;
					if (eLimit.HasProfileCodes) return true;
				}
				return false;
			}
		}
		
		/// <summary>
		/// Gets whether or not this license contains an ActivationLimit.
		/// </summary>
		public bool HasActivationLimit {
			get {
				return this.Limits.GetLimitByType(typeof(ActivationLimit)) != null;
			}
		}
		
		/// <summary>
		/// Gets or sets whether or not the license is treated as a template.
		/// </summary>
		public bool ForcedTemplate {
			get {
				return this._ignorePlatformDetection || this._isTemplate;
			}
			set {
				this._ignorePlatformDetection = value;
			}
		}
		
		/// <summary>
		/// Gets whether or not any registration limit of this license has been registered.
		/// </summary>
		public bool IsRegistered {
			get {
				Limit[] ls = this.Limits.GetLimitsOfType(typeof(RegistrationLimit), true);
				if (ls == null) return false;
				foreach (Limit lim in ls) {
					if (((RegistrationLimit)lim).IsRegistered) return true;
				}
				return false;
			}
		}
		
		/// <summary>
		/// Gets the first <see cref="ActivationLimit"/> of this license (or null).
		/// </summary>
		public ActivationLimit Activator {
			get {return this.Limits.FindFirstOfType(typeof(ActivationLimit), true) as ActivationLimit;}
		}
		
		/// <summary>
		/// Gets the registration values of this license (name, organization, email).
		/// </summary>
		public LicenseValuesDictionary Attributes {
			get {return this._regInfo;}
		}
		
		/// <summary>
		/// Gets the issuer of this license: the key that signed it.
		/// </summary>
		public LicenseIssuer Issuer {
			get {return new LicenseIssuer(this._keyName);}
		}
		
		/// <summary>
		/// Gets the name of this license: its type, or its LicenseId when it has none.
		/// </summary>
		public string Description {
			get {return this._type == null || this._type.Trim().Length == 0 ? this._licenseId : this._type;}
		}
		
		/// <summary>
		/// Gets the prefix that the serial numbers of this license start with.
		/// </summary>
		public string Prefix {
			get {return this._serialNumberInfo._prefix;}
		}
		
		/// <summary>
		/// Gets whether or not this license has been unlocked with a serial number, which carries the prefix.
		/// </summary>
		public bool PrefixChecked {
			get {return !this._tagsEncrypted && this.IsSerialValid;}
		}
		
		/// <summary>
		/// Gets whether or not this license is a demo, that is a trial license.
		/// </summary>
		public bool IsDemo {
			get {return this.HasTrialLimit;}
		}
		
		/// <summary>
		/// Gets whether or not this license is a full (not a trial) license.
		/// </summary>
		public bool Full_Version {
			get {return !this.IsDemo;}
		}
		
		/// <summary>
		/// Gets whether or not the signature of this license has been withdrawn.
		/// </summary>
		public bool IsRevoked {
			get {return this._signature == null;}
		}
		
		/// <summary>
		/// Gets whether or not this license is a signed full license that has been validated.
		/// </summary>
		public bool Valid {
			get {return this.Full_Version && !this.IsRevoked && this._readOnlyTicks != 0;}
		}
		
		/// <summary>
		/// Gets whether or not this license must still be activated on this machine.
		/// </summary>
		public bool IsInGracePeriod {
			get {return this.HasActivationLimit && !this.IsActivated;}
		}
		
		/// <summary>
		/// Gets the time left on the first time limit of this license (zero without one).
		/// </summary>
		public TimeSpan RemainingTime {
			get {
				TimeLimitMonitor monitor = this.GetTimeInfo();
				return monitor == null ? TimeSpan.Zero : monitor.RemainingTime;
			}
		}
		
		/// <summary>
		/// Gets whether or not this license is not part of a <see cref="LicenseFile"/>.
		/// </summary>
		public bool IsTransient {
			get {return this.licenseFile == null;}
		}
		
		/// <summary>
		/// Gets or sets the invoice of this license, kept with the meta-values.
		/// </summary>
		public string Invoice {
			get {return this._metaValues["Invoice"];}
			set {this._metaValues["Invoice"] = value;}
		}
		
		/// <summary>
		/// Returns this license when it is a demo, otherwise null.
		/// </summary>
		public SecureLicense GetDemoLicense() {
			return this.IsDemo ? this : null;
		}
		
		/// <summary>
		/// Decrypts this license with the given key.
		/// </summary>
		public void SetEncryptionKey(byte[] key) {
			this.Decrypt(key);
		}
		
		internal void OnReadOnlyObjectModified(CollectionChangeArgs e) {
			this.EnsureWritable();
		}
		
		internal ValidationResult Validate(SecureLicenseContext context) {
			this.RequireNotEncrypted();
			// While validating, every change marks the license for re-signing (see
			// OnChildChanged).
			this._loading = true;
			string oldSerialNumber = null;
			bool tag = this.SerialNumber.IsTag;
			bool success = false;
			try {
				if (this._limits.License == null) this._limits.License = this;
				oldSerialNumber = this._serialNumberInfo.Number;
				if (this._canUnlock) {
					// A new serial is searched for when a new one is requested, when none is set,
					// or when the current one is only a tag.
					if (context.LicenseConfig.ForceRefresh || this._serialNumberInfo.Number == null || this._serialNumberInfo.IsTag) {
						string foundSerialNumber = null;
						string[] possibles = new string[] { context.LicenseConfig.Values["serialNumber"] };
						if (possibles != null) {
							foreach (String serialNumber in possibles) {
								// The current number is skipped unless it is a tag, so a request
								// for a new serial cannot accept the old one again.
								if (serialNumber != null && (this._serialNumberInfo.IsTag || serialNumber != this._serialNumberInfo.Number) && this.ValidateSerialNumber(context, serialNumber) == ValidationResult.Valid) {
									foundSerialNumber = serialNumber;
									success = true;
									break;
								}
							}
						}
						// Falls back to developer-mode serials for the licensed assembly, then for
						// the validator's assembly name.
						if (foundSerialNumber == null) {
							possibles = DeveloperMode.FindSerialNumbers(context.LicensedType.Assembly.GetName().Name);
							if (possibles == null && context.LicenseValidator.AssemblyName != null) possibles = DeveloperMode.FindSerialNumbers(context.LicenseValidator.AssemblyName);
							if (possibles != null) {
								foreach (string serialNumber in possibles) {
									if (serialNumber != null && (this._serialNumberInfo.IsTag || serialNumber != this._serialNumberInfo.Number) && this.ValidateSerialNumber(context, serialNumber) == ValidationResult.Valid) {
										foundSerialNumber = serialNumber;
										success = true;
										break;
									}
								}
							}
						}

						if (foundSerialNumber == null || foundSerialNumber.Length == 0) {
							// No second error is raised when a candidate already failed as
							// E_InvalidSerialNumber.
							if (context.LastRecord == null || context.LastRecord.ErrorCode != "E_InvalidSerialNumber") {
								return context.RaiseError(context.LicenseConfig.ForceRefresh ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumber", this, null, ErrorSeverity.Low, new object[0]);
							}
							return ValidationResult.Invalid;
						}
						if (this._serialNumberInfo.Number != foundSerialNumber) {
							this._serialNumberInfo.Number = foundSerialNumber;
							this._serialNumberInfo.IsTag = success;
							this._serialNumberChanged = true;
						}
					}
					else {
						if (this._serialNumberInfo.Number == null) {
							return context.RaiseError("E_MissingSerialNumber", this, null, ErrorSeverity.Low, new object[0]);
						}
						
						ValidationResult result = this.ValidateSerialNumber(context, this._serialNumberInfo.Number);
						if (result != ValidationResult.Valid) {
							return result;
						}
					}
				}
				if (!this.IsComponentAllowed(context.LicensedType.FullName)) {
					return context.RaiseMessage("E_NoComponentInLicense", this, new object[] { context.LicensedType });
				}
				ValidationResult ret = this._limits.Validate(context);
				// Validation fails unless the license is signed and has been made read-only. A
				// serial found during this call is rolled back first.
				if (this._signature == null || this._readOnlyTicks == 0) {
					if (_serialNumberInfo.Number != oldSerialNumber) {
						_serialNumberInfo.Number = oldSerialNumber;
						_serialNumberInfo.IsTag = tag;
					}
					return ValidationResult.Invalid;
				}
				// After a successful activation, other licenses in the same file that can be
				// unlocked are deactivated, and this one is marked for re-signing.
				if (context.ExtraValues["SuccessActivation"] != null && ret == ValidationResult.Valid) {
					foreach (SecureLicense fileLicense in this.FileSource.Licenses) {
						if (context.UnlockLicense(fileLicense) && fileLicense != this) {
							fileLicense.Deactivate(false);
						}
					}
					this._needsReSigning = true;
				}
				else if (ret == ValidationResult.Invalid || ret == ValidationResult.Canceled) {
					// On failure or cancel, the number goes back to what it was before the search.
					if (_serialNumberInfo.Number != oldSerialNumber) {
						_serialNumberInfo.Number = oldSerialNumber;
					}
				}
				return ret;
			}
			finally {
				this._loading = false;
			}
		}
		
		private ValidationResult ValidateSerialNumber(SecureLicenseContext context, string serialNumber) {
			// The out parameters overwrite the stored seed and key before the range checks below.
			// A rejected serial therefore still leaves its parsed seed and key behind.
			if (!context.TryParseSerialCode(serialNumber, this._serialNumberInfo, out this._serialNumberInfo._seed, out _encryptionKey))  {
				return context.RaiseMessage("E_InvalidSerialNumber", this, new object[] { serialNumber });
			}
			
			// The seed must lie in [MinSeed, MaxSeed] and fall on a SeedStep boundary. For
			// example, with MinSeed 100, SeedStep 5 and MaxSeed 200, seed 105 passes and 107
			// fails.
			if (this._serialNumberInfo._seed < this._serialNumberInfo.MinSeed || this._serialNumberInfo._seed > this._serialNumberInfo.MaxSeed || (this._serialNumberInfo._seed - this._serialNumberInfo.MinSeed) % this._serialNumberInfo.SeedStep != 0) {
				return context.RaiseMessage("E_InvalidSerialNumber", this, new object[] { serialNumber });
			}
			byte[] mode = _encryptionKey;
			if (mode != null) {
				// Byte 0 of the key holds flags (see HasFlag). After it, each 4-byte group
				// starting at offset 1 that is not all zero must be accepted by the limit it
				// points to.
				for (int i = 1; i < mode.Length; i += 4) {
					if (mode[i] != 0 || mode[i + 1] != 0 || mode[i + 2] != 0 || mode[i + 3] != 0) {
						// The limit index is the top five bits of the group's last byte. For
						// example, 0x28 >> 3 selects limit 5.
						Limit limit = this.Limits.GetAt(mode[i + 3] >> 3);
						if (limit is IExtendableLimit) {
							if (!((IExtendableLimit)limit).TryExtendWithCode(context, serialNumber, i)) return context.RaiseMessage("E_CouldNotInitializeFromSerialNumber", this, new object[0]);
						}
						else return context.RaiseMessage("E_CouldNotInitializeFromSerialNumber", this, new object[0]);
					}
				}
			}
			if (serialNumber != this._serialNumberInfo.Number) this._serialNumberChanged = true;
			return ValidationResult.Valid;
		}
		
		private ImpersonationScope AdminRequired(SecureLicenseContext context){
			ImpersonationScope scope = new ImpersonationScope();
			
			// Optional never checks admin rights. Required checks everywhere, and other modes
			// check only outside the web.
			if (this._reqdAdminOnFirstRun != LicenseAdminMode.Optional){
				if (this._reqdAdminOnFirstRun == LicenseAdminMode.Required || !LicenseChecker.IsWeb) {
					this._isAdminReqd = true;
					WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
					WindowsPrincipal currentPrincipal = new WindowsPrincipal(currentIdentity);
					this._isCurrentUserAdmin = currentPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
				
					if ( this.IsVersionRegistered (true) == null ) {
						if (context.IsWebRequest || context.IsWebService) {
							if (this._allowAuthenticatedWeb) {
								HttpContext webContext = context.GetHttpContext();
								if (webContext != null) {
									bool webIsCurrentUser = false;
									if (webContext.User != null) {
										WindowsIdentity webIdentity = null;
										try {
											webIdentity = WindowsIdentity.GetCurrent();
											webIsCurrentUser = 0 == String.Compare(webContext.User.Identity.Name, webIdentity.Name);
										}
										finally {
											if (webIdentity != null) webIdentity.Dispose();
										}
									}
									if (webContext.User != null && webContext.User is WindowsPrincipal) {
										currentPrincipal = webContext.User as WindowsPrincipal;
										if (currentPrincipal.IsInRole(WindowsBuiltInRole.Administrator)) {
											currentIdentity = currentPrincipal.Identity as WindowsIdentity;
											if (currentIdentity != null) {
												scope.impersonationContext = currentIdentity.Impersonate();
											}
											this._isCurrentUserAdmin = true;
										}
									}
									// A web request that did not get an administrator to
									// impersonate is ended with status 401.
									if (scope.impersonationContext == null) {
										webContext.Response.Status = "401 " +  LicenseLog.GetMessage("E_AdminRequiredFirstRun", new object[0]);
										webContext.Response.End();
									}
									else {
										if (!this._isCurrentUserAdmin && this._disallowImpersonationForWeb) {
											if (webIsCurrentUser) {
												context.RaiseError("E_WebImpersonationNotAllowed", this, null, ErrorSeverity.High, new object[0]);
												webContext.Response.Status = "403 " + LicenseLog.GetMessage("E_WebImpersonationNotAllowed", new object[0]);
												webContext.Response.End();
											}
										}
									}
								}
							}
						}
						else if (!context.IsServiceRequest && !context.HasWarnings) {
							context.HasWarnings = true;
							if (!scope.IsImpersonating) context.IsSealed = true;
							this._isCurrentUserAdmin = true;
						}
						// Null means no impersonation is in effect. Otherwise the caller receives
						// the scope holding the impersonation.
						if (!scope.IsImpersonating) {
							return null;
						}
						
						this.IsVersionRegistered (true);

						if (!Directory.Exists(DeveloperMode.StorageFolder)) Directory.CreateDirectory(DeveloperMode.StorageFolder);
						LicenseChecker.SecureDirectory(DeveloperMode.StorageFolder);
					}
				}
			}
			return scope;
		}
		
		/// <summary>
		/// Sets the current serial number to the newly specified value if it is valid.
		/// </summary>
		/// <returns>True if the serial number is valid, false otherwise.</returns>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool TrySetSerialNumber(SecureLicenseContext context, string serialNumber) {
			this.RequireNotEncrypted();
			if (!this._canUnlock) return false;
			if (serialNumber == null || serialNumber.Trim().Length == 0) return false;
			// Re-setting the current number only re-parses it. Seed range and limit checks are not
			// repeated.
			if (serialNumber == this._serialNumberInfo.Number) {
				int seedDummy;
				byte[] keyDummy;
				return context.TryParseSerialCode(serialNumber, this._serialNumberInfo, out seedDummy, out keyDummy);
			}
			if (this.ValidateSerialNumber(context, serialNumber) == ValidationResult.Valid) {
				this._serialNumberInfo.Number = serialNumber;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Deactivates any activation limits contained in this license.
		/// </summary>
		public void Deactivate(bool removeFromFile) {
			if (this.UnlockBySerial) this.SerialNumberValue = null;
			Limit[] activationLimits = this.Limits.GetLimitsOfType(typeof(ActivationLimit), true);
			ActivationLimit eLimit;
			if (activationLimits != null) {
				foreach (Limit lim in activationLimits) {
					eLimit = (ActivationLimit)lim;
					eLimit.ClearActivationState();
				}
			}
			// The copy of this license in the file on disk, matched by LicenseId, is deactivated
			// as well.
			if (this.FileSource.FileName != null && System.IO.File.Exists(this.FileSource.FileName)) {
				LicenseFile file = new LicenseFile(this.FileSource.FileName, false);
				SecureLicense eLicense = file.Licenses[_licenseId];
				if (eLicense != null) {
					eLicense.Deactivate(removeFromFile);
				}
			}
			// Saving rewrites the file so the cleared activation state is kept.
			if (removeFromFile) {
				this.FileSource.SaveTo(this.FileSource.Location, true, LicenseXml.Source, true);
			}
		}
		
		internal void LoadFromXml(XmlReader reader, byte[] key) {
			ArgumentGuard.NotNull(reader, "reader");
			this.EnsureWritable();
			try {
				reader.MoveToContent();
				string version = reader.GetAttribute("version");
				if (version == null) throw new SecureLicenseException("E_InvalidVersion");
				_version = new Version(version);
				// Only the lower bound is checked on load. The Version setter also rejects
				// anything above CurrentVersion.
				if (_version < MinimumVersion) throw new SecureLicenseException("E_InvalidVersion");
				this._signature = reader.GetAttribute("signature");
				this._keyName = reader.GetAttribute("keyName");
				_licenseId = reader.GetAttribute("licenseId");
				reader.Read();
				reader.MoveToContent();
				while (!reader.EOF) {
					reader.MoveToContent();
					if (reader.IsStartElement()) {
						switch(reader.Name) {
							// The ciphertext is kept whether or not it can be decrypted. Without a
							// key the license stays encrypted and reading moves on.
							case "Data":
								this._licenseFileEncryptedData = reader.ReadElementString();
								this._tagsEncrypted = true;
								if (key == null) {
									reader.Read();
									continue;
								}
								XmlReader innerReader = this.getInnerReader(key);
								if (innerReader != null) {
									this._tagsEncrypted = false;
									if (!this.ReadFromTag(innerReader)) throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal, new object[0]);
								}
								innerReader.Close();
								continue;
							case "Class":
								string className = reader.GetAttribute("name");
								if (className != null && className.Length > 0) {
									this._classNames.Add(className);
								}
								reader.Skip();
								continue;
							case "MetaValues":
								this._metaValues.ReadXml(reader);
								continue;
							case "EditorState":
								this._editorState.ReadXml(reader);
								continue;
							case "RegistrationInfo":
								this._regInfo.ReadXml(reader);
								continue;
							// A following License element belongs to the next license, so reading
							// stops there.
							case "License":
								this._needsReSigning = false;
								return;
							// Any other tag means the content is not encrypted and is read inline.
							default:
								this._tagsEncrypted = false;
								this._needsReSigning = false;
								if (this.ReadFromTag(reader)) return;
								throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal, new object[0]);
						}
					}
					reader.Read();
					break;
				}
				this._needsReSigning = false;
			}
			catch (Exception ex) {
				// Every failure is reported as E_InvalidLicenseFile, with the cause attached. An
				// existing E_InvalidLicenseFile is rethrown unchanged.
				SecureLicenseException sle = ex as SecureLicenseException;
				if (sle != null && sle.ErrorId == "E_InvalidLicenseFile") throw;
				throw new SecureLicenseException("E_InvalidLicenseFile", ex, ErrorSeverity.Normal, new object[0]);
			}
		}
		
		private XmlReader getInnerReader(byte[] key) {
			if (key != null) {
				// Stored layout after StretchInPlace is undone: byte 0 is a marker, bytes 1 to 16
				// are the IV, and the rest is ciphertext. The write path applies the same
				// StretchInPlace call after assembling the buffer, so the two calls must stay
				// paired for the IV to land at offset 1.
				byte[] valBuffer = Convert.FromBase64String(this._licenseFileEncryptedData);
				Hashing.StretchInPlace(valBuffer);
				byte[] iv = new byte[16];
				Buffer.BlockCopy(valBuffer, 1, iv, 0, 16);
				using (Rijndael rij = new RijndaelManaged()) {
					rij.IV = iv;
					rij.Key = key;
					// Skips the 17 header bytes. For a 129-byte buffer, 112 bytes of ciphertext
					// are decrypted.
					valBuffer = rij.CreateDecryptor().TransformFinalBlock(valBuffer, 17, valBuffer.Length - 16 - 1);
				}
				// A plaintext that doesn't start with HEADER is treated as a wrong key, and null
				// is returned instead of a reader. Buffers no longer than HEADER skip this test.
				if (valBuffer.Length > HEADER.Length) {
					for (int i = 0; i < HEADER.Length; i++) {
						if (valBuffer[i] != HEADER[i]) return null;
					}
				}
				XmlTextReader ret = new XmlTextReader(new MemoryStream(valBuffer, 0, valBuffer.Length, false, false));
				// No resolver is set, so the decrypted XML cannot pull in external entities.
				ret.XmlResolver = null;
				ret.MoveToContent();
				// Steps past the wrapping root element, so ReadFromTag starts at the first child
				// tag.
				ret.Read();
				return ret;
			}
			return null;
		}
		
		private bool ReadFromTag(XmlReader reader) {
			// Fields are reset to their defaults first, because the writer omits default-valued
			// attributes and their absence must read back as the default.
			_values.ClearWithoutNotify();
			this._serialNumberInfo.Clear();
			this._limits.Clear();
			this._eulaAddress = null;
			this._type = null;
			this._comments = null;
			this._reqdAdminOnFirstRun = LicenseAdminMode.Optional;
			this._allowAuthenticatedWeb = true;
			this._secureStorageRequirement = SecureStorageRequirement.Required;
			this._isTemplate = false;
			this._canUnlock = false;
			reader.MoveToContent();
			string temp;
			int startDepth = reader.Depth;
			while (!reader.EOF) {
				reader.MoveToContent();
				if (reader.IsStartElement()) {
					switch(reader.Name) {
						case "SerialNumber":
							if (this._serialNumberInfo.ReadXml(reader)) break;
							return false;
						case "Properties":
							this._eulaAddress = LicenseChecker.NullIfEmpty(reader.GetAttribute("eulaAddress"));
							this._type = reader.GetAttribute("type");
							temp = reader.GetAttribute("requireAdmin");
							if (temp != null) this._reqdAdminOnFirstRun = (LicenseAdminMode)LicenseChecker.ParseInt32(temp);
							this._allowAuthenticatedWeb = reader.GetAttribute("demandCredentials") != "false";
							this._disallowImpersonationForWeb = reader.GetAttribute("disallowImpersonation") != "false";
							temp = reader.GetAttribute("secureStorageRequirement");
							if (temp != null) this._secureStorageRequirement = (SecureStorageRequirement)LicenseChecker.ParseInt32(temp);
							this._canUnlock = reader.GetAttribute("canUnlock") == "true";
							this._isTemplate = reader.GetAttribute("isTemplate") == "true";
							this._hardFailureIfFormShown = reader.GetAttribute("hardFailureIfFormShown") != "false";
							reader.Skip();
							break;
						case "Class":
							temp = reader.GetAttribute("name");
							if (temp != null && temp.Length > 0) {
								this._classNames.Add(temp);
							}
							reader.Skip();
							break;
						case "Comments":
							this._comments = reader.ReadElementString();
							break;
						case "Values":
							this._values.ReadXml(reader);
							break;
						case "EditorState":
							this._editorState.ReadXml(reader);
							break;
						case "MetaValues":
							this._metaValues.ReadXml(reader);
							break;
						case "RegistrationInfo":
							this._regInfo.ReadXml(reader);
							break;
						case "Resources":
							this._resources.LoadFromXml(reader);
							break;
						case "Limit":
							Limit limit = Limit.ReadLimitElement(reader, this);
							if (limit != null) {
								this._limits.Add(limit);
								break;
							}
							else return false;
						default:
							reader.Read();
							break;
					}
				}
				else {
					reader.Read();
					// An end tag at or above the starting depth ends this license's content.
					if (reader.Depth <= startDepth) break;
				}
			}
			this._needsReSigning = false;
			return true;
		}
		
		/// <summary>
		/// Decrypts this license with the given key.
		/// </summary>
		public bool Decrypt(byte[] key) {
			// Returns false instead of throwing when decryption fails with a
			// CryptographicException.
			return this.TryDecrypt(key, false);
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool TryDecrypt(byte[] key, bool wantsException) {
			if (key == null) {
				// With no key, the result only reports whether the license is already decrypted.
				return !this._tagsEncrypted;
			}
			if (this._tagsEncrypted) {
				try {
					if (this._licenseFileEncryptedData == null) {
						return false;
					}
					XmlReader innerReader = getInnerReader(key);
					if (innerReader != null) {
						_importInProgress = true;
						try {
							if (this.ReadFromTag(innerReader)) {
								this._tagsEncrypted = false;
								return true;
							}
						}
						finally {
							_importInProgress = false;
						}
						return false;
					}
					return false;
				}
				catch (CryptographicException) {
					if (wantsException) throw;
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Writes this license to an XmlWriter.
		/// </summary>
		public bool WriteXml(XmlWriter writer, LicenseXml style, byte[] key) {
			ArgumentGuard.NotNull(writer, "writer");
			if (style != LicenseXml.Source && this._tagsEncrypted && key != null) {
				this.Decrypt(key);
			}
			writer.WriteStartElement("License");
			writer.WriteAttributeString("version", this._version.ToString());
			if (style == LicenseXml.Source && this._keyName != null && this._keyName.Length > 0) {
				writer.WriteAttributeString("keyName", this._keyName);
			}
			if (this._licenseId == null) this._licenseId = System.Guid.NewGuid().ToString("N");
			writer.WriteAttributeString("licenseId", this._licenseId);
			if (style == LicenseXml.Source && this._signature != null) writer.WriteAttributeString("signature", this._signature);
			if (!this._tagsEncrypted) {
				StringWriter xwWriter = null;
				XmlWriter innerWriter;
				// In Source style with a key, the protected fields are collected in an indented
				// inner document and later encrypted into Data. In every other case they go
				// straight to the output unencrypted.
				if (style == LicenseXml.Source && key != null) {
					xwWriter = new StringWriter();
					XmlTextWriter xtwWriter = new XmlTextWriter(xwWriter);
					xtwWriter.Formatting = Formatting.Indented;
					xtwWriter.Indentation = 1;
					xtwWriter.IndentChar = '\t';
					innerWriter = xtwWriter;
					innerWriter.WriteStartElement("Root");
				}
				else innerWriter = writer;

				// Without a key, cached ciphertext from the file is written back as-is rather than
				// writing the decrypted fields in plain text.
				if (this._licenseFileEncryptedData != null && key == null) {
					writer.WriteStartElement("Data");
					writer.WriteString(this._licenseFileEncryptedData);
					writer.WriteEndElement();
				}
				else {
					// Attributes are written only when they differ from their defaults.
					// ReadFromTag treats a missing attribute as the default, so both sides must
					// change together.
					innerWriter.WriteStartElement("Properties");
					if (this._isTemplate) innerWriter.WriteAttributeString("isTemplate", "true");
					if (this._canUnlock) innerWriter.WriteAttributeString("canUnlock", "true");
					if (this._type != null && this._type.Length > 0) innerWriter.WriteAttributeString("type", this._type);
					if (this._hardFailureIfFormShown == false) innerWriter.WriteAttributeString("hardFailureIfFormShown", "false");
					if (this._eulaAddress != null) innerWriter.WriteAttributeString("eulaAddress", LicenseChecker.NormalizeWhitespace(this._eulaAddress));
					if (this._reqdAdminOnFirstRun != LicenseAdminMode.Optional) innerWriter.WriteAttributeString("requireAdmin", ((int)this._reqdAdminOnFirstRun).ToString());
					if (this._allowAuthenticatedWeb == false) innerWriter.WriteAttributeString("demandCredentials", "false");
					if (this._disallowImpersonationForWeb == false) innerWriter.WriteAttributeString("disallowImpersonation", "false");
					if (this._secureStorageRequirement != SecureStorageRequirement.Required) innerWriter.WriteAttributeString("secureStorageRequirement", ((int)this._secureStorageRequirement).ToString());
					innerWriter.WriteEndElement();

					this._serialNumberInfo.WriteXml(innerWriter, style);

					foreach (Limit limit in this._limits) {
						if (!limit.WriteXml(innerWriter, style)) return false;
					}

					this._values.WriteXml(innerWriter, "Values");
					
					if (this._comments != null && this._comments.Length > 0) {
						innerWriter.WriteStartElement("Comments");
						innerWriter.WriteCData(this._comments);
						innerWriter.WriteEndElement();
					}

					this._resources.SaveToXml(innerWriter, style);
					// The Data element is produced only when content went to the separate string
					// writer, which happens in Source style with a key.
					if (writer != innerWriter) {
						innerWriter.WriteEndElement();
						if (this._needsReSigning && key == null) throw new SecureLicenseException("E_CannotSaveEncryptedWithoutKey");
						string data = xwWriter.ToString();
						// Re-encrypts only when content changed or nothing is cached. Otherwise
						// the cached ciphertext is written again, so an unchanged license produces
						// the same Data text and its signature still matches.
						if (this._needsReSigning || this._licenseFileEncryptedData == null) {
							if (key != null) {
								byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
								using (Rijndael rij = new RijndaelManaged()) {
									rij.Key = key;
									rij.GenerateIV();
									using (MemoryStream encryptedBytes = new MemoryStream()) {
										dataBytes = rij.CreateEncryptor().TransformFinalBlock(dataBytes, 0, dataBytes.Length);
										byte[] iv = rij.IV;
										rij.Clear();
										// The marker byte and the 16-byte IV go in front of the
										// ciphertext. getInnerReader depends on this exact layout.
										// With a 100-byte plaintext, padding gives 112 bytes of
										// ciphertext and 129 bytes in total.
										encryptedBytes.WriteByte(255);
										encryptedBytes.Write(iv, 0, iv.Length);
										encryptedBytes.Write(dataBytes, 0, dataBytes.Length);
										dataBytes = encryptedBytes.ToArray();
										// Runs over the whole buffer, including the marker and IV,
										// after it is assembled. Reading applies the same step
										// before splitting.
										Hashing.StretchInPlace(dataBytes);
									}
								}
								string base64Data = Convert.ToBase64String(dataBytes);
								StringBuilder sb = new StringBuilder(base64Data.Length);
								// Breaks the base64 text into 80-character lines indented inside
								// the Data element. 129 bytes give 172 characters, which become
								// lines of 80, 80 and 12.
								for (int j = 0; j < base64Data.Length; j+= 80) {
									sb.Append("\r\n\t\t\t");
									sb.Append(base64Data, j, Math.Min(base64Data.Length - j, 80));
								}
								sb.Append("\r\n\t\t");

								this._licenseFileEncryptedData = sb.ToString();
								this._needsReSigning = false;
							}
						}
						writer.WriteStartElement("Data");
						writer.WriteString(this._licenseFileEncryptedData);
						writer.WriteEndElement();
					}
				}
			}
			else {
				writer.WriteStartElement("Data");
				writer.WriteString(this._licenseFileEncryptedData);
				writer.WriteEndElement();
			}
			foreach (string item in this._classNames) {
				writer.WriteStartElement("Class");
				writer.WriteAttributeString("name", item);
				writer.WriteEndElement();
			}
			if (style == LicenseXml.Source) {
				this._metaValues.WriteXml(writer, "MetaValues");
				this._regInfo.WriteXml(writer, "RegistrationInfo");
				this._editorState.WriteXml(writer, "EditorState");
			}
			writer.WriteEndElement();
			// Cached ciphertext that no longer matches the fields is dropped so a later write
			// cannot reuse it.
			if (this._needsReSigning) this._licenseFileEncryptedData = null;
			// Embedded output does not clear the flag, so the next Source save still re-encrypts.
			if (style != LicenseXml.Embedded) this._needsReSigning = false;
			return true;
		}

		/// <summary>
		/// Sets this license from an encoded string. 
		/// </summary>
		public void LoadFromString(string input) {
			XmlTextReader reader = new XmlTextReader(input, XmlNodeType.Element, null);
			reader.XmlResolver = null;
			this.LoadFromXml(reader, null);
			reader.Close();
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ExportXmlEncrypted(byte[] key) {
			StringWriter sw = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(sw);
			writer.Formatting = Formatting.Indented;
			writer.IndentChar = '\t';
			writer.Indentation = 1;
			this.WriteXml(writer, LicenseXml.Source, key);
			writer.Close();
			return sw.ToString();
		}

		/// <summary>
		/// Gets the format of this license as it would appear in a file.
		/// </summary>
		public string ExportXml() {
			return this.ExportXmlEncrypted(null);
		}
		
		/// <summary>
		/// Provides a string representation of this License.
		/// </summary>
		/// <returns>A String representation of this License.</returns>
		public override string ToString() {
			string licName = this._type == null || this._type.Trim().Length == 0 ? this._licenseId : this._type;
			// Returns before SerialNumberValue is read, because that getter throws while the
			// license is encrypted.
			if (this._tagsEncrypted) {
				return String.Format("{0} (Still Encrypted)", licName);
			}
			string serialNumber = this.SerialNumberValue == null ? this.SerialNumber.DefaultNumber : this.SerialNumberValue; 
			if (serialNumber == null) return licName;
			return String.Format("{0} ({1})", licName, serialNumber);
		}
		
		void IChange.MakeReadOnly() {
			this._isReadOnly = true;
			// A nonzero value here is one of the conditions Validate requires before it succeeds.
			this._readOnlyTicks = System.DateTime.Now.Ticks;
			this._classNames.MakeReadOnly();
			((IChange)this._values).MakeReadOnly();
			this._resources.MakeReadOnly();
			((IChange)this._serialNumberInfo).MakeReadOnly();
			if (this.licenseFile != null) this.licenseFile.MakeReadOnly();
			this._limits.MakeReadOnly();
			foreach (Limit lim in this._limits) {
				lim.MakeReadOnly();
			}
		}
		
		internal void CheckWritable(bool ignoreEncryption) {
			if (_importInProgress) return;
			if (_isReadOnly) {
				throw new SecureLicenseException("E_LicenseReadOnly");
			}
			if (this._tagsEncrypted && !ignoreEncryption && !_importInProgress) {
				throw new SecureLicenseException("E_LicenseStillEncrypted");
			}
			// Any writable check marks the license for re-signing, even when the caller then finds
			// the value unchanged.
			this._needsReSigning = true;
		}
		
		internal void EnsureWritable() {
			this.CheckWritable(false);
		}
		
		private void RequireNotEncrypted() {
			if (this._tagsEncrypted) {
				try {
					// Gives the active validation context one chance to unlock the license. Its
					// errors are swallowed, and only the final encrypted state decides whether to
					// throw.
					if (SecureLicenseProvider.CurrentValidationContext != null) SecureLicenseProvider.CurrentValidationContext.UnlockLicense(this);
				}
				catch (Exception) {}
				if (this._tagsEncrypted)
					throw new SecureLicenseException("E_LicenseStillEncrypted");
			}
		}
		
		public void StartWatcher() {
			// Starts at most one watcher, and only in single-file mode.
			if (this._singleFileMode && this._mutexThread == null) {
				this._mutexThread = new Thread(new ThreadStart(this.LowPriorityWork));
				this._mutexThread.Start();
			}
		}
		
		private void LowPriorityWork() {
			object syncRoot;
			System.Threading.Monitor.Enter(syncRoot = SecureLicenseProvider.SyncRoot);
			try {
				this._mutexThread = null;
			}
			finally {
				System.Threading.Monitor.Exit(syncRoot);
			}
		}
		
		internal void SaveIfChanged(SecureLicenseContext context, bool forceSave) {
			if (this._needsReSigning || forceSave)
				this.licenseFile.Save(context, true);
		}

		private Hashtable IsVersionRegistered(bool updateRegistration) {
			if (!ArgumentGuard.CanUseStorage()) {
				this._signature = null;
				return null;
			}
			if(this._secureStorage == null) {
				string key = this._licenseId;
				object value = SecureLicense._versions[key];
				if (value == null || updateRegistration) {
					if (this._secureStorage == null) SecureLicense._versions[key] = new object() ;
					else SecureLicense._versions[key] = this._secureStorage;
				}
				else this._secureStorage = value as Hashtable;
			}

			return this._secureStorage;
		}

		private string SafeFileName (string fileName) {
			// Replaces NUL characters, which are not allowed in file names.
			return fileName.Replace('\0', '_');
		}
		
		private IsolatedStorageFile OpenSecureStorage(bool roaming) {
			IsolatedStorageFile storage = null;
			try {
				if (roaming) storage = IsolatedStorageFile.GetUserStoreForAssembly();
				else storage = IsolatedStorageFile.GetMachineStoreForAssembly();
				// This probe call makes an access failure show up here and return null, rather
				// than failing on later use.
				storage.GetDirectoryNames("*.test");
				return storage;
			}
			catch {
				return null;
			}
		}
		
		private string GetFilenameSuffix() {
			return Hashing.Unobfuscate("FBSGJNER\\KURB VAP\\Yvprafrf\\") + this.LicenseId;
		}
		
		internal void ClearSessionData() {
			ArgumentGuard.DemandAssembly(typeof(SecureLicense).Assembly);
			this.SessionStore.Clear();
		}
		
		/// <summary>
		/// Retrieves the <see cref="TimeLimitMonitor"/> for a specific named time limit.
		/// </summary>
		public TimeLimitMonitor GetTimeInfo(string limitName) {
			TimeLimit limit = this.Limits.GetLimitById(limitName) as TimeLimit;
			if (limit == null) return null;
			return limit.GetMonitor();
		}
		
		/// <summary>
		/// Retrieves the <see cref="TimeLimitMonitor"/> of the first time limit, if one exists.
		/// </summary>
		public TimeLimitMonitor GetTimeInfo() {
			TimeLimit limit = this.Limits.FindFirstOfType(typeof(TimeLimit), true) as TimeLimit;
			if (limit == null) return null;
			return limit.GetMonitor();
		}
		
		/// <summary>
		/// Retrieves the <see cref="UsageInfo"/> for a specific named use limit.
		/// </summary>
		public UsageInfo GetUsageInfo(string limitName) {
			UseLimit limit = this.Limits.GetLimitById(limitName) as UseLimit;
			if (limit == null) return null;
			return limit.GetUsage();
		}
		
		/// <summary>
		/// Retrieves the <see cref="UsageInfo"/> of the first use limit, if one exists.
		/// </summary>
		public UsageInfo GetUsageInfo() {
			UseLimit limit = this.Limits.FindFirstOfType(typeof(UseLimit), true) as UseLimit;
			if (limit == null) return null;
			return limit.GetUsage();
		}

		public void SubscribeChildChanges(CollectionChangeArgs eInfo) {
			IChange eItem = eInfo.Element as IChange;
			if (eInfo.Action == CollectionChangeAction.Add) {
				// One shared handler instance is used so that removal later detaches the same
				// delegate. The element must implement IChange.
				if (this._changedHandler == null) this._changedHandler = new LicenseEventHandler(this.OnItemChanged);
				eItem.Changed += this._changedHandler;
			}
			else if (eInfo.Action == CollectionChangeAction.Remove) {
				eItem.Changed -= this._changedHandler;
			}
		}
		
		/// <summary>
		/// Gets whether or not a flag is enabled by the serial number.
		/// </summary>
		public bool HasFlag(LicenseFlag flag) {
			this.RequireNotEncrypted();
			if (this._serialNumberInfo.Number == null || this._encryptionKey == null) return false;
			// All bits of the flag must be set in key byte 0. Without a serial number or a parsed
			// key, every flag reads as off.
			return (this._encryptionKey[0] & (int)flag) == (int)flag;
		}
		
		/// <summary>
		/// Gets whether or not a named flag is enabled by the serial number.
		/// </summary>
		public bool HasFlagByName(string flagName) {
			this.RequireNotEncrypted();
			int iPos = this._serialNumberInfo.FlagNames.IndexOf(flagName);
			if (iPos == -1) return false;
			// A flag name's position in FlagNames gives its bit. For example, position 2 maps to 1
			// << 2 = 4.
			return this.HasFlag((LicenseFlag)(1 << iPos));
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static Stream OpenLicenseStream(ref string location) {
			return LicenseChecker.OpenStream(ref location, null);
		}

		/// <summary>
		/// Returns whether the specified class name is accepted by this license.
		/// </summary>
		public bool IsComponentAllowed(string testClassName) {
			// An empty class list or a "*" entry accepts every class.
			return this._classNames.Count == 0 || this._classNames.Contains("*") || this._classNames.Contains(testClassName);
		}
		
		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
			// Only the keyless export is stored, so a deserialized copy keeps any ciphertext still
			// encrypted.
			info.AddValue("SecureLicense", this.ExportXml());
		}

		private SecureLicense(SerializationInfo info, StreamingContext context) {
			this.init();
			this.LoadFromString(info.GetValue("SecureLicense", typeof(String)) as String);
		}

		internal sealed class CacheEntry {
			public Hashtable Table = new Hashtable();
			public DateTime LastAccess = DateTime.UtcNow;
		}
	}
}
