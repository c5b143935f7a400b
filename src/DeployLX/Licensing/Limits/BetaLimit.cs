using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Implements the Beta template. It holds no condition of its own: it is valid when its child
	/// limits are.
	/// </summary>
	[Serializable]
	internal class BetaLimit : Limit
	{
		/// <summary>Initializes a new instance of this type.</summary>
		public BetaLimit()
		{
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_BetaLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Beta"</summary>
		public override string Name
		{
			get
			{
				return "Beta";
			}
		}

		/// <summary>
		/// The limit has no settings of its own; its child limits are read here.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			return ReadChildren(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			return true;
		}
	}
}
