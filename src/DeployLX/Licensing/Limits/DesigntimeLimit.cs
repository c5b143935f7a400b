using System;
using System.ComponentModel;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>Implements the Designtime template: the licence is valid only at design time.</summary>
	[Serializable]
	internal class DesigntimeLimit : Limit
	{
		/// <summary>Initializes a new instance of this type.</summary>
		public DesigntimeLimit()
		{
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_DesigntimeLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Designtime"</summary>
		public override string Name
		{
			get
			{
				return "Designtime";
			}
		}

		/// <summary>
		/// The usage mode is the one the licence is being checked under.
		/// </summary>
		protected bool IsAllowed(SecureLicenseContext context)
		{
			return context.UsageMode == LicenseUsageMode.Designtime;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!IsAllowed(context))
				return context.RaiseMessage("E_DesigntimeOnly", this, new object[0]);
			return base.Validate(context);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (!IsAllowed(context))
				return PeekResult.Invalid;
			return base.Peek(context);
		}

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
