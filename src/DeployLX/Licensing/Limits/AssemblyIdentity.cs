namespace DeployLX.Licensing.Limits
{
	using System;
	using System.Reflection;
	using System.Text;
	using System.Globalization;

	internal sealed class AssemblyIdentity
	{
		private string _name;
		private Version _version;
		private string _culture;
		private string _publicKeyToken;

		/// <summary>
		/// Splits the text on commas. A piece without '=' becomes the name, and a later such piece
		/// replaces an earlier one. Keyed pieces are matched case-insensitively after trimming, and
		/// any other key throws NotSupportedException. Parts that are missing stay null.
		/// </summary>
		public AssemblyIdentity(string name)
		{
			ArgumentGuard.NotNull(name, "name");
			foreach (string str in name.Split(new char[] { ',' }))
			{
				int index = str.IndexOf('=');
				if (index == -1)
				{
					_name = str.Trim();
					continue;
				}
				switch (str.Substring(0, index).ToLower(CultureInfo.InvariantCulture).Trim())
				{
					case "version":
						_version = new Version(str.Substring(index + 1).Trim());
						break;

					case "culture":
						_culture = str.Substring(index + 1).Trim();
						break;

					case "publickeytoken":
						_publicKeyToken = str.Substring(index + 1).Trim();
						break;

					default:
						throw new NotSupportedException();
				}
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public Version AssemblyVersion
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value;
			}
		}

		public string Culture
		{
			get
			{
				return _culture;
			}
			set
			{
				_culture = value;
			}
		}

		public string PublicKeyToken
		{
			get
			{
				return _publicKeyToken;
			}
			set
			{
				_publicKeyToken = value;
			}
		}

		public System.Reflection.AssemblyName ToAssemblyName()
		{
			AssemblyName name = new AssemblyName();
			name.Name = Name;
			name.Version = AssemblyVersion;
			// A null or "neutral" culture leaves CultureInfo unset.
			if ((Culture != null) && (Culture != "neutral"))
			{
				name.CultureInfo = new CultureInfo(Culture);
			}
			// "null" is the token text of an unsigned assembly: the token stays unset.
			if ((PublicKeyToken != null) && (PublicKeyToken != "null"))
			{
				// Each pair of hex digits becomes one byte of the 8-byte token. For example,
				// "0a1b" gives 0x0A and 0x1B, followed by six zero bytes.
				byte[] buffer = new byte[8];
				for (int i = 0; i < PublicKeyToken.Length; i += 2)
				{
					buffer[i >> 1] = (byte) Convert.ToInt32(PublicKeyToken.Substring(i, 2), 0x10);
				}
				name.SetPublicKeyToken(buffer);
			}
			return name;
		}

		public string ToDisplayString()
		{
			StringBuilder builder = new StringBuilder();
			if (_name != null)
			{
				builder.Append(_name);
				// Version, culture and token are written only when all three are set. Otherwise
				// the result is the bare name, and it is empty when the name is null.
				if (((_version != null) && (_culture != null)) && (_publicKeyToken != null))
				{
					builder.Append(", ");
					if (_version != null)
					{
						builder.Append("Version=");
						builder.Append(_version.ToString());
					}
					builder.Append(", ");
					if (_culture != null)
					{
						builder.Append("Culture=");
						builder.Append(_culture);
					}
					builder.Append(", ");
					if (_publicKeyToken != null)
					{
						builder.Append("PublicKeyToken=");
						builder.Append(_publicKeyToken);
					}
				}
			}
			return builder.ToString();
		}
	}

}
