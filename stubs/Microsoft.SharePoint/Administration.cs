// Stand-in for the SharePoint server object model (Microsoft.SharePoint.Administration), written
// from this project's callers in src/: a plain in-memory farm, one per process. Nothing is persisted;
// Update() keeps state in memory. SPFarm.Reset/AddServer/AddWebApplication/AddAdministrationWebApplication
// and SPFeatureCollection.Contains are the host's additions (tests, example site).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
	/// <summary>
	/// Only Default is defined in this stub; SharePoint's SPUrlZone also has Intranet, Internet,
	/// Custom and Extranet.
	/// </summary>
	public enum SPUrlZone
	{
		Default = 0
	}

	public enum EventSeverity
	{
		Information = 0
	}

	/// <summary>
	/// Only Monitorable is defined here, with the value 0; in SharePoint it is one of several trace
	/// levels, and 0 there is None.
	/// </summary>
	public enum TraceSeverity
	{
		Monitorable = 0
	}

	public class SPPersistedObject
	{
		private readonly Guid _id = Guid.NewGuid();
		private readonly Hashtable _properties = new Hashtable();

		protected SPPersistedObject(string name)
		{
			Name = name;
		}

		public Guid Id
		{
			get { return _id; }
		}

		public string Name { get; set; }

		public Hashtable Properties
		{
			get { return _properties; }
		}

		// State lives in memory only: there is nothing to write.
		public virtual void Update()
		{
		}
	}

	public class SPPersistedUpgradableObject : SPPersistedObject
	{
		protected SPPersistedUpgradableObject(string name)
			: base(name)
		{
		}
	}

	public sealed class SPFarm : SPPersistedUpgradableObject
	{
		private static readonly object Sync = new object();
		private static SPFarm _local;

		private readonly SPServerCollection _servers = new SPServerCollection();
		private readonly SPServiceCollection _services = new SPServiceCollection();
		private readonly SPWebService _contentService;
		private SPAdministrationWebApplication _administration;

		private SPFarm()
			: base("SharePoint_Config")
		{
			_contentService = new SPWebService();
			_services.Add(_contentService);
		}

		public static SPFarm Local
		{
			get
			{
				lock (Sync)
				{
					// A farm is made on first use, so Local is never null in this stub, unlike
					// SharePoint, where it is null on a machine that has not joined a farm.
					if (_local == null)
					{
						_local = new SPFarm();
					}
					return _local;
				}
			}
		}

		/// <summary>Host addition: drops the farm; the next Local is a new, empty farm.</summary>
		public static void Reset()
		{
			lock (Sync)
			{
				_local = null;
			}
		}

		public SPServerCollection Servers
		{
			get { return _servers; }
		}

		public SPServiceCollection Services
		{
			get { return _services; }
		}

		internal SPWebService ContentService
		{
			get { return _contentService; }
		}

		internal SPAdministrationWebApplication AdministrationWebApplication
		{
			get { return _administration; }
		}

		/// <summary>Host addition: adds a server; the first one is SPServer.Local.</summary>
		public SPServer AddServer(string name)
		{
			SPServer server = new SPServer(name);
			_servers.Add(server);
			return server;
		}

		/// <summary>Host addition: adds a content web application with one site collection.</summary>
		public SPWebApplication AddWebApplication(string url)
		{
			SPWebApplication webApplication = new SPWebApplication(url);
			_contentService.WebApplications.Add(webApplication);
			return webApplication;
		}

		/// <summary>Host addition: adds Central Administration (SPAdministrationWebApplication.Local).</summary>
		public SPAdministrationWebApplication AddAdministrationWebApplication(string url)
		{
			SPAdministrationWebApplication webApplication = new SPAdministrationWebApplication(url);
			lock (Sync)
			{
				_administration = webApplication;
			}
			return webApplication;
		}

		// Content web applications and Central Administration.
		internal IEnumerable<SPWebApplication> AllWebApplications()
		{
			foreach (SPWebApplication webApplication in _contentService.WebApplications)
			{
				yield return webApplication;
			}
			SPAdministrationWebApplication administration = _administration;
			if (administration != null)
			{
				yield return administration;
			}
		}
	}

	public sealed class SPServer : SPPersistedUpgradableObject
	{
		internal SPServer(string name)
			: base(name)
		{
		}

		/// <summary>The farm's first server, or null when it has none.</summary>
		public static SPServer Local
		{
			// SharePoint instead gives the farm server that matches the machine this code runs on,
			// not the first one added.
			get { return SPFarm.Local.Servers.First; }
		}
	}

	public sealed class SPServerCollection : IEnumerable
	{
		private readonly List<SPServer> _servers = new List<SPServer>();

		internal SPServerCollection()
		{
		}

		internal SPServer First
		{
			get { lock (_servers) { return _servers.Count > 0 ? _servers[0] : null; } }
		}

		internal void Add(SPServer server)
		{
			lock (_servers)
			{
				_servers.Add(server);
			}
		}

		public IEnumerator GetEnumerator()
		{
			lock (_servers)
			{
				return _servers.ToArray().GetEnumerator();
			}
		}
	}

	public sealed class SPServiceCollection
	{
		private readonly List<SPPersistedObject> _services = new List<SPPersistedObject>();

		internal SPServiceCollection()
		{
		}

		internal void Add(SPPersistedObject service)
		{
			_services.Add(service);
		}

		/// <summary>The farm's service of type T, or null when it has none.</summary>
		public T GetValue<T>() where T : SPPersistedObject
		{
			foreach (SPPersistedObject service in _services)
			{
				T found = service as T;
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}
	}

	public class SPWebService : SPPersistedUpgradableObject
	{
		private readonly SPWebApplicationCollection _webApplications = new SPWebApplicationCollection();

		internal SPWebService()
			: base(string.Empty)
		{
		}

		public static SPWebService ContentService
		{
			get { return SPFarm.Local.ContentService; }
		}

		public SPWebApplicationCollection WebApplications
		{
			get { return _webApplications; }
		}

		// No web.config is rewritten: the modifications stay in memory.
		public void ApplyWebConfigModifications()
		{
		}
	}

	public sealed class SPWebApplicationCollection : IEnumerable
	{
		private readonly List<SPWebApplication> _webApplications = new List<SPWebApplication>();

		internal SPWebApplicationCollection()
		{
		}

		internal void Add(SPWebApplication webApplication)
		{
			lock (_webApplications)
			{
				_webApplications.Add(webApplication);
			}
		}

		public IEnumerator GetEnumerator()
		{
			lock (_webApplications)
			{
				return _webApplications.ToArray().GetEnumerator();
			}
		}
	}

	public class SPWebApplication : SPPersistedUpgradableObject
	{
		private readonly string _url;
		private readonly SPFeatureCollection _features;
		private readonly SPSiteCollection _sites;
		private readonly Collection<SPWebConfigModification> _webConfigModifications = new Collection<SPWebConfigModification>();

		internal SPWebApplication(string url)
			: base(url)
		{
			_url = url;
			_features = new SPFeatureCollection(this);
			_sites = new SPSiteCollection();
			_sites.Add(new SPSite(this, url.TrimEnd('/')));
		}

		public SPFeatureCollection Features
		{
			get { return _features; }
		}

		public SPSiteCollection Sites
		{
			get { return _sites; }
		}

		public Collection<SPWebConfigModification> WebConfigModifications
		{
			get { return _webConfigModifications; }
		}

		// Every zone answers with the one URL the web application was made with.
		public Uri GetResponseUri(SPUrlZone zone)
		{
			return new Uri(_url);
		}

		/// <summary>Finds the web application (content or Central Administration) by scheme, host and port.</summary>
		public static SPWebApplication Lookup(Uri requestUri)
		{
			if (requestUri == null)
			{
				throw new ArgumentNullException("requestUri");
			}
			foreach (SPWebApplication webApplication in SPFarm.Local.AllWebApplications())
			{
				if (webApplication.Matches(requestUri))
				{
					return webApplication;
				}
			}
			throw new FileNotFoundException("The Web application at " + requestUri + " could not be found.");
		}

		internal bool Matches(Uri uri)
		{
			Uri own = new Uri(_url);
			return string.Equals(own.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(own.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
				&& own.Port == uri.Port;
		}
	}

	public sealed class SPAdministrationWebApplication : SPWebApplication
	{
		internal SPAdministrationWebApplication(string url)
			: base(url)
		{
		}

		/// <summary>Central Administration of the local farm, or null when the farm has none.</summary>
		public static SPAdministrationWebApplication Local
		{
			get { return SPFarm.Local.AdministrationWebApplication; }
		}
	}

	public sealed class SPSiteCollection
	{
		private readonly List<SPSite> _sites = new List<SPSite>();

		internal SPSiteCollection()
		{
		}

		public int Count
		{
			get { return _sites.Count; }
		}

		public SPSite this[int index]
		{
			get { return _sites[index]; }
		}

		internal void Add(SPSite site)
		{
			_sites.Add(site);
		}
	}

	public sealed class SPWebConfigModification
	{
		/// <summary>
		/// Only EnsureChildNode is defined in this stub; SharePoint also has EnsureAttribute and
		/// EnsureSection.
		/// </summary>
		public enum SPWebConfigModificationType
		{
			EnsureChildNode = 0
		}

		public SPWebConfigModification(string name, string path)
		{
			Name = name;
			Path = path;
		}

		public string Name { get; set; }

		public string Path { get; set; }

		public string Owner { get; set; }

		public string Value { get; set; }

		public SPWebConfigModificationType Type { get; set; }
	}

	public sealed class SPDiagnosticsCategory
	{
		public SPDiagnosticsCategory(string name, TraceSeverity traceDefault, EventSeverity eventDefault)
		{
			Name = name;
			TraceSeverity = traceDefault;
			EventSeverity = eventDefault;
		}

		public string Name { get; private set; }

		public TraceSeverity TraceSeverity { get; private set; }

		public EventSeverity EventSeverity { get; private set; }
	}

	public sealed class SPDiagnosticsService
	{
		private static readonly SPDiagnosticsService LocalService = new SPDiagnosticsService();

		private SPDiagnosticsService()
		{
		}

		public static SPDiagnosticsService Local
		{
			get { return LocalService; }
		}

		/// <summary>Writes one line to standard error: category, severity, output (formatted with data when given).</summary>
		public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
		{
			// The id argument is ignored here, and SharePoint writes the trace to its unified
			// logging service, not to standard error.
			string text = (data != null && data.Length > 0) ? string.Format(output, data) : output;
			string line = (category != null ? category.Name : string.Empty) + "\t" + severity + "\t" + (text ?? string.Empty);
			Console.Error.WriteLine(line.Replace("\r", " ").Replace("\n", " "));
		}
	}
}
