using System;
using System.Collections;
using System.ComponentModel;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Base of the license collections. Every change, also one made through InnerList, goes
	/// through the CollectionBase hooks: OnChanging runs before it, OnAdded after an insert and
	/// OnChanged after any change, which raises Changed. A replaced item is reported as removed
	/// and its successor as added; Clear reports each item as removed. Once read-only, every
	/// change throws. Null items are allowed.
	/// </summary>
	[Serializable]
	internal abstract class WithEventsCollection : CollectionBase
	{
		private bool _isReadOnly;

		[NonSerialized]
		private LicenseStatusHandler _changed;

		[NonSerialized]
		private ArrayList _clearing;

		protected WithEventsCollection()
		{
		}

		public event LicenseStatusHandler Changed
		{
			add { lock (this) { _changed += value; } }
			remove { lock (this) { _changed -= value; } }
		}

		public bool IsReadOnly
		{
			get { return _isReadOnly; }
		}

		public void MakeReadOnly()
		{
			this.MakeReadOnly(true);
		}

		protected virtual void MakeReadOnly(bool isReadOnly)
		{
			_isReadOnly = isReadOnly;
		}

		/// <summary>
		/// The items, read and changed through the hooks of the collection.
		/// </summary>
		protected new ArrayList InnerList
		{
			get { return ArrayList.Adapter(this.List); }
		}

		protected virtual void OnChanging(CollectionChangeArgs e)
		{
		}

		protected virtual void OnAdded(CollectionChangeArgs e)
		{
			this.OnChanged(e);
		}

		protected virtual void OnChanged(CollectionChangeArgs e)
		{
			LicenseStatusHandler handler = _changed;
			if (handler != null)
				handler(this, e);
		}

		private void CheckWritable()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", this.GetType().Name);
		}

		protected override void OnValidate(object value)
		{
		}

		protected override void OnInsert(int index, object value)
		{
			this.CheckWritable();
			this.OnChanging(new CollectionChangeArgs(CollectionChangeAction.Add, value));
		}

		protected override void OnInsertComplete(int index, object value)
		{
			this.OnAdded(new CollectionChangeArgs(CollectionChangeAction.Add, value));
		}

		protected override void OnRemove(int index, object value)
		{
			this.CheckWritable();
			this.OnChanging(new CollectionChangeArgs(CollectionChangeAction.Remove, value));
		}

		protected override void OnRemoveComplete(int index, object value)
		{
			this.OnChanged(new CollectionChangeArgs(CollectionChangeAction.Remove, value));
		}

		protected override void OnSet(int index, object oldValue, object newValue)
		{
			this.CheckWritable();
			this.OnChanging(new CollectionChangeArgs(CollectionChangeAction.Remove, oldValue));
			this.OnChanging(new CollectionChangeArgs(CollectionChangeAction.Add, newValue));
		}

		protected override void OnSetComplete(int index, object oldValue, object newValue)
		{
			this.OnChanged(new CollectionChangeArgs(CollectionChangeAction.Remove, oldValue));
			this.OnAdded(new CollectionChangeArgs(CollectionChangeAction.Add, newValue));
		}

		protected override void OnClear()
		{
			this.CheckWritable();
			_clearing = new ArrayList(base.InnerList);
			foreach (object item in _clearing)
				this.OnChanging(new CollectionChangeArgs(CollectionChangeAction.Remove, item));
		}

		protected override void OnClearComplete()
		{
			ArrayList removed = _clearing;
			_clearing = null;
			if (removed == null)
				return;
			foreach (object item in removed)
				this.OnChanged(new CollectionChangeArgs(CollectionChangeAction.Remove, item));
		}
	}
}
