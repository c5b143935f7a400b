/*
 * Keeps an ordered list of SecureLicense objects tied to an optional LicenseFile. Licenses are
 * found by exact LicenseId with a linear scan, and the string indexer adds or replaces by that id.
 * When the base collection reports an added element, OnAdded points that license's licenseFile at
 * this collection's file.
 */
using System;


namespace DeployLX.Licensing.Limits
{
	[Serializable()]
	internal sealed class SecureLicenseCollection : WithEventsCollection
	{
		/// <summary>
		/// Stays null after the parameterless constructor, so licenses added to such a collection
		/// get a null licenseFile.
		/// </summary>
		internal LicenseFile _licenseFile;

		public SecureLicenseCollection() {
		}

		internal SecureLicenseCollection(LicenseFile licenseFile) {
			_licenseFile = licenseFile;
		}

		public LicenseFile LicenseFile {
			get {
				return _licenseFile;
			}
		}

		public SecureLicense this[int index] {
			get {
				return InnerList[index] as SecureLicense;
			}
			set {
				InnerList[index] = value;
			}
		}

		public SecureLicense this[string licenseId] {
			get {
				int index = IndexOfId(licenseId);
				if(index == -1)
					return null;
				return this[index];
			}
			set {
				// The key must equal the license's own LicenseId. A missing id appends the
				// license; an existing one is replaced at the same index.
				if(value.LicenseId != licenseId)
					throw new SecureLicenseException("E_InvalidIdForLicense");
				int index = IndexOfId(licenseId);
				if(index == -1)
					AddLicense(value);
				else
					this[index] = value;
			}
		}

		protected override void OnAdded(CollectionChangeArgs e) {
			base.OnAdded(e);
			SecureLicense license = e.Element as SecureLicense;
			// Elements that are not SecureLicense instances are left untouched.
			if(license != null)
				license.licenseFile = this._licenseFile;
		}

		public int AddLicense(SecureLicense license) {
			return InnerList.Add(license);
		}

		public void AddRange(SecureLicense[] licenses) {
			if(licenses == null)
				return;
			foreach(SecureLicense license in licenses) {
				AddLicense(license);
			}
		}

		public void AddRange(SecureLicenseCollection licenses) {
			if(licenses == null)
				return;
			foreach(SecureLicense license in licenses) {
				AddLicense(license);
			}
		}

		public void InsertLicense(int index, SecureLicense license) {
			InnerList.Insert(index, license);
		}

		public void RemoveLicense(SecureLicense license) {
			InnerList.Remove(license);
		}

		public void RemoveById(string licenseId) {
			int index = IndexOfId(licenseId);
			// Does nothing when the id is absent. Only the first match is removed.
			if(index != -1)
				RemoveAt(index);
		}

		public void CopyLicensesTo(SecureLicense[] array, int index) {
			InnerList.CopyTo(array, index);
		}

		public int IndexOfLicense(SecureLicense license) {
			return InnerList.IndexOf(license);
		}

		public int IndexOfId(string licenseId) {
			for(int i=0; i < Count; i++) {
				// Ids are compared exactly and with case, unlike resource names.
				if(this[i].LicenseId == licenseId)
					return i;
			}
			return -1;
		}

		public bool ContainsLicense(SecureLicense license) {
			return InnerList.Contains(license);
		}

		public SecureLicense[] ToArray() {
			// Returns null, not an empty array, when there are no licenses, so callers must check
			// for null.
			if(Count == 0)
				return null;
			SecureLicense[] array = new SecureLicense[Count];
			this.CopyLicensesTo(array, 0);
			return array;
		}
	}
}
