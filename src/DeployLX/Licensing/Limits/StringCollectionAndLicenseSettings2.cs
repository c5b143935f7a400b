/*
 * StringCollection stores strings in the list kept by its WithEventsCollection base, offers lookup
 * that ignores case unless CaseSensitive is set, and writes or reads itself as XML item elements
 * carrying the value in an attribute. LicenseSettings2 holds static licensing state for
 * SharePoint: InitProductInfo sets ProductType, TargetServer and IsDisabled, and the key builders,
 * IsEnterpriseLicensed and StoreUnlockTime all read that state, so InitProductInfo must run first.
 * Unlock times are encrypted tick counts stored as persisted properties on either the target
 * server or the local farm.
 */
using System;
using System.Xml;
using Microsoft.SharePoint.Administration;
using System.Diagnostics;
using System.Reflection;
using Prirador.Licensing.Helpers;

namespace DeployLX.Licensing.Limits
{
	[Serializable]
	sealed class StringCollection : WithEventsCollection
	{
		/// <summary>
		/// Defaults to false, so IndexOf and Contains ignore case unless this is set.
		/// </summary>
		private bool _caseSensitive;

		public StringCollection() {}
		public string this[int index] { get{ return this.List[index] as string; } set{ this.List[index] = value;} }

		public bool CaseSensitive
		{
			get{ return _caseSensitive; }
			set{ _caseSensitive = value; }
		}

		public int Add(string s) { return this.List.Add(s); }
		public void AddRange(string[] a) 
		{ 
			if (a == null) return;

			foreach(string s in a) Add(s);
		}
		public void AddCollection(StringCollection c) 
		{ 
			if (c == null) return;

			foreach(string s in c) Add(s);
		}

		public void InsertAt(int index, string s) { this.List.Insert(index, s); }
		/// <summary>
		/// Remove goes through List.Remove, which matches exactly and does not consult
		/// CaseSensitive.
		/// </summary>
		public void Remove(string s) { this.List.Remove(s); }
		public void CopyTo(string[] a, int ind) { this.List.CopyTo(a, ind); }
		public int IndexOf(string s)
		{
			// An exact match is tried first, and the loop below rescans ignoring case only when
			// that fails and CaseSensitive is false. So with ["Alpha"], IndexOf("ALPHA") misses
			// here and then returns 0.
			int index = this.List.IndexOf(s);
			if (_caseSensitive || index >= 0) return index;

			for(index = 0; index < this.Count; index ++)
			{
				if (string.Compare(this.List[index] as string, s, true) == 0) return index;
			}
			return -1;
		}
		public bool Contains(string s) { return this.IndexOf(s) >= 0; }

		public void WriteXml(XmlWriter writer, string listName, string nodeName, string valueName)
		{
		// An empty collection writes nothing, not even the list element.
		if (Count == 0) return;
		ArgumentGuard.NotNull(writer, "writer");

		if (nodeName == null) nodeName = "Item";
		if (valueName == null) valueName = "value";
			
		// With listName "Names" and the defaults, two entries give <Names><Item value="a" /><Item
		// value="b" /></Names>. A null listName writes the items straight into the current
		// element.
		if (listName != null) writer.WriteStartElement(listName);

		foreach(string s in this)
		{
			writer.WriteStartElement(nodeName);
			writer.WriteAttributeString(valueName, s);
			writer.WriteEndElement();
		}

		if (listName != null) writer.WriteEndElement();
		}

		public bool ReadXml(XmlReader reader, string listName, string nodeName, string valueName, bool clearFirst)
		{
		ArgumentGuard.NotNull(reader, "reader");

		if (nodeName == null) nodeName = "Item";
		if (valueName == null) valueName = "value";

		if (listName != null)
		{
			// Returns false without reading or clearing when the reader is not on the list
			// element, so clearFirst only takes effect on a match.
			if (reader.Name != listName) return false;
			reader.Read();
		}

		if (clearFirst) this.Clear();
		while(!reader.EOF)
		{
			reader.MoveToContent();
			if (reader.IsStartElement())
			{
				if (reader.Name == nodeName)
				{
					string s = reader.GetAttribute(valueName);
					if (s != null) Add(s);
					// With a list, keep reading items until its end; without one, a single item is
					// read per call.
					reader.Read();
					if (listName != null) continue;
					break;
				}
				// Start elements with another name are passed over by a single Read without adding
				// anything.
				reader.Read();
			}
			else
			{
				// Any non-start content ends the list. Without a list name the reader is moved past
				// it here; with one, the read below moves past the list's end tag.
				if (listName == null) reader.Read();
				break;
			}
		}
		
		// Moves past the list's end tag so the reader is left on whatever follows the list.
		if (listName != null) reader.Read();
		return true;
		}
	}

internal class LicenseSettings2
    {
        #region External licensing support
        internal static bool IsDisabled;

        internal static bool IsEnterpriseLicensed()
        {
            // IsDisabled comes from the WssSolution setting in InitProductInfo and turns
            // enterprise licensing off regardless of the stored property.
            if (IsDisabled)
            {
                return false;
            }

            if (PersistedStorage.HasProperty(TargetServer, "PriradorSoftwareEnterpriseLicense") || ProductType.Name.Contains("ELicense"))
            {
                return true;
            }

            return false;
        }
        #endregion

        internal static SPServer TargetServer = null;
        internal static Type ProductType = null;
        internal static string ProductName = null;

        internal static string BuildVersionKey(string postFix)
        {
            if (ProductType == null)
            {
                return string.Empty;
            }

            // With a product type Ns.Widget whose file version is 3.2, BuildVersionKey("Unlock")
            // gives "Ns.Widget.3.2.Unlock". Only the major and minor parts are used, so builds of
            // one minor version share a key.
            string productName = ProductType.FullName;

            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(ProductType.Assembly.Location);
            string major = fvi.FileMajorPart.ToString(),
            minor = fvi.FileMinorPart.ToString(),
            id = postFix;

            return productName + "." + major + "." + minor + "." + id;
        }

        internal static string GetProductTag()
        {
            string productName = "";
            if (ProductType != null)
            {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(ProductType.Assembly.Location);
                int major = fvi.FileMajorPart;

                // Uses the assembly's simple name and major file version, e.g. "Ns.Widget.3",
                // falling back to the executing assembly when no product type is set.
                productName = ProductType.Assembly.GetName().Name + "." + major;
            }
            else
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);
                int major = fvi.FileMajorPart;

                productName = asm.GetName().Name + "." + major;
            }

            return productName;
        }

        /// <summary>
        /// The object that holds the enterprise unlock time, which StoreUnlockTime writes to the
        /// target server.
        /// </summary>
        internal static SPPersistedUpgradableObject currentFeatureLimits
        {
            get { return TargetServer; }
        }

        /// <summary>
        /// The farm property name under which the product feature keeps the named value, for
        /// example the "Unlock" time that StoreUnlockTime writes.
        /// </summary>
        internal static string GetPropertyFromFeature(string name)
        {
            return BuildVersionKey(name);
        }

        /// <summary>
        /// True when the unlock time is kept with the enterprise licence on the target server
        /// (currentFeatureLimits) rather than on the local farm, as StoreUnlockTime decides.
        /// </summary>
        internal static bool IsSPAdminRunning()
        {
            return IsEnterpriseLicensed();
        }

        internal static void StoreUnlockTime()
        {
            string dt = PersistedStorage.Encrypt(DateTime.Now.Ticks.ToString());
            // Enterprise licences keep the time under a fixed key on TargetServer; otherwise it
            // goes under the versioned key on the local farm.
            string key = IsEnterpriseLicensed() ? "PriradorSoftwareEnterpriseLicenseUnlockTime" : BuildVersionKey("Unlock");

            if (!IsEnterpriseLicensed())
            {
                PersistedStorage.SetProperty(SPFarm.Local, key, dt);
            }
            else
            {
                PersistedStorage.SetProperty(TargetServer, key, dt);
            }
        }

        internal static void InitProductInfo(SecureLicenseContext si, Type type)
        {
            ProductType = type;

            if (string.IsNullOrEmpty(si.LicenseConfig.ProxyAddress))
            {
                TargetServer = SPServer.Local;
            }
            else
            {
                foreach(SPServer s in SPFarm.Local.Servers)
                {
                    // Compares the server Id's default Guid string with ProxyAddress using
                    // case-sensitive equality. TargetServer is not cleared first, so when nothing
                    // matches, any value from an earlier call remains.
                    if (s.Id.ToString().Equals(si.LicenseConfig.ProxyAddress))
                    {
                        TargetServer = s;
                    }
                }
            }

            if (TargetServer == null)
            {   
                ReportError("VLM: Target server not found, InitProductInfo", si, true);
            }

            // Only reached when a target server is set, since ReportError above throws.
            IsDisabled = si.LicenseConfig.WssSolution;
        }

        internal static void ReportError(string message, SecureLicenseContext si, bool throwException)
        {
            PriradorTraceProvider.LogTrace(message);
            si.ValidationRecords.Append(new ValidationRecord(message));

            if (throwException)
            {
                throw new SecureLicenseException(message);
            }
        }
    }
}
