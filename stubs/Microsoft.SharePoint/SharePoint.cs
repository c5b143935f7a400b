// Stand-in for the SharePoint server object model (Microsoft.SharePoint), written from this
// project's callers in src/: sites, webs, lists, fields, views and items kept in memory, and SPQuery
// running the CAML <Where><Eq><FieldRef Name='X'/><Value Type='Text'>v</Value></Eq></Where> that the
// callers send. The public SPFeatureDefinition, SPFeature and SPFeatureReceiverProperties constructors
// and SPFeatureCollection.Contains are the host's additions (tests, example site).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
	public enum PAGETYPE
	{
		PAGE_DISPLAYFORM = 4,
		PAGE_EDITFORM = 6
	}

	public enum SPFieldType
	{
		Text = 2,
		Note = 3
	}

	public enum SPListTemplateType
	{
		GenericList = 100
	}

	public class SPException : Exception
	{
		public SPException(string message)
			: base(message)
		{
		}
	}

	public static class SPSecurity
	{
		public delegate void CodeToRunElevated();

		// There is one identity in the stand-in: the code simply runs.
		public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
		{
			if (secureCode == null)
			{
				throw new ArgumentNullException("secureCode");
			}
			secureCode();
		}
	}

	public sealed class SPContext
	{
		private readonly SPSite _site;

		private SPContext(SPSite site)
		{
			_site = site;
		}

		/// <summary>
		/// The context of the current HTTP request: its URL's scheme, host and port pick the web
		/// application; null without a request or when no web application answers that URL.
		/// </summary>
		public static SPContext Current
		{
			get
			{
				HttpContext http = HttpContext.Current;
				if (http == null)
				{
					return null;
				}
				Uri url;
				try
				{
					url = http.Request.Url;
				}
				catch (HttpException)
				{
					// No request in this context (e.g. Application_Start).
					return null;
				}
				foreach (SPWebApplication webApplication in SPFarm.Local.AllWebApplications())
				{
					if (webApplication.Matches(url) && webApplication.Sites.Count > 0)
					{
						// Takes the first site collection of the matching web application whatever
						// the request path is, whereas SharePoint picks the site collection that
						// the URL's path falls in.
						return new SPContext(webApplication.Sites[0]);
					}
				}
				return null;
			}
		}

		public SPSite Site
		{
			get { return _site; }
		}

		public SPWeb Web
		{
			// Always the site's root web in this stub; in SharePoint it is the web that the
			// request URL addresses, which may be a subsite.
			get { return _site.RootWeb; }
		}
	}

	// Disposing a site or web releases nothing: the same object stays usable.
	public sealed class SPSite : IDisposable
	{
		private readonly SPWebApplication _webApplication;
		private readonly SPWeb _rootWeb;

		internal SPSite(SPWebApplication webApplication, string url)
		{
			_webApplication = webApplication;
			Url = url;
			_rootWeb = new SPWeb(this, url);
		}

		public string Url { get; private set; }

		public SPWeb RootWeb
		{
			get { return _rootWeb; }
		}

		public SPWebApplication WebApplication
		{
			get { return _webApplication; }
		}

		public SPUrlZone Zone
		{
			// Fixed at Default in this stub; SharePoint gives the zone of the URL the site was
			// opened with.
			get { return SPUrlZone.Default; }
		}

		public void Dispose()
		{
		}
	}

	public sealed class SPWeb : IDisposable
	{
		private readonly SPSite _site;
		private readonly SPListCollection _lists;

		internal SPWeb(SPSite site, string url)
		{
			_site = site;
			Url = url;
			_lists = new SPListCollection(this);
		}

		public string Url { get; private set; }

		/// <summary>
		/// Nothing in this stub reads this flag, so updates go through on any request; SharePoint
		/// refuses updates made during a GET request unless it is true.
		/// </summary>
		public bool AllowUnsafeUpdates { get; set; }

		public SPListCollection Lists
		{
			get { return _lists; }
		}

		/// <summary>
		/// Empty in this stub: changes to a web hold in memory at once, whereas SharePoint saves
		/// them only on Update.
		/// </summary>
		public void Update()
		{
		}

		public void Dispose()
		{
		}
	}

	public sealed class SPListCollection : IEnumerable
	{
		private readonly SPWeb _web;
		private readonly List<SPList> _lists = new List<SPList>();

		internal SPListCollection(SPWeb web)
		{
			_web = web;
		}

		public Guid Add(string title, string description, SPListTemplateType templateType)
		{
			if (string.IsNullOrEmpty(title))
			{
				throw new ArgumentException("A list title is required.", "title");
			}
			lock (_lists)
			{
				if (Find(title) != null)
				{
					throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site: " + title);
				}
				SPList list = new SPList(this, title, description, templateType);
				_lists.Add(list);
				return list.ID;
			}
		}

		public SPList this[Guid uniqueID]
		{
			get
			{
				lock (_lists)
				{
					foreach (SPList list in _lists)
					{
						if (list.ID == uniqueID)
						{
							return list;
						}
					}
				}
				throw new SPException("List does not exist: " + uniqueID);
			}
		}

		public SPList this[string strListName]
		{
			get
			{
				SPList list;
				lock (_lists)
				{
					list = Find(strListName);
				}
				if (list == null)
				{
					throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + _web.Url + "'.");
				}
				return list;
			}
		}

		public IEnumerator GetEnumerator()
		{
			lock (_lists)
			{
				return _lists.ToArray().GetEnumerator();
			}
		}

		internal void Remove(SPList list)
		{
			lock (_lists)
			{
				_lists.Remove(list);
			}
		}

		private SPList Find(string title)
		{
			foreach (SPList list in _lists)
			{
				if (string.Equals(list.Title, title, StringComparison.OrdinalIgnoreCase))
				{
					return list;
				}
			}
			return null;
		}
	}

	public sealed class SPList
	{
		private readonly SPListCollection _parent;
		private readonly SPFieldCollection _fields;
		private readonly SPView _defaultView;
		private readonly SPFormCollection _forms;
		// Stored rows: item id -> field internal name -> value.
		private readonly SortedDictionary<int, Dictionary<string, object>> _rows = new SortedDictionary<int, Dictionary<string, object>>();
		private int _lastId;

		internal SPList(SPListCollection parent, string title, string description, SPListTemplateType templateType)
		{
			_parent = parent;
			ID = Guid.NewGuid();
			Title = title;
			Description = description;
			BaseTemplate = templateType;
			RootFolderUrl = "Lists/" + title;
			EnableAttachments = true;
			_fields = new SPFieldCollection();
			_defaultView = new SPView(this);
			_defaultView.ViewFields.Add("Title");
			_forms = new SPFormCollection(this);
		}

		public Guid ID { get; private set; }

		public string Title { get; private set; }

		public string Description { get; private set; }

		public SPListTemplateType BaseTemplate { get; private set; }

		public bool EnableAttachments { get; set; }

		public SPFieldCollection Fields
		{
			get { return _fields; }
		}

		public SPView DefaultView
		{
			get { return _defaultView; }
		}

		public SPFormCollection Forms
		{
			get { return _forms; }
		}

		internal string RootFolderUrl { get; private set; }

		/// <summary>All items, read afresh from the list.</summary>
		public SPListItemCollection Items
		{
			get { return new SPListItemCollection(this, Select(null, null)); }
		}

		public SPListItem GetItemById(int id)
		{
			lock (_rows)
			{
				Dictionary<string, object> row;
				if (_rows.TryGetValue(id, out row))
				{
					return new SPListItem(this, id, row);
				}
			}
			throw new ArgumentException("Item does not exist. It may have been deleted by another user.", "id");
		}

		public SPListItemCollection GetItems(SPQuery query)
		{
			if (query == null)
			{
				throw new ArgumentNullException("query");
			}
			string fieldName;
			string value;
			query.ParseWhere(out fieldName, out value);
			if (fieldName != null)
			{
				fieldName = _fields.GetField(fieldName).InternalName;
			}
			return new SPListItemCollection(this, Select(fieldName, value));
		}

		/// <summary>
		/// Empty here: EnableAttachments and other list changes take effect at once, unlike
		/// SharePoint, which saves them on Update.
		/// </summary>
		public void Update()
		{
		}

		public void Delete()
		{
			_parent.Remove(this);
		}

		// Items whose field (internal name) equals value as a string; all items when fieldName is null.
		private List<SPListItem> Select(string fieldName, string value)
		{
			List<SPListItem> items = new List<SPListItem>();
			lock (_rows)
			{
				foreach (KeyValuePair<int, Dictionary<string, object>> row in _rows)
				{
					if (fieldName != null)
					{
						object stored;
						if (!row.Value.TryGetValue(fieldName, out stored) || stored == null || !string.Equals(stored.ToString(), value, StringComparison.Ordinal))
						{
							continue;
						}
					}
					items.Add(new SPListItem(this, row.Key, row.Value));
				}
			}
			return items;
		}

		// Stores the item's values; a new item gets the next id (the first is 1).
		internal int Store(int id, Dictionary<string, object> values)
		{
			lock (_rows)
			{
				if (id == 0)
				{
					id = ++_lastId;
				}
				_rows[id] = new Dictionary<string, object>(values);
				return id;
			}
		}
	}

	public sealed class SPField
	{
		internal SPField(string title, string internalName, SPFieldType type, bool required)
		{
			Title = title;
			InternalName = internalName;
			Type = type;
			Required = required;
		}

		public string Title { get; private set; }

		public string InternalName { get; private set; }

		public SPFieldType Type { get; private set; }

		public bool Required { get; private set; }

		public bool Hidden { get; set; }

		/// <summary>
		/// Empty here: Hidden takes effect as soon as it is set, unlike SharePoint, which saves it
		/// on Update.
		/// </summary>
		public void Update()
		{
		}
	}

	public sealed class SPFieldCollection
	{
		private readonly List<SPField> _fields = new List<SPField>();

		internal SPFieldCollection()
		{
			_fields.Add(new SPField("Title", "Title", SPFieldType.Text, true));
		}

		/// <summary>Adds a field and returns its internal name (the display name, spaces encoded).</summary>
		public string Add(string strDisplayName, SPFieldType type, bool bRequired)
		{
			if (string.IsNullOrEmpty(strDisplayName))
			{
				throw new ArgumentException("A field name is required.", "strDisplayName");
			}
			lock (_fields)
			{
				if (Find(strDisplayName) != null)
				{
					throw new SPException("A duplicate field name \"" + strDisplayName + "\" was found.");
				}
				SPField field = new SPField(strDisplayName, strDisplayName.Replace(" ", "_x0020_"), type, bRequired);
				_fields.Add(field);
				return field.InternalName;
			}
		}

		/// <summary>The field with this internal or display name.</summary>
		public SPField GetField(string strName)
		{
			SPField field;
			lock (_fields)
			{
				field = Find(strName);
			}
			if (field == null)
			{
				throw new ArgumentException("Value does not fall within the expected range. Field not found: " + strName, "strName");
			}
			return field;
		}

		private SPField Find(string name)
		{
			foreach (SPField field in _fields)
			{
				if (field.InternalName == name)
				{
					return field;
				}
			}
			foreach (SPField field in _fields)
			{
				if (field.Title == name)
				{
					return field;
				}
			}
			return null;
		}
	}

	public sealed class SPView
	{
		private readonly SPViewFieldCollection _viewFields;

		internal SPView(SPList list)
		{
			_viewFields = new SPViewFieldCollection(list);
		}

		public SPViewFieldCollection ViewFields
		{
			get { return _viewFields; }
		}

		/// <summary>
		/// Empty here: ViewFields.Add changes the view at once, unlike SharePoint, which saves view
		/// changes on Update.
		/// </summary>
		public void Update()
		{
		}
	}

	public sealed class SPViewFieldCollection
	{
		private readonly SPList _list;
		private readonly List<string> _names = new List<string>();

		internal SPViewFieldCollection(SPList list)
		{
			_list = list;
		}

		/// <summary>Shows the field (internal or display name) in the view.</summary>
		public void Add(string strField)
		{
			string name = _list.Fields.GetField(strField).InternalName;
			if (!_names.Contains(name))
			{
				_names.Add(name);
			}
		}
	}

	public sealed class SPForm
	{
		internal SPForm(string url)
		{
			Url = url;
		}

		public string Url { get; private set; }
	}

	public sealed class SPFormCollection
	{
		private readonly SPList _list;

		internal SPFormCollection(SPList list)
		{
			_list = list;
		}

		public SPForm this[PAGETYPE type]
		{
			get
			{
				switch (type)
				{
					case PAGETYPE.PAGE_DISPLAYFORM:
						return new SPForm(_list.RootFolderUrl + "/DispForm.aspx");
					case PAGETYPE.PAGE_EDITFORM:
						return new SPForm(_list.RootFolderUrl + "/EditForm.aspx");
					default:
						throw new ArgumentException("The list has no form of this type: " + type, "type");
				}
			}
		}
	}

	// Items of generic lists carry no file.
	public sealed class SPFile
	{
		private SPFile()
		{
		}
	}

	public sealed class SPListItem
	{
		private readonly SPList _list;
		private readonly Dictionary<string, object> _values;
		private int _id;

		internal SPListItem(SPList list, int id, Dictionary<string, object> values)
		{
			_list = list;
			_id = id;
			_values = values == null ? new Dictionary<string, object>() : new Dictionary<string, object>(values);
		}

		/// <summary>A field value by internal or display name (null when unset).</summary>
		public object this[string fieldName]
		{
			get
			{
				object value;
				_values.TryGetValue(_list.Fields.GetField(fieldName).InternalName, out value);
				return value;
			}
			set
			{
				_values[_list.Fields.GetField(fieldName).InternalName] = value;
			}
		}

		public string Url
		{
			get { return _list.RootFolderUrl + "/" + _id + "_.000"; }
		}

		public SPFile File
		{
			get { return null; }
		}

		/// <summary>Stores the item's values in the list.</summary>
		public void Update()
		{
			_id = _list.Store(_id, _values);
		}
	}

	public sealed class SPListItemCollection
	{
		private readonly SPList _list;
		private readonly List<SPListItem> _items;

		internal SPListItemCollection(SPList list, List<SPListItem> items)
		{
			_list = list;
			_items = items;
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public SPListItem this[int index]
		{
			get { return _items[index]; }
		}

		/// <summary>A new item of the list; it is stored by its Update().</summary>
		public SPListItem Add()
		{
			return new SPListItem(_list, 0, null);
		}
	}

	public sealed class SPQuery
	{
		public SPQuery()
		{
			Query = string.Empty;
		}

		public string Query { get; set; }

		// Reads <Where><Eq><FieldRef Name='X'/><Value>v</Value></Eq></Where>; fieldName stays null for
		// an empty or absent Where (every item matches). Other CAML is not supported.
		internal void ParseWhere(out string fieldName, out string value)
		{
			fieldName = null;
			value = null;
			if (string.IsNullOrEmpty(Query) || Query.Trim().Length == 0)
			{
				return;
			}
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			try
			{
				document.LoadXml("<Query>" + Query + "</Query>");
			}
			catch (XmlException ex)
			{
				throw new SPException("Cannot complete this action. The query is not well-formed CAML: " + ex.Message);
			}
			XmlElement where = document.DocumentElement["Where"];
			if (where == null || FirstElement(where) == null)
			{
				return;
			}
			XmlElement condition = FirstElement(where);
			if (condition.Name != "Eq")
			{
				throw new NotSupportedException("The stand-in SPQuery supports only <Eq> in <Where>, not <" + condition.Name + ">.");
			}
			XmlElement fieldRef = condition["FieldRef"];
			XmlElement valueElement = condition["Value"];
			if (fieldRef == null || valueElement == null || !fieldRef.HasAttribute("Name"))
			{
				throw new SPException("Cannot complete this action. <Eq> needs a <FieldRef Name='...'/> and a <Value>.");
			}
			fieldName = fieldRef.GetAttribute("Name");
			value = valueElement.InnerText;
		}

		private static XmlElement FirstElement(XmlElement parent)
		{
			foreach (XmlNode node in parent.ChildNodes)
			{
				XmlElement element = node as XmlElement;
				if (element != null)
				{
					return element;
				}
			}
			return null;
		}
	}

	public sealed class SPFeatureDefinition
	{
		/// <summary>Host addition: a definition whose files are under rootDirectory.</summary>
		public SPFeatureDefinition(string rootDirectory)
		{
			RootDirectory = rootDirectory;
		}

		public string RootDirectory { get; private set; }
	}

	public sealed class SPFeature
	{
		/// <summary>Host addition: the feature with this definition id, activated on parent.</summary>
		public SPFeature(Guid id, object parent)
		{
			DefinitionId = id;
			Parent = parent;
		}

		internal Guid DefinitionId { get; private set; }

		public object Parent { get; private set; }
	}

	public sealed class SPFeatureReceiverProperties
	{
		/// <summary>Host addition: what a receiver is called with.</summary>
		public SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature)
		{
			Definition = definition;
			Feature = feature;
		}

		public SPFeatureDefinition Definition { get; private set; }

		public SPFeature Feature { get; private set; }
	}

	public abstract class SPFeatureReceiver
	{
		public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
		{
		}

		public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
		}

		public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
		}

		public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
		}
	}

	// Activated features of one owner. Add and Remove only record: no receiver runs.
	public sealed class SPFeatureCollection
	{
		private readonly object _parent;
		private readonly List<SPFeature> _features = new List<SPFeature>();

		internal SPFeatureCollection(object parent)
		{
			_parent = parent;
		}

		public SPFeature Add(Guid featureId, bool force)
		{
			lock (_features)
			{
				SPFeature existing = Find(featureId);
				if (existing != null)
				{
					if (!force)
					{
						throw new InvalidOperationException("Feature '" + featureId + "' is already activated.");
					}
					return existing;
				}
				SPFeature feature = new SPFeature(featureId, _parent);
				_features.Add(feature);
				return feature;
			}
		}

		public void Remove(Guid featureId, bool force)
		{
			lock (_features)
			{
				SPFeature existing = Find(featureId);
				if (existing == null)
				{
					if (!force)
					{
						throw new ArgumentException("Feature '" + featureId + "' is not activated.", "featureId");
					}
					return;
				}
				_features.Remove(existing);
			}
		}

		/// <summary>Host addition: whether the feature is activated here.</summary>
		public bool Contains(Guid id)
		{
			lock (_features)
			{
				return Find(id) != null;
			}
		}

		private SPFeature Find(Guid id)
		{
			foreach (SPFeature feature in _features)
			{
				if (feature.DefinitionId == id)
				{
					return feature;
				}
			}
			return null;
		}
	}
}
