using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// The serial number of a license: how its codes are made (prefix, seed range, algorithm,
	/// characters and flag names) and the number set for the license.
	/// </summary>
	[Serializable()]
	internal sealed class SerialNumberInfo : IChange {
		// Seeds are three bytes long (see SecureLicenseContext.TryParseSerialCode).
		private const int DefaultMaxSeed = 0x00ffffff;

		private readonly SecureLicense _license;
		LicenseEventHandler _changed;
		bool _isReadOnly;

		/// <summary>
		/// The seed of the last serial number parsed for the license.
		/// </summary>
		internal int _seed;
		/// <summary>
		/// The prefix that starts every code.
		/// </summary>
		internal string _prefix;
		/// <summary>
		/// The algorithm of the codes; NotSet tries each.
		/// </summary>
		internal CodeAlgorithm _algorithm = CodeAlgorithm.NotSet;
		/// <summary>
		/// The characters the codes are written with; null for the default set.
		/// </summary>
		internal string _characters;

		private int _minSeed;
		private int _maxSeed = DefaultMaxSeed;
		private int _seedStep = 1;
		private string _number;
		private string _defaultNumber;
		private bool _isTag;
		private StringCollection _flagNames = new StringCollection();

		public SerialNumberInfo(SecureLicense license) {
			_license = license;
		}

		event LicenseEventHandler IChange.Changed {
			add {
				lock (this) {
					_changed += value;
				}
			}
			remove {
				lock (this) {
					_changed -= value;
				}
			}
		}

		void IChange.MakeReadOnly() {
			_isReadOnly = true;
			_flagNames.MakeReadOnly();
		}

		private void OnChanged(string propertyName) {
			if (_changed != null) _changed(this, new ComponentChangedArgs(propertyName, this));
		}

		/// <summary>
		/// Gets the lowest seed a serial number may have.
		/// </summary>
		public int MinSeed {
			get {return _minSeed;}
		}

		/// <summary>
		/// Gets the highest seed a serial number may have.
		/// </summary>
		public int MaxSeed {
			get {return _maxSeed;}
		}

		/// <summary>
		/// Gets the step between valid seeds, counted from <see cref="MinSeed"/>.
		/// </summary>
		public int SeedStep {
			get {return _seedStep;}
		}

		/// <summary>
		/// Gets the serial number the license comes with, which does not count as unlocking it.
		/// </summary>
		public string DefaultNumber {
			get {return _defaultNumber;}
		}

		/// <summary>
		/// Gets the names of the flags a serial number can set; a name's position gives its bit.
		/// </summary>
		public StringCollection FlagNames {
			get {return _flagNames;}
		}

		/// <summary>
		/// Gets or sets the serial number of the license. It is set while the license is
		/// validated, so it stays settable once the rest is read-only.
		/// </summary>
		public string Number {
			get {return _number;}
			set {
				if (_number != value) {
					_number = value;
					this.OnChanged("Number");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether the number is only a tag, so a new one is still looked for.
		/// </summary>
		public bool IsTag {
			get {return _isTag;}
			set {
				if (_isTag != value) {
					_isTag = value;
					this.OnChanged("IsTag");
				}
			}
		}

		/// <summary>
		/// Resets everything to the defaults, without raising changes (used before reading).
		/// </summary>
		public void Clear() {
			_seed = 0;
			_prefix = null;
			_algorithm = CodeAlgorithm.NotSet;
			_characters = null;
			_minSeed = 0;
			_maxSeed = DefaultMaxSeed;
			_seedStep = 1;
			_number = null;
			_defaultNumber = null;
			_isTag = false;
			// A new list, since a read-only one cannot be emptied.
			_flagNames = new StringCollection();
			if (_isReadOnly) _flagNames.MakeReadOnly();
		}

		/// <summary>
		/// Reads the SerialNumber element the reader is on, and moves past it. Returns false when
		/// the reader is on another element or a value cannot be read.
		/// </summary>
		public bool ReadXml(XmlReader reader) {
			reader.MoveToContent();
			if (!reader.IsStartElement("SerialNumber")) return false;
			StringCollection flagNames = new StringCollection();
			try {
				string s;
				_prefix = reader.GetAttribute("prefix");
				s = reader.GetAttribute("minSeed");
				_minSeed = s == null ? 0 : XmlConvert.ToInt32(s);
				s = reader.GetAttribute("maxSeed");
				_maxSeed = s == null ? DefaultMaxSeed : XmlConvert.ToInt32(s);
				s = reader.GetAttribute("seedStep");
				_seedStep = s == null ? 1 : XmlConvert.ToInt32(s);
				s = reader.GetAttribute("algorithm");
				_algorithm = s == null ? CodeAlgorithm.NotSet : (CodeAlgorithm)XmlConvert.ToInt32(s);
				_characters = reader.GetAttribute("characters");
				_defaultNumber = reader.GetAttribute("default");
				_number = reader.GetAttribute("number");
				_isTag = reader.GetAttribute("isTag") == "true";
			}
			catch (FormatException) {
				return false;
			}
			catch (OverflowException) {
				return false;
			}
			if (reader.IsEmptyElement) {
				reader.Read();
			}
			else {
				int depth = reader.Depth;
				reader.Read();
				while (!reader.EOF) {
					reader.MoveToContent();
					if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth) {
						reader.Read();
						break;
					}
					if (reader.IsStartElement()) {
						if (reader.Name == "Flag") {
							string name = reader.GetAttribute("name");
							if (name == null) return false;
							flagNames.Add(name);
						}
						reader.Skip();
					}
					else reader.Read();
				}
			}
			_flagNames = flagNames;
			if (_isReadOnly) _flagNames.MakeReadOnly();
			return true;
		}

		/// <summary>
		/// Writes the SerialNumber element; values at their defaults are left out. The number is
		/// written too, so a license unlocked by a serial number keeps it when saved.
		/// </summary>
		public void WriteXml(XmlWriter writer, LicenseXml style) {
			writer.WriteStartElement("SerialNumber");
			if (_prefix != null) writer.WriteAttributeString("prefix", _prefix);
			if (_minSeed != 0) writer.WriteAttributeString("minSeed", XmlConvert.ToString(_minSeed));
			if (_maxSeed != DefaultMaxSeed) writer.WriteAttributeString("maxSeed", XmlConvert.ToString(_maxSeed));
			if (_seedStep != 1) writer.WriteAttributeString("seedStep", XmlConvert.ToString(_seedStep));
			if (_algorithm != CodeAlgorithm.NotSet) writer.WriteAttributeString("algorithm", XmlConvert.ToString((int)_algorithm));
			if (_characters != null) writer.WriteAttributeString("characters", _characters);
			if (_defaultNumber != null) writer.WriteAttributeString("default", _defaultNumber);
			if (_number != null) writer.WriteAttributeString("number", _number);
			if (_isTag) writer.WriteAttributeString("isTag", "true");
			foreach (string name in _flagNames) {
				writer.WriteStartElement("Flag");
				writer.WriteAttributeString("name", name);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
	}
}
