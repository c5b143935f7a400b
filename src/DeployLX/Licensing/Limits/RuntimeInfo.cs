using System;
using System.Globalization;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// An operating system record: platform, version and service pack. A part that is not set
	/// matches any value. Current describes the system the code runs on.
	/// </summary>
	[Serializable]
	internal class RuntimeInfo
	{
		private static RuntimeInfo _current;

		private bool _hasPlatform;
		private PlatformID _platform;
		private int _major = -1;
		private int _minor = -1;
		private int _build = -1;
		private string _servicePack;

		public RuntimeInfo()
		{
		}

		/// <summary>
		/// The operating system this process runs on.
		/// </summary>
		public static RuntimeInfo Current
		{
			get
			{
				if (_current == null)
				{
					OperatingSystem os = Environment.OSVersion;
					RuntimeInfo info = new RuntimeInfo();
					info._hasPlatform = true;
					info._platform = os.Platform;
					info._major = os.Version.Major;
					info._minor = os.Version.Minor;
					info._build = os.Version.Build;
					info._servicePack = (os.ServicePack == null || os.ServicePack.Length == 0) ? null : os.ServicePack;
					_current = info;
				}
				return _current;
			}
		}

		/// <summary>
		/// The version as one number, the major version in the high half-byte and the minor in
		/// the low one: 5.1 gives 81 (0x51), 5.2 gives 82.
		/// </summary>
		internal int PackedVersion
		{
			get { return (Math.Max(_major, 0) << 4) | (Math.Max(_minor, 0) & 0x0f); }
		}

		/// <summary>
		/// True when every part that other sets has the same value here.
		/// </summary>
		public bool Include(RuntimeInfo other)
		{
			if (other == null)
				return false;
			if (other._hasPlatform && (!_hasPlatform || other._platform != _platform))
				return false;
			if (other._major != -1 && other._major != _major)
				return false;
			if (other._minor != -1 && other._minor != _minor)
				return false;
			if (other._build != -1 && other._build != _build)
				return false;
			if (other._servicePack != null && string.Compare(other._servicePack, _servicePack, true, CultureInfo.InvariantCulture) != 0)
				return false;
			return true;
		}

		/// <summary>
		/// Reads an OSRecord element and moves the reader past it.
		/// </summary>
		public bool ReadFromXml(XmlReader reader)
		{
			ArgumentGuard.NotNull(reader, "reader");
			reader.MoveToContent();
			if (reader.Name != "OSRecord")
				return false;
			string value = reader.GetAttribute("platform");
			_hasPlatform = value != null;
			if (_hasPlatform)
				_platform = (PlatformID)Enum.Parse(typeof(PlatformID), value, true);
			_major = ReadNumber(reader, "major");
			_minor = ReadNumber(reader, "minor");
			_build = ReadNumber(reader, "build");
			_servicePack = reader.GetAttribute("servicePack");
			reader.Skip();
			return true;
		}

		/// <summary>
		/// Writes the record as an OSRecord element, with only the parts that are set.
		/// </summary>
		public bool WriteToXml(XmlWriter writer)
		{
			ArgumentGuard.NotNull(writer, "writer");
			writer.WriteStartElement("OSRecord");
			if (_hasPlatform)
				writer.WriteAttributeString("platform", _platform.ToString());
			if (_major != -1)
				writer.WriteAttributeString("major", _major.ToString(CultureInfo.InvariantCulture));
			if (_minor != -1)
				writer.WriteAttributeString("minor", _minor.ToString(CultureInfo.InvariantCulture));
			if (_build != -1)
				writer.WriteAttributeString("build", _build.ToString(CultureInfo.InvariantCulture));
			if (_servicePack != null)
				writer.WriteAttributeString("servicePack", _servicePack);
			writer.WriteEndElement();
			return true;
		}

		private static int ReadNumber(XmlReader reader, string name)
		{
			string value = reader.GetAttribute(name);
			if (value == null)
				return -1;
			return LicenseChecker.ParseInt32(value);
		}
	}
}
