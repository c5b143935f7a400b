/*
 * Restricts a license to certain hosting kinds: NT service, ASP.NET page server, XML web service,
 * an ordinary process, or a process whose name appears in ServiceNames. ResolveServiceType
 * classifies the current run, and IsAllowed tests that against the AllowedTypes flags. When they
 * do not match, Validate fails with a message and Peek denies without one.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>Implements the Service template.</summary>
	[Serializable]
	internal class ServiceLimit : Limit
	{
		/// <summary>
		/// Process names that count as Custom; edits are reported as child changes named
		/// ServiceNames.
		/// </summary>
		private StringCollection _serviceNames;
		/// <summary>
		/// Flags combined bitwise; any overlap with the resolved type allows use.
		/// </summary>
		private ServiceTypes _allowed;

		/// <summary>Initializes a new instance of this type.</summary>
		public ServiceLimit()
		{
			_serviceNames = new StringCollection();
			_serviceNames.Changed += new LicenseStatusHandler(OnCollectionChanged);
		}
		
		private void OnCollectionChanged(object sender, CollectionChangeArgs e)
		{
			RaiseChildChanged(sender, "ServiceNames", e);
		}
		
		/// <summary>Returns a string collection of service names that are allowed (optional)</summary>
		public StringCollection ServiceNames
		{
			get
			{
				return _serviceNames;
			}
		}

		/// <summary>Gets or sets the type of service that is allowed</summary>
		public ServiceTypes AllowedTypes
		{
			get
			{
				return _allowed;
			}
			set
			{
				EnsureWritable();
				if (_allowed != value)
				{
					_allowed = value;
					RaisePropertyChanged("Allowed");
				}
			}
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_ServiceLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Service"</summary>
		public override string Name
		{
			get
			{
				return "Service";
			}
		}
		
		public override string SummaryText
		{
			get
			{
				return _allowed.ToString();
			}
		}

		/// <summary>
		/// A name match returns Custom even inside a service or web request. The process name comes
		/// from the entry assembly's file name, or from the first command-line argument when there
		/// is no entry assembly or the name is empty.
		/// </summary>
		protected ServiceTypes ResolveServiceType(SecureLicenseContext context)
		{
			bool ok = false;
			if (_serviceNames.Count > 0)
			{
				// check to see if current process name is in list
				Assembly asm = Assembly.GetEntryAssembly();
				string processName = null;
				if (asm != null)
					processName = Path.GetFileNameWithoutExtension(asm.Location);
				if (processName == null || processName.Length == 0)
				{
					try
					{
						processName = Environment.GetCommandLineArgs()[0];
						// An empty first argument leaves processName null, so the name list is not
						// consulted.
						if (processName != null && processName.Length == 0)
							processName = null;
						else
							processName = Path.GetFileNameWithoutExtension(processName);
					}
					catch
					{
					}
				}
				if (processName != null)
				{
					foreach(string serviceName in _serviceNames)
					{
						// Matches the name exactly, or a listed "name.exe" by comparing only its
						// first processName.Length characters case-insensitively, e.g. "Host.exe" matches
						// "Host".
						if (string.Compare(serviceName, processName, true) == 0 || (serviceName.Length > 4 && string.Compare(serviceName, serviceName.Length - 4, ".exe", 0, 4, true) == 0 && string.Compare(serviceName, 0, processName, 0, processName.Length, true) == 0))
						{
							ok = true;
							break;
						}
					}
				}
			}
			if (!ok)
			{
				// Without a name match, NT service is tested before web; a web request with a page
				// is WebServer, otherwise XmlWebService.
				if (context.IsServiceRequest) // check to see if we're running as a NT service
				{
					return ServiceTypes.NTService;
				}
				if (context.IsWebRequest) // check to see if we're running as a web service or web server
				{
					if (context.GetPage() != null)
						return ServiceTypes.WebServer;
					return ServiceTypes.XmlWebService;
				}
				return ServiceTypes.NotService;
			}
			return ServiceTypes.Custom;
		}
		
		protected bool IsAllowed(SecureLicenseContext context, bool showErrors)
		{
			ServiceTypes serviceType = ResolveServiceType(context);
			// For example, allowed NTService|WebServer and a run resolved as NTService give a
			// non-zero AND, so use is allowed.
			if ((serviceType & _allowed) != 0)
				return true;
			// The message depends on what was allowed. Only NotService means servers and services
			// are refused. No NotService bit means a server or service is required, and the
			// allowed set is listed. Otherwise the message reports a mismatch.
			if (showErrors)
			{
				if (_allowed == ServiceTypes.NotService)
					context.RaiseMessage("E_CannotUseOnServerOrService", this, new object[0]);
				else if ((_allowed & ServiceTypes.NotService) == 0)
					context.RaiseMessage("E_MustUseOnServerOrService", this, new object[] { LicenseChecker.FormatEnum(_allowed, null) });
				else
					context.RaiseMessage("E_ServerOrServiceMismatch", this, new object[0]);
			}
			return false;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (IsAllowed(context, true))
				return base.Validate(context);
			return ValidationResult.Invalid;
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (!IsAllowed(context, false))
				return PeekResult.Denied;
			return base.Peek(context);
		}
		
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			// Written as the numeric flag value and omitted when zero; ReadFromXml maps a missing
			// attribute to NotSet.
			if (_allowed != 0)
				writer.WriteAttributeString("allowed", ((int)_allowed).ToString());
			_serviceNames.WriteXml(writer, null, "Service", "name");
			return true;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			_serviceNames.Clear();
			string s = reader.GetAttribute("allowed");
			if (s != null)
				_allowed = (ServiceTypes)LicenseChecker.ParseInt32(s);
			else
				_allowed = ServiceTypes.NotSet;
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while(!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Service":
							// Each Service element's name attribute is added to the list; unknown
							// elements are skipped whole.
							if (!_serviceNames.ReadXml(reader, null, "Service", "name", false))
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
					// End tag of this limit: consume it and stop.
					reader.Read();
					break;
				}
			}
			return true;
		}
	}
}
