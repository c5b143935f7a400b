/*
 * Gathers per-assembly license details and carries them, with validation settings and error types,
 * through license checking. ForType reads the LicenseInfoAttribute from a type's assembly, fills a
 * missing company, product and fingerprint from standard assembly attributes, turns empty contact
 * strings into null, and caches the resulting LicenseInfo under the assembly's full name.
 * LicenseSettings holds validation options; Lock makes some of them read-only, and its test date
 * moves forward with the real clock. SecureLicenseException turns its error ID into messages from
 * string resources and formats exception chains and stack traces. NoLicenseException builds its
 * message from a context's LicenseInfo and validation records.
 */
namespace DeployLX.Licensing.Limits {
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Security;
    using System.Security.Permissions;
    using System.Text;

    /// <summary>
    /// Sets assembly level license information.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple=false, Inherited=true)]
    internal sealed class LicenseInfoAttribute : Attribute {
        
        /// <summary>
        /// Every property of the attribute reads and writes this one object, so named arguments on
        /// the attribute land directly in the LicenseInfo that ForAssembly may return and cache.
        /// </summary>
        internal LicenseInfo Info = new LicenseInfo();
        
        /// <summary>
        /// Reset sets the defaults (ShowDialog and all three Validate flags true, strings null)
        /// before any named arguments are applied, so only the values the attribute names override
        /// them.
        /// </summary>
        public LicenseInfoAttribute() {
            Info.Reset();
        }
        
        /// <summary>
        /// This property and the ones after it are plain pass-throughs to the matching LicenseInfo
        /// property; they have no storage of their own.
        /// </summary>
        public string Email {
            get {
                return Info.Email;
            }
            set {
                Info.Email = value;
            }
        }
        
        public string Website {
            get {
                return Info.Website;
            }
            set {
                Info.Website = value;
            }
        }
        
        /// <summary>
        /// Sets the Company name.
        /// </summary>
        public string Company {
            get {
                return Info.Company;
            }
            set {
                Info.Company = value;
            }
        }
        
        public string Phone {
            get {
                return Info.Phone;
            }
            set {
                Info.Phone = value;
            }
        }
        
        public string Product {
            get {
                return Info.Product;
            }
            set {
                Info.Product = value;
            }
        }
        
        public string Fingerprint {
            get {
                return Info.Fingerprint;
            }
            set {
                Info.Fingerprint = value;
            }
        }
        
        public bool ShowDialog {
            get {
                return Info.ShowDialog;
            }
            set {
                Info.ShowDialog = value;
            }
        }
        
        public string Description {
            get {
                return Info.Description;
            }
            set {
                Info.Description = value;
            }
        }
        
        /// <summary>
        /// Reading this back can give false even after setting true, because
        /// LicenseInfo.AllowUnlicensed also requires LicenseChecker.IsUnlicensedUseAllowed().
        /// </summary>
        public bool AllowUnlicensed {
            get {
                return Info.AllowUnlicensed;
            }
            set {
                Info.AllowUnlicensed = value;
            }
        }
        
        public bool ValidateOnStart {
            get {
                return Info.ValidateOnStart;
            }
            set {
                Info.ValidateOnStart = value;
            }
        }
        
        public bool ValidateOnTimer {
            get {
                return Info.ValidateOnTimer;
            }
            set {
                Info.ValidateOnTimer = value;
            }
        }
        
        public bool ValidateOnNetwork {
            get {
                return Info.ValidateOnNetwork;
            }
            set {
                Info.ValidateOnNetwork = value;
            }
        }
        
        public bool IsCached {
            get {
                return Info.IsCached;
            }
            set {
                Info.IsCached = value;
            }
        }
        
        /// <summary>
        /// Returns the license information for the assembly of the given type.
        /// </summary>
        public static LicenseInfo ForType(Type type) {
            // A null type gives a null assembly, and ForAssembly then returns an empty
            // LicenseInfo. Any exception, including one from the fingerprint lookup that
            // ForAssembly does not catch, also yields a new LicenseInfo. That object never had
            // Reset called, so all of its flags are false rather than the Reset defaults.
            try {
                return ForAssembly(type == null ? null : type.Assembly);
            }
            catch {
                return new LicenseInfo();
            }
        }
        
        /// <summary>
        /// Maps an assembly full name to its finished LicenseInfo. Entries are only added, never
        /// removed, so later changes to a cached LicenseInfo are seen by every caller that asks for
        /// the same assembly.
        /// </summary>
        static Hashtable cache = new Hashtable();
        
        /// <summary>
        /// Builds the LicenseInfo in a fixed order: attribute values first, then company, product
        /// and fingerprint fallbacks, then empty contact strings cleared. Only then is the result
        /// cached. A cache hit skips all of this and returns the stored instance.
        /// </summary>
        static LicenseInfo ForAssembly(Assembly assembly) {
            object cached;
            // A null assembly is never looked up in the cache or stored there, because there is no
            // full name to use as a key.
            if ((assembly != null)) {
                cached = cache[assembly.FullName];
                if ((cached != null)) {
                    return ((LicenseInfo)(cached));
                }
            }
            // For a null assembly this unreset LicenseInfo is returned as is, with null strings
            // and false flags.
            LicenseInfo info = new LicenseInfo();
            if ((assembly == null)) {
                return info;
            }
            try 
            {
                // The attribute is read without inheritance. When it is present, its own Info
                // object becomes the result, so the fallbacks below write into the attribute's
                // instance.
                LicenseInfoAttribute attribute = (System.Attribute.GetCustomAttribute(assembly, typeof(LicenseInfoAttribute), false) as LicenseInfoAttribute);
                if ((attribute != null)) {
                    info = attribute.Info;
                }
                else {
                    // With no attribute, Reset gives the same defaults an attribute built with no
                    // named arguments would have.
                    info.Reset();
                }
                // The company is filled in only when the attribute did not set one.
                // AssemblyCompanyAttribute is used when it is non-empty; otherwise the LicenseLog
                // message for M_TheManufacturer is used. For example, a Company of "" on the
                // attribute stays "", because only null triggers the fallback.
                if ((info.Company == null)) {
                    AssemblyCompanyAttribute company = (System.Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute), false) as AssemblyCompanyAttribute);
                    if (((company != null) 
                                && (company.Company != null)
                                && (company.Company.Length > 0))) {
                        info.Company = company.Company;
                    }
                    else {
                        info.Company = LicenseLog.GetMessage("M_TheManufacturer", new object[0]);
                    }
                }
            }
            catch 
            {
                // On any failure above, everything is reset, including values an attribute had
                // set. The company falls back to the M_TheManufacturer message so that it is never
                // left null.
                info.Reset();
                info.Company = LicenseLog.GetMessage("M_TheManufacturer", new object[0]);
            }
            // The product is filled in three steps, each tried only while the value is still null
            // or empty: AssemblyProductAttribute, then AssemblyTitleAttribute, then the assembly's
            // simple name. For example, Product "" with Title "Tool" gives "Tool". Errors here are
            // ignored, which leaves whatever value was reached.
            if ((info.Product == null)) {
                try 
                {
                    // Try to use the product name
                    AssemblyProductAttribute product = (System.Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute), true) as AssemblyProductAttribute);
                    if ((product != null)) {
                        info.Product = product.Product;
                    }
                    if (((info.Product == null) 
                                || (info.Product.Length == 0))) {
                        // Try to use the title
                        AssemblyTitleAttribute title = (System.Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute), true) as AssemblyTitleAttribute);
                        if ((title != null)) {
                            info.Product = title.Title;
                        }
                        if (((info.Product == null) 
                                    || (info.Product.Length == 0))) {
                            info.Product = assembly.GetName().Name;
                        }
                    }
                }
                catch 
                {
                }
            }
            // Unlike the steps above, this call is not wrapped in a try, so a failure here
            // propagates out to ForType's catch.
            if ((info.Fingerprint == null)) {
                info.Fingerprint = AssemblyFingerprint.GetKey(assembly).ToString();
            }
            // Empty phone, website and email strings become null, so
            // NoLicenseException.BuildMessage, which only tests for null, leaves them out of the
            // message.
            if (((info.Phone != null) 
                        && (info.Phone.Length == 0))) {
                info.Phone = null;
            }
            if (((info.Website != null) 
                        && (info.Website.Length == 0))) {
                info.Website = null;
            }
            if (((info.Email != null) 
                        && (info.Email.Length == 0))) {
                info.Email = null;
            }
            // The instance is cached only after all normalization, so a cache hit returns a fully
            // filled object.
            cache[assembly.FullName] = info;
            return info;
        }
    }
    
    /// <summary>
    /// Contains the values gathered from the LicenseInfoAttribute.
    /// </summary>
    internal sealed class LicenseInfo {
        
        private string company;
        
        private string website;
        
        private string phone;
        
        private string email;
        
        private bool showDialog;
        
        private string description;
        
        private bool allowUnlicensed;
        
        private string product;
        
        private string fingerprint;
        
        private bool validateOnStart;
        
        private bool validateOnTimer;
        
        private bool validateOnNetwork;
        
        private bool isCached;

        private string assemblyName;

        /// <summary>
        /// Leaves description, isCached and assemblyName unchanged; only the listed fields go back
        /// to their defaults.
        /// </summary>
        public void Reset() {
            this.company = null;
            this.email = null;
            this.phone = null;
            this.website = null;
            this.showDialog = true;
            // Unlicensed use is allowed by default outside design mode and refused by default in
            // design mode.
            this.allowUnlicensed = !LicenseChecker.IsDesignMode;
            this.validateOnTimer = true;
            this.validateOnStart = true;
            this.validateOnNetwork = true;
            this.product = null;
            this.fingerprint = null;
        }
        
        /// <summary>
        /// Sets the Company name.
        /// </summary>
        public string Company {
            get {
                return this.company;
            }
            set {
                this.company = value;
            }
        }
        
        public string Website {
            get {
                return this.website;
            }
            set {
                this.website = value;
            }
        }
        
        public string Phone {
            get {
                return this.phone;
            }
            set {
                this.phone = value;
            }
        }
        
        public string Email {
            get {
                return this.email;
            }
            set {
                this.email = value;
            }
        }
        
        public bool ShowDialog {
            get {
                return this.showDialog;
            }
            set {
                this.showDialog = value;
            }
        }
        
        public string Description {
            get {
                return this.description;
            }
            set {
                this.description = value;
            }
        }
        
        public bool AllowUnlicensed {
            get {
                // The stored flag is ANDed with LicenseChecker.IsUnlicensedUseAllowed() on every
                // read, so either one can refuse. For example, a stored true with
                // IsUnlicensedUseAllowed() false reads as false.
                return (LicenseChecker.IsUnlicensedUseAllowed() 
                            && this.allowUnlicensed);
            }
            set {
                this.allowUnlicensed = value;
            }
        }
        
        public string Product {
            get {
                return this.product;
            }
            set {
                this.product = value;
            }
        }
        
        public string Fingerprint {
            get {
                return this.fingerprint;
            }
            set {
                this.fingerprint = value;
            }
        }
        
        public bool ValidateOnStart {
            get {
                return this.validateOnStart;
            }
            set {
                this.validateOnStart = value;
            }
        }
        
        public bool ValidateOnTimer {
            get {
                return this.validateOnTimer;
            }
            set {
                this.validateOnTimer = value;
            }
        }
        
        public bool ValidateOnNetwork {
            get {
                return this.validateOnNetwork;
            }
            set {
                this.validateOnNetwork = value;
            }
        }
        
        public bool IsCached {
            get {
                return this.isCached;
            }
            set {
                this.isCached = value;
            }
        }

        /// <summary>
        /// Name of a further assembly whose developer serial numbers apply to this product.
        /// </summary>
        public string AssemblyName {
            get {
                return this.assemblyName;
            }
            set {
                this.assemblyName = value;
            }
        }

        /// <summary>
        /// Whether the product runs under the enterprise license stored on the target server.
        /// </summary>
        public bool EnterpriseLicense {
            // Nothing is stored; each read asks LicenseSettings2.IsEnterpriseLicensed() again, so
            // the value can change between reads.
            get {
                return LicenseSettings2.IsEnterpriseLicensed();
            }
        }
        
        /// <summary>
        /// Leaves every field at its language default (null strings, false flags). Callers that
        /// want the usual defaults call Reset after constructing.
        /// </summary>
        public LicenseInfo() {
        }
    }

    /// <summary>
    /// Supplies the license key of an assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=false)]
    internal sealed class LicenseKeyAttribute : Attribute {
        
        private string key;
        
        /// <summary>
        /// The key string is stored unchanged, with no check for null or format.
        /// </summary>
        public LicenseKeyAttribute(string value) {
            this.key = value;
        }
        
        public string Key {
            get {
                return this.key;
            }
        }
    }
    
    /// <summary>
    /// Holds the settings used when validating a license.
    /// </summary>
    internal sealed class LicenseSettings
    {
        /// <summary>
        /// Set only by Lock and never cleared. Once true, the LicenseFile,
        /// OnlyCheckManualLicenseFile, DeveloperMode and ElevationCommand setters throw; the other
        /// setters ignore it.
        /// </summary>
        bool locked;

        LicenseInfo info;

        /// <summary>
        /// Three states: 0 means never set and falls back to Info, 1 means enabled, and -1 means
        /// disabled.
        /// </summary>
        int enabledState;

        LicenseFile licenseFile;

        bool onlyCheckManualLicenseFile;

        string[] paths;

        bool allowOffline;

        bool developerMode;

        bool debugLogging;

        bool showErrors;

        bool serverCheck;

        bool showTrialInfo;

        bool allowDemo;

        string elevationCommand;

        bool isPersistent;

        string serverUrl;

        bool useProxy;

        bool forceRefresh;

        string proxyAddress;

        bool enableLogging;

        bool wssSolution;

        /// <summary>
        /// These two dictionaries are created once per instance and exposed only through getters,
        /// so callers change their contents but cannot replace them.
        /// </summary>
        LicenseValuesDictionary values = new LicenseValuesDictionary();

        LicenseValuesDictionary sharedValues = new LicenseValuesDictionary();

        /// <summary>
        /// DateTime.MinValue marks that no test date is in use; ClockWasSet and the TestDate getter
        /// both rely on this.
        /// </summary>
        DateTime testDate = DateTime.MinValue;

        DateTime testDateSetAt = DateTime.MinValue;

        public LicenseSettings()
        {
        }

        public LicenseInfo Info {
            get {
                return this.info;
            }
            set {
                this.info = value;
            }
        }

        public bool Enabled {
            get {
                // When Enabled was never set, it follows Info.ShowDialog. With no Info, the state
                // is 0, which is not -1, so it reads as true. For example, enabledState 0 with
                // Info.ShowDialog false gives false.
                if ((this.enabledState == 0) 
                            && (this.Info != null)) {
                    return this.Info.ShowDialog;
                }
                return (this.enabledState != -1);
            }
            set {
                this.enabledState = (value ? 1 : -1);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public LicenseFile LicenseFile {
            get {
                return this.licenseFile;
            }
            set {
                // Once a file is set it can only be set again to the same instance. A different
                // instance, or null, throws, as does any set after Lock. Setting the same instance
                // twice does nothing harmful.
                if ((this.locked 
                            || ((this.licenseFile != null) 
                            && (this.licenseFile != value)))) {
                    throw new SecureLicenseException("E_ReadOnlyProperty", "LicenseFile");
                }
                this.licenseFile = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool OnlyCheckManualLicenseFile {
            get {
                return this.onlyCheckManualLicenseFile;
            }
            set {
                // Throws after Lock. Before Lock it can be changed any number of times.
                if (this.locked) {
                    throw new SecureLicenseException("E_ReadOnlyProperty", "OnlyCheckManualLicenseFile");
                }
                this.onlyCheckManualLicenseFile = value;
            }
        }

        /// <summary>
        /// The getter returns the stored array itself, so changing its elements changes the
        /// settings.
        /// </summary>
        public string[] Paths {
            get {
                return this.paths;
            }
            set {
                this.paths = value;
            }
        }

        public bool AllowOffline {
            get {
                return this.allowOffline;
            }
            set {
                this.allowOffline = value;
            }
        }

        public bool DeveloperMode {
            get {
                return this.developerMode;
            }
            set {
                if (this.locked) {
                    throw new SecureLicenseException("E_ReadOnlyProperty", "DeveloperMode");
                }
                this.developerMode = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool DebugLogging {
            get {
                return this.debugLogging;
            }
            set {
                this.debugLogging = value;
            }
        }

        public bool ShowErrors {
            get {
                return this.showErrors;
            }
            set {
                this.showErrors = value;
            }
        }

        public LicenseValuesDictionary Values {
            get {
                return this.values;
            }
        }

        public LicenseValuesDictionary SharedValues {
            get {
                return this.sharedValues;
            }
        }

        public bool ServerCheck {
            get {
                return this.serverCheck;
            }
            set {
                this.serverCheck = value;
            }
        }

        public bool ShowTrialInfo {
            get {
                return this.showTrialInfo;
            }
            set {
                this.showTrialInfo = value;
            }
        }

        public bool AllowDemo {
            get {
                return this.allowDemo;
            }
            set {
                this.allowDemo = value;
            }
        }

        public string ElevationCommand {
            get {
                return this.elevationCommand;
            }
            set {
                // Works like LicenseFile: writable once, where assigning the same value again is
                // allowed and assigning a different one, or any value after Lock, throws.
                if ((this.locked || ((this.elevationCommand != null) 
                            && (this.elevationCommand != value)))) {
                    throw new SecureLicenseException("E_ReadOnlyProperty", "ElevationCommand");
                }
                this.elevationCommand = value;
            }
        }

        public bool IsPersistent {
            get {
                return this.isPersistent;
            }
            set {
                this.isPersistent = value;
            }
        }

        public DateTime TestDate {
            get {
                // With no test date, MinValue is returned as is, with no elapsed time added.
                if ((this.testDate == DateTime.MinValue)) {
                    return this.testDate;
                }
                // The test date moves forward with real time. For example, a date set 10 days
                // ahead at 12:00 and read at 12:05 UTC returns that date plus 5 minutes.
                return (this.testDate + (DateTime.UtcNow - this.testDateSetAt));
            }
            set {
                // The value is converted to UTC first, so a local or unspecified time is compared
                // and stored in the same time base as DateTime.UtcNow.
                value = value.ToUniversalTime();
                // Dates earlier than the current UTC time throw. This also means the setter cannot
                // put MinValue back, so a test date cannot be cleared once set.
                if ((value < DateTime.UtcNow)) {
                    throw new SecureLicenseException("E_TestDateEarlierThanSystem");
                }
                this.testDate = value;
                // The moment the date was set is recorded so the getter can add the real time that
                // has passed since then.
                this.testDateSetAt = DateTime.UtcNow;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Lock()
        {
            // One-way: no member clears this flag.
            this.locked = true;
        }

        public string ServerUrl
        {
            get
            {
                return this.serverUrl;
            }
            set
            {
                this.serverUrl = value;
            }
        }

        public bool UseProxy
        {
            get
            {
                return this.useProxy;
            }
            set
            {
                this.useProxy = value;
            }
        }

        public bool ForceRefresh {
            get {
                return this.forceRefresh;
            }
            set {
                this.forceRefresh = value;
            }
        }

        public string ProxyAddress {
            get {
                return this.proxyAddress;
            }
            set {
                this.proxyAddress = value;
            }
        }

        public bool EnableLogging {
            get {
                return this.enableLogging;
            }
            set {
                this.enableLogging = value;
            }
        }

        /// <summary>
        /// Set for a WSS solution, where enterprise licensing is not used (see
        /// LicenseSettings2.IsDisabled).
        /// </summary>
        public bool WssSolution {
            get {
                return this.wssSolution;
            }
            set {
                this.wssSolution = value;
            }
        }

        /// <summary>
        /// Whether a test date has set the clock.
        /// </summary>
        public bool ClockWasSet {
            get {
                // True once TestDate has been set, because its setter never stores MinValue.
                return (this.testDate != DateTime.MinValue);
            }
        }

        /// <summary>
        /// Whether server errors are recorded with their full exception.
        /// </summary>
        internal bool ShowFullServerErrors {
            get {
                // Returns the same field as ShowErrors; there is no separate setting for it.
                return this.showErrors;
            }
        }
    }

    /// <summary>
    /// Represents the result of a connection to the server.
    /// </summary>
    [Serializable()]
    internal sealed class ServerResult
    {
        private bool _success;

        private Exception _exception;

        private SecureLicense _copyLicense;

        private bool _retry;

        /// <summary>
        /// All four values are fixed at construction and exposed only through getters.
        /// </summary>
        public ServerResult(bool success, Exception exception, SecureLicense copyLicense, bool retry)
        {
            this._success = success;
            this._exception = exception;
            this._copyLicense = copyLicense;
            this._retry = retry;
        }

        /// <summary>
        /// The server returned an ok
        /// </summary>
        public bool Success {
            get {
                return this._success;
            }
        }

        /// <summary>
        /// The server returned an exception
        /// </summary>
        public Exception Error {
            get {
                return this._exception;
            }
        }

        public SecureLicense CopyLicense {
            get {
                return this._copyLicense;
            }
        }

        public bool Retry {
            get {
                return this._retry;
            }
        }
    }

    /// <summary>
    /// This represents the exception thrown when the SecureLicense is found invalid.
    /// </summary>
    [Serializable()]
    internal class SecureLicenseException : Exception, ISerializable
    {
        /// <summary>
        /// Null until UpdateMessages finds a resource for errorID plus "Detailed", or until it is
        /// assigned through DetailedMessage.
        /// </summary>
        private string detailedMessage;

        /// <summary>
        /// Starts out equal to errorID. UpdateMessages replaces it with the resolved resource text
        /// only while the two are still equal.
        /// </summary>
        private string message;

        private object[] args;

        private string errorID;

        private ErrorSeverity severity = ErrorSeverity.Normal;

        /// <summary>
        /// Filled by UpdateMessages with each argument as a string under the names Arg0, Arg1 and
        /// so on.
        /// </summary>
        private NameValueCollection argValues = new NameValueCollection();

        private ValidationRecordCollection validationRecords = new ValidationRecordCollection();
        
        /// <summary>
        /// Leaves message, errorID and args null, so UpdateMessages produces no messages and
        /// Message returns null.
        /// </summary>
        public SecureLicenseException()
        {
        }

        /// <summary>
        /// The base gets a null message because Message is overridden to return this.message. The
        /// key is stored both as errorID and as the unresolved message, so UpdateMessages can tell
        /// that it still needs resolving.
        /// </summary>
        public SecureLicenseException(string messageFormat, Exception innerException, ErrorSeverity severity, params object[] args) : 
                base(null, innerException)
        {
            this.message = messageFormat;
            this.errorID = messageFormat;
            this.args = args;
            this.severity = severity;
            this.UpdateMessages();
        }

        public SecureLicenseException(string messageFormat, Exception innerException, params object[] args)
            : this(messageFormat, innerException, ErrorSeverity.Normal, args)
        {
        }

        public SecureLicenseException(string messageFormat, Exception innerException)
            : this(messageFormat, innerException, ErrorSeverity.Normal, new object[0])
        {
        }

        public SecureLicenseException(string messageFormat, params object[] args)
            : this(messageFormat, null, ErrorSeverity.Normal, args)
        {
        }

        public SecureLicenseException(string messageFormat)
            : this(messageFormat, null, ErrorSeverity.Normal, new object[0])
        {
        }

        /// <summary>
        /// Only message, errorId, detailedMessage and severity are restored. Args and validation
        /// records are not in the serialized data, so after deserialization args is null and
        /// Records is empty.
        /// </summary>
        protected SecureLicenseException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            if (info != null)
            {
                this.message = info.GetString("message");
                this.errorID = info.GetString("errorId");
                this.detailedMessage = info.GetString("detailedMessage");
                this.severity = (ErrorSeverity)info.GetValue("severity", typeof(ErrorSeverity));
            }
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter=true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Called before the base so the stored message and detailedMessage are already
            // resolved when written.
            if (info == null)
                return;

            this.UpdateMessages();
            base.GetObjectData(info, context);
            info.AddValue("message", this.message);
            info.AddValue("errorId", this.errorID);
            info.AddValue("detailedMessage", this.detailedMessage);
            info.AddValue("severity", this.severity);
        }

        /// <summary>
        /// Returns the basic message of the exception.
        /// </summary>
        public override string Message {
            get {
                return this.message;
            }
        }

        /// <summary>
        /// Returns the unique ID of the message string.
        /// </summary>
        public string ErrorId {
            get {
                return this.errorID;
            }
        }

        /// <summary>
        /// Returns the severity of the exception.
        /// </summary>
        public ErrorSeverity Severity {
            get {
                return this.severity;
            }
        }

        /// <summary>
        /// Returns the additional detailed message of the exception.
        /// DetailedMessage = {ErrorID}Detailed.
        /// </summary>
        public string DetailedMessage {
            get {
                return this.detailedMessage;
            }
            set {
                this.detailedMessage = value;
            }
        }

        public ValidationRecordCollection Records {
            get {
                return this.validationRecords;
            }
        }

        /// <summary>
        /// Builds the messages from string resources. The detailed text is looked up under errorID
        /// plus "Detailed"; the message is looked up under errorID while it has not yet been
        /// replaced. Then the arguments are recorded in argValues. For example, errorID "E_X" with
        /// args {5, "a"} looks up "E_XDetailed" and "E_X", and records Arg0="5" and Arg1="a".
        /// </summary>
        void UpdateMessages()
        {
            string str = null;
            // An exception type declared in another assembly reads strings named after that
            // assembly; types in the same assembly as SecureLicense share defaultStrings.
            LogWriter strings = (this.GetType().Assembly == typeof(SecureLicense).Assembly) ? defaultStrings : new LogWriter(this.GetType().Assembly.GetName().Name);
            // A detailed message that is already set, whether from a resource, deserialization or
            // the setter, is left as it is.
            if (this.detailedMessage == null)
            {
                string str2 = this.errorID + "Detailed";
                str = strings.GetString(str2, true, this.args);
                // A lookup that returns null, an empty string or the key itself is treated as
                // having no detailed text, so a missing resource never shows the raw "…Detailed"
                // key.
                if ((((str == null) || (str.Length == 0)) || (str == str2)))
                {
                    this.detailedMessage = null;
                }
                else
                {
                    this.detailedMessage = str;
                }
            }
            // Once the message differs from the ID, later calls from ToString or GetObjectData
            // leave it alone.
            if (this.message == this.errorID)
            {
                str = strings.GetString(this.errorID, true, this.args);
                // A result equal to the key counts as not found in the type's own strings, so the
                // default strings are tried next.
                if (((str != null) && (str.Length >= 0)) && (str != this.errorID))
                {
                    this.message = str;
                }
                else
                {
                    // The default strings are the last source. Whatever non-null string they
                    // return is used, even if it is the key itself.
                    str = defaultStrings.GetString(this.errorID, true, this.args);
                    if ((str != null) && (str.Length >= 0))
                    {
                        this.message = str;
                    }
                }
            }
            if (this.args != null)
            {
                for (int i = 0; i < this.args.Length; i++)
                {
                    // Null arguments are stored as null instead of being converted with ToString.
                    this.argValues.Add("Arg" + i, (this.args[i] == null) ? null : this.args[i].ToString());
                }
            }
        }

        /// <summary>
        /// Returns a more detailed exception string including the validation records.
        /// </summary>
        public override string ToString()
        {
            // Resolves the messages first so that base.ToString shows the resolved Message.
            this.UpdateMessages();
            if (this.validationRecords.Count > 0)
            {
                // The validation records are added after a "----" separator line, and only when at
                // least one record exists.
                return string.Format("{0}\r\n----\r\n{1}", base.ToString(), this.validationRecords.ToString());
            }
            return base.ToString();
        }

        /// <summary>
        /// Formats the exception chain with plain stack traces, without file and line prefixes.
        /// </summary>
        public static string GetFullMessage(Exception ex)
        {
            return FormatException(ex, false);
        }

        /// <summary>
        /// Builds "TypeName: message", then the detailed message on a new line after a tab, then
        /// the inner exception chain, then the stack trace. For example, an exception with message
        /// "M" and no inner exception gives "SecureLicenseException: M" followed by its trace. A
        /// null exception gives an empty string.
        /// </summary>
        public static string FormatException(Exception ex, bool showFileAndLine)
        {
            if (ex == null)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            string name = ex.GetType().Name;
            // With no message text, only the type name is written, with no colon.
            if ((ex.Message != null) && (ex.Message.Length > 0))
            {
                builder.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1}", new object[] { name, ex.Message });
            }
            else
            {
                builder.Append(name);
            }
            // Only SecureLicenseException and its subclasses carry a detailed message; other
            // exception types skip this part.
            SecureLicenseException exception = ex as SecureLicenseException;
            if ((exception != null) && (exception.DetailedMessage != null))
            {
                builder.Append(System.Environment.NewLine);
                builder.Append('\t');
                builder.Append(exception.DetailedMessage);
            }
            if (ex.InnerException != null)
            {
                builder.Append(" ---> ");
                // The inner exception is formatted through GetFullMessage, so inner stack traces
                // always appear without file and line data, whatever showFileAndLine is. The "---
                // EOE ---" line closes each inner block.
                builder.Append(GetFullMessage(ex.InnerException));
                builder.Append(System.Environment.NewLine);
                builder.Append("   --- EOE ---");
                builder.Append(System.Environment.NewLine);
            }
            // An exception that was never thrown has a null StackTrace, and then no trace section
            // is added.
            if (ex.StackTrace != null)
            {
                builder.Append(System.Environment.NewLine);
                builder.Append(FormatStackTrace(ex, showFileAndLine));
            }
            return builder.ToString();
        }

        public static string GetStackTrace(Exception ex)
        {
            return FormatStackTrace(ex, false);
        }

        public static string FormatStackTrace(Exception ex, bool showFileAndLine)
        {
            if (ex == null)
            {
                return "";
            }
            // Without file and line data, the runtime's own trace text is returned, which may be
            // null.
            if (!showFileAndLine)
            {
                return ex.StackTrace;
            }
            // Passing true asks for file information, which FormatFrames uses when it is
            // available.
            StackTrace trace = new StackTrace(ex, true);
            return FormatFrames(trace, ex.Message);
        }

        // This method builds the enhanced stack trace.
        internal static string FormatFrames(StackTrace stackTrace, string message)
        {
            string str = "{0}({1},{2}): {3} ";
            string newLine = Environment.NewLine;
            StringBuilder builder = new StringBuilder(0xff);
            int frameCount = stackTrace.FrameCount;
            for (int i = 0; i < frameCount; i++)
            {
                StackFrame frame = stackTrace.GetFrame(i);
                builder.Append("    ");
                // Frames with no IL offset (-1) get no file prefix.
                if (frame.GetILOffset() != -1)
                {
                    string fileName = null;
                    // A SecurityException while reading the file name is swallowed, so the frame
                    // is written without a file prefix instead of failing.
                    try
                    {
                        fileName = frame.GetFileName();
                    }
                    catch (SecurityException)
                    {
                    }
                    if (fileName != null)
                    {
                        // The column is reduced by one before it is written, as the example above
                        // shows.
                        builder.AppendFormat(CultureInfo.InvariantCulture, str, new object[] { 
                            fileName, frame.GetFileLineNumber(), 
                            frame.GetFileColumnNumber() - 1, message});
                    }
                }
                MethodBase method = frame.GetMethod();
                Type declaringType = method.DeclaringType;
                // Methods with no declaring type, such as global methods, are written as the bare
                // method name.
                if (declaringType != null)
                {
                    string typeNamespace = declaringType.Namespace;
                    if (typeNamespace != null)
                    {
                        builder.Append(typeNamespace);
                        if (builder != null)
                        {
                            builder.Append(".");
                        }
                    }
                    builder.Append(declaringType.Name);
                    builder.Append(".");
                }
                builder.Append(method.Name);
                MethodInfo methodInfo = method as MethodInfo;
                // Only generic method definitions or instantiations add the angle-bracket list.
                // For example, two type arguments give "<Int32,String>". The flag stops a comma
                // from being written before the first argument.
                if ((methodInfo != null) && methodInfo.IsGenericMethod)
                {
                    Type[] genericArguments = methodInfo.GetGenericArguments();
                    builder.Append("<");
                    int index = 0;
                    bool flag = true;
                    while (index < genericArguments.Length)
                    {
                        if (!flag)
                        {
                            builder.Append(",");
                        }
                        else
                        {
                            flag = false;
                        }
                        builder.Append(genericArguments[index].Name);
                        index++;
                    }
                    builder.Append(">");
                }
                builder.Append("(");

                var parameters = method.GetParameters();
                for (int j = 0; j < parameters.Length; j++)
                {
                    // The placeholder is used when a parameter reports no type.
                    string typeName = "<UnknownType>";
                    if (parameters[j].ParameterType != null)
                    {
                        typeName = parameters[j].ParameterType.Name;
                    }
                    builder.Append(((j != 0) ? ", " : "") + typeName + " " + parameters[j].Name);
                }
                builder.Append(")");

                // The frame count is read again here and matches the local frameCount, so there is
                // no new line after the final frame.
                if (i != (stackTrace.FrameCount - 1))
                {
                    builder.Append(newLine);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The shared string source for the library's own exception types, and the fallback for
        /// every type when its own lookup fails.
        /// </summary>
        static LogWriter defaultStrings = new LogWriter("DeployLX.Licensing.v3");
    }

    /// <summary>
    /// Thrown when no valid license is found.
    /// </summary>
    [Serializable()]
    internal sealed class NoLicenseException : LicenseException, ISerializable
    {
        /// <summary>
        /// Created empty in the main constructor. It is not serialized, so it is null after
        /// deserialization.
        /// </summary>
        private SecureLicenseCollection licenses;

        private ValidationRecordCollection records = new ValidationRecordCollection();

        /// <summary>
        /// The message must exist before the base constructor runs, so BuildMessage is static and
        /// works only from the context.
        /// </summary>
        internal NoLicenseException(SecureLicenseContext context) : 
                base(context.LicensedType, context.LicensedInstance, BuildMessage(context))
        {
            this.records.AppendCollection(context.ValidationRecords);
            this.licenses = new SecureLicenseCollection();
            // Called last, after the records and the empty license collection are in place, so the
            // context sees a fully built exception.
            context.ApplyNoLicense(this);
        }

        /// <summary>
        /// Builds a line with the product and company, an optional " (website, email, phone)" list
        /// of the contacts that are not null, then a blank line, a reason heading and the
        /// validation records. For example, Website "w" and Phone "p" with no email give "
        /// (&lt;website text&gt;, &lt;phone text&gt;)" after the E_NoLicense text.
        /// </summary>
        static string BuildMessage(SecureLicenseContext context)
        {
            LicenseInfo info = context.LicenseValidator;
            StringBuilder builder = new StringBuilder();
            // Each contact is added only when it is not null; ForAssembly has already turned empty
            // strings into null. A comma is added only when something came before it.
            if (info.Website != null)
            {
                builder.Append(LicenseLog.GetMessage("M_NoLicenseWebsite", new object[] {info.Website}));
            }
            if (info.Email != null)
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }
                builder.Append(LicenseLog.GetMessage("M_NoLicenseEmail", new object[] {info.Email}));
            }
            if (info.Phone != null)
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }
                builder.Append(LicenseLog.GetMessage("M_NoLicensePhone", new object[] {info.Phone}));
            }
            // The contact list is wrapped in parentheses only when at least one contact was added.
            if (builder.Length > 0)
            {
                builder.Insert(0, " (");
                builder.Append(')');
            }
            // Inserted at position 0 so the main sentence comes before the contact list that is
            // already in the builder.
            builder.Insert(0, LicenseLog.GetMessage("E_NoLicense", new object[] {info.Product, info.Company}));
            builder.Append(Environment.NewLine);
            builder.Append(Environment.NewLine);
            builder.Append(LicenseLog.GetMessage("M_NoLicenseReason", new object[] {}));
            builder.Append(Environment.NewLine);
            builder.Append(context.ValidationRecords.ToString());
            // Developer mode adds a machine summary to the end of the message.
            if (context.LicenseConfig.DeveloperMode)
            {
                builder.Append(LicenseChecker.GetMachineSummary(null, null, context));
            }
            return builder.ToString();
        }

        private NoLicenseException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // Only the records are restored; licenses stays null.
            if (info != null)
            {
                this.records = info.GetValue("records", typeof(ValidationRecordCollection)) as ValidationRecordCollection;
            }
        }

        // Serializes the validation records along with the exception.
		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base data is written first, and the records are added under the same "records"
            // key that the deserializing constructor reads.
            base.GetObjectData(info, context);
            if (info != null)
            {
                info.AddValue("records", this.records);
            }
        }

        /// <summary>
        /// Provides detailed results on the validation attempt.
        /// </summary>
        public ValidationRecordCollection Records {
            get {
                return this.records;
            }
        }

        /// <summary>
        /// Empty when thrown through the main constructor unless ApplyNoLicense fills it; null
        /// after deserialization.
        /// </summary>
        public SecureLicenseCollection Licenses {
            get {
                return this.licenses;
            }
        }
    }
}
