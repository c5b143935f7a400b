using System;
using System.Net.NetworkInformation;
using System.Web;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Implements the DomainName template: the licence is valid only under one of the listed
	/// domain names. The name checked is the host of the web request, or the computer's DNS
	/// domain outside a web request.
	/// </summary>
	[Serializable]
	internal class DomainNameLimit : Limit
	{
		private StringCollection _domainNames;

		/// <summary>Initializes a new instance of this type.</summary>
		public DomainNameLimit()
		{
			_domainNames = new StringCollection();
			_domainNames.Changed += new LicenseStatusHandler(OnCollectionChanged);
		}

		private void OnCollectionChanged(object sender, CollectionChangeArgs e)
		{
			RaiseChildChanged(sender, "DomainNames", e);
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_DomainNameLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Domain Name"</summary>
		public override string Name
		{
			get
			{
				return "Domain Name";
			}
		}

		protected string GetCurrentDomain(SecureLicenseContext context)
		{
			HttpContext hc = context.GetHttpContext();
			if (hc != null)
			{
				try
				{
					return hc.Request.Url.Host;
				}
				catch
				{
				}
			}
			try
			{
				return IPGlobalProperties.GetIPGlobalProperties().DomainName;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// A listed name matches itself and its subdomains, ignoring case: "example.com" allows
		/// "example.com" and "www.example.com" but not "myexample.com". An empty list or an
		/// unknown domain allows nothing.
		/// </summary>
		protected bool IsDomainAllowed(SecureLicenseContext context)
		{
			string domain = GetCurrentDomain(context);
			if (domain == null || domain.Length == 0)
				return false;
			foreach (string name in _domainNames)
			{
				if (name == null || name.Length == 0)
					continue;
				if (string.Compare(domain, name, true) == 0)
					return true;
				if (domain.Length > name.Length && domain[domain.Length - name.Length - 1] == '.'
					&& string.Compare(domain, domain.Length - name.Length, name, 0, name.Length, true) == 0)
					return true;
			}
			return false;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!IsDomainAllowed(context))
				return context.RaiseMessage("E_DomainNotAllowed", this, new object[] { GetCurrentDomain(context) });
			return base.Validate(context);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (!IsDomainAllowed(context))
				return PeekResult.Invalid;
			return base.Peek(context);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			_domainNames.WriteXml(writer, null, "Domain", "name");
			return true;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			_domainNames.Clear();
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
						case "Domain":
							if (!_domainNames.ReadXml(reader, null, "Domain", "name", false))
								return false;
							break;
						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
							continue;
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

		/// <summary>
		/// The domain list becomes read-only together with the limit.
		/// </summary>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			_domainNames.MakeReadOnly();
		}
	}
}
