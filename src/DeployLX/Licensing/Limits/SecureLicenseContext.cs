/*
 * Holds the state of one license validation pass: the licensed type and instance, the licenses and
 * files it has seen, the validation records, the delayed-limit worker threads and an optional
 * failure-report thread. The instance constructor reads key material from an assembly attribute
 * and from embedded image data, checks it with RSA, and then stores the secrets only after
 * encrypting them with a random per-context sessionKey. Every later use (unlocking licenses,
 * checking signatures, decoding typed codes) first decrypts the needed field with sessionKey and a
 * zero IV. Serial, activation and extension codes go through DecodeCode and then a type-specific
 * parser that slows down after repeated failures. Errors are gathered by RaiseError and Invalidate
 * under one failure record per current license. Server requests attach machine and assembly values
 * and may save and apply a returned license file.
 */
namespace DeployLX.Licensing.Limits {
	using System;
	using System.Text;
	using System.Collections;
	using System.Security.Cryptography;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Net;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Threading;
	using System.Runtime.InteropServices;
	using System.Web;
	using System.Web.Services;
	using System.Web.UI;
	using System.Xml;
	using Microsoft.Win32;
	using Prirador.Licensing.Helpers;
	
	[ComVisible(false)]
	internal sealed class SecureLicenseContext : System.ComponentModel.LicenseContext, IDisposable {
		/// <summary>
		/// Exposed as productVersion; the instance constructor stops reading key data when the
		/// version embedded in that data differs from this value.
		/// </summary>
		private static readonly Version currentVersion = new Version(3,0);

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// When called from the finalizer (disposing false) nothing is touched; only an explicit
		/// Dispose releases tracked objects.
		/// </summary>
		private void Dispose(bool disposing) {
			if (!disposing) {
				return;
			}
			// Every tracked license has its session data cleared and is disposed unless it is the
			// primary license; every tracked file has session data cleared on all its licenses and
			// is disposed unless it is the primary license's source file. The primary license and
			// its file therefore outlive the context.
			licenses.Clear();
			foreach(object item in trackedObjects) {
				SecureLicense license = item as SecureLicense;
				if (license != null) {
					license.ClearSessionData();
					if (license != primaryLicense) {
						license.Dispose();
					}
				} else {
					LicenseFile file = item as LicenseFile;
					if (file != null) {
						foreach(SecureLicense entry in file.Licenses) entry.ClearSessionData();
						if (primaryLicense==null || primaryLicense.FileSource!=file) {
							file.Dispose();
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Calls Dispose(false), which returns at once.
		/// </summary>
		~SecureLicenseContext() {
			Dispose(false);
		}
		
		/// <summary>
		/// Holds SecureLicense and LicenseFile objects added through AddLicense and AddLicenseFile,
		/// without duplicates; Dispose walks this list.
		/// </summary>
		private readonly ArrayList trackedObjects = new ArrayList();
		/// <summary>
		/// A fresh GUID in 32-hex-digit "N" form, so each context has its own id.
		/// </summary>
		private string instanceId = Guid.NewGuid().ToString("N");

		public string InstanceId	{
			get {return instanceId;} 
		}

		/// <summary>
		/// UsageMode, GetSavedLicenseKey, SetSavedLicenseKey and GetService all delegate to
		/// baseContext. baseContext stays null when the license constructor runs without full
		/// trust.
		/// </summary>
		public override LicenseUsageMode UsageMode {
			get {return baseContext.UsageMode;}
	     }

		public bool IsWebRequest {
			get {
				// webRequestState is tri-state: 0 not yet checked, 1 yes, 2 no.
				// LicenseChecker.IsWebRequest is therefore queried once per context.
				if (webRequestState == 0) {
					webRequestState = LicenseChecker.IsWebRequest ? 1 : 2;
				}
				return webRequestState == 1;
			}
		}
		
		public bool IsWebService {
			get {
				// For a context built from a license with no parent, the instance is the license
				// itself, so this is false.
				return licensedInstance is WebService;
			}
		}

		public bool IsServiceRequest {
			get {
				// Same tri-state caching as webRequestState: 0 unchecked, 1 service, 2 not a
				// service.
				if (serviceRequestState==0) {
					serviceRequestState = LicenseChecker.IsService ? 1 : 2;
				}
				return serviceRequestState==1;
			}
		}
		
		public bool IsUnattended {
			get {
				// Reading LicenseConfig here may create and lock a default settings object when
				// none was supplied.
				return !IsServiceRequest && !IsWebRequest && !LicenseConfig.IsPersistent;
			}
		}
		
		/// <summary>
		/// Exposed as-is to callers; nothing in this class reads or writes its entries.
		/// </summary>
		private Hashtable extraValues = new Hashtable();

		public Hashtable ExtraValues {
			get {return extraValues;}
		}
		
		internal bool IsTopLevel {
			get {return isTopLevel;} 
			set {isTopLevel=value;}
		}
		
		private int webRequestState;
		private int serviceRequestState;
		private bool isTopLevel = false;
		private bool isSealed = false;
		private bool hasFailures = false;
		private bool hasWarnings = false;
		private bool isDeveloperMode = false;
		
		public bool IsSealed {
			get {return isSealed;} 
			set {isSealed=value;}
		}

		/// <summary>
		/// The HasFailures and HasWarnings setters OR the value in, so once either flag is true it
		/// stays true; assigning false has no effect.
		/// </summary>
		public bool HasFailures {
			get {return hasFailures;} 
			set {hasFailures|=value;}
		}

		public bool HasWarnings {
			get {return hasWarnings;} 
			set {hasWarnings|=value;}
		}
		
		public bool IsDeveloperMode {
			get {return isDeveloperMode;} 
			set {isDeveloperMode=value;}
		}
		
		private object licensedInstance;

		public object LicensedInstance {
			get {return licensedInstance;}
		}

		/// <summary>
		/// Null only when the instance constructor gets neither a type nor an instance, or when the
		/// license constructor runs without full trust.
		/// </summary>
		Type licensedType;
		public Type LicensedType {
			get {return licensedType;}
		}

		LicenseSettings licenseConfig;
		public LicenseSettings LicenseConfig {
			get {
				// When no settings were passed to the constructor, a default LicenseSettings is
				// created once and locked.
				if (licenseConfig == null) {
					licenseConfig = new LicenseSettings();
					licenseConfig.Lock();
				}
				return licenseConfig;
			}
		}
		
		LicenseInfo licenseValidator;
		public LicenseInfo LicenseValidator {
			get {
				// Resolved in this order: the cached field, then LicenseConfig.Info, then
				// LicenseInfoAttribute.ForType(licensedType). The last result is written back into
				// LicenseConfig.Info so later readers share it.
				if (licenseValidator == null) {
					licenseValidator = LicenseConfig.Info;
					if (licenseValidator == null) {
						licenseValidator = LicenseInfoAttribute.ForType(licensedType);
						LicenseConfig.Info = licenseValidator;
					}
				}
				return licenseValidator;
			}
		}
		
		string assemblyName;
		internal string AssemblyName {
			get {
				// Computed once from the licensed type's assembly; stays null while licensedType
				// is null.
				if (assemblyName == null && licensedType != null) {
					assemblyName = licensedType.Assembly.GetName().Name;
				}
				return assemblyName;
			}
		}
		
		/// <summary>
		/// Top-level records. Invalidate appends here only when no failure record exists; otherwise
		/// records become sub-records of failureRecord.
		/// </summary>
		ValidationRecordCollection validationRecords = new ValidationRecordCollection();
		public ValidationRecordCollection ValidationRecords {
			get {return validationRecords;}
		}

		/// <summary>
		/// The most recent record passed to Invalidate.
		/// </summary>
		ValidationRecord lastRecord;
		public ValidationRecord LastRecord {
			get {return lastRecord;}
		}
		
		SecureLicense currentLicense;
		public SecureLicense CurrentLicense {
			get {return currentLicense;}
		}

		/// <summary>
		/// Keyed by LimitId and created on the first RegisterDelayedLimit. Each worker removes its
		/// own entry when it finishes, and the last one to finish disposes the context.
		/// </summary>
		private Hashtable delayedWorkers;
		/// <summary>
		/// Set by StartFailureReport.
		/// </summary>
		private Thread reportThread;

		public bool HasDelayedLimits {
			get {return delayedWorkers != null && delayedWorkers.Count > 0;}
		}
		
		bool hasValidationFailure=false;
		public bool HasValidationFailure {
			get {return hasValidationFailure;}
		}

		internal bool HasActivationTrackers {
			get {return activationTrackers != null && activationTrackers.Count > 0;}
		}
		
		internal bool IsReportRunning {
			get {return reportThread != null && reportThread.IsAlive;}
		}
			
		bool isAbortRequested = false;
		public bool IsAbortRequested {
			get {return isAbortRequested;}
			// Latches: once set to true it cannot be reset. WaitForDelayed sets the field
			// directly, and SendServerRequestOnce polls it during asynchronous calls.
			set {if (!isAbortRequested) isAbortRequested=value;}
		}
		
		private int referenceCount = 0;
		public int ReferenceCount {
			get {return referenceCount;} 
			set {referenceCount=value;}
		}

		/// <summary>
		/// ThreadStatic, so each thread sees its own current context. The setter assigns under the
		/// provider's SyncRoot lock.
		/// </summary>
		[ThreadStatic] static SecureLicenseContext currentContext;
		public static SecureLicenseContext CurrentContext	{
			get {return currentContext;}
			set {lock(SecureLicenseProvider.SyncRoot) currentContext = value;}
		}

		public DateTime TestDate {
			get {
				// DateTime.MinValue means no test date is configured, so the real UTC time is
				// returned. A configured date earlier than now throws E_TestDateEarlierThanSystem;
				// a date a week ahead is returned unchanged.
				DateTime dt = LicenseConfig.TestDate;
				if(dt==DateTime.MinValue) {
					return DateTime.UtcNow;
				}
				else if(dt < DateTime.UtcNow) {
					throw new SecureLicenseException("E_TestDateEarlierThanSystem");
				}
				return dt;
			}
		}

		/// <summary>
		/// Captured by CreateForInstance with StackTrace(1,false), which skips that method's own
		/// frame and collects no file information.
		/// </summary>
		StackTrace creationStack;
		public StackTrace CreationStack {
			get {return creationStack;}
		}
		
		private readonly System.ComponentModel.LicenseContext baseContext;

		public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly) {
			return baseContext.GetSavedLicenseKey(type, resourceAssembly);
		}

		public override void SetSavedLicenseKey(Type type, string key) {
			baseContext.SetSavedLicenseKey(type, key);
		}
		
		public override object GetService(Type serviceType) {
			return baseContext.GetService(serviceType);
		}
		
		internal void ReleaseIfUnused() {
			// Disposes only when no delayed limits are pending, no report thread is alive and no
			// activation trackers are registered. The report thread and the last delayed worker
			// dispose the context themselves when they finish.
			if (!HasDelayedLimits && !IsReportRunning && !HasActivationTrackers) Dispose();
		}
		
		public static SecureLicenseContext CreateLicensed(SecureLicense license, SecureLicenseContext parent) {
			SecureLicenseContext context = new SecureLicenseContext(license, parent);
			// Only contexts made through this factory are marked top-level.
			context.IsTopLevel = true;
			return context;
		}

		public static SecureLicenseContext CreateFromLicense(SecureLicense license) {
			return CreateLicensed(license, null);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public static SecureLicenseContext CreateForInstance(object instance) {
			ArgumentGuard.NotNull(instance,"instance");
			// Uses LicenseManager.CurrentContext as the base, the instance's runtime type and no
			// settings. Key material is therefore read from the assembly of the instance's type.
			return new SecureLicenseContext(LicenseManager.CurrentContext, instance.GetType(),instance,null,new StackTrace(1,false));
			
		}
		
		/// <summary>
		/// Does not load key material, so sessionKey and the key fields stay null and UnlockLicense
		/// returns false for contexts built this way. Without full trust, no field is set at all.
		/// </summary>
		internal SecureLicenseContext(SecureLicense license, SecureLicenseContext parent) {
			// create a new context for validating a license
			if (ArgumentGuard.IsFullyTrusted()) {
				this.baseContext = LicenseManager.CurrentContext;
				// With no explicit parent, the provider's current validation context is used as
				// the parent, so nested validations inherit its licensed type and instance.
				if ((parent == null) && SecureLicenseProvider.CurrentValidationContext != null) {
					parent = SecureLicenseProvider.CurrentValidationContext;
				}
				if (parent == null) {
					// A root context treats the license itself as the licensed instance.
					this.licensedType = typeof(SecureLicense);
					this.licensedInstance = license;
				} else {
					this.licensedType = parent.licensedType;
					this.licensedInstance = parent.licensedInstance;
				}
				currentLicense = license;
			}
		}
		
		ArrayList activationTrackers = new ArrayList();
		SecureLicenseCollection licenses = new SecureLicenseCollection();
			
		/// <summary>
		/// Key material is set only by the instance constructor. Every field except signatureSuffix
		/// is stored AES-encrypted with sessionKey and a zero IV, and must be decrypted the same
		/// way before use.
		/// </summary>
		readonly byte[] signatureSuffix;
		SuperFormTheme theme = null;
			
		readonly byte[] publicKeyModulus;
		public readonly byte[] firstKeyPart;
		readonly byte[] serialKey;
		readonly byte[] activationKey;
		readonly byte[] exponentData;
		public readonly byte[] sessionKey;
		/// <summary>
		/// Used as the RSA exponent for every key built by CreateRsa.
		/// </summary>
		private static readonly byte[] publicExponent = new byte[]{1,0,1};

		/// <summary>
		/// These caches hold the first non-null page and HTTP context found; a null result is
		/// looked up again on the next call.
		/// </summary>
		private Page cachedPage;
		private HttpContext cachedHttpContext;
		private Hashtable pageHandlers;
		/// <summary>
		/// Filled lazily by IsFreeOfBreakpoints. Slot 0 holds the kernel32 module handle, slot 1
		/// the handle from an empty module name, and slots 2 and 3 two procedure addresses. Slots 4
		/// to 9 stay zero and are skipped by the check.
		/// </summary>
		private IntPtr[] debuggerHooks = new IntPtr[10];

		internal SecureLicenseContext(System.ComponentModel.LicenseContext context, Type type, object instance, LicenseSettings settings, StackTrace stack) {
			// create a new context for creating or validating a license
			ArgumentGuard.IsFullyTrusted();
			this.baseContext = context;
			this.licensedType = type;
			this.licensedInstance = instance;
			this.licenseConfig = settings;
			this.creationStack = stack;
			// When only an instance is given, its runtime type becomes the licensed type. Key data
			// is then looked up on that type's assembly.
			if (this.licensedType == null && instance != null) {
				this.licensedType = instance.GetType();
			}
			if (this.licensedType != null) {
				// The encoded key comes from LicenseKeyAttribute on the licensed assembly. When
				// that attribute is absent, the Feature string of an assembly-level attribute is
				// used instead.
				LicenseKeyAttribute keyAttribute=Attribute.GetCustomAttribute(this.licensedType.Assembly, typeof(LicenseKeyAttribute)) as LicenseKeyAttribute;
				byte[] keyData;
				string encodedKey=null;
				if (keyAttribute==null) {
					ObfuscationAttribute attrObfuscation=Attribute.GetCustomAttribute(licensedType.Assembly, typeof(ObfuscationAttribute)) as ObfuscationAttribute;
					if (attrObfuscation!=null) {
						encodedKey=attrObfuscation.Feature;
					}
				} else {
					encodedKey=keyAttribute.Key;
				}
				if (encodedKey!=null) {
					// keyData is the encoded string decoded against the fixed alphabet and passed
					// through Hashing.ComputeSha1. The reads below expect it to hold a header, a
					// version, a 128-byte block, a 32-byte encrypted block and a length-prefixed
					// block, in that order.
					keyData=Hashing.ComputeSha1(Hashing.DecodeFromAlphabet(encodedKey,"7$,lsj*0mkyL._JV3b{Y;^HO~nSK8W@?[w`9F%RP(!qiC52DA&/4v:p)ZcU-6T|Med§GN=g'hoE}+]zQBft¶ax#rI1X"));
				} else {
					throw new SecureLicenseException("E_MissingPublicKey",null,ErrorSeverity.Critical,new object[]{type.Assembly});								
				}
				
				// When the leading bytes differ from keyHeader, the constructor returns early and
				// leaves every key field and sessionKey null.
				int index=0;
				for (;index<keyHeader.Length;index++) {
					if (keyData[index]!=keyHeader[index]) {
						return;
					}
				}
				// The high 16 bits give the major version and the low 16 bits the minor version.
				// For example, 0x00030000 gives 3.0, which matches productVersion; any other value
				// returns early.
				int ver=BitConverter.ToInt32(keyData,index);
				index+=4;
				Version v=new Version(ver >> 16,ver & 0xffff);
				if (v!=productVersion) {
					return;
				}
				// Within the 128-byte block, the first 16 bytes become the AES IV and the next 32
				// bytes the AES key. These decrypt the following 32 bytes of keyData into keyIv.
				// The whole block is also the RSA signature checked below.
				byte[] key = new byte[128];
				ReadBytes(keyData, key, ref index);
				byte[] keyIv;
				{
					RijndaelManaged s=new RijndaelManaged();
					try {
						byte[] k = new byte[16];
						Buffer.BlockCopy(key, 0, k, 0, k.Length);
						s.IV = k;
						k = new byte[32];
						Buffer.BlockCopy(key, s.IV.Length, k, 0, k.Length);
						s.Key = k;
						k = new byte[32];
						ReadBytes(keyData, k, ref index);
						keyIv = s.CreateDecryptor().TransformFinalBlock(k, 0, k.Length);
					} finally {
						if (s!=null) {
							s.Dispose();
						}
					}
				}
				byte[] key2 = new byte[32];
				// The second AES key is 32 bytes taken from embedded image data, starting at
				// offset 128.
				Buffer.BlockCopy(EmbeddedImages.image12Data,128,key2,0,key2.Length);

				// A 4-byte length precedes the encrypted block read into mod.
				byte[] mod = new byte[BitConverter.ToInt32(keyData, index)];
				index+=4;
				ReadBytes(keyData, mod, ref index);
				byte[] exp=null;
				// The exponent is hidden in the pixel bytes of an embedded image: a 2-byte length
				// is read first, then that many bytes, each one assembled by ReadHiddenByte from
				// the low bits of pixel bytes.
				using (MemoryStream ms=new MemoryStream(EmbeddedImages.image01Data)) {
					using (Bitmap b=Image.FromStream(ms) as Bitmap) {
						BitmapData data=b.LockBits(new Rectangle(0,0,b.Width,b.Height),ImageLockMode.ReadWrite,PixelFormat.Format32bppArgb);
						byte[] rgbValues = new byte[data.Stride*data.Height];
						Marshal.Copy(data.Scan0,rgbValues,0,rgbValues.Length);
						byte[] lenb = new byte[2];
						int ri=ReadHiddenBytes(lenb,rgbValues,0);
						exp=new byte[BitConverter.ToInt16(lenb,0)];
						ReadHiddenBytes(exp,rgbValues,ri);
						b.UnlockBits(data);
					}
				}
				
				// validate public key
				RSACryptoServiceProvider rsa = this.CreateRsa(exp,false);
				// The hidden bytes serve as the modulus of an unencrypted RSA key, and the
				// 128-byte block must verify as its signature over the encrypted mod bytes. On a
				// mismatch both arrays are wiped and E_InvalidPublicKey is thrown.
				try {
					if (!VerifyData(rsa,mod,key)) {
						// clear RSA pub key
						Array.Clear(mod,0,mod.Length);
						Array.Clear(exp,0,exp.Length);
						throw new SecureLicenseException("E_InvalidPublicKey");
					}
				} finally {
					DisposeRsa(rsa);
				}

				// decrypt RSA pub key
				using (RijndaelManaged r = new RijndaelManaged()) {
					// keyIv and key2 are wiped right after being assigned, before the decryption
					// runs.
					r.IV = keyIv;
					r.Key = key2;
					Array.Clear(keyIv,0,keyIv.Length);
					Array.Clear(key2,0,key2.Length);
					mod = r.CreateDecryptor().TransformFinalBlock(mod,0,mod.Length);
				}
				
				// decrypt pub key
				byte[] mod2 = new byte[BitConverter.ToInt16(mod, 0)];
				// The decrypted mod starts with a 2-byte length L, followed by L encrypted bytes,
				// an 8-byte DES key and an 8-byte DES IV. For example, with L=300 the key sits at
				// bytes 302–309 and the IV at 310–317, and bytes 2–301 are decrypted into mod2.
				index=mod2.Length+2;
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				try {
					byte[] k = new byte[8];
					ReadBytes(mod, k, ref index);
					des.Key = k;
					k = new byte[8];
					ReadBytes(mod, k, ref index);
					des.IV = k;
					mod2 = des.CreateDecryptor().TransformFinalBlock(mod, 2, mod2.Length);
				} finally {
					des.Clear();
				}
				Array.Clear(keyData,0,keyData.Length);
				Array.Clear(mod,0,mod.Length);
				// mod2 is reversed and then read from offset 32: a 16-byte signatureSuffix, three
				// 32-byte keys, one skipped byte, then a length byte. That byte times 8 is the
				// modulus size, so 16 gives a 128-byte modulus.
				Array.Reverse(mod2,0,mod2.Length);

				index=32;
				signatureSuffix = new byte[16];
				ReadBytes(mod2, signatureSuffix, ref index);
				firstKeyPart = new byte[32];
				ReadBytes(mod2, firstKeyPart, ref index);
				serialKey = new byte[32];
				ReadBytes(mod2, serialKey, ref index);
				activationKey = new byte[32];
				ReadBytes(mod2, activationKey, ref index);
				index++;
				publicKeyModulus = new byte[mod2[index++]<<3];
				ReadBytes(mod2, publicKeyModulus, ref index);
				Array.Clear(mod2,0,mod2.Length);

				// A fresh random 32-byte session key re-encrypts each secret with a zero IV, and
				// each plaintext array is wiped after encryption. The session key exists only in
				// memory, so these fields are usable only by this context.
				RNGCryptoServiceProvider rng=new RNGCryptoServiceProvider();
				sessionKey=new byte[32];
				rng.GetBytes(sessionKey);
				RijndaelManaged aes=new RijndaelManaged();
				try {
					aes.IV=new byte[16];
					aes.Key=sessionKey;
				
					// encrypt data with internal key
					byte[] b=firstKeyPart;
					firstKeyPart = aes.CreateEncryptor().TransformFinalBlock(firstKeyPart, 0, firstKeyPart.Length);
					Array.Clear(b,0,b.Length);
					b=serialKey;
					serialKey = aes.CreateEncryptor().TransformFinalBlock(serialKey, 0, serialKey.Length);
					Array.Clear(b,0,b.Length);
					b=activationKey;
					activationKey = aes.CreateEncryptor().TransformFinalBlock(activationKey, 0, activationKey.Length);
					Array.Clear(b,0,b.Length);
					b=publicKeyModulus;
					publicKeyModulus = aes.CreateEncryptor().TransformFinalBlock(publicKeyModulus, 0, publicKeyModulus.Length);
					Array.Clear(b,0,b.Length);
					exponentData = aes.CreateEncryptor().TransformFinalBlock(exp, 0, exp.Length);
					Array.Clear(exp,0,exp.Length);
				} finally {
					if (aes!=null) {
						aes.Dispose();
					}
				}
			}
		}
		
		/// <summary>
		/// Copies target.Length bytes starting at offset and advances offset past them. Throws when
		/// source is too short.
		/// </summary>
		static void ReadBytes(byte[] source, byte[] target, ref int offset) {
			Buffer.BlockCopy(source,offset,target,0,target.Length);
			offset+=target.Length;
		}
		
		static readonly byte[] keyHeader = new byte[]{88,76,75};
	
		/// <summary>
		/// Builds one byte least-significant bit first from the low bit of eight pixel bytes,
		/// skipping any byte at an offset of 3 mod 4. From offset 0 it reads offsets
		/// 0,1,2,4,5,6,8,9 and stops at 10; low bits 1,0,1,1,0,0,0,0 give 13.
		/// </summary>
		static byte ReadHiddenByte(byte[] pixels, ref int offset) {
			byte x=0;
			for (int bit=0;bit<8;bit++) {
				if (offset%4==3) offset++;
				x|=(byte)((byte)(pixels[offset] & 1)<<bit);
				offset++;
			}
			return x;
		}
		
		/// <summary>
		/// Returns the offset after the last byte read, so a second call continues where the first
		/// stopped.
		/// </summary>
		static int ReadHiddenBytes(byte[] target, byte[] pixels, int offset) {
			for (int index=0;index<target.Length;index++) {
				target[index]=ReadHiddenByte(pixels, ref offset);
			}
			return offset;
		}

		public Page GetPage() {
			if (cachedPage != null) {
				return cachedPage;
			}
			// Without ASP.NET, null is returned and nothing is cached.
			if (!LicenseChecker.IsAspNetAvailable) {
				return null;
			}
			Page page = null;
			try {
				// Lookup order: the instance itself as a Page, the instance's Page property, then
				// the current request's handler. Early returns still pass through finally, which
				// caches the result.
				if (licensedInstance is Control) {
					page = licensedInstance as Page;
					if (page != null) {
						return page;
					}
					page = ((Control)licensedInstance).Page;
					if (page != null) {
						return page;
					}
				}
				HttpContext context = HttpContext.Current;
				if (context != null) {
					page = context.Handler as Page;
				}
				return page;
			} finally {
				cachedPage = page;
			}
		}

		public bool RegisterPageValidation(string html, string htmlId, Control control, MessageStyle placement, bool useBufferedOutput) {
			// Keeps one handler per htmlId. A repeat call with the same id overwrites that
			// handler's settings and subscribes it to the page events again.
			if (pageHandlers == null) {
				pageHandlers = new Hashtable();
			}
			ArgumentGuard.NotNull(html, "html");
			ArgumentGuard.NotNull(htmlId, "htmlId");
			PageLicenseHandler handler = pageHandlers[htmlId] as PageLicenseHandler;
			if (handler == null) {
				handler = new PageLicenseHandler();
				pageHandlers[htmlId] = handler;
			}
			handler.HostControl = control;
			handler.Html = html;
			handler.HtmlId = htmlId;
			handler.Placement = placement;
			handler.Context = this;
			handler.License = currentLicense;
			handler.UseBufferedOutput = useBufferedOutput;
			Page page = control as Page;
			if (page == null) {
				page = GetPage();
			}
			// When no page can be found, a low-severity E_CouldNotGetPage record is added and
			// false is returned.
			if (page == null) {
				RaiseError("E_CouldNotGetPage", this, null, ErrorSeverity.Low);
				return false;
			}
			handler.Page = page;
			// Init and Load both run OnPageEvent; PreRender runs OnPreRender, which writes the
			// HTML only if the earlier events did not.
			page.Init += new EventHandler(handler.OnPageEvent);
			page.Load += new EventHandler(handler.OnPageEvent);
			page.PreRender += new EventHandler(handler.OnPreRender);
			return true;
		}

		public Control GetControlOrPage() {
			// Prefers the licensed instance when it is a Control; otherwise falls back to GetPage,
			// which may return null.
			Control control = licensedInstance as Control;
			if (control == null) {
				Page page = GetPage();
				if (page != null) {
					return page;
				}
			}
			return control;
		}

		public HttpContext GetHttpContext() {
			if (cachedHttpContext != null) {
				return cachedHttpContext;
			}
			// Without ASP.NET, null is returned and nothing is cached.
			if (!LicenseChecker.IsAspNetAvailable) {
				return null;
			}
			HttpContext context = null;
			try {
				if (licensedInstance is Control) {
					Page page = licensedInstance as Page;
					// The first pass uses the instance as a Page, if it is one. Both passes then
					// move on to the control's Page property, so a plain control reaches its page
					// on the second pass.
					for (int attempt = 0; attempt < 2; attempt++) {
						if (page != null) {
							try {
								// Context is read through reflection on a non-public property, and
								// any exception is swallowed so the next source can be tried.
								context = typeof(Page).GetProperty("Context", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty).GetValue(page, null) as HttpContext;
							} catch {
							}
							if (context != null) {
								return context;
							}
						}
						page = ((Control)licensedInstance).Page;
					}
				} else if (licensedInstance is WebService) {
					try {
						context = typeof(WebService).GetProperty("Context", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty).GetValue(licensedInstance, null) as HttpContext;
					} catch {
					}
					if (context != null) {
						return context;
					}
				}
				// HttpContext.Current is the final fallback. finally caches whichever context was
				// found.
				context = HttpContext.Current;
				return context;
			} finally {
				cachedHttpContext = context;
			}
		}

		internal void AddLicense(SecureLicense license) {
			if (!trackedObjects.Contains(license)) {
				trackedObjects.Add(license);
			}
		}

		internal void AddLicenseFile(LicenseFile file) {
			if (!trackedObjects.Contains(file)) {
				trackedObjects.Add(file);
			}
		}

		internal void SetPrimaryLicense(SecureLicense license) {
			// Without full trust, or for a template license, both the primary and the current
			// license are cleared.
			if (!ArgumentGuard.IsFullyTrusted() || license != null && license.IsTemplate) {
				primaryLicense = null;
				currentLicense = null;
				return;
			}
			primaryLicense = license;
			SetCurrentLicense(license);
		}

		internal void SetCurrentLicense(SecureLicense license) {
			if (!ArgumentGuard.IsFullyTrusted() || license != null && license.IsTemplate) {
				currentLicense = null;
				return;
			}
			// Resetting activeFile, activeLicense and failureRecord means the next error builds a
			// new failure record for this license.
			activeFile = null;
			activeLicense = null;
			failureRecord = null;
			currentLicense = license;
			if (license != null) {
				licenses.AddLicense(license);
				// The license is decrypted with the context keys before being made read-only. The
				// first license to be set supplies the theme from its source file.
				UnlockLicense(license);
				((IChange)license).MakeReadOnly();
				if (theme == null) {
					theme = license.FileSource._theme;
				}
			}
		}

		internal bool IsFreeOfBreakpoints() {
			// Handles are resolved on the first call only. A missing kernel32 handle makes every
			// call return false, because slot 0 stays zero and the lookup repeats.
			if (debuggerHooks[0] == IntPtr.Zero) {
				debuggerHooks[0] = LicenseSecurity.GetModuleHandle("kernel32");
				debuggerHooks[1] = LicenseSecurity.GetModuleHandle("");
				if (debuggerHooks[0] == IntPtr.Zero) {
					return false;
				}
				IntPtr kernel = debuggerHooks[0];
				debuggerHooks[2] = LicenseSecurity.GetProcAddress(kernel, "CreateFileW");
				debuggerHooks[3] = LicenseSecurity.GetProcAddress(kernel, "IsDebuggerAttached");
			}
			// Reads the first byte at each non-zero address in slots 2–9.
			for (int index = 2; index < debuggerHooks.Length; index++) {
				if (debuggerHooks[index] != IntPtr.Zero) {
					byte code = Marshal.ReadByte(debuggerHooks[index]);
					// breakpoint instruction
					if (code == 0xCC) {
						return false;
					}
				}
			}
			return true;
		}

		public ValidationResult RaiseError(string key, object source, Exception exception, ErrorSeverity severity, params object[] args) {
			// The trace text joins the key and the exception message with no separator. The result
			// is always Invalid, so callers can return it directly.
			string message = "";
			if (exception != null) {
				message = exception.Message;
			}
			PriradorTraceProvider.LogTrace("VLM error:" + key + message);
			return Invalidate(new ValidationRecord(key, source, exception, severity, args));
		}

		public ValidationResult RaiseMessage(string key, object source, params object[] args) {
			PriradorTraceProvider.LogTrace("VLM error:" + key);
			// Uses Normal severity with no exception, and passes through RaiseError's own trace.
			return RaiseError(key, source, null, ErrorSeverity.Normal, args);
		}

		public ValidationResult Invalidate(ValidationRecord record) {
			// The first error for a license creates a failure record through EnsureFailureRecord;
			// later errors become its sub-records. When no related license can be found, the
			// record goes to the top-level list.
			hasValidationFailure = true;
			EnsureFailureRecord(record);
			if (failureRecord == null) {
				validationRecords.Append(record);
			} else {
				failureRecord.SubRecords.Append(record);
			}
			lastRecord = record;
			return ValidationResult.Invalid;
		}

		private void EnsureFailureRecord(ValidationRecord record) {
			if (failureRecord == null) {
				// The related license is currentLicense when set, otherwise the record's related
				// object if it is a license, otherwise the license of a related Limit.
				SecureLicense license = currentLicense == null ? record.RelatedObject as SecureLicense : currentLicense;
				if (license == null && record.RelatedObject is Limit) {
					license = ((Limit)record.RelatedObject).License;
				}
				if (license != null) {
					string location = license.FileSource.Location;
					if (license.HasLicenseFile) {
						location = licensedType.Assembly.GetName().Name;
					}
					// A license loaded from cache with no pending delayed limits gets a
					// low-severity E_CouldNotValidateCached record; otherwise an Invalid-severity
					// E_CouldNotValidate record is created.
					if (license.isLoaded && !HasDelayedLimits) {
						failureRecord = new ValidationRecord("E_CouldNotValidateCached", license, null, ErrorSeverity.Low, new object[]{license, location});
					} else {
						failureRecord = new ValidationRecord("E_CouldNotValidate", license, null, ErrorSeverity.Invalid, new object[]{license, location});
					}
					validationRecords.Append(failureRecord);
				}
			}
		}

		public static ValidationResult ReportError(string key, object source, Exception exception, ErrorSeverity severity, bool developerOnly, params object[] args) {
			// Routes the error to the provider's current validation context, not to any particular
			// instance. Developer-only errors are dropped unless that context is in DeveloperMode.
			// With no current context nothing is recorded, but Invalid is still returned.
			lock (SecureLicenseProvider.SyncRoot) {
				if (SecureLicenseProvider.CurrentValidationContext != null) {
					if (!developerOnly || SecureLicenseProvider.CurrentValidationContext.LicenseConfig.DeveloperMode) {
						SecureLicenseProvider.CurrentValidationContext.RaiseError(key, source, exception, severity, args);
					}
				}
			}
			return ValidationResult.Invalid;
		}

		public static ValidationResult ReportMessage(string key, object source, bool developerOnly, params object[] args) {
			return ReportError(key, source, null, ErrorSeverity.Normal, developerOnly, args);
		}

		public static ValidationResult ReportRecord(ValidationRecord record, bool developerOnly) {
			// Same routing and developer-only filter as ReportError, but passes a ready-made
			// record to Invalidate.
			lock (SecureLicenseProvider.SyncRoot) {
				if (SecureLicenseProvider.CurrentValidationContext != null) {
					if (!developerOnly || SecureLicenseProvider.CurrentValidationContext.LicenseConfig.DeveloperMode) {
						SecureLicenseProvider.CurrentValidationContext.Invalidate(record);
					}
				}
			}
			return ValidationResult.Invalid;
		}

		internal void StartFailureReport() {
			// A report starts only when the validator has a Description, which SendFailureReport
			// uses as the server address.
			if (LicenseValidator.Description != null) {
				reportThread = new Thread(new ThreadStart(SendFailureReport));
				reportThread.Start();
			}
		}

		private void SendFailureReport() {
			try {
				string report = LicenseChecker.GetFailureReport(LicenseLog.GetMessage("M_FailureReport", new object[0]), validationRecords, this);
				LicenseValuesDictionary values = new LicenseValuesDictionary();
				values["FAILUREREPORT"] = report;
				values["Version"] = "1.0";
				// Any failure while building or sending the report is swallowed.
				SendServerRequest("FAILUREREPORT", LicenseValidator.Description, null, null, values, true);
			} catch {
			}
			// The context is disposed here unless delayed limits are still pending; in that case
			// the last delayed worker disposes it.
			if (!HasDelayedLimits) {
				Dispose();
			}
		}

		internal void RegisterDelayedLimit(DelayedLimit limit) {
			ArgumentGuard.NotNull(limit, "limit");
			if (delayedWorkers == null) {
				delayedWorkers = new Hashtable();
			}
			// Allows one worker per LimitId; a second registration throws
			// E_DelayAlreadyRegistered. The thread is a background STA thread and does not start
			// until StartDelayedThreads.
			DelayedLimitWorker worker = delayedWorkers[limit.LimitId] as DelayedLimitWorker;
			if (worker == null) {
				worker = new DelayedLimitWorker();
				worker.Limit = limit;
				worker.Owner = this;
				worker.Worker = new Thread(new ThreadStart(worker.Run));
				worker.Worker.IsBackground = true;
				worker.Worker.SetApartmentState(ApartmentState.STA);
				delayedWorkers.Add(limit.LimitId, worker);
				if (limit.License.pendingChanges == null) {
					limit.License.pendingChanges = new ArrayList();
				}
				// The context is recorded in the license's pendingChanges under SyncRoot. The last
				// finishing worker removes it again.
				lock (SecureLicenseProvider.SyncRoot) {
					if (!limit.License.pendingChanges.Contains(this)) {
						limit.License.pendingChanges.Add(this);
					}
				}
			} else {
				throw new SecureLicenseException("E_DelayAlreadyRegistered");
			}
		}

		internal void StartDelayedThreads() {
			// Clearing hasValidationFailure means only failures raised after this point decide
			// whether the delayed workers succeeded.
			hasValidationFailure = false;
			if (delayedWorkers == null) {
				return;
			}
			// Holding this lock while starting every thread makes each worker's empty lock(Owner)
			// block until all workers are running.
			lock (this) {
				foreach (DelayedLimitWorker worker in delayedWorkers.Values) {
					worker.Worker.Start();
				}
			}
		}

		internal void WaitForDelayed(int timeout, ValidationRecord record, DelayedLimit limit) {
			if (!ArgumentGuard.IsFullyTrusted()) {
				return;
			}
			ArgumentGuard.NotNull(record, "record");
			if (timeout < -1) {
				throw new ArgumentOutOfRangeException("timeout", timeout, "Must be >= -1.");
			}
			// Setting isAbortRequested makes asynchronous server calls return early. SyncRoot is
			// pulsed every 10 ms so any waiters on it wake and can see the flag.
			if (delayedWorkers != null && delayedWorkers.Count > 0) {
				lock (this) {
					isAbortRequested = true;
				}
				// A timeout of -1 waits until every worker has removed itself. With 25, the loop
				// sleeps 10 ms three times (15, 5, then -5 left) and stops after about 30 ms.
				while ((timeout == -1 || timeout > 0) && delayedWorkers.Count > 0) {
					if (Monitor.TryEnter(SecureLicenseProvider.SyncRoot)) {
						try {
							Monitor.PulseAll(SecureLicenseProvider.SyncRoot);
						} finally {
							Monitor.Exit(SecureLicenseProvider.SyncRoot);
						}
					}
					Thread.Sleep(10);
					if (timeout != -1) {
						timeout -= 10;
						if (timeout <= 0) {
							break;
						}
					}
				}
				// Aborts every remaining worker except the one for the given limit, then clears
				// the dictionary so HasDelayedLimits becomes false.
				lock (this) {
					foreach (DelayedLimitWorker worker in delayedWorkers.Values) {
						if (!object.ReferenceEquals(worker.Limit, limit)) {
							worker.Worker.Abort();
						}
					}
				}
				lock (this) {
					delayedWorkers.Clear();
				}
			}
		}

		internal void TrackActivation(IActivationTracker tracker) {
			activationTrackers.Add(tracker);
		}

		internal void UntrackActivation(IActivationTracker tracker) {
			activationTrackers.Remove(tracker);
		}

		internal bool ContainsLicense(SecureLicense license) {
			return licenses.ContainsLicense(license);
		}

		internal void ApplyNoLicense(NoLicenseException exception) {
			// Copies every license this context has added into the exception's collection, then
			// makes that collection read-only.
			exception.Licenses.AddRange(licenses);
			exception.Licenses.MakeReadOnly();
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SignatureStatus ValidateLicense(SecureLicense license) {
			return VerifySignature(license);
		}
		
		public static readonly Version productVersion=currentVersion;
		internal SignatureStatus VerifySignature(object license) {
			try {
				SecureLicense sl = license as SecureLicense;
				// Returns the default status when there is no signature, on verification failure,
				// and on any exception. Tampered is returned only when the suffix does not match.
				if (sl==null || sl.Signature==null || sl.Signature.Length==0) return default(SignatureStatus);
				// The signature string is the base64 signature followed by base64 of the 16-byte
				// signatureSuffix. That suffix is always 24 characters, so those 24 characters are
				// stripped before decoding.
				if (!sl.Signature.EndsWith(Convert.ToBase64String(signatureSuffix))) return SignatureStatus.Tampered; // tampered
				byte[] hash = SerializeLicense(sl);
				byte[] sig = Convert.FromBase64String(sl.Signature.Substring(0,sl.Signature.Length-24));
				// The RSA key is built from the session-encrypted modulus and checked against the
				// XML produced by SerializeLicense.
				RSACryptoServiceProvider rsa = this.CreateRsa(publicKeyModulus,true);
				try {
					return VerifyData(rsa, hash, sig) ? SignatureStatus.Valid : default(SignatureStatus);
				} finally {
					DisposeRsa(rsa);
				}
			} catch (Exception ex) {
				if (this.licenseConfig!=null && this.licenseConfig.DeveloperMode) {
					this.RaiseError("E_UnexpectedValidate",this,ex,ErrorSeverity.High);
				}
				return default(SignatureStatus);
			}
		}

		/// <summary>
		/// Exceptions from disposing the RSA object are swallowed and reported only in
		/// DeveloperMode.
		/// </summary>
		void DisposeRsa(RSACryptoServiceProvider rsa) {
			try {
				rsa.Dispose();
			} catch (Exception ex) {
				if (this.licenseConfig!=null && this.licenseConfig.DeveloperMode) {
					this.RaiseError("E_UnexpectedValidate",this,ex,ErrorSeverity.High);
				}
			}
		}

		RSACryptoServiceProvider CreateRsa(byte[] modulus, bool encrypted) {
			// When encrypted is true, the caller passes a session-key-encrypted field; a decrypted
			// copy is made here and wiped in finally. When it is false, the caller's array is used
			// as given and is not cleared.
			if (encrypted) {
				using (RijndaelManaged alg = new RijndaelManaged()) {
					alg.IV = new byte[16];
					alg.Key = sessionKey;
					modulus = alg.CreateDecryptor().TransformFinalBlock(modulus, 0, modulus.Length);
				}
			}

			try {
				// create RSA object with newly saved params
				RSAParameters rsaParams=new RSAParameters();
				
				rsaParams.Modulus = modulus;
				rsaParams.Exponent = publicExponent;
				
				CspParameters cp=new CspParameters(1,"Microsoft Enhanced Cryptographic Provider v1.0",null);
				
				try {
					// Providers are tried in order: the named enhanced provider (its failure
					// enters the catch), the default provider, the machine store with the named
					// provider, the machine store with the default provider, then container
					// "DLX_v3" in the user store and then in the machine store. If all fail,
					// E_RSADenied wraps the first error.
					return TryCreateRsa(ref rsaParams,cp,true);
				} catch (Exception ex1) {
					cp.ProviderName=null;
					RSACryptoServiceProvider res = TryCreateRsa(ref rsaParams,cp,false);
					if (res!=null) return res;

					cp.Flags|=CspProviderFlags.UseMachineKeyStore;
					cp.ProviderName="Microsoft Enhanced Cryptographic Provider v1.0";
					res = TryCreateRsa(ref rsaParams,cp,false);
					if (res!=null) return res;

					cp.Flags|=CspProviderFlags.UseMachineKeyStore;
					cp.ProviderName=null;
					res = TryCreateRsa(ref rsaParams,cp,false);
					if (res!=null) return res;
					
					cp.Flags=CspProviderFlags.NoFlags;
					cp.KeyContainerName="DLX_v3";
					cp.ProviderName=null;
					res = TryCreateRsa(ref rsaParams,cp,false);
					if (res!=null) return res;
					
					cp.Flags|=CspProviderFlags.UseMachineKeyStore;
					cp.KeyContainerName="DLX_v3";
					res = TryCreateRsa(ref rsaParams,cp,false);
					if (res!=null) return res;

					throw new SecureLicenseException("E_RSADenied",ex1);
				}
			} finally {
				if (encrypted) {
					// attempt to clear public key params in memory
					Array.Clear(modulus,0,modulus.Length);
				}
			}
		}
		
		RSACryptoServiceProvider TryCreateRsa(ref RSAParameters parameters, CspParameters csp, bool throwOnError) {
			try {
				// ImportParameters replaces the 384-bit initial key. PersistKeyInCsp is set to
				// false so the imported key is not kept in the container, and a failure to set it
				// is ignored.
				RSACryptoServiceProvider ret = new RSACryptoServiceProvider(384,csp);
				try {
					ret.PersistKeyInCsp=false;
				} catch {}
				ret.ImportParameters(parameters);

				return ret;
			} catch (Exception ex) {
				if (this.licenseConfig!=null && this.licenseConfig.DeveloperMode) {
					this.RaiseError("E_UnexpectedValidate",this,ex,ErrorSeverity.High);
				}
				// When throwOnError is false, a failed attempt returns null so CreateRsa can try
				// the next provider settings.
				if (throwOnError) throw;
			}
			return null;
		}
		
		private static bool VerifyData(RSACryptoServiceProvider rsa, byte[] data, byte[] signature) {
			using (SHA1Managed alg = new SHA1Managed()) {
				byte[] hash = alg.ComputeHash(data);
				// Both branches name SHA-1: the friendly name on OS major version 5 or later, and
				// its OID string otherwise.
				return rsa.VerifyHash(hash, Environment.OSVersion.Version.Major >= 5 ? "SHA1" : "1.3.14.3.2.26", signature);
			}
		}
		
		void VerifyServerResponse(string nonce, byte[] response) {
			// The first byte is the marker the caller checks; the remaining bytes must be a
			// signature over the UTF-8 bytes of the nonce sent with the request.
			byte[] b = new byte[response.Length-1];
			Buffer.BlockCopy(response,1,b,0,b.Length);
			RSACryptoServiceProvider rsa = this.CreateRsa(this.publicKeyModulus,true);
			try {
				if (!VerifyData(rsa,Encoding.UTF8.GetBytes(nonce),b)) {
					throw new SecureLicenseException("E_InvalidResponseFromServer");
				}
			} finally {
				DisposeRsa(rsa);
			}
		}

		internal byte[] SerializeLicense(object license) {
			SecureLicense x = license as SecureLicense;
			if(x==null) return null;
			
			// The license is decrypted first so its XML can be written in plain form.
			UnlockLicense(license);
			
			using(MemoryStream ms=new MemoryStream(1024)) {
				// The writer uses UTF-8 without a byte-order mark. These exact bytes are what
				// VerifySignature hashes, so any change to this output breaks signature checks.
				XmlTextWriter xw = new XmlTextWriter(ms,new UTF8Encoding(false));
				xw.WriteStartDocument();
				byte[] b=null;
				try {
					using (RijndaelManaged alg = new RijndaelManaged()) {
						alg.IV = new byte[16];
						alg.Key = this.sessionKey;
						b=alg.CreateDecryptor().TransformFinalBlock(firstKeyPart, 0, firstKeyPart.Length);
					}
					x.WriteXml(xw,LicenseXml.Signature,b);
				} finally {
					// The decrypted first key part is wiped even if WriteXml throws.
					Array.Clear(b,0,b.Length);
				}
				xw.Close();
				ms.Flush();
				return ms.ToArray();
			}
		}
		
		internal bool UnlockLicense(object license) {
			SecureLicense x = license as SecureLicense;
			// Returns whether the license ends up decrypted. Contexts without key material always
			// return false, and decryption is attempted only under full trust. Any exception also
			// gives false.
			if (x == null || sessionKey==null) {
				return false;
			}
			try {
				if (ArgumentGuard.IsFullyTrusted() && x.IsEncrypted) {
					byte[] pw=null;
					try {
						using (RijndaelManaged alg = new RijndaelManaged()) {
							alg.IV = new byte[16];
							alg.Key = sessionKey;
							pw=alg.CreateDecryptor().TransformFinalBlock(firstKeyPart, 0, firstKeyPart.Length);
						}
						x.Decrypt(pw);
					} finally {
						if (pw!=null) Array.Clear(pw,0,pw.Length);
					}
				}
				return !x.IsEncrypted;
			} catch (Exception ex) {
				if (this.licenseConfig!=null && this.licenseConfig.DeveloperMode) {
					this.RaiseError("E_UnexpectedValidate",this,ex,ErrorSeverity.High);
				}
				return false;
			}
		}

		internal void LockLicense(object license) {
			SecureLicense x = license as SecureLicense;
			if (x == null) {
				return;
			}
			// Re-encrypts the license with the same decrypted first key part that UnlockLicense
			// uses.
			if (ArgumentGuard.IsFullyTrusted() && !x.IsEncrypted) {
				byte[] pw=null;
				try {
					using (RijndaelManaged alg = new RijndaelManaged()) {
						alg.IV = new byte[16];
						alg.Key = sessionKey;
						pw=alg.CreateDecryptor().TransformFinalBlock(firstKeyPart, 0, firstKeyPart.Length);
					}
					x.ExportXmlEncrypted(pw);
				} finally {
					if (pw!=null) Array.Clear(pw,0,pw.Length);
				}
			}
		}
		
		byte[] DecodeCode(string code, string userKey, SerialNumberInfo info, params CodeAlgorithm[] algorithms) {
			ArgumentGuard.NotNull(code,"code");
			ArgumentGuard.NotNull(info,"sni");

			// failDelay is in milliseconds and grows with each RegisterFailure, so every decode
			// attempt after failures waits longer.
			Thread.Sleep(failDelay);
			
			code=code.Trim();
			// Codes shorter than four characters after trimming are rejected.
			if(code.Length<4) return null;

			if (userKey!=null) {
				// The user key is trimmed and upper-cased; a blank key counts as none.
				userKey=userKey.Trim();
				if(userKey.Length==0) userKey=null;
				else userKey=userKey.ToUpper();
			}
			
			StringBuilder sb = new StringBuilder(code);
			string prefix = info._prefix;
			// Without a prefix, or with a prefix that has no dash, all dashes are removed first. A
			// dashed prefix is matched case-insensitively before any dashes are removed. With
			// prefix "AB-", the code "ab-12-34" loses its prefix and then becomes "1234".
			if(prefix==null || prefix.IndexOf('-')==-1) sb.Replace("-","");
			if(prefix!=null) {
				if(String.Compare(prefix,0,sb.ToString(),0,prefix.Length,true)!=0)
					return null;
				sb.Remove(0,prefix.Length);
				if(prefix.IndexOf('-')>-1) sb.Replace("-","");
			}
			if(sb.Length==0) return null;
			char[] rc = sb.ToString().ToCharArray();
			// The number of leading characters to reverse is the lower-cased last character's code
			// mod (length-2). For "ABCDE", 'e' is 101 and 101 mod 3 is 2, giving "BACDE".
			Array.Reverse(rc,0,Char.ToLower(rc[rc.Length-1])%(rc.Length-2));
			sb.Length=0;
			sb.Append(rc);
			
			SecureLicenseProvider.ProcessorRegistration matchedProcessor=null;
			// A single zero entry or an empty array means no algorithm was specified, so every
			// CodeAlgorithm value is tried.
			if (algorithms!=null && algorithms.Length==1 && algorithms[0]==0 || algorithms.Length==0) algorithms=null;
			CodeAlgorithm a = CodeAlgorithm.NotSet;
			string charsUsed = null;
			if (algorithms==null || algorithms.Length==0) {
				// test all possible values
				algorithms=(CodeAlgorithm[])Enum.GetValues(typeof(CodeAlgorithm));
			}
			SecureLicenseProvider.ProcessorRegistration processor=null;
			foreach (CodeAlgorithm algorithm in algorithms) {
				switch (algorithm) {
				case CodeAlgorithm.Simple:
					charsUsed = "0123456789";
					break;
				case CodeAlgorithm.SerialNumber:
				case CodeAlgorithm.ActivationCode:
				case CodeAlgorithm.Basic:
				case CodeAlgorithm.Advanced:
					charsUsed = info._characters;
					break;
				default:
					processor = SecureLicenseProvider.GetRegisteredProcessor(this,algorithm);
					if (processor==null) {
						continue;
					}
					charsUsed = info._characters;
					break;
				}
				if (charsUsed==null) charsUsed="U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5";
				// An algorithm matches when the first character equals the alphabet character at
				// the algorithm's numeric value. Algorithms without a registered processor are
				// skipped. If nothing matches, a stays NotSet and the decode switch returns null.
				if(charsUsed.Length>=(int)algorithm && sb[0]==charsUsed[(int)algorithm]) {
					a=algorithm;
					matchedProcessor=processor;
					break;
				}
			}
			if (charsUsed == null) return null;
			sb.Remove(0,1);
			if(sb.Length==0) return null;
			
			// The last character is a check character: it must equal the alphabet entry at
			// CRC16(decoded bytes) mod (alphabet length - 1).
			char s=sb[sb.Length-1];
			sb.Length--;
			if(sb.Length==0) return null;
			byte[] b = Hashing.DecodeFromAlphabet(sb.ToString(), charsUsed);
			if(charsUsed[Hashing.ComputeCrc16(b)%(charsUsed.Length-1)]!=s) return null;
			
			// The first decoded byte is an XOR mask for the rest and is then dropped.
			byte ib=b[0];
			for(int i=1;i<b.Length;i++) {
				b[i]^=ib;
			}
			byte[] c1=new byte[b.Length-1];
			System.Array.Copy(b,1,c1,0,c1.Length);
			b=c1;

			// decode the code using the offsets given and the algo defined
			if(prefix!=null) {
				// custom serial is xor'd with this or any given user_id
				byte[] kb=Encoding.UTF8.GetBytes(prefix);
				// Key bytes repeat cyclically, so with a 3-byte prefix, b[3] is XOR'd with kb[0]
				// again.
				for(int i=0,j=0;i<b.Length;i++) {
					b[i]^=kb[j++];
					if(j==kb.Length) j=0;
				}
			}
			if(userKey!=null) {
				// custom serial is xor'd with this or any given user_id
				byte[] ka=Encoding.UTF8.GetBytes(userKey);
				for(int i=0,j=0;i<b.Length;i++) {
					b[i]^=ka[j++];
					if(j==ka.Length) j=0;
				}
			}

			byte[] b1 = null;
			try {
				// Any exception from a decoder yields null and is reported only in DeveloperMode.
				switch (a) {
				case CodeAlgorithm.ActivationCode:
					b1 = DecodeActivationCode(b,this);
					break;
				case CodeAlgorithm.Advanced:
					b1 = DecodeAdvanced(b,this);
					break;
				case CodeAlgorithm.Basic:
					b1 = DecodeBasic(b,this);
					break;
				case CodeAlgorithm.Simple:
					b1 = DecodeSimple(b,this);
					break;
				case CodeAlgorithm.SerialNumber:
					b1 = DecodeSerialNumber(b,this);
					break;
				default:
					if (matchedProcessor == null) return null;
					b1 = matchedProcessor.Method.Invoke(matchedProcessor.Processor, new object[]{b, this}) as byte[];
					break;
				}
			} catch (Exception ex) {
				if (licenseConfig!=null && licenseConfig.DeveloperMode) {
					this.RaiseError("E_UnexpectedValidate",this,ex,ErrorSeverity.High);
				}
				return null;
			}
			
			// check parity
			byte n=(byte)(Hashing.SumBytes(b1,0,b1.Length-1));
			// The last byte must equal the byte cast of Hashing.SumBytes over the others. It is
			// stripped from the returned data.
			if(b1[b1.Length-1]!=n) return null;

			byte[] r = new byte[b1.Length-1];
			System.Buffer.BlockCopy(b1,0,r,0,r.Length);
			return r;
		}
		
		int failDelay=0;
		DateTime lastFailure=DateTime.Now;
		/// <summary>
		/// Each failure raises the delay in steps: 1 ms, then +1 up to 60 ms, then +100 per failure
		/// until 0xffff is passed. It returns false so parsers can write return RegisterFailure().
		/// The delay is shared by every code type parsed in this context.
		/// </summary>
		private bool RegisterFailure() {
			// guard against dictionary attack
			if(failDelay==0) {
				failDelay=1;
			} else if(failDelay<60) {
				failDelay++;
			} else if(failDelay<0xffff) {
				failDelay+=100;
			}
			lastFailure=DateTime.Now;
			return false;
		}
		
		private bool RegisterSuccess() {
			// reset fail count after 2 minutes
			if((DateTime.Now-lastFailure).TotalMinutes>2) failDelay=0;
			return true;
		}
		
		public bool TryParseSerialCode(string code, SerialNumberInfo info, out int serialNumber, out byte[] extraData) {
			extraData=null;
			serialNumber=-1;
			if (code==null) return false;
			byte[] a;
			int b;
			a = DecodeCode(code, null, info, info._algorithm);
			if(a==null) return RegisterFailure();
			if(a.Length<4) return RegisterFailure();
			// Byte 3 must equal the low byte of the sum of bytes 0–2, and is then zeroed. The
			// serial number is the little-endian integer of bytes 0–3, so it is at most 0xFFFFFF.
			// Bytes past the fourth become extraData.
			b=a[3];
			a[3]=0;
			if(b!=(Hashing.SumBytes(a,0,3) & 0xff)) return RegisterFailure();
			if(a.Length>4) {
				extraData=new byte[a.Length-4];
				Array.Copy(a,4,extraData,0,extraData.Length);
			}
			serialNumber=BitConverter.ToInt32(a,0);
			if(serialNumber>0x00ffffff) return RegisterFailure();
			// With MinSeed 1000 and SeedStep 7, 1014 passes and 1015 fails. On these late failures
			// serialNumber still holds the decoded value.
			if(serialNumber<info.MinSeed || serialNumber>info.MaxSeed) return RegisterFailure();
			if((serialNumber-info.MinSeed)%info.SeedStep!=0) return RegisterFailure();
			// Success resets the delay at once, unlike RegisterSuccess, which resets only after
			// two quiet minutes.
			failDelay=0;
			return RegisterSuccess();
		}

		public bool TryParseLimitCode(string code, IExtendableLimit extendable, out int value, out DateTime expires) {
			value = 0; expires = DateTime.MinValue;
			ArgumentGuard.NotNull(code,"code");
			ArgumentGuard.NotNull(extendable,"limit");
			Limit limit=extendable as Limit;
			byte[] b;
			// The license's serial value acts as the user key, so the code only decodes for that
			// serial.
			b=DecodeCode(code,limit.License.SerialNumberValue,limit.License.SerialNumber,extendable.CodeAlgorithm);
			if(b==null) return RegisterFailure();
			// Layout: bytes 0–3 hold the text hash of LimitId, bytes 4–7 the value, and bytes 8–11
			// a packed date.
			if(b.Length!=12) return RegisterFailure();
			if(Hashing.GetTextHash32(((Limit)extendable).LimitId)!=BitConverter.ToInt32(b,0)) return RegisterFailure();

			value=BitConverter.ToInt32(b,4);
			int ed=BitConverter.ToInt32(b,8);
			// The low 10 bits give the year offset from 2000, the next 4 bits the month, and the
			// rest the day. (15<<14)|(6<<10)|24 gives 2024-06-15.
			DateTime dtl=new DateTime(2000+(ed&0x3ff),((ed>>10)&0x0f),ed>>14);
			DateTime dtu=dtl.ToUniversalTime();
			// The result has the same tick count as the packed date but is marked as UTC.
			expires=dtu.AddTicks(dtl.Ticks - dtu.Ticks);

			return RegisterSuccess();
		}

		public bool ValidateExtensionCode(string code, IExtendableLimit limit, out int value) {
			DateTime dt;
			// Messages go to the provider's current validation context through the static
			// ReportMessage, and expiry is checked against that context's TestDate.
			if(!TryParseLimitCode(code,limit,out value,out dt)) {
				ReportMessage("E_InvalidExtensionCode",limit,false);
				return false;
			}
			if(dt!=DateTime.MinValue && dt<SecureLicenseProvider.CurrentValidationContext.TestDate) {
				ReportMessage("E_ExpiredExtensionCode",limit,false);
				// An expired code also sets the value to zero.
				value=0;
				return false;
			}
			return true;
		}
		
		public string BuildExtensionCode(IExtendableLimit limit) {
			// Encodes the larger of the extendable value and the current value. For example, 5
			// gives {05,00,00,00}, which becomes {0x85,0x55,0x55,0x55} before encoding in the
			// serial alphabet.
			byte[] b = BitConverter.GetBytes(Math.Max(limit.ExtendableValue,limit.ComputeCurrentValue()));
			// set the modified date flags
			b[0]|=0x80;
			// 85: 01010101
			byte swap = 0x55;
			b[1]^=swap;
			b[2]^=swap;
			b[3]^=swap;
			return Hashing.EncodeInAlphabet(b,limit.License.SerialNumber._characters);
		}

		public bool TryParseActivationCode(string code,ActivationLimit limit,ActivationProfile profile,string hash,out DateTime expires) {
			expires = DateTime.MinValue;
			
			ArgumentGuard.NotNull(code,"code");
			ArgumentGuard.NotNull(limit,"limit");
			ArgumentGuard.NotNull(profile,"profile");
			byte[] b;
			b=DecodeCode(code,limit.License.SerialNumberValue,limit.License.SerialNumber,limit.CodeAlgorithm);
			// Decoding is tried first with the serial value as the user key, then without one.
			if(b==null) b=DecodeCode(code,null,limit.License.SerialNumber,limit.CodeAlgorithm);
			if(b==null || b.Length<6) return RegisterFailure();
			int value=profile._profileId;
			// Bytes 2 and 3 must be bytes 0 and 1 XOR (0xff - profileId), and byte 4 must be
			// profileId. With profileId 3 the mask is 0xFC, so b0=0x12 requires b2=0xEE.
			if(b[2]!=(byte)(b[0]^(0xff-value))
				|| b[3]!=(byte)(b[1]^(0xff-value))
				|| b[4]!=(byte)value) return RegisterFailure();
			
			// Bytes 0–1 must be the CRC16 of the given hash, or of the profile's machine code when
			// hash is null.
			if(BitConverter.ToUInt16(b,0)!=(ushort)Hashing.ComputeCrc16(Encoding.UTF8.GetBytes(hash==null ? profile._machineCode : hash))) return RegisterFailure();
			value=BitConverter.ToInt32(b,5);
			// Uses the same packed date layout as TryParseLimitCode, read from byte 5.
			DateTime dtl=new DateTime(2000+(value&0x3ff),((value>>10)&0x0f),value>>14);
			DateTime dtu=dtl.ToUniversalTime();
			expires=dtu.AddTicks(dtl.Ticks - dtu.Ticks);

			return RegisterSuccess();
		}
		
		/// <summary>
		/// The first BuildActivationCode call fixes the timestamp, so repeated builds in one
		/// context produce the same code.
		/// </summary>
		long cachedTicks=0;
		public string BuildActivationCode(ActivationLimit limit) {
			ArgumentGuard.NotNull(limit,"limit");
			int serialHash=Hashing.GetTextHash16(limit.License.SerialNumberValue);
			// cache ticks
			if (cachedTicks==0) {
				if (SecureLicenseProvider.CurrentValidationContext != null) {
					cachedTicks=SecureLicenseProvider.CurrentValidationContext.TestDate.Ticks;
				} else {
					cachedTicks=this.TestDate.Ticks;
				}
			}
			long ticks=cachedTicks;
			int profileHash = -1;
			if (limit.ActiveProfile!=null) profileHash=Hashing.GetTextHash16(limit.ActiveProfile._machineProfile);
			// The 12-byte block holds a 2-byte serial hash, a 2-byte profile hash (0xFFFF when no
			// profile is active) and 8 bytes of ticks. AES with the decrypted activation key and a
			// zero IV pads it to 16 bytes.
			byte[] b = new byte[12];
			System.Array.Copy(BitConverter.GetBytes(serialHash),0,b,0,2);
			System.Array.Copy(BitConverter.GetBytes(profileHash),0,b,2,2);
			// this uses 8 bytes to guard against restored clock
			System.Array.Copy(BitConverter.GetBytes(ticks),0,b,4,8);
			Rijndael aes=new RijndaelManaged();
			try {
				aes.IV=new byte[16];
				using(RijndaelManaged aes2=new RijndaelManaged()) {
					aes2.IV=new byte[16];
					aes2.Key=sessionKey;
					aes.Key=aes2.CreateDecryptor().TransformFinalBlock(this.activationKey,0,this.activationKey.Length);
				}
				b=aes.CreateEncryptor().TransformFinalBlock(b,0,b.Length);
			} finally {
				if (aes!=null) aes.Dispose();
			}
			// The 18-byte buffer is a marker byte, the 16 ciphertext bytes, and a copy of the
			// first ciphertext byte.
			byte[] b1 = new byte[18];
			b1[0]=0x3f;
			System.Array.Copy(b,0,b1,1,b.Length);
			System.Array.Copy(b,0,b1,17,1);
			b=b1;
			
			StringBuilder sb = new StringBuilder(Hashing.EncodeRangeInAlphabet(b,limit.License.SerialNumber._characters,-1,0,b.Length,true));
			// Inserting a dash at 5, 11, 17 and so on splits the code into groups of five
			// characters.
			for (int index=5;index<sb.Length;index+=6) sb.Insert(index,'-');
			// A prefix without a dash gets a dash separator before the code. A null prefix inserts
			// nothing.
			if(limit.License.SerialNumber._prefix!=null && limit.License.SerialNumber._prefix.IndexOf('-')==-1) sb.Insert(0,'-');
			sb.Insert(0,limit.License.SerialNumber._prefix);
			this.lastActivationCode=sb.ToString();
			return sb.ToString();
		}
		
		internal string lastActivationCode=null;
		public ServerResult SendServerRequest(string command, string address, Limit limit, SecureLicense license, LicenseValuesDictionary values,bool silent) {
			ArgumentGuard.NotNull(command,"command");
			ArgumentGuard.NotNull(address,"address");
			ServerResult sr=SendServerRequestOnce(command,address,limit,license,values,silent);
			if (!sr.Success) {
				IServerLimit lim=limit as IServerLimit;
				// Retries happen only for an IServerLimit with ServerRetries above zero, with one
				// second before each retry. With 2 retries there are up to three attempts. The
				// first unsuccessful result is returned if all fail, and exceptions are not
				// retried.
				if (lim==null || lim.ServerRetries<=0) return sr;
				for (int i=0;i<lim.ServerRetries;i++) {
					System.Threading.Thread.Sleep(1000);
					ServerResult res=SendServerRequestOnce(command,address,limit,license,values,silent);
					if (res.Success) return res;
				}
			}
			return sr;
		}
		private ServerResult SendServerRequestOnce(string command, string address, Limit limit, SecureLicense license, LicenseValuesDictionary values,bool silent) {
				Uri u = LicenseChecker.CreateServerUri(address,this);

				_LicenseServer licenseServer=new _LicenseServer();
				if (values==null) values=new LicenseValuesDictionary();
				// When the caller already supplied a MachineProfile, the real machine profile is
				// sent as MachineProfile.Absolute instead.
				if (values["MachineProfile"]==null) {
					values["MachineProfile"]=SystemProfile.CurrentMachine.ToProfileString(false,null);
				} else {
					values["MachineProfile.Absolute"]=SystemProfile.CurrentMachine.ToProfileString(false,null);
				}
				values["LicensedType"]=licensedType.FullName;
				values["LicensedAssembly"]=licensedType.Assembly.FullName;
				values["LicensedAssemblyName"]=licensedType.Assembly.GetName().Name;
				values["LicensedAssemblyVersion"]=licensedType.Assembly.GetName().Version.ToString();
				if (LicenseConfig.TestDate!=DateTime.MinValue) values["LicenseTestDate"]=LicenseConfig.TestDate.ToString("u");
				AssemblyFileVersionAttribute fvattr=Attribute.GetCustomAttribute(licensedType.Assembly,typeof(AssemblyFileVersionAttribute)) as AssemblyFileVersionAttribute;
				if (fvattr!=null) values["LicensedAssemblyFileVersion"]=fvattr.Version;
				values["IsServiceRequest"]=IsServiceRequest.ToString();
				values["IsWebRequest"]=IsWebRequest.ToString();
				// Shared settings values are sent with a "Server." prefix.
				foreach(DictionaryEntry de in LicenseConfig.SharedValues) {
					values["Server."+de.Key]=de.Value as string;
				}
				licenseServer.Url=u.ToString();
				licenseServer.Proxy=DeveloperMode.Proxy;
				licenseServer.AllowAutoRedirect=true;
				licenseServer.Timeout=DeveloperMode.RequestTimeout;
				ServicePoint sp=ServicePointManager.FindServicePoint(licenseServer.Url,licenseServer.Proxy);
				// Expect100Continue is turned off for this service point before the request.
				sp.Expect100Continue=false;
				
				// A fresh nonce is sent with each call; a signed acknowledgement must be a
				// signature over it.
				string nonce=Guid.NewGuid().ToString("N");
				if (LicenseConfig.DeveloperMode) {
					byte[] kr=Hashing.ComputeSha1(Encoding.UTF8.GetBytes(nonce));
					values["DeveloperMode"]=Convert.ToBase64String(kr);
					// In DeveloperMode, the timeout is stretched to 600000 ms only when it is
					// exactly 120000.
					if (licenseServer.Timeout==120000) licenseServer.Timeout=600000;
				}

				bool success=true;
				bool isChanged=false;
				Exception error=null;
				LicenseFile responseFile=null;
				SecureLicense responseLicense=null;
				try {
					// The license sent is the explicit license, else the limit's license, else the
					// current license. A given limit must belong to the given license.
					SecureLicense b=license==null ? limit==null ? this.currentLicense : limit.License : license;
					if (license!=null && limit!=null && license.Limits.GetLimitById(limit.LimitId)!=limit) {
						throw new SecureLicenseException("E_ReferenceLimitMustBeInReferenceLicense");
					}
					
					byte[] b1=null;
					if (b!=null) {
						// Every license in the file is re-encrypted before sending. A license with
						// an empty file is sent as its own XML; otherwise the whole file is saved
						// and sent.
						foreach(SecureLicense sl in b.FileSource.Licenses) {
							LockLicense(sl);
						}
						if (b.FileSource.Licenses.Count==0) {
							LockLicense(b);
							b1=Encoding.UTF8.GetBytes(b.ExportXml());
						} else {
							// get the license file for the secure license
							// to pass to the web service
							using(MemoryStream stream=new MemoryStream()) {
								b.FileSource.SaveToStream(stream);
								b1=stream.ToArray();
							}
						}
					}
					DelayedLimit dl = limit as DelayedLimit;
					// The call is synchronous unless the limit is delayed and ServerCheck is off.
					// The asynchronous path polls every 100 ms and returns an unsuccessful result
					// with no error once an abort is requested.
					if (dl==null || !dl.IsDelayed || licenseConfig.ServerCheck) {
						b1=licenseServer.Dispatch(command,b1,b == null ? null : b.LicenseId,limit == null ? null : limit.LimitId,b == null ? null : b.KeyName,Thread.CurrentThread.CurrentUICulture.ToString(),values.ToXmlString(),nonce);
					} else {
						IAsyncResult ar=licenseServer.BeginDispatch(command,b1,b == null ? null : b.LicenseId,limit == null ? null : limit.LimitId,b == null ? null : b.KeyName,Thread.CurrentThread.CurrentUICulture.Name,values.ToXmlString(),nonce,null,null);
						WaitHandle[] lw=new WaitHandle[]{ar.AsyncWaitHandle};
						while (!ar.IsCompleted) {
							WaitHandle.WaitAny(lw,100,false);
							if (isAbortRequested) return new ServerResult(false,null,null,false);
						}
						b1=licenseServer.EndDispatch(ar);
					}
					
					// An empty reply is a failure, a reply starting with 0xff is a signed
					// acknowledgement, and anything else is loaded as a license file.
					if (b1 == null || b1.Length==0) success=false;
					else if (b1[0]==0xff) {
						VerifyServerResponse(nonce,b1);
					} else {
						using(MemoryStream ms=new MemoryStream(b1)) {
							responseFile = new LicenseFile();
							responseFile.LoadFromStream(ms);
						}
						// A default-kind file takes the sent file's location. Otherwise a missing
						// location becomes LicenseId.lic beside the sent file, with any
						// "isolated:" prefix stripped, or the default license path.
						if (responseFile._kind==LicenseFileKind.Default) responseFile.Location=b.FileSource.Location;
						if (responseFile.Location==null) {
							if (b.FileSource.Location!=null) {
								string dir=b.FileSource.Location;
								if (dir.StartsWith("isolated:")) dir=dir.Substring(9);
								responseFile.Location=Path.Combine(Path.GetDirectoryName(dir),b.LicenseId + ".lic");
							} else {
								responseFile.Location=LicenseChecker.GetDefaultLicensePath(b.LicenseId+".lic");
							}
						}
						success=responseFile.Licenses.Count>0;
						if (success) {
							// this "hack" allows it to always be a new license
							if(responseFile._values["__NEWLICENSE"]=="true") {
								isChanged=true;
								responseFile._values.Remove("__NEWLICENSE");
							} else if (responseFile._identity != b.FileSource._identity || responseFile.Licenses[b.LicenseId]==null) {
								isChanged=true;
							} else {
								responseLicense=responseFile.Licenses[b.LicenseId];
								
								bool hasModifiedMark=false;
								bool hasLimitMark=false;
								string key="__MODIFIEDATSERVER."+limit.LimitId;
								// A __MODIFIEDATSERVER mark for another limit counts as a change;
								// marks only for this limit do not. With limit A,
								// "__MODIFIEDATSERVER.A" alone is unchanged, but "…B" is changed.
								foreach(DictionaryEntry de in responseLicense.MetaValues) {
									string metaKey=de.Key as string;
									if (metaKey!=null && String.Compare(metaKey,0,"__MODIFIEDATSERVER",0,16,true)==0) {
										hasModifiedMark=true;
										if (String.Compare(key,metaKey,true)!=0) {
											isChanged=true;
											break;
										} else {
											hasLimitMark=true;
										}
									}
								}
								isChanged|=hasModifiedMark && !hasLimitMark;
							}
							if(responseLicense!=null) responseLicense.MetaValues.RemoveByPrefix("__MODIFIEDATSERVER");
						}
					}
					if (!success) {
						error=new SecureLicenseException("E_InvalidResponseFromServer");
					}
				} catch (ThreadAbortException x2) {
					success=false;
					throw x2;
				} catch (System.Web.Services.Protocols.SoapException x2) {
					success=false;
					throw x2;
				} catch (WebException x2) {
					if (LicenseConfig.DeveloperMode) {
						error=new SecureLicenseException(x2.ToString(),x2,ErrorSeverity.Normal,new object[0]);
					} else {
						error=new SecureLicenseException(x2.Message,x2,ErrorSeverity.Normal,new object[0]);
					}
					success=false;
					throw error;
				} catch (Exception x2) {
					error=x2;
					success=false;
					throw x2;
				}
				
				// attempt to update cached license
				if (isChanged) {
					// A changed file is saved and then applied. ApplyServerLicense returns Retry,
					// but that result is not used here.
					if (responseFile!=null) responseFile.Save(this,true);
					ApplyServerLicense(responseFile,responseLicense==null ? null : responseLicense.LicenseId);
				}

				if(responseLicense!=null && responseLicense.MetaValues["__SUCCESSMESSAGE"]!=null) {
					responseLicense.MetaValues.Remove("__SUCCESSMESSAGE");
				}

				// An unchanged reply has its licenses decrypted so they can be read.
				if (!isChanged && responseFile!=null) {
					foreach(SecureLicense sl in responseFile.Licenses) {
						UnlockLicense(sl);
					}
				}
				return new ServerResult(success,error,responseLicense,isChanged);
		}
			
		public ValidationResult ApplyServerLicense(LicenseFile file,string licenseId) {
			ArgumentGuard.NotNull(file,"license");
			// Recording a low-severity error marks the validation as failed, so callers validate
			// again with the new file.
			this.RaiseError("E_ModifiedOrUnlocked",currentLicense,null,ErrorSeverity.Low);
			this.activeFile = file;
			if (licenseId!=null) {
				this.activeLicense=file.Licenses[licenseId];
			} else {
				this.activeLicense=null;
			}
			if (this.activeLicense!=null) {
				// The new license is removed from the collection so a later SetCurrentLicense can
				// add it again.
				this.licenses.RemoveLicense(this.activeLicense);
			}
			this.activeFile.Save(this,false);
			return ValidationResult.Retry;			
		}
		
		internal SecureLicense primaryLicense=null;
		internal SecureLicense activeLicense = null;
		internal LicenseFile activeFile = null;
		ValidationRecord failureRecord = null;

		public string FindSerialLicenseKey() {
			try {
				int index;
				byte[] b;
 				// Each failed candidate raises failDelay, so a long clipboard list gets slower to
 				// scan. A CryptographicException gives null.
 				foreach(String value in this.GetCandidateCodes()) {
					foreach(SecureLicense l in this.CurrentLicense.FileSource.Licenses) {
						// Only unencrypted licenses that allow unlocking by serial are tried
						// against each candidate.
						if(!l.IsEncrypted && l.UnlockBySerial && this.TryParseSerialCode(value,l.SerialNumber,out index,out b))
							return value;
					}
				}
				return null;
			} catch(System.Security.Cryptography.CryptographicException) {
				return null;
			}
		}
		
		public string FindActivationKey(ActivationProfile profile, string hash) {
			if(profile==null)
				throw new ArgumentNullException("profile");
			// An empty hash is rejected with the same exception type as a null one.
			if(hash==null || hash.Length==0)
				throw new ArgumentNullException("hash");
			
			try {
				DateTime dt;
 				foreach(String value in this.GetCandidateCodes()) {
					if(this.TryParseActivationCode(value,profile.Limit,profile,hash,out dt))
						return value;
				}
				return null;
			} catch(System.Security.Cryptography.CryptographicException) {
				return null;
			}
		}
		
		public string FindExtensionKey(IExtendableLimit limit) {
			if(limit==null)
				throw new ArgumentNullException("limit");
			
			try {
				int code;
				foreach(String value in this.GetCandidateCodes()) {
					// Each failing candidate also reports an invalid or expired message to the
					// current validation context.
					if(this.ValidateExtensionCode(value,limit,out code))
						return value;
				}
				return null;
			} catch(System.Security.Cryptography.CryptographicException) {
				return null;
			}
		}

		private System.Collections.Generic.List<String> GetCandidateCodes() {
			System.Collections.Generic.List<string> Result = new System.Collections.Generic.List<string>();
			
			try {
				if (this.CurrentLicense==null) return Result;
				System.Collections.Generic.List<string> SerialsKnown=new System.Collections.Generic.List<string>();
				// Only unencrypted licenses with a serial prefix contribute prefixes; without any,
				// the clipboard is not read.
				foreach(SecureLicense sl in CurrentLicense.FileSource.Licenses) {
					if (!sl.IsEncrypted && sl.SerialNumber._prefix!=null) SerialsKnown.Add(sl.SerialNumber._prefix);
				}
				if (SerialsKnown.Count==0) return Result;
				string clipboardText=Hashing.GetClipboardData("Text") as string;
				if (clipboardText==null || clipboardText.Length==0) return Result;
				
 				foreach (string l in clipboardText.Split(new char[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)) {
					string val=l.Trim();
					foreach(string ser in SerialsKnown) {
						// The first known prefix found in a line decides the candidate. The text
						// is cut from the prefix to the next space or tab, or to the end of the
						// line. "Key: AB-12345 thanks" with prefix "AB-" gives "AB-12345".
						int index=val.IndexOf(ser);
						if (index!=-1) {
							int index2=val.IndexOfAny(new char[]{' ','\t'},index);
							if (index2!=-1) {
								val=val.Substring(index,index2-index);
							} else if (index>0) {
								val=val.Substring(index);
							}
							Result.Add(val);
							break;
						}
					}
				}
				// Clipboard failures return whatever candidates were collected so far.
				return Result;
			} catch(System.Runtime.InteropServices.ExternalException) {
				// catch any external unhandled exception
				return Result;
			}
		}
		
		#region [stretched stuff]
		byte[] DecodeSimple(byte[] b, SecureLicenseContext context) {
			// The whole array is reversed, then a leading run whose length is the last byte mod
			// (length-2) is reversed again. {1,2,3,4,5} becomes {5,4,3,2,1}; 1 mod 3 is 1, so
			// nothing more changes.
			Array.Reverse(b);
			Array.Reverse(b,0,b[b.Length-1]%(b.Length-2));
			return b;
		}
		
		byte[] DecodeBasic(byte[] b, SecureLicenseContext context) {
			int index=0;
			byte[] key=firstKeyPart;
			using (RijndaelManaged alg = new RijndaelManaged()) {
				alg.IV = new byte[16];
				alg.Key = sessionKey;
				key = alg.CreateDecryptor().TransformFinalBlock(firstKeyPart, 0, firstKeyPart.Length);
			}
			// Bytes are XOR'd cyclically with the decrypted first key part. Since k is 1, the
			// outer loop runs once, and the key is wiped afterwards.
			for(int k=1,j=0;j<k;j++) {
				for(int i=0;i<b.Length;i++) {
					b[i]^=key[index++];
					if(index==key.Length) index=0;
				}
				if (key.Length % b.Length==0) index++;
			}
			Array.Clear(key,0,key.Length);
			return b;
		}
		
		byte[] DecodeAdvanced(byte[] b, SecureLicenseContext context) {
			// AES decryption with the decrypted first key part and a zero IV. Input that is not
			// whole blocks with valid padding throws, and DecodeCode turns that into null.
			using(MemoryStream ms=new MemoryStream()) {
				using (Rijndael rm=new RijndaelManaged()) {
					using (RijndaelManaged aes=new RijndaelManaged()) {
						aes.IV = new byte[16];
						aes.Key = sessionKey;
						rm.Key = aes.CreateDecryptor().TransformFinalBlock(firstKeyPart, 0, firstKeyPart.Length);
					}
					rm.IV=new byte[16];
					using(CryptoStream cs=new CryptoStream(ms,rm.CreateDecryptor(),CryptoStreamMode.Write)) {
						cs.Write(b,0,b.Length);
						cs.Flush();
						cs.FlushFinalBlock();
						ms.Flush();
						rm.Clear();
						cs.Clear();
					}
					return ms.ToArray();
				}
			}
		}
		
		byte[] DecodeSerialNumber(byte[] b, SecureLicenseContext context) {
			byte[] key;
			using (RijndaelManaged alg = new RijndaelManaged()) {
				alg.IV = new byte[16];
				alg.Key = sessionKey;
				key = alg.CreateDecryptor().TransformFinalBlock(serialKey, 0, serialKey.Length);
			}
			
			// xor encoded data with entropy data (entropy)
			for(int i=0;i<b.Length;i++) {
				// Uses key index i mod (key length - 1), so a 32-byte key uses bytes 0–30.
				b[i]^=key[i%(key.Length-1)];
			}
			Array.Clear(key,0,key.Length);
			byte[] ret = new byte[2];
			byte[] code = new byte[b.Length-3];
			Array.Copy(b,1,code,0,code.Length);

			int keyOffset=0;
			// The first byte and the last byte form a two-byte key, and the second-to-last byte is
			// the starting offset (0xff means 1). Any offset outside 0–2 returns the XOR'd buffer
			// unchanged.
			ret[1]=b[0];
			ret[0]=b[b.Length-1];
			keyOffset=b[b.Length-2];
			if (keyOffset==0xff) keyOffset=ret.Length-1;
			if (keyOffset<0 || keyOffset>ret.Length) {
				return b;
			}

			// Ten rounds XOR the middle bytes from the end backwards, cycling through the two-byte
			// key.
			for(int n=0;n<10;n++) {
				if (keyOffset==-1) keyOffset=ret.Length-1;
				for (int i=code.Length-1;i>=0;i--) {
					code[i]^=ret[keyOffset--];
					if (keyOffset==-1) keyOffset=ret.Length-1;
				}
				if ((b.Length-3) % ret.Length==0) keyOffset--;
			}

			return code;
		}
		
		byte[] DecodeActivationCode(byte[] data, SecureLicenseContext context) {
			using (Rijndael a1 = new RijndaelManaged()) {
				using (RijndaelManaged aes = new RijndaelManaged()) {
					aes.IV = new byte[16];
					aes.Key = sessionKey;
					// Uses the same decrypted activation key and zero IV that BuildActivationCode
					// encrypts with.
					a1.Key = aes.CreateDecryptor().TransformFinalBlock(activationKey, 0, activationKey.Length);
				}
				a1.IV=new byte[16];
				return a1.CreateDecryptor().TransformFinalBlock(data,0,data.Length);
			}
		}
		#endregion

		/// <summary>
		/// Holds the HTML to emit for one htmlId together with the license and placement it was
		/// registered with.
		/// </summary>
		private sealed class PageLicenseHandler {
			public Control HostControl;
			public MessageStyle Placement;
			public string Html;
			public string HtmlId;
			public SecureLicense License;
			public SecureLicenseContext Context;
			public bool UseBufferedOutput;
			private bool rendered;
			public System.Web.UI.Page Page;

			public void OnPreRender(object sender, EventArgs e) {
				// Writes the HTML straight into the response once, only if Init and Load did not
				// already emit it.
				if (rendered) {
					return;
				}
				rendered = true;
				HttpContext context = Context.GetHttpContext();
				context.Response.Write(Html);
			}

			public void OnPageEvent(object sender, EventArgs e) {
				// Acts only while the handler's license is still the context's primary license and
				// nothing has been emitted yet.
				if (Context.primaryLicense != License || rendered) {
					return;
				}
				Control control = HostControl;
				MessageStyle placement = Placement;
				if (placement == MessageStyle.AfterHostControl) {
					// AfterHostControl needs a host control with a parent; otherwise it falls back
					// to a startup script.
					if (control == null || control is System.Web.UI.Page || control.Parent == null) {
						placement = MessageStyle.StartupScript;
					}
				}
				if (UseBufferedOutput) {
					HttpContext context = Context.GetHttpContext();
					// Buffered mode needs a buffered response; otherwise E_AspNetNotBuffered is
					// recorded and NotSupportedException is thrown. Response.End stops the
					// request, so the placement switch below is not reached.
					if (!context.Response.Buffer) {
						Context.RaiseMessage("E_AspNetNotBuffered", null);
						throw new NotSupportedException();
					}
					context.Response.Clear();
					context.Response.Write("<html><body>");
					context.Response.Write(Html);
					context.Response.Write("</body></html>");
					context.Response.End();
				}
				switch (placement) {
				case MessageStyle.StartupScript:
					// Script keys are "XSLB:" plus htmlId, so each id registers its script block
					// only once per page.
					Page.ClientScript.RegisterStartupScript(typeof(System.Web.UI.Page), "XSLB:" + HtmlId, Html);
					break;
				case default(MessageStyle):
					Page.ClientScript.RegisterClientScriptBlock(typeof(System.Web.UI.Page), "XSLB:" + HtmlId, Html, false);
					break;
				case MessageStyle.AfterHostControl:
					if (control == null || control is System.Web.UI.Page || control.Parent == null) {
						Page.Controls.Add(new LiteralControl(Html));
					} else {
						// The literal is placed directly after the host control among its parent's
						// children.
						control.Parent.Controls.AddAt(control.Parent.Controls.IndexOf(control) + 1, new LiteralControl(Html));
					}
					break;
				}
				// Prevents a later Load or PreRender from emitting the HTML a second time.
				rendered = true;
			}
		}

		/// <summary>
		/// Runs one delayed limit on its own thread, owned by the context that registered it.
		/// </summary>
		private sealed class DelayedLimitWorker {
			public DelayedLimit Limit;
			public Thread Worker;
			public SecureLicenseContext Owner;

			public void Run() {
				SecureLicense license;
				try {
					try {
						// wait until all workers have been started
						lock (Owner) {
						}
						// A result other than Valid, or any exception, is recorded as
						// E_DelayedFailed, with High severity for exceptions.
						if (Limit.DelayValidate(Owner) != ValidationResult.Valid) {
							Owner.RaiseError("E_DelayedFailed", Limit, null, ErrorSeverity.Normal);
						}
					} catch (Exception ex) {
						Owner.RaiseError("E_DelayedFailed", Limit, ex, ErrorSeverity.High);
					}
				} finally {
					lock (Owner) {
						license = Owner.currentLicense;
						// Each worker removes itself under the owner lock. The last one decides
						// the outcome: with no failure it saves the license if changed and raises
						// the completed event; otherwise it raises the failed event with the
						// failure record.
						Owner.delayedWorkers.Remove(this.Limit.LimitId);
						if (Owner.delayedWorkers.Count == 0) {
							if (!Owner.hasValidationFailure && Owner.failureRecord == null) {
								Limit.License.SaveIfChanged(Owner, false);
								SecureLicenseProvider.RaiseDelayedValidationComplete(Owner, new ValidationEventArgs(Owner));
							} else {
								SecureLicenseProvider.RaiseDelayedValidationFailed(Owner, new ValidationEventArgs(Limit.License, Owner, Owner.failureRecord));
								Owner.WaitForDelayed(10000, Owner.lastRecord, Limit);
							}
							// The last worker then removes the context from the pending list of
							// the current license and disposes the context.
							if (license != null) {
								lock (SecureLicenseProvider.SyncRoot) {
									license.pendingChanges.Remove(Owner);
								}
							}
							Owner.Dispose();
						}
					}
				}
			}
		}
	}
}
