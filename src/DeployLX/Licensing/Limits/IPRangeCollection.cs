/*
 * Holds IPRange items and keeps each range's owner link in step with add and remove change
 * notifications, rejecting a range that already has an owner.
 */
namespace DeployLX.Licensing.Limits
{
	using System;
	using System.ComponentModel;
	using System.Runtime.CompilerServices;

	[Serializable] 
	internal sealed class IPRangeCollection : WithEventsCollection
	{
		public IPRangeCollection() : base()
		{
		}

		[IndexerName("Item")] 
		public IPRange this[int index] 
		{ 
			get 
			{ 
				// Yields null rather than throwing when the stored element is not an IPRange.
				return this.InnerList[index] as IPRange; 
			} 
			set 
			{ 
				this.InnerList[index] = value; 
			} 
		} 

		protected override void OnChanged(CollectionChangeArgs e)
		{
			IPRange r = e.Element as IPRange;
			if(e.Action == CollectionChangeAction.Add)
			{
				// A range already owned by any collection, this one included, cannot be added
				// again until a remove clears its owner.
				if(r._collection != null)
				{
					throw new NotSupportedException();
				}
				r._collection = this;
			}
			else if(e.Action == CollectionChangeAction.Remove)
			{
				r._collection = null;
			}
			// A rejected add throws before reaching the base handling.
			base.OnChanged(e);
		}

		
		public void AddItem(IPRange value)
		{
			this.InnerList.Add(value);
		}

		public void InsertItem(int index,IPRange value)
		{
			this.InnerList.Insert(index,value);
		}

		public void RemoveItem(IPRange value)
		{
			this.InnerList.Remove(value);
		}

		public void CopyItemsTo(IPRange[] array,int index)
		{
			this.InnerList.CopyTo(array,index);
		}

		public int IndexOfItem(IPRange obj)
		{
			return this.InnerList.IndexOf(obj);
		}

		public bool ContainsItem(IPRange obj)
		{
			return this.InnerList.Contains(obj);
		}
	}
}
