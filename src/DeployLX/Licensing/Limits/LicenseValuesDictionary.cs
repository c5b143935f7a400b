/*
 * A string dictionary of license values that raises Added, Removed and Changed events as entries
 * change, and that can be made read-only through IChange, after which the checked write paths
 * throw. Notifications cascade: OnAdded and OnRemoved call OnChanged, which passes the entry on to
 * IChange handlers as a ComponentChangedArgs. Contents round-trip through XML, and binary
 * serialization stores that XML string. PushState and PopState snapshot and restore the contents
 * through the base class, without events or the read-only check.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Security.Permissions;
using System.Text;
using System.Xml;
namespace DeployLX.Licensing.Limits
{
    /// <summary>
    /// Internal extension of the StringDictionary class
    /// for organizing Public License Values.
    /// </summary>
    [Serializable]
    internal sealed class LicenseValuesDictionary : System.Collections.Specialized.StringDictionary, ISerializable, IDictionary, IChange
    {
        /// <summary>
        /// Set only by IChange.MakeReadOnly and never cleared; the indexer setter, Add, Clear and
        /// Remove check it through VerifyWritable.
        /// </summary>
        bool readOnly;

        #region Internal change tracking

        #region Added

        /// <summary>
        /// Handler fields are not serialized, so a deserialized instance starts with no
        /// subscribers; add and remove lock on the instance.
        /// </summary>
        [NonSerialized]
        LicenseStatusHandler addedEvent;
        public event LicenseStatusHandler Added
        {
            add { lock (this) { addedEvent += value; } }
            remove { lock (this) { addedEvent -= value; } }
        }

        void OnAdded(CollectionChangeArgs args)
        {
            // Arguments without an element stop the whole chain, so Changed and IChange handlers
            // are not reached either.
            if (args.Element == null) return;
            if (addedEvent != null)
                addedEvent(this, args);
            // Changed subscribers hear adds as well as edits and removals.
            OnChanged(args);
        }

        #endregion

        #region Removed

        [NonSerialized]
        LicenseStatusHandler removedEvent;
        public event LicenseStatusHandler Removed
        {
            add { lock (this) { removedEvent += value; } }
            remove { lock (this) { removedEvent -= value; } }
        }

        void OnRemoved(CollectionChangeArgs args)
        {
            if (args.Element == null) return;
            if (removedEvent != null)
                removedEvent(this, args);
            OnChanged(args);
        }

        #endregion

        #region Changed

        [NonSerialized]
        LicenseStatusHandler changedEvent;
        public event LicenseStatusHandler Changed
        {
            add { lock (this) { changedEvent += value; } }
            remove { lock (this) { changedEvent -= value; } }
        }

        void OnChanged(CollectionChangeArgs args)
        {
            if (args.Element == null) return;
            if (changedEvent != null)
                changedEvent(this, args);
            OnIChangeChanged(args);
        }

        #endregion

        #region IChange

        [NonSerialized]
        LicenseEventHandler iChangeChanged;
        event LicenseEventHandler IChange.Changed
        {
            add { lock (this) { iChangeChanged += value; } }
            remove { lock (this) { iChangeChanged -= value; } }
        }

        void OnIChangeChanged(CollectionChangeArgs args)
        {
            if (args.Element == null) return;
            if (iChangeChanged != null)
                iChangeChanged(this, new ComponentChangedArgs(null, this, args.Element, args.Action));
        }

        #endregion

        #endregion

        #region Construction

        public LicenseValuesDictionary() { }

        #endregion

        #region Collection access

        public override string this[string key]
        {
            get
            {
                return base[key];
            }
            set
            {
                VerifyWritable();
                // Existence must be checked before assigning, because afterwards the key always
                // exists; for example, setting "a" the first time raises Added, then Changed and
                // the IChange event, while setting it again raises only Changed with the action
                // switched to Refresh.
                bool exists = ContainsKey(key);
                base[key] = value;
                CollectionChangeArgs ceArgs = new CollectionChangeArgs(CollectionChangeAction.Add,
                    new DictionaryEntry(key, value));
                if (!exists) OnAdded(ceArgs);
                else
                {
                    ceArgs.Action = CollectionChangeAction.Refresh;
                    OnChanged(ceArgs);
                }
            }
        }

        void VerifyWritable()
        {
            if (readOnly) throw new SecureLicenseException("E_LicenseReadOnly");
        }

        public override void Add(string key, string value)
        {
            VerifyWritable();
            base.Add(key, value);
            // The chain through OnAdded starts only when an Added handler is attached.
            if (addedEvent != null)
                OnAdded(new CollectionChangeArgs(CollectionChangeAction.Add, new DictionaryEntry(key, value)));
        }

        public override void Clear()
        {
            VerifyWritable();
            if (Count == 0) return;
            // Entries are copied before clearing, since afterwards they are gone; each copied
            // entry then gets its own Remove notification.
            ArrayList removed = new ArrayList();
            foreach (DictionaryEntry item in this)
                removed.Add(item);

            base.Clear();

            if (removedEvent != null || changedEvent != null)
            {
                for (int i = 0; i < removed.Count; i++)
                {
                CollectionChangeArgs ce = new CollectionChangeArgs(CollectionChangeAction.Remove, removed[i]);
                OnRemoved(ce);
                }
            }
        }

        /// <summary>
        /// Skips both the read-only check and all notifications.
        /// </summary>
        internal void ClearWithoutNotify()
        {
            base.Clear();
        }

        public override void Remove(string key)
        {
            VerifyWritable();
            // The value is read before removal so the Remove notification can carry it.
            string value = this[key];
            base.Remove(key);
            if (removedEvent != null || changedEvent != null)
                OnRemoved(new CollectionChangeArgs(CollectionChangeAction.Remove, new DictionaryEntry(key, value)));
        }

        public void RemoveByPrefix(string prefix)
        {
            ArgumentGuard.NotNull(prefix, "prefix");
            // Matching keys are gathered first because removing while enumerating the keys would
            // invalidate the enumerator.
            ArrayList remove = new ArrayList();
            foreach (string key in base.Keys)
            {
                // The comparison ignores case, so prefix "Lic" matches a key "license.id"; keys
                // shorter than the prefix are excluded before comparing.
                if (key.Length >= prefix.Length && string.Compare(prefix, 0, key, 0, prefix.Length, true) == 0)
                    remove.Add(key);
            }
            // Each removal goes through Remove, so read-only is enforced and one notification is
            // raised per key.
            foreach (string key in remove)
                Remove(key);
        }

        void IChange.MakeReadOnly()
        {
            readOnly = true;
        }

        #endregion

        #region Serialization

        public void WriteXml(XmlWriter writer, string nodeName)
        {
            ArgumentGuard.NotNull(writer, "writer");
            // An empty dictionary writes nothing, not even the wrapper element.
            if (Count == 0) return;
            ArgumentGuard.NotNull(writer, "writer");
            if (nodeName == null) nodeName = "Values";
            writer.WriteStartElement(nodeName);
            string[] keys = new string[Keys.Count];
            Keys.CopyTo(keys, 0);
            // Sorting the keys makes the output order stable from one write to the next.
            Array.Sort(keys);
            foreach (string key in keys)
            {
                writer.WriteStartElement("Value");
                writer.WriteAttributeString("name", key);
                // The value is written as CDATA text, which ReadXml reads back as element content.
                writer.WriteCData(this[key]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();                            
        }

        public void ReadXml(XmlReader reader)
        {
            ArgumentGuard.NotNull(reader, "reader");
            // Existing entries are removed through Clear, which raises Removed events and throws
            // when read-only.
            if (Count > 0)
                Clear();
            reader.MoveToContent();
            // The wrapper element's name is remembered so the loop can stop at its end tag.
            string nodeName = reader.Name;
            reader.Read();
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    string key = reader.GetAttribute("name");
                    // A value may come from a "value" attribute or, when that is absent, from the
                    // element's text.
                    string value = reader.GetAttribute("value");
                    if (key != null && key.Length > 0)
                    {
                        if (value == null)
                        {
                            // Steps into the content, reads the text and steps past it; an empty
                            // text adds nothing.
                            reader.Read();
                            value = reader.ReadString();
                            reader.Read();
                            if (value == null || value.Length == 0)
                                continue;
                        }
                        Add(key, value);
                    }
                    // Moves past the current element, including any content not read above.
                    reader.Skip();
                }
                else if (reader.Name == nodeName)
                {
                    reader.Read();
                    break;
                }
                else
                    reader.Read();
            }
        }

        public string ToXmlString()
        {
            using(MemoryStream stream = new MemoryStream(512))
            {
                // UTF-8 without a byte order mark, so the returned string does not begin with a
                // BOM character.
                XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding(false));
                writer.WriteStartDocument();
                writer.Indentation = 1;
                writer.IndentChar = '\t';
                writer.Formatting = Formatting.Indented;
                WriteXml(writer, "Values");
                // Closing flushes the writer into the stream before its bytes are read back.
                writer.Close();
                stream.Flush();
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public void FromXmlString(string xml)
        {
            using(StringReader reader = new StringReader(xml))
            {
                XmlTextReader xmlReader = new XmlTextReader(reader);
                // With no resolver, external entities and DTDs referenced by the XML are not
                // fetched.
                xmlReader.XmlResolver = null;
                ReadXml(xmlReader);
                xmlReader.Close();
            }
        }

        #endregion

        #region StringDictionary Backup

        /// <summary>
        /// Snapshots form a last-in, first-out stack, so nested PushState calls must be undone by
        /// PopState in reverse order.
        /// </summary>
        System.Collections.Stack backups;

        internal void PushState()
        {
            if (backups == null)
                backups = new System.Collections.Stack();
            // The snapshot is an array of entries, so later edits to the dictionary do not change
            // it.
            DictionaryEntry[] save = new DictionaryEntry[this.Count];
            CopyTo(save, 0);
            backups.Push(save);
        }

        internal void PopState()
        {
            // PopState without a prior PushState throws.
            if (backups == null)
                throw new System.InvalidOperationException();
            DictionaryEntry[] save = backups.Pop() as DictionaryEntry[];
            if (save == null)
                throw new System.InvalidOperationException();
            // Restoring goes through the base class, so it raises no events and ignores read-only.
            base.Clear();
            foreach (DictionaryEntry e in save)
                base.Add(e.Key as string, e.Value as string);
        }

        #endregion

        #region IDictionary
        void IDictionary.Add(object key, object value)
        {
            // Non-string keys or values become null through the as casts.
            Add(key as string, value as string);
        }

        void IDictionary.Clear()
        {
            Clear();
        }

        bool IDictionary.Contains(object key)
        {
            return ContainsKey(key as string);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            // The base enumerator is returned only if it is an IDictionaryEnumerator; otherwise
            // the result is null.
            return GetEnumerator() as IDictionaryEnumerator;
        }

        bool IDictionary.IsFixedSize
        {
            get { return false; }
        }

        bool IDictionary.IsReadOnly
        {
            get { return false; }
        }

        ICollection IDictionary.Keys
        {
            get { return Keys; }
        }

        void IDictionary.Remove(object key)
        {
            Remove(key as string);
        }

        ICollection IDictionary.Values
        {
            get { return Values; }
        }

        object IDictionary.this[object key]
        {
            get { return this[key as string]; }
            set { this[key as string] = value as string; }
        }

        #endregion

        #region ISerializable


        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
             Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only the XML form is stored, so read-only state, snapshots and handlers are not
            // serialized.
            info.AddValue("Collection", this.ToXmlString());
        }

        /// <remarks>Declared only for serialization compatability, do not use.</remarks>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        [System.Obsolete("Declared only for serialization compatability, do not use.", true)]
        public void LegacyLoad(string s)
        {
            // Always throws; the Obsolete attribute also makes any compiled call an error.
            throw new NotSupportedException();           
        }

        /// <summary>
        /// Rebuilds the contents through FromXmlString, which adds each entry with Add.
        /// </summary>
        LicenseValuesDictionary(SerializationInfo info, StreamingContext context)
        {
            FromXmlString(info.GetString("Collection"));
        }
        #endregion
    }
}
