using System;
using System.Globalization;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Implements the Use template: the licence may be granted only as many times as
	/// its uses attribute allows. The uses made are kept in the farm's storage, encrypted, under
	/// the limit's qualified id (the way a TimeLimit under a TrialLimit keeps its start).
	/// </summary>
	[Serializable]
	internal class UseLimit : Limit
	{
		private int _uses;

		/// <summary>Initializes a new instance of this type.</summary>
		public UseLimit()
		{
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_UseLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Use"</summary>
		public override string Name
		{
			get
			{
				return "Use";
			}
		}

		/// <summary>
		/// Gets the number of uses made so far. A stored value that cannot be read, or storage
		/// that cannot be reached, counts as every use made.
		/// </summary>
		public int UsesMade
		{
			get
			{
				try
				{
					if (!PersistedStorage.HasProperty(SPFarm.Local, StorageKey))
						return 0;
					return int.Parse(PersistedStorage.Decrypt(PersistedStorage.GetProperty(SPFarm.Local, StorageKey)), CultureInfo.InvariantCulture);
				}
				catch
				{
					return int.MaxValue;
				}
			}
		}

		private string StorageKey
		{
			get { return "UseLimit." + QualifiedLimitId; }
		}

		/// <summary>
		/// Returns the usage of this limit.
		/// </summary>
		public UsageInfo GetUsage()
		{
			return new UsageInfo(this);
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (UsesMade >= _uses)
				return context.RaiseMessage("E_UsesExceeded", this, new object[] { _uses });
			return base.Validate(context);
		}

		/// <summary>
		/// Each grant counts one use, once the child limits are granted. A use that cannot be
		/// recorded is not granted.
		/// </summary>
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			ValidationResult result = base.Granted(context);
			if (result != ValidationResult.Valid)
				return result;
			lock (SecureLicenseProvider.CacheLock)
			{
				int used = UsesMade;
				if (used >= _uses)
					return context.RaiseMessage("E_UsesExceeded", this, new object[] { _uses });
				try
				{
					PersistedStorage.SetProperty(SPFarm.Local, StorageKey, PersistedStorage.Encrypt((used + 1).ToString(CultureInfo.InvariantCulture)));
				}
				catch (Exception ex)
				{
					return context.RaiseError("E_CouldNotRecordUse", this, ex, ErrorSeverity.Normal, new object[0]);
				}
			}
			return ValidationResult.Valid;
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (UsesMade >= _uses)
				return PeekResult.Denied;
			return base.Peek(context);
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			string s = reader.GetAttribute("uses");
			if (s != null)
				_uses = LicenseChecker.ParseInt32(s);
			else
				_uses = 0;
			return ReadChildren(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (_uses != 0)
				writer.WriteAttributeString("uses", _uses.ToString());
			return true;
		}
	}
}
