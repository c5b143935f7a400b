/*
 * Passes only when the current runtime from RuntimeInfo.Current is matched by no restricted record
 * and, if any allowed records exist, by at least one of them. Validate and Peek both apply this
 * test before deferring to the base limit. The two record lists load from and save to Allowed and
 * Restricted XML elements, report changes as child changes of this limit, and freeze with it in
 * MakeReadOnly.
 */
using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{	
	[Serializable()]
    internal class OSLimit : Limit
    {

		private OSRecordCollection _allowedOSList;

		private OSRecordCollection _restrictedOSList;

		// Constructors/Destructors

		public OSLimit() : base() 
		{
			// Initialize Members
			this._allowedOSList = new OSRecordCollection();
			this._allowedOSList.Changed += new LicenseStatusHandler(On_AllowedOSListChanged);
			this._restrictedOSList = new OSRecordCollection();
			this._restrictedOSList.Changed += new LicenseStatusHandler(On_RestrictedOSListChanged);
		}

		private void On_RestrictedOSListChanged(object sender, CollectionChangeArgs e)
		{
			base.RaiseChildChanged(sender, "RestrictedOSList", e);
		}

		private void On_AllowedOSListChanged(object sender, CollectionChangeArgs e)
		{
			base.RaiseChildChanged(sender, "AllowedOSList", e);
		}

		public override string Description
		{
			get { return LicenseLog.GetMessage("M_OSLimitDescription"); }
		}

		public override string Name
		{
			get
			{
				return "OS";
			}
		}

		// Public Properties

		public OSRecordCollection AllowedOSList
		{
			get { return _allowedOSList; }
		}

		public OSRecordCollection RestrictedOSList
		{
			get { return _restrictedOSList; }
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!IsOsAllowed(context)) 
				return context.RaiseMessage("E_OSNotAllowed", this);
			return base.Validate (context);
		}

		/// <summary>
		/// Restrictions win: if a record in each list matches the current OS, the first loop
		/// already returns false. An empty allowed list lets any unrestricted OS pass.
		/// </summary>
		protected bool IsOsAllowed(SecureLicenseContext context) 
		{
			RuntimeInfo current = RuntimeInfo.Current;
			foreach (RuntimeInfo item in RestrictedOSList) 
			{
				if (current.Include(item)) 
					return false;
			}
			if (AllowedOSList.Count == 0) 
				return true;
			foreach (RuntimeInfo item in AllowedOSList) 
			{
				if (current.Include(item)) 
					return true;
			}
			return false;
		}

        public override PeekResult Peek(SecureLicenseContext context)
        {
            if (!IsOsAllowed(context)) return PeekResult.Invalid;
            return base.Peek(context);
        }

		// Methods

		protected override bool ReadFromXml(XmlReader reader)
		{
			// Both lists are cleared first, so a re-read replaces the earlier records instead of
			// appending to them.
			RestrictedOSList.Clear();
			AllowedOSList.Clear();
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			// Read Child Elements
			reader.Read();
			while (reader.EOF == false)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Allowed":
							if (ReadRecords(AllowedOSList, reader) == false)
								return false;
							break;
						case "Restricted":
							if (ReadRecords(RestrictedOSList, reader) == false)
								return false;
							break;
						case "Limit":
							if (this.ReadChildLimit(reader) == false) return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else 
				{
					reader.Read(); // move past end tag
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads OSRecord children into the list and skips any other element; a record that fails
		/// to parse stops the read with false, and records added before it stay in the list.
		/// </summary>
		private static bool ReadRecords(OSRecordCollection list, XmlReader reader) 
		{
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			while (reader.EOF == false)
			{
				if (reader.IsStartElement())
				{
					if (reader.Name == "OSRecord")
					{
						RuntimeInfo record = new RuntimeInfo();
						if (record.ReadFromXml(reader) == false) return false;
						list.Add(record);
					}
					else
						reader.Skip();
				}
				else
				{
					reader.Read(); // move past end tag
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Empty lists are left out entirely, which ReadFromXml reads back as empty lists because
		/// it clears both first.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (_allowedOSList.Count > 0) 
			{
				writer.WriteStartElement("Allowed");
				foreach (RuntimeInfo record in _allowedOSList) 
				{
					if (!record.WriteToXml(writer)) 
						return false;
				}
				writer.WriteEndElement();
			}
			if (_restrictedOSList.Count > 0) 
			{
				writer.WriteStartElement("Restricted");
				foreach (RuntimeInfo record in _restrictedOSList) 
				{
					if (!record.WriteToXml(writer)) 
						return false;
				}
				writer.WriteEndElement();
			}
			return true;
		}

		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			_allowedOSList.MakeReadOnly();
			_restrictedOSList.MakeReadOnly();
		}
        	
	}
	
}
