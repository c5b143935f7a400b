/*
 * Holds license resources in an inner list and finds them by name, ignoring case, with a linear
 * scan. GetData, SetData, AddOrReplace and ContainsName all go through IndexOfName, so they act on
 * the first entry with a matching name. AddResource, AddRange and InsertResource do not check
 * names, so duplicate names can exist. LoadFromXml and SaveToXml move the whole set to and from a
 * single "Resources" element.
 */
using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	[Serializable()]
	internal sealed class LicenseResourceCollection : WithEventsCollection
	{
		public LicenseResourceCollection() {
		}

		public LicenseResource this[int index] {
			get {
				return InnerList[index] as LicenseResource;
			}
			set {
				InnerList[index] = value;
			}
		}

		public byte[] GetData(string resourceName) {
			// Returns null, not an empty array, when no resource has this name.
			int index = IndexOfName(resourceName);
			if(index == -1)
				return null;
			return ((LicenseResource) InnerList[index]).Data;
		}

		public void SetData(string resourceName, byte[] resourceData) {
			int index = IndexOfName(resourceName);
			// A missing name creates a new resource. An existing one keeps its object and only has
			// its Data replaced.
			if(index == -1)
				CreateResource(resourceName, resourceData);
			else
				((LicenseResource) InnerList[index]).Data = resourceData;
		}

		public int AddResource(LicenseResource resource) {
			return InnerList.Add(resource);
		}

		public void AddOrReplace(LicenseResource resource) {
			if(resource == null)
				return;
			// Replacing at the found index keeps the entry's position in the list.
			int index = IndexOfName(resource.Name);
			if(index == -1)
				AddResource(resource);
			else
				this[index] = resource;
		}

		public LicenseResource CreateResource(string resourceName, byte[] resourceData) {
			LicenseResource lr = new LicenseResource(resourceName, resourceData);
			InnerList.Add(lr);
			return lr;
		}

		public void AddRange(LicenseResource[] resources) {
			if(resources == null)
				return;
			foreach(LicenseResource lr in resources) {
				AddResource(lr);
			}
		}

		public void AddRange(LicenseResourceCollection resources) {
			if(resources == null)
				return;
			foreach(LicenseResource lr in resources) {
				AddResource(lr);
			}
		}

		public void InsertResource(int index, LicenseResource resource) {
			InnerList.Insert(index, resource);
		}

		public void RemoveResource(LicenseResource resource) {
			InnerList.Remove(resource);
		}

		public void CopyResourcesTo(LicenseResource[] array, int index) {
			InnerList.CopyTo(array, index);
		}

		public int IndexOfResource(LicenseResource resource) {
			return InnerList.IndexOf(resource);
		}

		public int IndexOfName(string resourceName) {
			for(int i=0; i < Count; i++) {
				// The comparison ignores case, so "Logo" matches "LOGO". A null name matches only
				// a resource whose Name is null.
				if(String.Compare(resourceName, this[i].Name, true) == 0)
					return i;
			}
			return -1;
		}

		public bool ContainsResource(LicenseResource resource) {
			return InnerList.Contains(resource);
		}

		public bool ContainsName(string resourceName) {
			return IndexOfName(resourceName) != -1;
		}

		public void LoadFromXml(XmlReader reader) {
			ArgumentGuard.NotNull(reader, "reader");
			// Loading replaces the contents rather than merging. The clear happens before the
			// element name is checked, so a reader not positioned on "Resources" leaves the
			// collection empty.
			if(Count > 0)
				Clear();
			reader.MoveToContent();
			if(reader.Name != "Resources")
				return;

			// Steps past the Resources start tag. Each "Resource" child is read by
			// LicenseResource.ReadXml, and any other element is skipped. The first node that is
			// not a start element is consumed and ends the loop.
			reader.Read();
			while(!reader.EOF) {
				if(reader.IsStartElement()) {
					if(reader.Name == "Resource") {
						LicenseResource lr = new LicenseResource();
						lr.ReadXml(reader);
						AddResource(lr);
					}
					else {
						reader.Skip();
					}
				}
				else {
					reader.Read();
					break;
				}
			}
		}

		public void SaveToXml(XmlWriter writer, LicenseXml secureContext) {
			ArgumentGuard.NotNull(writer, "writer");
			// An empty collection writes no "Resources" element at all.
			if(Count == 0)
				return;
			writer.WriteStartElement("Resources");
			foreach(LicenseResource lr in this) {
				// The same secureContext is handed to every resource's writer.
				lr.WriteXml(writer, secureContext);
			}
			writer.WriteEndElement();
		}		
	}
}
