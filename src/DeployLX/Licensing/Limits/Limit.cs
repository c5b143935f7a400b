namespace DeployLX.Licensing.Limits
{
	using System;
	using System.Xml;
	using System.ComponentModel;
	using System.Reflection;
	using System.Runtime.Serialization;
	using System.Runtime.Serialization.Formatters;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Permissions;
	using System.IO;
	using System.Globalization;
	using System.Collections.Generic;
	using System.Text;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

	/// <summary>
	/// Provides default functionality for software limits.  All limit implementations should derive from <see cref="Limit" />.
	/// </summary>
	[Serializable]
	[ComVisible(true)]
	internal abstract class Limit : IDisposable, IChange, IComparable, ICloneable, ISerializable
	{
		#region Fields

		/// <summary>
		/// Not serialized: the owning license is set again by whoever reads this limit back in (see
		/// ReadLimitElement).
		/// </summary>
		[NonSerialized]
		private SecureLicense _license;

		/// <summary>
		/// Set only when CreateLimit found the type through AssemblyFingerprint. It is then written
		/// out as the "netType" attribute so the same name resolves again on read.
		/// </summary>
		internal string TypeName;

		/// <summary>
		/// Handlers called when <see cref="Limit" /> or any of its children are changed.
		/// </summary>
		private LicenseEventHandler _changed;

		private bool _disposed;
		/// <summary>
		/// Every new limit gets a 32-character hex id with no dashes. ReadXml and cloning replace
		/// it.
		/// </summary>
		private string _limitId = Guid.NewGuid().ToString("N");
		private string _qualifiedPropertyName;
		private LimitCollection _limits;
		private LicenseEventHandler _limitChanged;
		internal LimitCollection GroupCache;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Initializes a new instance of <see cref="Limit" />.
		/// </summary>
		protected Limit()
		{
		}

		#endregion Constructors

		#region Destructors

		/// <summary>
		/// Releases all resources used by <see cref="Limit" />.
		/// </summary>
		~Limit()
		{
			this.Dispose(false);
		}

		#endregion Destructors

		/// <summary>
		/// Gets the description of the <see cref="Limit" />.
		/// </summary>
		public abstract string Description
		{
			get;
		}

		/// <summary>
		/// Gets the name of the <see cref="Limit" />.
		/// </summary>
		public abstract string Name
		{
			get;
		}

		public bool IsDisposed
		{
			get { return _disposed; }
		}

		/// <summary>
		/// A limit is read-only while its license is; EnsureWritable throws in the same case.
		/// </summary>
		public bool IsReadOnly
		{
			get { return _license != null && _license.IsReadOnly; }
		}
		#region Methods

		/// <summary>
		/// Releases all resources used by <see cref="Limit" />.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Gets whether or not <see cref="Limit" /> or any of its child limits contain user interface.
		/// </summary>
		public virtual bool IsGui
		{
			get
			{
				// A limit counts as having a user interface if any descendant does. The base class
				// adds nothing of its own, so it is true only through an override somewhere in the
				// tree.
				if (this.HasLimits)
				{
					foreach (Limit limit in this.Limits)
					{
						if (limit.IsGui)
							return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Identifier for the limit
		/// </summary>
		public string LimitId
		{
			get { return _limitId; }
			set
			{
				// Throws when the owning license is read-only, before the null check, so a
				// read-only license reports that first.
				this.EnsureWritable();

				if (_limitId != value)
				{
					if (value == null)
						throw new ArgumentNullException(LicenseLog.GetMessage("E_PropertyCannotBeNull", new object[] { "LimitId" }));
					_limitId = value;
					this.RaisePropertyChanged("LimitId");
				}
			}
		}

		/// <summary>
		/// Gets the fully qualified property name (used to access the limit and its properties programmatically).
		/// </summary>
		public string QualifiedLimitId
		{
			get
			{
				
				// Cached on first use and never cleared. Later changes to LimitId or License do
				// not show up here. It also needs License to be set, or the first read fails.
				if (_qualifiedPropertyName == null)
				{
						_qualifiedPropertyName = string.Concat(this.License.LicenseId, '.', _limitId);
				}
				return this._qualifiedPropertyName;
			}
		}

		/// <summary>
		/// Gets or sets the license containing the <see cref="Limit" />.
		/// </summary>
		public SecureLicense License
		{
			get { return _license; }
			set
			{
				this.EnsureWritable();
				_license = value;
				this.RaisePropertyChanged("License");

				// HasLimits keeps an empty or never-created collection untouched. The new license
				// is pushed down the whole subtree so every descendant agrees with its parent.
				if (this.HasLimits)
				{
					_limits._license = value;
					foreach (Limit limit in _limits)
					{
						limit.License = value;
					}
				}
			}
		}

		public virtual string QualifiedTypeName
		{
			get 
			{
				if (this.TypeName != null)
					return this.TypeName;
				return GetType().AssemblyQualifiedName; 
			}
		}

		/// <summary>
		/// Gets a collection of sub-limits.
		/// </summary>
		public LimitCollection Limits
		{
			get
			{
				// Created lazily, so HasLimits stays false until something is added. The handler
				// is attached once, when the collection is created.
				if (_limits == null)
				{
					_limits = new LimitCollection(_license, this);
					_limits.Changed += new LicenseStatusHandler(limits_Changed);
				}
				// The read-only state is copied from the license on each access, not when the
				// license becomes read-only.
				if (_license != null && _license.IsReadOnly && !_limits.IsReadOnly)
					_limits.MakeReadOnly();
				return _limits;
			}
		}

		/// <summary>
		/// Children are subscribed on add and unsubscribed on remove, so changes deep in the tree
		/// bubble up through each parent. One shared delegate instance is used so the remove
		/// matches the add.
		/// </summary>
		private void limits_Changed(object sender, CollectionChangeArgs e)
		{
			this.RaiseChildChanged(sender, "Limits", e);
			IChange change = e.Element as IChange;
			if (e.Action == CollectionChangeAction.Add)
			{
				if (_limitChanged == null)
					_limitChanged = new LicenseEventHandler(this.child_Changed);
				change.Changed += _limitChanged;
			}
			else if (e.Action == CollectionChangeAction.Remove)
			{
				change.Changed -= _limitChanged;
			}
		}

		private void child_Changed(object sender, ComponentChangedArgs e)
		{
			this.RaiseChangedArgs(e);
		}

		/// <summary>
		/// Gets the collection of which this <see cref="Limit" /> is a member.
		/// </summary>
		public LimitCollection Group
		{
			get { return GroupCache; }
		}

		public bool HasLimits
		{
			get { return _limits != null && _limits.Count > 0; }
		}

		/// <summary>
		/// Gets summary text for sub-limits.
		/// </summary>
		public virtual string SummaryText
		{
			get { return null; }
		}

		/// <summary>
		/// Gets the display name for <see cref="Limit" />.
		/// </summary>
		public string DisplayName
		{
			get
			{
				if (this.SummaryText == null)
					return this.Name;
				return string.Format("{0}, ({1})", this.Name, this.SummaryText);
			}
		}

		/// <summary>
		/// Ensures that <see cref="Limit" /> and all sub-limits are valid.
		/// </summary>
		/// <returns>A <see cref="ValidationResult" /> value indicating if <see cref="Limit" /> is valid.</returns>
		public virtual ValidationResult Validate(SecureLicenseContext context)
		{
			ArgumentGuard.NotNull(context, "context");
			return this.ValidateChildLimits(context);
		}

		private ValidationResult ValidateChildLimits(SecureLicenseContext context)
		{
			ArgumentGuard.NotNull(context, "context");
			// Stops at the first child that is not Valid and returns its result. Later children
			// are not validated, so their order matters.
			if (this.HasLimits)
				foreach (Limit limit in _limits)
				{
					ValidationResult result = limit.Validate(context);
					if (result != ValidationResult.Valid)
						return result;
				}
			return ValidationResult.Valid;
		}

		/// <summary>
		/// Determines if the customer has been granted the <see cref="Limit" />.
		/// </summary>
		public virtual ValidationResult Granted(SecureLicenseContext context)
		{
			ArgumentGuard.NotNull(context, "context");
			return this.GrantedChildLimits(context);
		}

		private ValidationResult GrantedChildLimits(SecureLicenseContext context)
		{
			// Same first-failure rule as validation: the first non-Valid child result wins.
			if (this.HasLimits)
				foreach (Limit limit in _limits)
				{
					ValidationResult result = limit.Granted(context);
					if (result != ValidationResult.Valid)
						return result;
				}
			return ValidationResult.Valid;
		}

		public virtual PeekResult Peek(SecureLicenseContext context)
		{
			return PeekChildLimits(context);
		}

		private PeekResult PeekChildLimits(SecureLicenseContext context)
		{
			if (this.HasLimits)
				return _limits.Peek(context);
			else
				return PeekResult.None;
		}

		internal bool WriteXml(XmlWriter writer, LicenseXml signing)
		{
			ArgumentGuard.NotNull(writer, "writer");
			writer.WriteStartElement("Limit");
			writer.WriteAttributeString("type", this.GetLimitName());
			// "netType" is written only when the type name cannot be rebuilt from "type": either
			// the type came from outside this assembly or it was resolved by name.
			if (this.TypeName != null || this.GetType().Assembly.FullName != typeof(Limit).Assembly.FullName)
				writer.WriteAttributeString("netType", this.QualifiedTypeName);
			writer.WriteAttributeString("id", _limitId);

			// On any failure the element is left open, so the writer's output is incomplete and
			// should be discarded.
			if (!this.WriteToXml(writer, signing))
				return false;

			if (this.HasLimits)
			{
				foreach (Limit limit in _limits)
				{
					if (!limit.WriteXml(writer, signing))
						return false;
				}
			}
			writer.WriteEndElement();

			return true;
		}

		protected abstract bool WriteToXml(XmlWriter writer, LicenseXml signing);

		internal bool ReadXml(XmlReader reader)
		{
			ArgumentGuard.NotNull(reader, "reader");
			reader.MoveToContent();
			if (reader.Name != "Limit")
				return false;
			string name = reader.GetAttribute("type");
			if (name == null)
				throw new SecureLicenseException("E_MissingXmlAttribute", new object[] { "type", "Limit" });

			// The comparison is case-sensitive, so "type" must exactly match this class's limit
			// name.
			if (String.Compare(name, this.GetLimitName(), false, CultureInfo.InvariantCulture) != 0)
				throw new SecureLicenseException("E_LimitValueMismatch", new object[] { name, "type" });

			// Read limit id
			_limitId = reader.GetAttribute("id");
			// An element without an id gets a fresh one, so a limit never ends up with a null id
			// after reading.
			if (_limitId == null)
				_limitId = Guid.NewGuid().ToString("N");

			if (!this.ReadFromXml(reader))
				return false;
			return true;
		}

		protected bool ReadChildLimit(XmlReader reader)
		{
			Limit child = Limit.ReadLimitElement(reader, _license);
			if (child != null)
			{
				this.Limits.Add(child);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Content of limit has already been read.  Now to read child limits.
		/// </summary>
		protected bool ReadChildren(XmlReader reader)
		{
			// For an empty element, this moves past it so the caller continues at the next
			// sibling.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read(); //Element
			reader.MoveToContent(); //First non whitespace
			// Reads sibling "Limit" elements, skips any other start elements, and stops after
			// consuming the first non-start node, which is expected to be the parent's end tag.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					if (reader.Name == "Limit")
					{
						if (!ReadChildLimit(reader))
							return false;
						continue;
					}
					reader.Skip();
					continue;
				}
				reader.Read();
				break;
			}
			return true;
		}

		/// <summary>
		/// <see cref="Limit"/> must be at current reader position.
		/// </summary>
		internal static Limit ReadLimitElement(XmlReader reader, SecureLicense license)
		{
			reader.MoveToContent();

			if (reader.IsStartElement() && reader.Name == "Limit")
			{
				// "netType" wins over "type" so types outside this assembly are created by their
				// full name.
				string limitName = reader.GetAttribute("netType");
				if (limitName == null)
					limitName = reader.GetAttribute("type");
				if (limitName == null)
					return null;
				
				Limit limit = Limit.CreateLimit(limitName);
				// License is set before ReadXml so children read during it inherit it through
				// ReadChildLimit.
				if (limit != null)
					limit.License = license;
				if (limit == null || !limit.ReadXml(reader))
				{
					return null;
				}
				return limit;
			}
			return null;
		}

		/// <summary>
		/// Example: a class named "TrialLimit" gives "Trial", which is also the CreateLimit switch
		/// key. A class whose name does not end in "Limit" falls back to Name.
		/// </summary>
		protected internal virtual string GetLimitName()
		{
			string name = GetType().Name;
			if (name.EndsWith("Limit"))
				return name.Substring(0, name.Length - "Limit".Length);
			return this.Name;
		}

		protected abstract bool ReadFromXml(XmlReader reader);

		/// <summary>
		/// Releases the unmanaged resources used by <see cref="Limit" /> and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			// The flag is set before the children are disposed. The same disposing flag is passed
			// down the tree.
			_disposed = true;
			if (this.HasLimits)
			{
				foreach (Limit limit in _limits)
					limit.Dispose(disposing);
			}
		}

		/// <summary>
		/// Checks to if _license is read only and throws an exception if so.
		/// </summary>
		protected void EnsureWritable()
		{
			if (this._license != null)
			{
				this._license.EnsureWritable();
			}
		}

		/// <summary>
		/// Returns the zero-based index of the current <see cref="Limit"/> instance in the <see cref="SecureLicense.Limits"/> collection.  This method always returns -1 when called on child limits.
		/// </summary>
		/// <returns>The zero-based index of the current <see cref="Limit"/> in the <see cref="SecureLicense.Limits"/> collection.  Returns -1 if the limit is not in the collection.</returns>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public int IndexInLicense()
		{
			int curIndex = 0;
			if (this._license == null)
				return -1;
			// Counts in depth-first pre-order across the whole tree. Example: with top-level A
			// (children A1, A2) and B, the indexes are A=0, A1=1, A2=2, B=3.
			return GetIndexOf(_license._limits, this, ref curIndex);
		}

		private static int GetIndexOf(LimitCollection limits, Limit limit, ref int curIndex)
		{
			foreach (Limit l in limits)
			{
				if (l == limit)
					return curIndex;
				else
				{
					curIndex++;
					if (l.HasLimits)
					{
						// curIndex is passed by ref so descendants already visited advance the
						// count for later siblings.
						int tempIndex = GetIndexOf(l.Limits, limit, ref curIndex);
						if (tempIndex != -1)
							return tempIndex;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Activates a <see cref="Limit" /> by it's type name.
		/// </summary>
		/// <param name="name">Name of the limit to activate</param>
		[ReflectionPermission(SecurityAction.Demand)]
		public static Limit CreateLimit(string name)
		{
			ArgumentGuard.NotNull(name, "name");
			Limit limit = null;
			// Built-in names map straight to types with no reflection. Other names are resolved in
			// the default case.
			switch (name)
			{
				#region Built-in Limits

				case "Activation":
					return new ActivationLimit();
				case "Application":
					return new ApplicationLimit();
				case "Beta":
					return new BetaLimit();
				case "Floating":
					return new FloatingLimit();
				case "Designtime":
					return new DesigntimeLimit();
				case "Runtime":
					return new RuntimeLimit();
				case "DomainName":
					return new DomainNameLimit();
				case "IPAddress":
					return new IPAddressLimit();
				case "LicenseServer":
					return new LicenseServerLimit();
				case "Or":
					return new OrLimit();
				case "OS":
					return new OSLimit();
				case "Publisher":
					return new PublisherLimit();
				case "Registration":
					return new RegistrationLimit();
				case "Script":
					return new ScriptLimit();
				case "Service":
					return new ServiceLimit();
				case "Sessions":
					return new SessionsLimit();
				case "Splash":
					return new SplashLimit();
				case "Time":
					return new TimeLimit();
				case "TimeServer":
					return new TimeServerLimit();
				case "Trial":
					return new TrialLimit();
				case "Upgrade":
					return new UpgradeLimit();
				case "Use":
					return new UseLimit();
				case "Version":
					return new VersionLimit();

				#endregion Built-in Limits

				default:
					bool foundBy = false;
					try
					{
						Type limitType = null;

						// A name without a dot is first tried as "<namespace>.<name>Limit",
						// case-insensitively, in this assembly. A dotted name goes straight to
						// AssemblyFingerprint.
						if (name.IndexOf('.') == -1)
						{
							Assembly a = Assembly.GetExecutingAssembly();
							limitType = a.GetType(typeof(Limit).Namespace + "." + name + "Limit", false, true);
							if (limitType == null)
								limitType = Type.GetType(typeof(Limit).Namespace + "." + name + "Limit,"
									+ Assembly.GetExecutingAssembly().GetName().Name, false, true);
						}
						if (limitType == null)
						{
							limitType = AssemblyFingerprint.GetTypeByName(name, true);
							foundBy = true;
						}

						// "as Limit" gives null for a type that is not a Limit, so the TypeName
						// assignment then throws. That exception is wrapped as
						// E_LimitDoesNotExist.
						limit = Activator.CreateInstance(limitType) as Limit;
						if (foundBy)
							limit.TypeName = name;
					}
					catch (LicenseException)
					{
						throw;
					}
					catch (Exception e)
					{
						throw new SecureLicenseException("E_LimitDoesNotExist", e, new object[] { name });
					}
					break;
			}
			return limit;
		}

		#endregion Methods
		#region IChange Members

		void IChange.MakeReadOnly()
		{
			this.MakeReadOnly();
		}

		protected internal virtual void MakeReadOnly()
		{
			if (this.HasLimits)
			{
				foreach (Limit limit in _limits)
				{
					limit.MakeReadOnly();
				}
			}
		}

		event LicenseEventHandler IChange.Changed
		{
			// The lock makes subscribing and unsubscribing safe from several threads. The raise
			// methods read the field without it.
			add { lock (this) { this._changed += value; } }
			remove { lock (this) { this._changed -= value; } }
		}

		#endregion
		#region Protected Methods

		/// <summary>
		/// Called when this <see cref="Limit"/> or one of its children is changed.
		/// </summary>
		protected void RaiseChildChanged(object changed, string propertyName, CollectionChangeArgs value)
		{
			if (this._changed != null)
			{
				ComponentChangedArgs e = new ComponentChangedArgs(propertyName, this, value.Element, value.Action);
				this._changed(this, e);
			}
			// Only collection entries that are themselves change sources are forwarded to the
			// license.
			if (value.Element is IChange && this._license != null)
				License.SubscribeChildChanges(value);
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			if (this._changed != null)
			{
				ComponentChangedArgs e = new ComponentChangedArgs(propertyName, this);
				this._changed(this, e);
			}
		}

		/// <summary>
		/// Fires change handler.  The value of "this" is raised as the sender.
		/// </summary>
		/// <param name="e"><see cref="ComponentChangedArgs" /> indicates property and value that has changed.</param>
		protected void RaiseChangedArgs(ComponentChangedArgs e)
		{
			if (this._changed != null)
			{
				this._changed(this, e);
			}
		}
		#endregion
		#region IComparable

		public override string ToString()
		{
			return this.Name;
		}

		/// <summary>
		/// Compares this limit with another one, ignoring limit identifiers.
		/// </summary>
		public virtual int CompareTo(Limit limit)
		{
			// Limits of unrelated types are ordered by their position in the same license when
			// both belong to it, otherwise by Name. Note that IsAssignableFrom is one-way, so
			// a.CompareTo(b) and b.CompareTo(a) can take different paths.
			if (!GetType().IsAssignableFrom(limit.GetType()))
			{
				if (limit.License == this.License && this.License != null)
					return this.License._limits.IndexOf(this).CompareTo(this.License._limits.IndexOf(limit));
				return this.Name.CompareTo(limit.Name);
			}

			// Limits of the same type are compared by their serialized XML with ids removed. Two
			// limits with equal settings and children compare as 0 even though their ids differ.
			StringBuilder ourXml = new StringBuilder();
			StringBuilder theirXml = new StringBuilder();

			using (StringWriter w = new StringWriter(ourXml))
			{
				XmlTextWriter writer = new XmlTextWriter(w);
				this.WriteXml(writer, LicenseXml.None);
				writer.Close();
			}
			using (StringWriter w = new StringWriter(theirXml))
			{
				XmlTextWriter writer = new XmlTextWriter(w);
				limit.WriteXml(writer, LicenseXml.None);
				writer.Close();
			}

			RemoveIds(ourXml);
			RemoveIds(theirXml);

			return ourXml.ToString().CompareTo(theirXml.ToString());
		}

		private static void RemoveIds(StringBuilder xml)
		{
			string text = xml.ToString();
			// Removes every ` id="..."` attribute, including the leading space. If an opening
			// quote has no closing quote, the scan moves past it instead of looping forever.
			int start = text.IndexOf(" id=\"");
			while (start > -1)
			{
				int end = text.IndexOf("\"", start + 5);
				if (end != -1)
				{
					xml.Remove(start, end - start + 1);
					text = xml.ToString();
				}
				else
					start += 5;
				start = text.IndexOf(" id=\"", start);
			}
		}

		int IComparable.CompareTo(object obj)
		{
			if (obj == null)
				return 1;
			if (!(obj is Limit))
				throw new InvalidCastException();
			return this.CompareTo(obj as Limit);
		}

		#endregion
		#region ISerializable Members

		/// <summary>
		/// Initializes a new instance of <see cref="Limit"/>.
		/// </summary>
		private Limit(SerializationInfo info, StreamingContext context)
		{
			// The serialized form is the limit's own XML, so the binary format follows the XML
			// reader and writer.
			string xml = info.GetString("Limit");
			XmlTextReader r = new XmlTextReader(xml, XmlNodeType.Element, null);
			this.ReadXml(r);
		}

		/// <summary>
		/// Populates the passed <see cref="SerializationInfo"/> with the Xml data of the <see cref="Limit"/> object.
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			using (StringWriter w = new StringWriter())
			{
				System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(w);
				this.WriteXml(writer, LicenseXml.None);
				info.AddValue("Limit", w.ToString());
			}
		}
		#endregion
		#region ICloneable
		/// <summary>
		/// Gets a copy of this limit
		/// </summary>
		object ICloneable.Clone()
		{
			// The clone is built by a write/read round trip through XML. It needs a public
			// parameterless constructor on the concrete type.
			var newLimit = Activator.CreateInstance(this.GetType()) as Limit;
			StringBuilder builder = new StringBuilder();
			using (StringWriter w = new StringWriter(builder))
			{
				XmlTextWriter writer = new XmlTextWriter(w);
				this.WriteXml(writer, LicenseXml.None);
				writer.Close();
			}
			XmlTextReader reader = new XmlTextReader(builder.ToString(), XmlNodeType.Element, null);
			newLimit.ReadXml(reader);
			reader.Close();

			// The copied ids are replaced throughout the subtree, so the clone never shares ids
			// with the source. The clone has no License until one is assigned.
			ChangeIds(newLimit);

			return newLimit;
		}

		private void ChangeIds(Limit t)
		{
			// Setting the id goes through the LimitId setter, which raises PropertyChanged on each
			// node.
			t.LimitId = Guid.NewGuid().ToString("N");
			if  (t.HasLimits)
			{
				foreach (Limit child in t.Limits)
				{
					this.ChangeIds(child);
				}
			}
		}


		#endregion

	}
}
