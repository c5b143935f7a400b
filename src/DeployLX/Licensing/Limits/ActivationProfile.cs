using System;
using System.Xml;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// One hardware profile of an <see cref="ActivationLimit"/>: the kinds of machine data it is
	/// made of and, once activated, the machine it was activated for and the code that activated
	/// it. The machine is the license's target server (see <see cref="SystemProfile"/>).
	/// </summary>
	[Serializable()]
	internal sealed class ActivationProfile {
		/// <summary>
		/// The limit that owns the profile (set when it is added to the limit's profiles).
		/// </summary>
		internal ActivationLimit _limit;
		/// <summary>
		/// The number that matches the profile with its copy on a license server.
		/// </summary>
		internal int _referenceId;
		/// <summary>
		/// The kinds of machine data the profile is made of; empty means all of them.
		/// </summary>
		internal MachineProfileEntryCollection _entries = new MachineProfileEntryCollection();
		/// <summary>
		/// The kind of profile.
		/// </summary>
		internal string _kind = SystemProfile.ProfileKind;
		/// <summary>
		/// The machine profile (<see cref="SystemProfile"/> entries) recorded at activation.
		/// </summary>
		internal string _machineProfile;
		/// <summary>
		/// The machine code the activation code was issued for.
		/// </summary>
		internal string _machineCode;
		/// <summary>
		/// The activation code that activated the profile (user code).
		/// </summary>
		internal string _activationCode;
		/// <summary>
		/// The system code a license server gave with the activation.
		/// </summary>
		internal string _systemCode;
		/// <summary>
		/// When the profile was last activated.
		/// </summary>
		internal DateTime _lastActivated = DateTime.MinValue;
		/// <summary>
		/// The profile number, which activation codes carry.
		/// </summary>
		internal int _profileId;
		/// <summary>
		/// Whether the profile is locked: it is then picked for activation only when no unlocked
		/// profile is a candidate.
		/// </summary>
		internal bool _locked;

		public ActivationProfile() {
		}

		/// <summary>
		/// Gets the limit the profile belongs to.
		/// </summary>
		public ActivationLimit Limit {
			get {return _limit;}
		}

		// The license's target server, or the local one.
		private static SystemProfile GetMachine() {
			if (LicenseSettings2.TargetServer != null) return new SystemProfile(LicenseSettings2.TargetServer);
			return SystemProfile.CurrentMachine;
		}

		/// <summary>
		/// Checks the activation code of an activated profile; with <paramref name="clearExpired"/>
		/// set, an activation whose code has expired is cleared. Codes of another machine are left,
		/// so the limit can still tell a different machine from one never activated.
		/// </summary>
		internal void CheckActivationExpiry(SecureLicenseContext context, bool clearExpired) {
			if (_activationCode == null || _machineCode == null || _limit == null) return;
			DateTime expires;
			if (context.TryParseActivationCode(_activationCode, _limit, this, null, out expires) && expires != DateTime.MinValue && expires <= context.TestDate) {
				if (clearExpired) this.ClearActivation();
			}
		}

		/// <summary>
		/// Returns whether the profile is activated for this machine: it was activated for this
		/// machine's profile and code, and its activation code is valid and has not expired.
		/// </summary>
		internal bool IsActivatedOnThisMachine(SecureLicenseContext context) {
			if (_machineProfile == null || _machineCode == null || _activationCode == null || _limit == null) return false;
			SystemProfile machine = GetMachine();
			if (SystemProfile.Compare(_machineProfile, machine.ToProfileString(false, _entries), false) != 0) return false;
			if (_machineCode != machine.SystemIdentifier) return false;
			DateTime expires;
			if (!context.TryParseActivationCode(_activationCode, _limit, this, null, out expires)) return false;
			return expires == DateTime.MinValue || expires > context.TestDate;
		}

		/// <summary>
		/// Reads the Profile element the reader is on, and moves past it.
		/// </summary>
		internal bool ReadXml(XmlReader reader) {
			reader.MoveToContent();
			if (!reader.IsStartElement("Profile")) return false;
			try {
				string s = reader.GetAttribute("referenceId");
				_referenceId = s == null ? 0 : XmlConvert.ToInt32(s);
				s = reader.GetAttribute("id");
				_profileId = s == null ? 0 : XmlConvert.ToInt32(s);
				s = reader.GetAttribute("type");
				_kind = s == null ? SystemProfile.ProfileKind : s;
				_locked = reader.GetAttribute("locked") == "true";
				_machineProfile = reader.GetAttribute("machine");
				_machineCode = reader.GetAttribute("machineCode");
				_activationCode = reader.GetAttribute("userCode");
				_systemCode = reader.GetAttribute("systemCode");
				s = reader.GetAttribute("activated");
				_lastActivated = s == null ? DateTime.MinValue : XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.Utc);
			}
			catch (FormatException) {
				return false;
			}
			catch (OverflowException) {
				return false;
			}
			_entries.Clear();
			if (reader.IsEmptyElement) {
				reader.Read();
				return true;
			}
			int depth = reader.Depth;
			reader.Read();
			while (!reader.EOF) {
				reader.MoveToContent();
				if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth) {
					reader.Read();
					return true;
				}
				if (reader.IsStartElement()) {
					if (reader.Name == "Entry") {
						string type = reader.GetAttribute("type");
						if (type == null) return false;
						_entries.AddEntry(new MachineProfileEntry(type));
					}
					reader.Skip();
				}
				else reader.Read();
			}
			return true;
		}

		/// <summary>
		/// Writes the Profile element; values at their defaults are left out.
		/// </summary>
		internal void WriteXml(XmlWriter writer, LicenseXml signing) {
			writer.WriteStartElement("Profile");
			if (_referenceId != 0) writer.WriteAttributeString("referenceId", XmlConvert.ToString(_referenceId));
			if (_profileId != 0) writer.WriteAttributeString("id", XmlConvert.ToString(_profileId));
			if (_kind != null && _kind != SystemProfile.ProfileKind) writer.WriteAttributeString("type", _kind);
			if (_locked) writer.WriteAttributeString("locked", "true");
			if (_machineProfile != null) writer.WriteAttributeString("machine", _machineProfile);
			if (_machineCode != null) writer.WriteAttributeString("machineCode", _machineCode);
			if (_activationCode != null) writer.WriteAttributeString("userCode", _activationCode);
			if (_systemCode != null) writer.WriteAttributeString("systemCode", _systemCode);
			if (_lastActivated != DateTime.MinValue) writer.WriteAttributeString("activated", XmlConvert.ToString(_lastActivated, XmlDateTimeSerializationMode.Utc));
			for (int i = 0; i < _entries.Count; i++) {
				writer.WriteStartElement("Entry");
				writer.WriteAttributeString("type", _entries[i]._type);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Gets this machine's profile, written over the profile's kinds of machine data.
		/// </summary>
		internal string GetMachineProfile() {
			return GetMachine().ToProfileString(false, _entries);
		}

		/// <summary>
		/// Activates the profile with an activation code issued for this machine's code. Returns
		/// false, changing nothing, when the code is not valid for it or has expired.
		/// </summary>
		internal bool Activate(SecureLicenseContext context, string code) {
			if (code == null || _limit == null) return false;
			SystemProfile machine = GetMachine();
			string machineCode = machine.SystemIdentifier;
			DateTime expires;
			if (!context.TryParseActivationCode(code, _limit, this, machineCode, out expires)) return false;
			if (expires != DateTime.MinValue && expires <= context.TestDate) return false;
			_machineProfile = machine.ToProfileString(false, _entries);
			_machineCode = machineCode;
			_activationCode = code;
			_lastActivated = context.TestDate;
			_limit.OnProfileActivated(context, this);
			return true;
		}

		/// <summary>
		/// Takes over the kinds of machine data and the activation of <paramref name="source"/>
		/// (a license server's copy of this profile); the owner and reference id stay.
		/// </summary>
		internal void CopyFrom(ActivationProfile source) {
			_entries.Clear();
			for (int i = 0; i < source._entries.Count; i++) {
				_entries.AddEntry(new MachineProfileEntry(source._entries[i]._type));
			}
			_kind = source._kind;
			_machineProfile = source._machineProfile;
			_machineCode = source._machineCode;
			_activationCode = source._activationCode;
			_systemCode = source._systemCode;
			_lastActivated = source._lastActivated;
			_profileId = source._profileId;
			_locked = source._locked;
		}

		/// <summary>
		/// Clears the activation of the profile; the date it was last activated stays.
		/// </summary>
		internal void ClearActivation() {
			_machineProfile = null;
			_machineCode = null;
			_activationCode = null;
			_systemCode = null;
		}
	}
}
