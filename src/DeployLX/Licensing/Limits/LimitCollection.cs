/*
 * Holds a license's limits, or one limit's child limits, as an ordered list and searches them as a
 * tree: each search checks the current level before descending into the children of each limit
 * that HasLimits. When a limit is added, OnChanged gives it this collection as GroupCache if it
 * has none and assigns the collection's license to it. Removal clears GroupCache only when it
 * points here. Validate and Granted stop at the first child result that is not Valid, while Peek
 * returns the lowest status seen.
 */
using System;
using System.Collections;
using System.ComponentModel;


namespace DeployLX.Licensing.Limits
{
	[Serializable()]
	internal sealed class LimitCollection : WithEventsCollection
	{
        internal SecureLicense _license;   
		/// <summary>
		/// Counts BeginUse calls minus EndUse calls; NonSerialized, so a deserialized collection
		/// starts at zero.
		/// </summary>
		[NonSerialized()] private int _validationCount = 0;
		private readonly object _owner;
		public LimitCollection(SecureLicense license, object owner)
		{
			_license = license;
			_owner = owner;
		}

		public LimitCollection()
		{
		}
			
		

		public SecureLicense License 
		{
			get { return _license; }
			set 
			{
                // When the owner is a Limit, the license can only be set to that limit's own
                // license; any other value throws.
                Limit limit = _owner as Limit;
                if (limit != null && value != limit.License) 
                    throw new SecureLicenseException("E_CannotChangeAssociatedLicense");
				_license = value;
			}
		}

		public object Owner 
		{
			get { return _owner; }
		}

		[System.Runtime.CompilerServices.IndexerName("Item")]
		public Limit this[int index]
		{
			get { return InnerList[index] as Limit; }
			set { InnerList[index] = value; }
		}

		public Limit GetLimitByType(Type type)
		{
			return FindFirstOfType(type, true);
		}

		public Limit GetLimitById(string limitId)
		{
			return FindByName(limitId);
		}
		

		public void Add(Limit value)
		{
			InnerList.Add(value);
		}

		public void InsertAt(int index, Limit value)
		{
			InnerList.Insert(index, value);
		}

		public void RemoveLimit(Limit value)
		{
			InnerList.Remove(value);
		}

		public void CopyLimitsTo(Limit[] array, int index)
		{
			InnerList.CopyTo(array, index);
		}

		public int IndexOfLimit(Limit value)
		{
			return InnerList.IndexOf(value);
		}

		public bool ContainsLimit(Limit value)
		{
			return InnerList.Contains(value);
		}

		protected override void OnChanged(CollectionChangeArgs e)
		{
			Limit limit = e.Element as Limit;
			if (e.Action == CollectionChangeAction.Add) 
			{
                // An existing GroupCache is kept, so a limit already grouped elsewhere keeps that
                // group when added here.
                if (limit.GroupCache == null) 
                    limit.GroupCache = this;
				if (_license != null && limit.License != _license) 
					limit.License = _license;
			} 
			else if (e.Action == CollectionChangeAction.Remove && limit.GroupCache == this) 
                limit.GroupCache = null;
			base.OnChanged (e);
		}

		internal ValidationResult Validate(SecureLicenseContext context)
		{
			ValidationResult result;
			foreach (Limit limit in this) 
			{
				result = limit.Validate(context);
				if (result != ValidationResult.Valid) return result;
			}
			return ValidationResult.Valid;
		}

		internal ValidationResult Granted(SecureLicenseContext context)
		{
			ValidationResult result;
			foreach (Limit limit in this) 
			{
				result = limit.Granted(context);
				if (result != ValidationResult.Valid) return result;
			}
			return ValidationResult.Valid;
		}

		internal PeekResult Peek(SecureLicenseContext context)
		{
			// Starts from Valid and lowers the minimum whenever a child peeks lower; the scan ends
			// at once when Unknown becomes the minimum.
			PeekResult min = PeekResult.Valid;
			foreach (Limit limit in this) 
			{
				PeekResult limitStatus = limit.Peek(context);
				if (limitStatus < min) 
				{
					min = limitStatus;
					if (limitStatus == PeekResult.Unknown) return limitStatus;
				}
			}
			return min;
		}

		internal void BeginUse()
		{
			System.Threading.Interlocked.Increment(ref _validationCount);
		}

		/// <summary>
		/// Returns true once the count reaches zero or below.
		/// </summary>
		internal bool EndUse()
		{
			_validationCount--;
			return _validationCount <= 0;
		}

        public Limit[] GetLimitsOfType(Type type, bool searchDerived)
        {
            ArrayList list = new ArrayList();
            DoFind(list, this, type, searchDerived);
            object ret = list.ToArray(typeof(Limit));
            return ret as Limit[];
        }

        /// <summary>
        /// Each collection's own matches are added before any match from its children, and children
        /// are then searched in list order.
        /// </summary>
        private static void DoFind(ArrayList list, LimitCollection collection, Type type, bool searchDerived)
        {
            foreach (Limit limit in collection)
            {
                if (searchDerived)
                {
                    // searchDerived accepts subclasses and implementing types through
                    // IsAssignableFrom; otherwise the type must match exactly.
                    if (type.IsAssignableFrom(limit.GetType()))
                        list.Add(limit);
                }
                else if (limit.GetType() == type) list.Add(limit);
            }
            foreach (Limit limit in collection)
            {
                if (limit.HasLimits)
                    DoFind(list, limit.Limits, type, searchDerived);
            }
        }

        /// <summary>
        /// Returns the first match in the same order DoFind visits, this level first and then each
        /// child's subtree in turn, or null.
        /// </summary>
        public Limit FindFirstOfType(Type type, bool searchDerived)
        {
            return DoFindNoRecurse(type, searchDerived, this);
        }

        /// <summary>
        /// An id starting with '#' is a limit type name: Limit.CreateLimit builds an instance only
        /// to get its Type, and the first limit of that type or a subtype is returned. Other ids
        /// match LimitId case-insensitively.
        /// </summary>
        public Limit FindByName(string id)
        {
            if (id != null && id.Length > 0 && id[0] == '#') 
            {
                Limit prototype = Limit.CreateLimit(id.Substring(1));
                if (prototype == null) return null;
                return this.FindFirstOfType(prototype.GetType(), true);
            } 
            else return DoFind(id, this);
        }

        private static Limit DoFindNoRecurse(Type type, bool searchDerived, LimitCollection collection)
        {
            Limit ret;
            foreach (Limit limit in collection)
            {
                if (searchDerived)
                {
                    if (!type.IsAssignableFrom(limit.GetType())) continue;
                    return limit;
                }
                else if (limit.GetType() == type) return limit;
            }
            foreach (Limit limit in collection)
            {
                if (limit.HasLimits)
                {
                    ret = DoFindNoRecurse(type, searchDerived, limit.Limits);
                    if (ret != null) return ret;
                }
            }
            return null;
        }

        private static Limit DoFind(string id, LimitCollection collection)
        {
            Limit ret;
            foreach (Limit limit in collection)
            {
                if (string.Compare(id, limit.LimitId, true) == 0) return limit;
            }
            foreach (Limit limit in collection)
            {
                if (limit.HasLimits)
                {
                    ret = DoFind(id, limit.Limits);
                    if (ret != null) return ret;
                }
            }
            return null;
        }

        public Limit GetAt(int linearIndex)
        {
            int count = 0;
            return DoFind(linearIndex, this, ref count);
        }

        /// <summary>
        /// Numbers limits depth-first: a limit, then its whole child subtree, then its next
        /// sibling, with count shared through ref. Example: A with children A1 and A2, then B,
        /// gives A=0, A1=1, A2=2, B=3, so GetAt(3) returns B; an index past the end gives null.
        /// </summary>
        private static Limit DoFind(int linearIndex, LimitCollection collection, ref int count)
        {
            Limit ret;
            foreach (Limit limit in collection)
            {
                if (count == linearIndex)
                    return limit;
                count++;
                if (limit.HasLimits)
                {
                    ret = DoFind(linearIndex, limit.Limits, ref count);
                    if (ret != null) return ret;
                }
            }
            return null;
        }

        public int IndexOf(Limit targetLimit)
        {
            ArgumentGuard.NotNull(targetLimit, "limit");
            int count = 0;
            return DoIndexOf(targetLimit, this, ref count);
        }

        /// <summary>
        /// Uses the same numbering as GetAt and compares by reference; returns -1 when the limit is
        /// not in the tree.
        /// </summary>
        private static int DoIndexOf(Limit targetLimit, LimitCollection collection, ref int count)
        {
            int ret;
            foreach (Limit limit in collection)
            {
                if (limit == targetLimit)
                    return count;
                count++;
                if (limit.HasLimits)
                {
                    ret = DoIndexOf(targetLimit, limit.Limits, ref count);
                    if (ret > -1) return ret;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gathers every limit in the tree that implements IExtendableLimit. With validOnly, it
        /// keeps only those with IsExtended; i advances only when nothing is removed, since
        /// RemoveAt shifts the next item into slot i.
        /// </summary>
        public Limit[] GetExtendable(bool validOnly)
        {
            if (Count == 0) return new Limit[0];
            // Add eligable limits
            ArrayList limits = new ArrayList();
            DoFind(limits, this, typeof(IExtendableLimit), true);
            if (limits.Count == 0) return new Limit[0];
			
            if (validOnly)
            {
                for (int i = 0; i < limits.Count; )
                {
                    if (!((IExtendableLimit) limits[i]).IsExtended)
                        limits.RemoveAt(i);
                    else
                        i++;
                }
            }
            return limits.ToArray(typeof(Limit)) as Limit[];
        }

        public Limit[] GetAllExtendable()
        {
            return GetExtendable(false);
        }

        /// <summary>
        /// The limits of this level only, in order; children are not included.
        /// </summary>
        public Limit[] ToArray()
        {
            return InnerList.ToArray(typeof(Limit)) as Limit[];
        }
	}
}
