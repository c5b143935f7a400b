using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Implements the Application template. It holds no condition of its own: it is valid when its
	/// child limits are.
	/// </summary>
	[Serializable]
	internal class ApplicationLimit : Limit
	{
		/// <summary>Initializes a new instance of this type.</summary>
		public ApplicationLimit()
		{
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_ApplicationLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Application"</summary>
		public override string Name
		{
			get
			{
				return "Application";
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
