/*
 * Represents a named resource whose content can be held as raw bytes, as an encoded string
 * (Base64, or plain text when IsText is set), as a protected address, or as a local source file.
 * The Data getter resolves bytes lazily from whichever form is present and caches them. Setters
 * clear competing forms and raise Changed; after IChange.MakeReadOnly every setter and ReadXml
 * throw. WriteXml and ReadXml map the resource to and from a Resource element carrying name,
 * source, protected address and isText attributes, with the content written as CDATA text or
 * Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;


namespace DeployLX.Licensing.Limits
{
	[global::System.Serializable()]
	internal sealed class LicenseResource : IChange
	{
		#region members

		private bool _isReadOnly = false;
		private LicenseEventHandler _changed;

		private string _name;
		private byte[] _data;
		/// <summary>
		/// Holds Base64 when _isText is false and the literal text when it is true; Data, Text and
		/// WriteXml convert between it and _data according to that flag.
		/// </summary>
		private string _encodedData;
		private bool _isText;
		private string _text;
		private string _source;
		/// <summary>
		/// Kept unprotected in memory; it is passed through LicenseChecker.Protect only when
		/// written to XML and through Unprotect when read back.
		/// </summary>
		private string _address;

		#endregion members

		public event LicenseEventHandler Changed
		{
			// Retries the compare-exchange until no other thread changed _changed between the read
			// and the swap, so concurrent subscriptions do not drop each other's handlers.
			add { LicenseEventHandler prev;
				LicenseEventHandler newValue = _changed;
				do
				{
					prev = newValue;
					LicenseEventHandler next = (LicenseEventHandler)Delegate.Combine(prev, value);
					newValue = System.Threading.Interlocked.CompareExchange(ref _changed, next, prev);
				}
				while ((object)newValue != (object)prev);
            }
			remove { LicenseEventHandler prev;
				LicenseEventHandler newValue = _changed;
				do
				{
					prev = newValue;
					LicenseEventHandler next = (LicenseEventHandler)Delegate.Remove(prev, value);
					newValue = System.Threading.Interlocked.CompareExchange(ref _changed, next, prev);
				}
				while ((object)newValue != (object)prev);
            }
        }

		private void OnChanged(ComponentChangedArgs e)
		{
			if (_changed != null)
				_changed(this, e);
		}

		#region .ctor

		public LicenseResource() {}

		public LicenseResource(string name, byte[] data)
		{
			_name = name;
			_data = data;
		}

		#endregion .ctor

		#region properties

		public string Name
		{
			get { return _name; }

			set
			{
				CheckReadOnly();

				if (_name != value)
				{
					_name = value;
					OnChanged(new ComponentChangedArgs("Name", this));
				}
			}
		}

		public byte[] Data
		{
			get
			{
				// Resolution order is address, then encoded string, then source file, and the
				// result is cached in _data. If the source file cannot be opened, the exception is
				// swallowed and Data stays null.
				if (_data == null)
				{
					if (_address != null)
					{
						_data = LicenseChecker.ReadAndUnprotect(_address);
					}
					else if (_encodedData != null)
					{
						// Example: with _isText true and _encodedData "abc", Data becomes three
						// UTF-8 bytes; with it false, the same string must be valid Base64.
						if (_isText)
							_data = Encoding.UTF8.GetBytes(_encodedData);
						else
							_data = Convert.FromBase64String(_encodedData);
					}
					else if (_source != null)
					{
						try
						{
							using (FileStream fs = new FileStream(_source,
                                FileMode.Open, FileAccess.Read))
							{
								_data = new byte[fs.Length];
								fs.Read(_data, 0, _data.Length);
							}
						}
						catch {}
					}
				}

				return _data;
			}

			set
			{
				CheckReadOnly();

				// Uses reference comparison, so reassigning the same array after editing it in
				// place raises no event.
				if (!Object.ReferenceEquals(_data, value))
				{
					_data = value;
					// Clears the other forms so a stale address or file cannot shadow the new
					// bytes on a later lazy read.
					_text = null;
					_encodedData = null;
					_address = null;
					_source = null;
					OnChanged(new ComponentChangedArgs("Data", this));
                }
			}
		}

		public bool IsText
		{
			get { return _isText; }

			set
			{
				CheckReadOnly();

				if (_isText != value)
				{
					_isText = value;
					OnChanged(new ComponentChangedArgs("IsText", this));
                }
			}
		}

		public string Text
		{
			get
			{
				// Returns null whenever IsText is false, even if bytes exist.
				if (!_isText)
					return null;

				if (_text == null)
				{
					// Without an address, the encoded string already is the text, so no byte round
					// trip is needed.
					if (_address == null && _encodedData != null)
						_text = _encodedData;
					else if (Data != null)
						_text = Encoding.UTF8.GetString(Data);
                }

				return _text;
			}

			set
			{
				CheckReadOnly();

				// Compares against the Text getter, which may trigger lazy loading of Data.
				if (value != Text)
				{
					_isText = true;
					_data = null;
					_encodedData = value;
					_text = value;
					_address = null;
					_source = null;
					// Reports the change under "Data", not "Text".
					OnChanged(new ComponentChangedArgs("Data", this));
                }
			}
		}

		public string Source
		{
			get { return _source; }
			set
			{
				CheckReadOnly();

				if (_source != value)
				{
					_source = value;
					OnChanged(new ComponentChangedArgs("Source", this));
                }
			}
		}

		public string Address
		{
			get { return _address; }
			set
			{
				CheckReadOnly();

				if (_address != value)
				{
					Hashing.CheckAbsoluteUri(value, true);
					_address = value;
					OnChanged(new ComponentChangedArgs("Address", this));
                }
			}
		}

		public string Location
		{
			// An address takes precedence over a source, matching the order the Data getter uses.
			get { return _address != null ? _address : _source; }
		}

		#endregion properties

		public void WriteXml(XmlWriter writer, LicenseXml flags)
		{
			ArgumentGuard.NotNull(writer, "writer");

			writer.WriteStartElement("Resource");

			// A name can be derived from the source; for example, source "res/logo.png" yields
			// name "logo.png".
			if (_name == null && _source == null)
				throw new SecureLicenseException("E_PropertyNotSet", new object[] { "Name", GetType() });

			// Update the name to match a relative source if it ends up missing
			if (_name == null && _source != null)
				_name = Path.GetFileName(_source);

            writer.WriteAttributeString("name", _name);

			// If it's embedded and we have a local file we can load, read it
			if (flags == LicenseXml.Embedded && _source != null)
			{
				// For embedded output, the file contents replace any cached bytes. If the file
				// cannot be opened, the existing bytes or encoded string are written instead, and
				// the error propagates only when neither exists.
				try
				{
					using (FileStream fs = new FileStream(_source, FileMode.Open, FileAccess.Read,
						FileShare.Read))
					{
						_data = new byte[fs.Length];
						// Clearing the string forces it to be re-encoded below from the fresh file
						// bytes.
						_encodedData = null;
                        fs.Read(_data, 0, _data.Length);
					}
				}
				catch
				{
					// Can't open file, probably to the web
					if (_data == null && _encodedData == null)
						throw;
				}
			}

			// Write the source
			if (_source != null)
				writer.WriteAttributeString("source", _source);

			// Write the address
			if (_address != null)
				writer.WriteAttributeString("address", LicenseChecker.Protect(_address));

			// Write the data
			if (_isText)
			{
				writer.WriteAttributeString("isText", "true");

                // Prevents whitespace from being trimmed since elements are processed programmatically
				writer.WriteAttributeString("xml:space", "preserve");

				if (_data != null || _encodedData != null)
				{
					// The encoded form is cached in _encodedData, so later writes reuse it.
					if (_encodedData == null)
						_encodedData = Encoding.UTF8.GetString(_data);

					writer.WriteCData(_encodedData);
				}
			}
			else
			{
				if (_data != null || _encodedData != null)
				{
					if (_encodedData == null)
						_encodedData = Convert.ToBase64String(_data);

					writer.WriteString(_encodedData);
				}
			}

			writer.WriteEndElement();
        }

		public void ReadXml(XmlReader reader)
		{
			ArgumentGuard.NotNull(reader, "reader");

			CheckReadOnly();

			_data = null;
			_encodedData = null;

			#region Name

			_name = reader.GetAttribute("name");
			_source = reader.GetAttribute("source");
			if (_name == null)
			{
				if (_source == null)
					throw new SecureLicenseException("E_MissingXmlAttribute", new object[] { "name", reader.Name });

				_name = Path.GetFileName(_source);
			}

			#endregion Name

			#region IsText

            string value;

			value = reader.GetAttribute("isText");
			// Only the exact lowercase "true" turns on text mode.
			_isText = value != null && value == "true";

			#endregion IsText

			#region Address

			_address = LicenseChecker.Unprotect(reader.GetAttribute("address"));

			#endregion Address

			// Consumes the element and its content. An empty element leaves _encodedData null, so
			// Data then falls back to the address or source.
			_encodedData = reader.ReadElementString();
			if (_encodedData.Length == 0)
				_encodedData = null;
		}

		#region IChange Members

		void IChange.MakeReadOnly()
		{
			// One-way switch: nothing in this class resets it.
			_isReadOnly = true;
		}

		#endregion

		private void CheckReadOnly()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", new object[] { "LicenseResource" });
		}
	}
}
