using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Implements the Version template: the licence is valid only for versions of the licensed
	/// assembly from the minimum to the maximum version, both included. A bound that is not set
	/// leaves that side open.
	/// </summary>
	[Serializable]
	internal class VersionLimit : Limit
	{
		private Version _minVersion;
		private Version _maxVersion;

		/// <summary>Initializes a new instance of this type.</summary>
		public VersionLimit()
		{
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_VersionLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Version"</summary>
		public override string Name
		{
			get
			{
				return "Version";
			}
		}

		/// <summary>
		/// For example, with the range 2.0 to 2.9, version 2.5.1.0 passes and 3.0.0.0 fails. With
		/// no licensed type there is no version to compare, and the check fails.
		/// </summary>
		protected bool IsVersionAllowed(SecureLicenseContext context)
		{
			if (context.LicensedType == null)
				return false;
			Version version = context.LicensedType.Assembly.GetName().Version;
			if (version == null)
				return false;
			if (_minVersion != null && version < _minVersion)
				return false;
			if (_maxVersion != null && version > _maxVersion)
				return false;
			return true;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!IsVersionAllowed(context))
				return context.RaiseMessage("E_VersionNotAllowed", this, new object[0]);
			return base.Validate(context);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (!IsVersionAllowed(context))
				return PeekResult.Invalid;
			return base.Peek(context);
		}

		/// <summary>
		/// A missing attribute clears its bound. A bound that is not a version fails the read.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			_minVersion = null;
			_maxVersion = null;
			string s = reader.GetAttribute("minVersion");
			if (s != null && !Version.TryParse(s, out _minVersion))
				return false;
			s = reader.GetAttribute("maxVersion");
			if (s != null && !Version.TryParse(s, out _maxVersion))
				return false;
			return ReadChildren(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (_minVersion != null)
				writer.WriteAttributeString("minVersion", _minVersion.ToString());
			if (_maxVersion != null)
				writer.WriteAttributeString("maxVersion", _maxVersion.ToString());
			return true;
		}
	}
}
