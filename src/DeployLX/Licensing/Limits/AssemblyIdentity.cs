namespace DeployLX.Licensing.Limits
{
	using System;
	using System.Reflection;
	using System.Text;
	using System.Globalization;

	internal sealed class AssemblyIdentity
	{
		private string adj;
		private Version adk;
		private string adl;
		private string adm;

		public AssemblyIdentity(string c)
		{
			ArgumentGuard.NotNull(c, "name");
			string[] array = c.Split(new char[] { ',' });
			foreach (string str in array)
			{
				string str2;
				int index = str.IndexOf('=');
				if (index == -1)
				{
					adj = str.Trim();
					continue;
				}
				switch ((str2 = str.Substring(0, index).ToLower(CultureInfo.InvariantCulture).Trim()))
				{
					case "version":
						adk = new Version(str.Substring(index + 1).Trim());
						break;

					case "culture":
						adl = str.Substring(index + 1).Trim();
						break;

					case "publickeytoken":
						adm = str.Substring(index + 1).Trim();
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
				return adj;
			}
			set
			{
				adj = value;
			}
		}

		public Version AssemblyVersion
		{
			get
			{
				return adk;
			}
			set
			{
				adk = value;
			}
		}

		public string Culture
		{
			get
			{
				return adl;
			}
			set
			{
				adl = value;
			}
		}

		public string PublicKeyToken
		{
			get
			{
				return adm;
			}
			set
			{
				adm = value;
			}
		}

		public System.Reflection.AssemblyName ToAssemblyName()
		{
			AssemblyName name = new AssemblyName();
			name.Name = Name;
			name.Version = AssemblyVersion;
			if ((Culture != null) && (Culture != "neutral"))
			{
				name.CultureInfo = new CultureInfo(Culture);
			}
			// "null" is the token text of an unsigned assembly: the token stays unset.
			if ((PublicKeyToken != null) && (PublicKeyToken != "null"))
			{
				byte[] buffer = new byte[8];
				for (int i = 0; i < PublicKeyToken.Length; i += 2)
				{
					byte num2 = (byte) Convert.ToInt32(PublicKeyToken.Substring(i, 2), 0x10);
					buffer[i >> 1] = num2;
				}
				name.SetPublicKeyToken(buffer);
			}
			return name;
		}

		public string ToDisplayString()
		{
			StringBuilder builder = new StringBuilder();
			if (adj != null)
			{
				builder.Append(adj);
				if (((adk != null) && (adl != null)) && (adm != null))
				{
					builder.Append(", ");
					if (adk != null)
					{
						builder.Append("Version=");
						builder.Append(adk.ToString());
					}
					builder.Append(", ");
					if (adl != null)
					{
						builder.Append("Culture=");
						builder.Append(adl);
					}
					builder.Append(", ");
					if (adm != null)
					{
						builder.Append("PublicKeyToken=");
						builder.Append(adm);
					}
				}
			}
			return builder.ToString();
		}
	}

}
