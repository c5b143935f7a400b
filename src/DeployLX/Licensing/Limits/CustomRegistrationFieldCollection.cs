/*
 * Typed list of CustomRegistrationField objects stored in the InnerList inherited from
 * WithEventsCollection. Every add, insert, remove, copy and search member hands the call straight
 * to that list. Lookup by name ignores case and returns the first match.
 */
using System;


namespace DeployLX.Licensing.Limits
{
	[Serializable()]
	sealed class CustomRegistrationFieldCollection : WithEventsCollection
	{
		public CustomRegistrationFieldCollection()
		{}


		public CustomRegistrationField this[int index]
		{
			get { return this.InnerList[index] as CustomRegistrationField; }
			set { this.InnerList[index] = value; }
		}

		public CustomRegistrationField GetFieldByName(string name)
		{
			foreach (CustomRegistrationField field in this)
			{
				// Case is ignored, so "Email" finds a field named "EMAIL". When two fields differ
				// only in case, the earlier one is returned, and null comes back when nothing
				// matches.
				if (String.Compare(field.Name, name, true) == 0)
					return field;
			}
			return null;
		}

		public void AddField(CustomRegistrationField value)
		{
			this.InnerList.Add(value);
		}

		public void InsertField(int index, CustomRegistrationField value)
		{
			this.InnerList.Insert(index, value);
		}

		public void RemoveField(CustomRegistrationField value)
		{
			this.InnerList.Remove(value);
		}

		public void CopyFieldsTo(CustomRegistrationField[] array, int index)
		{
			this.InnerList.CopyTo(array, index);
		}

		public int IndexOfField(CustomRegistrationField value)
		{
			return this.InnerList.IndexOf(value);
		}

		public bool ContainsField(CustomRegistrationField value)
		{
			return this.InnerList.Contains(value);
		}
	}
}
