using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint.Administration;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// The machine profile of a SharePoint server: one hashed entry per kind of machine data (the
	/// server's id and its name), and the machine code made from them. The same server always
	/// gives the same profile and code; no machine data is kept in plain text.
	/// </summary>
	internal sealed class SystemProfile {
		/// <summary>
		/// The kind of <see cref="ActivationProfile"/> that is made of system profile entries.
		/// </summary>
		internal static readonly string ProfileKind = "SystemProfile";

		// The entry types, in the order the profile is written.
		private static readonly string[] EntryTypes = new string[] { "ServerId", "ServerName" };
		// Letters of the machine code: no I, O, 0 or 1, which are easily confused.
		private const string CodeCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

		private readonly string[] _entries;
		private readonly string _systemIdentifier;

		public SystemProfile(SPServer server) {
			if (server == null) throw new ArgumentNullException("server");
			string id = server.Id.ToString("N");
			string name = NormalizeName(server.Name);
			_entries = new string[] { HashEntry(id), HashEntry(name) };
			_systemIdentifier = MakeCode(id + "|" + name);
		}

		private SystemProfile(string machineName) {
			string id = Guid.Empty.ToString("N");
			string name = NormalizeName(machineName);
			_entries = new string[] { HashEntry(id), HashEntry(name) };
			_systemIdentifier = MakeCode(id + "|" + name);
		}

		/// <summary>
		/// Gets the profile of the local server, or of the machine by its name when the farm has no
		/// server.
		/// </summary>
		public static SystemProfile CurrentMachine {
			get {
				SPServer local = SPServer.Local;
				if (local != null) return new SystemProfile(local);
				return new SystemProfile(Environment.MachineName);
			}
		}

		/// <summary>
		/// Gets the machine code of the server, e.g. "K7QX-2MNB-T9HD-4RWA".
		/// </summary>
		public string SystemIdentifier {
			get {return _systemIdentifier;}
		}

		/// <summary>
		/// Writes the profile as its hashed entries separated by ';', each as "type=hash" when
		/// <paramref name="withTypes"/> is set. <paramref name="entries"/> may be a
		/// <see cref="MachineProfileEntryCollection"/> that picks the entries and their order (an
		/// entry type this profile lacks is written empty); null or an empty collection writes all.
		/// </summary>
		public string ToProfileString(bool withTypes, object entries) {
			MachineProfileEntryCollection selected = entries as MachineProfileEntryCollection;
			StringBuilder sb = new StringBuilder();
			if (selected == null || selected.Count == 0) {
				for (int i = 0; i < EntryTypes.Length; i++) {
					AppendEntry(sb, withTypes, EntryTypes[i], _entries[i]);
				}
			}
			else {
				for (int i = 0; i < selected.Count; i++) {
					string type = selected[i] == null ? null : selected[i]._type;
					int index = type == null ? -1 : Array.IndexOf(EntryTypes, type);
					AppendEntry(sb, withTypes, type, index == -1 ? string.Empty : _entries[index]);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Compares two written profiles entry by entry and returns how many entries differ: 0
		/// means the same machine. A missing profile differs from any other in at least one entry.
		/// </summary>
		public static int Compare(string a, string b, bool ignoreCase) {
			if (a == null && b == null) return 0;
			string[] entriesA = a == null ? new string[0] : a.Split(';');
			string[] entriesB = b == null ? new string[0] : b.Split(';');
			int count = Math.Max(entriesA.Length, entriesB.Length);
			int differences = 0;
			for (int i = 0; i < count; i++) {
				string x = i < entriesA.Length ? entriesA[i] : null;
				string y = i < entriesB.Length ? entriesB[i] : null;
				if (x == null || y == null || string.Compare(x, y, ignoreCase) != 0) differences++;
			}
			if (a == null || b == null) return Math.Max(differences, 1);
			return differences;
		}

		/// <summary>
		/// A profile stands for its written form (all entries, without types) where a machine
		/// string is expected.
		/// </summary>
		public static implicit operator string(SystemProfile profile) {
			return profile == null ? null : profile.ToProfileString(false, null);
		}

		private static void AppendEntry(StringBuilder sb, bool withTypes, string type, string value) {
			if (sb.Length > 0) sb.Append(';');
			if (withTypes) {
				sb.Append(type);
				sb.Append('=');
			}
			sb.Append(value);
		}

		private static string NormalizeName(string name) {
			return name == null ? string.Empty : name.Trim().ToUpperInvariant();
		}

		private static byte[] Hash(string value) {
			using (SHA256 sha = SHA256.Create()) {
				return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
			}
		}

		private static string HashEntry(string value) {
			byte[] hash = Hash(value);
			StringBuilder sb = new StringBuilder(8);
			for (int i = 0; i < 4; i++) sb.Append(hash[i].ToString("X2"));
			return sb.ToString();
		}

		// Sixteen code letters from the first 80 bits of the hash, in groups of four.
		private static string MakeCode(string value) {
			byte[] hash = Hash(value);
			StringBuilder sb = new StringBuilder(19);
			int buffer = 0;
			int bits = 0;
			int index = 0;
			while (sb.Length < 19) {
				if (bits < 5) {
					buffer = (buffer << 8) | hash[index++];
					bits += 8;
				}
				bits -= 5;
				if (sb.Length == 4 || sb.Length == 9 || sb.Length == 14) sb.Append('-');
				sb.Append(CodeCharacters[(buffer >> bits) & 31]);
			}
			return sb.ToString();
		}
	}
}
