/*
 * Parses version text or a System.Version into separate numbers (major, minor, build, revision),
 * an optional short name looked up from the build number, and trailing extra text. It formats them
 * back through single-character format codes and orders versions field by field. Parse and the
 * System.Version constructor fill every field; the number setters change single fields only.
 * LicenseLog is a static front over one shared LogWriter, through which message lookups, trace
 * entries and error controls all pass.
 */
using System;
using System.Xml.Serialization;
using System.Resources;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text;
using System.Diagnostics;
using System.Web;
using System.Windows.Forms;

namespace DeployLX.Licensing.Limits
{
    /// <summary>
    /// A field of -1 means the text never supplied that part, and both formatting and comparison
    /// depend on that marker.
    /// </summary>
    internal sealed class ProductVersion : IFormattable, IComparable
	{
		public ProductVersion(string sVersion) {
			Parse(sVersion); 
		}
		public ProductVersion(System.Version v) {
			this.m_iMajor = v.Major;
			this.m_iMinor = v.Minor;
			this.m_iBuild = v.Build;
			this.m_iRevision = v.Revision;
			
			// The four numbers are copied and the original text is the version's own text; the
			// extra text stays null.
			this.m_sBuildName = BuildNameFromBuild(this.m_iBuild);
			this.m_sFullVersion = v.ToString();
		}

		public int Major {
			get {return this.m_iMajor;}
			set {this.m_iMajor = value;}
		}
		public int Minor {
			get {return this.m_iMinor;}
			set {this.m_iMinor = value;}
		}
		/// <summary>
		/// Setting Build does not refresh FrameworkName, and no number setter changes OriginalText,
		/// so format code 'v' and ToSystemVersion still see the old text.
		/// </summary>
		public int Build {
			get {return this.m_iBuild;}
			set {this.m_iBuild = value;}
		}
		public int Revision	{
			get	{return this.m_iRevision;}
			set	{this.m_iRevision = value;}
		}
		public string FrameworkName	{
			get	{return this.m_sBuildName;}
		}
		public string ExtraInfo {
			get {return this.m_sStatus;}
			set {this.m_sStatus = value;}
		}
		public string OriginalText {
			get {return this.m_sFullVersion;}
			// Assigning text reparses it, so every number, the short name and the extra text are
			// replaced, not just the stored text.
			set {Parse(value);}
		}
		
		/// <summary>
		/// Non-empty parts are assigned in order: major, then minor. After that, a part starting
		/// with R or r sets the revision, another part sets the build, then the revision, and any
		/// remaining parts are joined into the extra text. For example, "3.5.1200.7 beta" gives 3,
		/// 5, 1200, 7 and "beta".
		/// </summary>
		public void Parse(string s)
		{
			this.m_iMajor = -1;
			this.m_iMinor = -1;
			this.m_iBuild = -1;
			this.m_iRevision = -1;
			this.m_sBuildName = null;
			this.m_sStatus = null;
			this.m_sFullVersion = s;
			
			// Null or empty text leaves every number at -1, with no extra text and no error.
			if (s != null && s.Length > 0) {
				string[] sParts = s.Split(new char[] {'.',' ', '\t'});
				try {
					for (int i=0; i<sParts.Length; i++) {
						string sPart = sParts[i].Trim();
						if (sPart.Length == 0)
							continue;
							
						if (this.m_iMajor == -1)
							this.m_iMajor = LicenseChecker.ParseInt32(sPart);
						else if (this.m_iMinor == -1)
							this.m_iMinor = LicenseChecker.ParseInt32(sPart);
						else if (sPart.Length > 0 && (sPart[0] == 'R' || sPart[0] == 'r')) {
							// A lone "R" takes its revision from the next non-empty part, and the
							// outer loop's increment then steps past that part. "1.0 R 5" gives
							// revision 5 and leaves the build at -1.
							if (sPart.Length == 1) {
								i++;
								for (; i<sParts.Length; i++) {
									sPart = sParts[i].Trim();
									if (sPart.Length != 0)
										break;
								}
								if (sPart.Length > 0)
									this.m_iRevision = LicenseChecker.ParseInt32(sPart);
							} else 
								this.m_iRevision = LicenseChecker.ParseInt32(sPart.Substring(1));
						}
						else if (this.m_iBuild == -1) {
							this.m_iBuild = LicenseChecker.ParseInt32(sPart);
							this.m_sBuildName = BuildNameFromBuild(this.m_iBuild);
						}
						else if (m_iRevision == -1)
							m_iRevision = LicenseChecker.ParseInt32(sPart);
						else  {
							if (this.m_sStatus != null)
								this.m_sStatus += ' ';
							this.m_sStatus += sPart;							
						}
					}
				} catch (Exception ex) {
					// Any failure in a numeric conversion surfaces as this one exception, carrying
					// the whole original text.
					throw new SecureLicenseException ("E_UnknownVersionValue", ex, s);
				}
			}
		}
		
		/// <summary>
		/// Only the listed build numbers have a short name; any other build returns null. For
		/// example, 50727 gives "2.0".
		/// </summary>
		static string BuildNameFromBuild(int dwBuild) {
			switch (dwBuild) {
			case 1000:
			case 3300:
				return "1.0";
			case 1100:
			case 5000:
				return "1.1";
			case 2000:
			case 3600:
			case 50727:
				return "2.0";
			case 4506:
			case 6920:
				return "3.0";
			case 21022:
				return "3.5";
			default:
				return null;
			}
		}
		public override string ToString()
		{
			return ToString(null, null);
		}
		public string Format(string format) {
			return ToString(format, null);
		}
		/// <summary>
		/// Each character of the format is a code, and any other character is copied as it is. The
		/// format provider is not used.
		/// </summary>
		public string ToString(string format, IFormatProvider formatProvider) 
		{
			StringBuilder sbResult = new StringBuilder(16);
			
			if (format == null)
				format = "d";
				
			for (int i=0; i<format.Length; i++) {
				char f = format[i];				
				switch (f)
				{
				case 'm':
					sbResult.Append(Math.Max(this.m_iMinor, 0));
					break;
				case 'M':
					sbResult.Append(Math.Max(this.m_iMajor, 0));
					break;
				case 'b':
					sbResult.Append(Math.Max(this.m_iBuild, 0));
					break;
				case 'f':
					sbResult.Append(this.m_sBuildName);
					break;
				case 'd':
					if (this.m_iMajor >= 0) {
						sbResult.Append(this.m_iMajor);
						if (this.m_iMinor >= 0) {
							sbResult.Append('.');
							sbResult.Append(this.m_iMinor);
							if (this.m_sBuildName == null && this.m_iBuild >= 0) {
								sbResult.Append('.');
								sbResult.Append(this.m_iBuild);
								if (this.m_iRevision >= 0) {
									sbResult.Append('.');
									sbResult.Append(this.m_iRevision);
								}							
							}
							else if (this.m_iRevision >= 0) {
								sbResult.Append(" R ");
								sbResult.Append(this.m_iRevision);
							}							
						}
					}
					if (this.m_sStatus != null) {
						sbResult.Append(' ');
						sbResult.Append(this.m_sStatus);
					}
					break;
				case 'r':
					sbResult.Append(Math.Max(this.m_iRevision, 0));
					break;
				case 'x':
					sbResult.Append(this.m_sStatus);
					break;
				case 'v':
					sbResult.Append(this.m_sFullVersion);
					break;
				case 'p':
					AppendFormattedNumber(sbResult, this.m_iMajor);
					sbResult.Append('.');
					AppendFormattedNumber(sbResult, this.m_iMinor);
					sbResult.Append('.');
					AppendFormattedNumber(sbResult, this.m_iBuild);
					sbResult.Append('.');
					AppendFormattedNumber(sbResult, this.m_iRevision);
					if (this.m_sStatus != null) {
						sbResult.Append(' ');
						sbResult.Append(this.m_sStatus);
					}
					break;
				// A backslash copies the next character literally and skips over it; a trailing
				// backslash adds nothing.
				case '\\':
					if ((i+1) < format.Length)
						sbResult.Append(format[i+1]);
					i++;
					break;
				default:
					sbResult.Append(f);
					break;
				}				
			}
			return sbResult.ToString();
		}
		
		/// <summary>
		/// Eight zeros are prepended and the last eight characters are kept. So 42 becomes
		/// "00000042", and a number longer than eight digits keeps only its low eight digits. An
		/// unset part (-1) becomes eight spaces, so every column in the 'p' layout stays the same
		/// width.
		/// </summary>
		static void AppendFormattedNumber(StringBuilder pStrings, int val)
		{
			if (val >= 0) {
				string s = "00000000";
				s += val.ToString();		        
				pStrings.Append(s.Substring(s.Length - 8));
			}
			else
				pStrings.Append("        ");
		}
		
		public int CompareToProductVersion(ProductVersion v) {
		    return CompareTo(v);
		}
		
		public int CompareToSystemVersion(System.Version v) {
		    return CompareTo(v);
		}
		
		/// <summary>
		/// A null, an unsupported type, or a string or System.Version that fails to convert all
		/// sort before this instance. Since an unset part is -1, "1.0" sorts before "1.0.0".
		/// </summary>
		public int CompareTo(object obj) {
			int val;
		    
			if (obj == null)
				return 1;
		        
		    ProductVersion v = obj as ProductVersion;
		    if (v == null) {
				if (obj is string) {
					try {
						v = new ProductVersion(obj as string);
					} catch {
						return 1;
					}
				}
				else if ((obj as System.Version) != null) {
					try {
						v = new ProductVersion((System.Version)obj);
					} catch {
						return 1;
					}
				}
				if (v == null)
					return 1;
			}
		    	        
	        if ((val = this.Major.CompareTo(v.Major)) != 0)
				return val;
			
	        if ((val = this.Minor.CompareTo(v.Minor)) != 0)
				return val;

			if ((val = this.Build.CompareTo(v.Build)) != 0)
				return val;
				
            if ((val = this.Revision.CompareTo(v.Revision)) != 0)
				return val;

			if (this.ExtraInfo == null) {
				if (v.ExtraInfo != null)
					return -1;
				else
					return 0;
			}
			
            return this.ExtraInfo.CompareTo(v.ExtraInfo);
		}
		
		public System.Version ToSystemVersion() {
		    // This rebuilds the version from the stored text, not from the fields. Text containing
		    // an "R" part or extra words cannot be read by the System.Version constructor, which
		    // then throws.
		    return new System.Version(this.m_sFullVersion);
		}

		
		int m_iMajor;
		int m_iMinor;
		int m_iBuild;
		int m_iRevision;
		string m_sBuildName;
		string m_sStatus;
		string m_sFullVersion;
	}
	
	#region LicenseLog Class
	
	/// <summary>
	/// The private constructor leaves only the static members, and they all forward to the one
	/// shared writer.
	/// </summary>
	internal sealed class LicenseLog {
        private LicenseLog() {}
		
		public static string GetMessage(string name, params object[] args) {
			return logWriter.GetString(name, true, args);
		}
		
		public static void WriteEntry (object src, bool ShowWindow, params object[] args) {
			logWriter.Trace(src, true, ShowWindow, args);
		}
		
		public static void WriteControlEntry(System.Windows.Forms.Control parent, bool create_enabler, params object[] args) {
			logWriter.AddErrorControls(parent, true, create_enabler, args);
		}

		static LogWriter logWriter = new LogWriter("DeployLX.Licensing.v3"); 
	}
	
	#endregion
}
