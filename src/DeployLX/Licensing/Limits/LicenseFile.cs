using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Xml;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// A license file: the licenses of one XML document (read and written through
	/// <see cref="SecureLicense"/>'s own XML members), the values kept with the file, and where it
	/// was read from and is saved to.
	/// </summary>
	/// <remarks>
	/// The document is a root element holding an optional Values element (<see cref="_values"/>), an
	/// optional Theme element and one License element per license; the root's "counter" attribute
	/// is <see cref="_saveCounter"/> and its "kind" attribute <see cref="_kind"/>. A document whose root is a
	/// single License element is read as a file with that one license. A location starting with
	/// "isolated:" is a file of that name in the machine's isolated storage.
	/// </remarks>
	internal sealed class LicenseFile : IDisposable {
		private const string IsolatedPrefix = "isolated:";
		private const string RootElement = "LicenseFile";

		private SecureLicenseCollection _licenses;
		private string _location;
		private bool _isLocal;
		private bool _isReadOnly;
		private bool _disposed;

		/// <summary>
		/// The path the file was read from, or null when it was read from a stream or a string.
		/// </summary>
		internal string _fileName;
		/// <summary>
		/// The identity of the file, made from the ids of its licenses: a file holding other
		/// licenses has another identity.
		/// </summary>
		internal int _identity;
		/// <summary>
		/// The save counter: each stamped save (see <see cref="SaveTo"/>) raises it, so the newer of
		/// two copies of a file has the larger counter.
		/// </summary>
		internal int _saveCounter;
		/// <summary>
		/// The values kept with the file, outside its licenses.
		/// </summary>
		internal LicenseValuesDictionary _values = new LicenseValuesDictionary();
		/// <summary>
		/// The kind of file.
		/// </summary>
		internal LicenseFileKind _kind;
		/// <summary>
		/// The theme the file gives its forms, or null.
		/// </summary>
		internal SuperFormTheme _theme;

		/// <summary>
		/// Creates an empty license file with no location.
		/// </summary>
		public LicenseFile() {
			_licenses = new SecureLicenseCollection(this);
		}

		/// <summary>
		/// Reads the license file at <paramref name="location"/>. A local data file
		/// (<paramref name="isLocalData"/>) that is not there is read from the machine's isolated
		/// storage or from its alternate path (<see cref="GetAlternatePath"/>) instead.
		/// </summary>
		public LicenseFile(string location, bool isLocalData) : this() {
			if (location == null) throw new ArgumentNullException("location");
			_location = location;
			_isLocal = isLocalData;
			_fileName = location;
			string source = location;
			if (isLocalData && !Exists(location)) {
				if (ExistsInIsolatedStorage(location)) source = IsolatedPrefix + IsolatedName(location);
				else if (File.Exists(GetAlternatePath(location))) source = GetAlternatePath(location);
			}
			using (MemoryStream stream = new MemoryStream(ReadAll(source))) {
				this.LoadFromStream(stream);
			}
		}

		/// <summary>
		/// Gets the licenses of the file.
		/// </summary>
		public SecureLicenseCollection Licenses {
			get {return _licenses;}
		}

		/// <summary>
		/// Gets or sets where the file is saved, or null when it has no location.
		/// </summary>
		public string Location {
			get {return _location;}
			set {_location = value;}
		}

		/// <summary>
		/// Gets the path the file was read from, or null.
		/// </summary>
		public string FileName {
			get {return _fileName;}
		}

		/// <summary>
		/// Gets whether the file is the local data file kept for an assembly.
		/// </summary>
		public bool IsLocal {
			get {return _isLocal;}
		}

		/// <summary>
		/// What error messages show for the file: its location.
		/// </summary>
		internal object DisplayName {
			get {return _location;}
		}

		/// <summary>
		/// Reads the file from XML text, replacing what it held.
		/// </summary>
		public void LoadXml(string xml) {
			if (xml == null) throw new ArgumentNullException("xml");
			XmlTextReader reader = new XmlTextReader(new StringReader(xml));
			reader.XmlResolver = null;
			this.Read(reader);
		}

		/// <summary>
		/// Reads the file from a stream, replacing what it held.
		/// </summary>
		internal void LoadFromStream(Stream stream) {
			if (stream == null) throw new ArgumentNullException("stream");
			XmlTextReader reader = new XmlTextReader(stream);
			reader.XmlResolver = null;
			this.Read(reader);
		}

		/// <summary>
		/// Writes the file to a stream.
		/// </summary>
		internal void SaveToStream(Stream stream) {
			if (stream == null) throw new ArgumentNullException("stream");
			this.Write(stream, LicenseXml.Source);
		}

		/// <summary>
		/// Ends the loading of the file: its licenses count as loaded.
		/// </summary>
		internal void EndLoading() {
			foreach (SecureLicense license in _licenses) {
				license.isLoaded = true;
			}
		}

		/// <summary>
		/// Returns the licenses of the file that accept the type of that full name.
		/// </summary>
		internal SecureLicenseCollection GetLicensesForType(string typeName) {
			SecureLicenseCollection result = new SecureLicenseCollection(this);
			foreach (SecureLicense license in _licenses) {
				if (license.IsComponentAllowed(typeName)) result.AddLicense(license);
			}
			return result;
		}

		/// <summary>
		/// Gets the text of the file.
		/// </summary>
		public string GetLicenseKey() {
			StringWriter text = new StringWriter();
			XmlTextWriter writer = CreateWriter(text);
			this.WriteContent(writer, LicenseXml.Source);
			writer.Flush();
			return text.ToString();
		}

		/// <summary>
		/// Saves the file where it is located; a file with no location is not saved. Without
		/// <paramref name="force"/>, a file that is already there is left as it is. A local data
		/// file that cannot be written where it is goes to its alternate path.
		/// </summary>
		public void Save(SecureLicenseContext context, bool force) {
			if (_location == null) return;
			try {
				this.SaveTo(_location, force, LicenseXml.Source, true);
			}
			catch (UnauthorizedAccessException) {
				if (!_isLocal || IsIsolated(_location)) throw;
				this.SaveTo(GetAlternatePath(_location), force, LicenseXml.Source, false);
			}
			catch (IOException) {
				if (!_isLocal || IsIsolated(_location)) throw;
				this.SaveTo(GetAlternatePath(_location), force, LicenseXml.Source, false);
			}
		}

		/// <summary>
		/// Saves the file where it is located, as <see cref="SaveTo"/> does; a file with no
		/// location is not saved.
		/// </summary>
		internal void SaveInPlace(bool overwrite, bool sign) {
			if (_location == null) return;
			this.SaveTo(_location, overwrite, LicenseXml.Source, sign);
		}

		/// <summary>
		/// Writes the file to <paramref name="location"/> in the given style. An existing file is
		/// replaced only with <paramref name="overwrite"/>. With <paramref name="sign"/>, the copy
		/// written is stamped with the next save counter.
		/// </summary>
		public void SaveTo(string location, bool overwrite, LicenseXml style, bool sign) {
			if (location == null) throw new ArgumentNullException("location");
			if (!overwrite && Exists(location)) return;
			if (sign) _saveCounter++;
			byte[] data;
			using (MemoryStream stream = new MemoryStream()) {
				this.Write(stream, style);
				data = stream.ToArray();
			}
			WriteAll(location, data);
		}

		/// <summary>
		/// Makes the file read-only: it can no longer be read into, nor its values changed. It can
		/// still be saved.
		/// </summary>
		public void MakeReadOnly() {
			_isReadOnly = true;
			((IChange)_values).MakeReadOnly();
		}

		public void Dispose() {
			if (_disposed) return;
			_disposed = true;
			foreach (SecureLicense license in _licenses) {
				license.Dispose();
			}
		}

		/// <summary>
		/// Returns whether a file of that path's name is in the machine's isolated storage.
		/// </summary>
		internal static bool ExistsInIsolatedStorage(string path) {
			if (path == null) return false;
			try {
				using (IsolatedStorageFile store = IsolatedStorageFile.GetMachineStoreForAssembly()) {
					return store.GetFileNames(IsolatedName(path)).Length > 0;
				}
			}
			catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Returns the alternate path of a file: the same name in the licensing storage folder
		/// (<see cref="DeveloperMode.StorageFolder"/>), for a file that cannot be kept where it
		/// belongs.
		/// </summary>
		internal static string GetAlternatePath(string path) {
			if (path == null) return null;
			return Path.Combine(DeveloperMode.StorageFolder, IsolatedName(path));
		}

		private void Read(XmlReader reader) {
			if (_isReadOnly) throw new SecureLicenseException("E_LicenseReadOnly");
			_licenses = new SecureLicenseCollection(this);
			_values = new LicenseValuesDictionary();
			_kind = default(LicenseFileKind);
			_theme = null;
			_saveCounter = 0;
			reader.MoveToContent();
			if (reader.NodeType != XmlNodeType.Element) throw new SecureLicenseException("E_InvalidLicenseFile");
			if (reader.Name == "License") {
				this.ReadLicense(reader);
			}
			else {
				string s = reader.GetAttribute("counter");
				if (s != null) _saveCounter = XmlConvert.ToInt32(s);
				s = reader.GetAttribute("kind");
				if (s != null) _kind = (LicenseFileKind)XmlConvert.ToInt32(s);
				if (!reader.IsEmptyElement) {
					int depth = reader.Depth;
					reader.Read();
					while (!reader.EOF) {
						reader.MoveToContent();
						if (reader.NodeType == XmlNodeType.Element) {
							switch (reader.Name) {
								case "License":
									this.ReadLicense(reader);
									break;
								case "Values":
									_values.ReadXml(reader);
									break;
								case "Theme":
									_theme = new SuperFormTheme();
									reader.Skip();
									break;
								default:
									reader.Skip();
									break;
							}
							continue;
						}
						if (reader.NodeType == XmlNodeType.EndElement && reader.Depth <= depth) break;
						reader.Read();
					}
				}
			}
			int identity = 0;
			foreach (SecureLicense license in _licenses) {
				identity ^= StableHash(license.LicenseId);
			}
			_identity = identity;
		}

		private void ReadLicense(XmlReader reader) {
			SecureLicense license = new SecureLicense();
			license.licenseFile = this;
			license.LoadFromXml(reader, null);
			_licenses.AddLicense(license);
		}

		private void Write(Stream stream, LicenseXml style) {
			XmlTextWriter writer = CreateWriter(new StreamWriter(stream, new UTF8Encoding(false)));
			writer.WriteStartDocument();
			this.WriteContent(writer, style);
			writer.WriteEndDocument();
			writer.Flush();
		}

		private void WriteContent(XmlWriter writer, LicenseXml style) {
			writer.WriteStartElement(RootElement);
			if (_saveCounter != 0) writer.WriteAttributeString("counter", XmlConvert.ToString(_saveCounter));
			if (_kind != default(LicenseFileKind)) writer.WriteAttributeString("kind", XmlConvert.ToString((int)_kind));
			_values.WriteXml(writer, "Values");
			if (_theme != null) {
				writer.WriteStartElement("Theme");
				writer.WriteEndElement();
			}
			foreach (SecureLicense license in _licenses) {
				if (!license.WriteXml(writer, style, null)) throw new SecureLicenseException("E_InvalidLicenseFile");
			}
			writer.WriteEndElement();
		}

		// Indented like the rest of the license XML: the readers rely on the whitespace between
		// elements.
		private static XmlTextWriter CreateWriter(TextWriter text) {
			XmlTextWriter writer = new XmlTextWriter(text);
			writer.Formatting = Formatting.Indented;
			writer.Indentation = 1;
			writer.IndentChar = '\t';
			return writer;
		}

		// FNV-1a, so the identity is the same in every process.
		private static int StableHash(string value) {
			if (value == null) return 0;
			unchecked {
				uint hash = 2166136261;
				foreach (char c in value) {
					hash = (hash ^ c) * 16777619;
				}
				return (int)hash;
			}
		}

		private static bool IsIsolated(string location) {
			return location.StartsWith(IsolatedPrefix, StringComparison.OrdinalIgnoreCase);
		}

		private static string IsolatedName(string location) {
			if (IsIsolated(location)) location = location.Substring(IsolatedPrefix.Length);
			return Path.GetFileName(location);
		}

		private static bool Exists(string location) {
			if (IsIsolated(location)) return ExistsInIsolatedStorage(location);
			return File.Exists(location);
		}

		private static byte[] ReadAll(string location) {
			if (!IsIsolated(location)) return File.ReadAllBytes(location);
			using (IsolatedStorageFile store = IsolatedStorageFile.GetMachineStoreForAssembly())
			using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(IsolatedName(location), FileMode.Open, FileAccess.Read, store))
			using (MemoryStream data = new MemoryStream()) {
				stream.CopyTo(data);
				return data.ToArray();
			}
		}

		private static void WriteAll(string location, byte[] data) {
			if (IsIsolated(location)) {
				using (IsolatedStorageFile store = IsolatedStorageFile.GetMachineStoreForAssembly())
				using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(IsolatedName(location), FileMode.Create, FileAccess.Write, store)) {
					stream.Write(data, 0, data.Length);
				}
				return;
			}
			string directory = Path.GetDirectoryName(location);
			if (directory != null && directory.Length > 0 && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
			File.WriteAllBytes(location, data);
		}
	}
}
