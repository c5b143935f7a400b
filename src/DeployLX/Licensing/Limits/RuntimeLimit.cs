using System;
using System.ComponentModel;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>Implements the Runtime template: the licence is valid only at run time.</summary>
	[Serializable]
	internal class RuntimeLimit : Limit
	{
		/// <summary>Initializes a new instance of this type.</summary>
		public RuntimeLimit()
		{
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_RuntimeLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Runtime"</summary>
		public override string Name
		{
			get
			{
				return "Runtime";
			}
		}

		/// <summary>
		/// The usage mode is the one the licence is being checked under.
		/// </summary>
		protected bool IsAllowed(SecureLicenseContext context)
		{
			return context.UsageMode == LicenseUsageMode.Runtime;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!IsAllowed(context))
				return context.RaiseMessage("E_RuntimeOnly", this, new object[0]);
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
