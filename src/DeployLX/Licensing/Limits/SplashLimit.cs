using System;
using System.Windows.Forms;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>Implements the Splash template.</summary>
	[Serializable]
	internal class SplashLimit : SuperFormLimit
	{
		private bool _showFirstTimeOnly;
		private string _splashResource;
		private int _continueDelay;
		/// <summary>
		/// Defaults to true; only an explicit "false" is written or read back as off.
		/// </summary>
		private bool _showOnce = true;

		/// <summary>Initializes a new instance of this type.</summary>
		public SplashLimit()
		{
		}

		public bool ShowOnce
		{
			get
			{
				return _showOnce;
			}
			set
			{
				EnsureWritable();
				if (_showOnce != value)
				{
					_showOnce = value;
					RaisePropertyChanged("ShowOnce");
				}
			}
		}

		/// <summary>Gets or sets whether the splash screen should only be shown the first time the form is run.</summary>
		public bool ShowFirstTimeOnly
		{
			get
			{
				return _showFirstTimeOnly;
			}
			set
			{
				EnsureWritable();
				if (_showFirstTimeOnly != value)
				{
					_showFirstTimeOnly = value;
					RaisePropertyChanged("ShowFirstTimeOnly");
				}
			}
		}

		/// <summary>Gets or sets the name of the resource to display for the splash screen (optional).</summary>
		public string SplashResource
		{
			get
			{
				return _splashResource;
			}
			set
			{
				EnsureWritable();
				if (_splashResource != value)
				{
					// The name is validated before assignment so an invalid value leaves the old
					// one in place.
					Hashing.CheckResourceUri(value, true);
					_splashResource = value;
					RaisePropertyChanged("SplashResource");
				}
			}
		}

		/// <summary>Gets or sets the minimum number of seconds before the user proceeds to the next screen.</summary>
		public int ContinueDelay
		{
			get
			{
				return _continueDelay;
			}
			set
			{
				EnsureWritable();
				ArgumentGuard.AtLeast(value, 0, "ContinueDelay");
				if (_continueDelay != value)
				{
					_continueDelay = value;
					RaisePropertyChanged("ContinueDelay");
				}
			}
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_SplashLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Splash"</summary>
		public override string Name
		{
			get
			{
				return "Splash";
			}
		}
		
		public override bool IsGui
		{
			get
			{
				return true;
			}
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			return base.Validate (context);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			return base.Peek (context);
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			// The stored name is resolved on read and formatted on write, so the XML and in-memory
			// forms differ.
			_splashResource = LicenseChecker.ResolveBundleName(reader.GetAttribute("splashResource"));
			string s = reader.GetAttribute("continueDelay");
			if (s != null)
				_continueDelay = LicenseChecker.ParseInt32(s);
			else
				_continueDelay = 0;
			// Reads only a literal "false" as off and only a literal "true" as on for the
			// first-time flag, matching what WriteToXml emits.
			_showOnce = reader.GetAttribute("showOnce") != "false";
			_showFirstTimeOnly = reader.GetAttribute("showFirstTimeOnly") == "true";
			// Base attributes are read before the child elements are consumed.
			if (!base.ReadFromXml(reader))
				return false;
			return ReadChildren(reader);
		}
		
		
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (_splashResource != null)
				writer.WriteAttributeString("splashResource", LicenseChecker.FormatBundleName(_splashResource));
			if (_continueDelay > 0)
				writer.WriteAttributeString("continueDelay", _continueDelay.ToString());
			if (!_showOnce)
				writer.WriteAttributeString("showOnce", "false");
			if (_showFirstTimeOnly)
				writer.WriteAttributeString("showFirstTimeOnly", "true");
			return base.WriteToXml (writer, signing);
		}
	}
}
