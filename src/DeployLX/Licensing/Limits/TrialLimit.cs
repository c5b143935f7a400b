using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Implements the Trial template. The trial's term is held by its child limits (a TimeLimit
	/// under a TrialLimit keeps its start in the farm's storage), so it is valid when they are.
	/// </summary>
	[Serializable]
	internal class TrialLimit : Limit
	{
		/// <summary>Initializes a new instance of this type.</summary>
		public TrialLimit()
		{
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_TrialLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Trial"</summary>
		public override string Name
		{
			get
			{
				return "Trial";
			}
		}

		/// <summary>
		/// The limit has no settings of its own; its child limits, which hold the trial's term, are
		/// read here.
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
