using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Implements the Upgrade template: it describes, by its <see cref="SerialNumberInfo"/>, the
	/// serial numbers of the earlier licence that qualify for this one. RegistrationLimit finds it
	/// through the old serial number given at registration and has it recognize that number.
	/// </summary>
	[Serializable]
	internal class UpgradeLimit : Limit
	{
		private SerialNumberInfo _serialNumberInfo;

		/// <summary>Initializes a new instance of this type.</summary>
		public UpgradeLimit()
		{
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_UpgradeLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Upgrade"</summary>
		public override string Name
		{
			get
			{
				return "Upgrade";
			}
		}

		/// <summary>
		/// Gets the serial number settings of the licence being upgraded from. Created on first
		/// use, for the license the limit then belongs to.
		/// </summary>
		public SerialNumberInfo SerialNumberInfo
		{
			get
			{
				if (_serialNumberInfo == null)
					_serialNumberInfo = new SerialNumberInfo(this.License);
				return _serialNumberInfo;
			}
		}

		/// <summary>
		/// Returns whether <paramref name="serialNumber"/> is a serial number of the licence being
		/// upgraded from. A number that is not raises E_InvalidSerialNumber.
		/// </summary>
		public bool RecognizeSerialNumberRequest(SecureLicenseContext context, string serialNumber)
		{
			ArgumentGuard.NotNull(context, "context");
			int seed;
			byte[] data;
			if (serialNumber != null && context.TryParseSerialCode(serialNumber, this.SerialNumberInfo, out seed, out data))
				return true;
			context.RaiseMessage("E_InvalidSerialNumber", this, new object[] { serialNumber });
			return false;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "SerialNumber":
							if (!this.SerialNumberInfo.ReadXml(reader))
								return false;
							break;
						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			this.SerialNumberInfo.WriteXml(writer, signing);
			return true;
		}

		/// <summary>
		/// The serial number settings become read-only together with the limit.
		/// </summary>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			if (_serialNumberInfo != null)
				((IChange)_serialNumberInfo).MakeReadOnly();
		}
	}
}
