using System;

namespace DeployLX.Licensing.Limits {
    /// <summary>
    /// Provides a strongly-typed collection of <see cref="MachineProfileEntry"/> objects.
    /// </summary>
    [Serializable]
    internal sealed class MachineProfileEntryCollection : WithEventsCollection {
        /// <summary>
        /// Initializes a new instance of <see cref="MachineProfileEntryCollection"/>.
        /// </summary>
        public MachineProfileEntryCollection() {

        }

        /// <summary>
        /// Represents the entry at the specified index of the <see cref="MachineProfileEntry"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to locate in the collection.</param>
        [System.Runtime.CompilerServices.IndexerName("Item")]
        public MachineProfileEntry this[int index]
        {
            get {
                // The "as" cast yields null rather than throwing when the stored item is not a
                // MachineProfileEntry, so callers must allow for null as well as for entries that
                // were stored as null.
                return (this.InnerList[index] as MachineProfileEntry);
            }
            set {
                // The value is stored as given with no type or null check here, so a null entry
                // can be placed at the index.
                this.InnerList[index] = value;
            }
        }

        /// <summary>
        /// Adds a <see cref="MachineProfileEntry"/> with the specified value to the 
        /// <see cref="MachineProfileEntryCollection"/> .
        /// </summary>
        /// <param name="value">The <see cref="MachineProfileEntry"/> to add.</param>
        /// <returns>The index at which the new element was inserted.</returns>
        /// <seealso cref="MachineProfileEntryCollection.AddRange"/>
        public int AddEntry(MachineProfileEntry value) {
            // The returned index is the new entry's position, which equals the count before the
            // call.
            return (this.InnerList.Add(value));
        }

        /// <summary>
        /// Copies the elements of an array to the end of the <see cref="MachineProfileEntryCollection"/>.
        /// </summary>
        /// <param name="value">
        /// An array of type <see cref="MachineProfileEntry"/> containing the objects to add to the collection.
        /// </param>
        /// <seealso cref="MachineProfileEntryCollection.AddEntry"/>
        public void AddRange(MachineProfileEntry[] value) {
            // A null array is treated as nothing to add rather than as an error, so calling this
            // with null leaves the collection unchanged.
            if (value == null) { return; }
            // Entries go through AddEntry one by one, in array order, so null elements are added
            // as they are and the appended block keeps the array's order.
            foreach (MachineProfileEntry i in value) {
                this.AddEntry(i);
            }
        }

        /// <summary>
        /// Adds the contents of another <see cref="MachineProfileEntryCollection"/> to the end of the collection.
        /// </summary>
        /// <param name="value">
        /// A <see cref="MachineProfileEntryCollection"/> containing the objects to add to the collection.
        /// </param>
        /// <seealso cref="MachineProfileEntryCollection.AddEntry"/>
        public void AddCollection(MachineProfileEntryCollection value) {
            // A null source collection is ignored, the same as a null array in AddRange.
            if (value == null) { return; }
            // The cast to the non-generic IEnumerable makes the loop use the base collection's
            // enumerator. Each item is still cast to MachineProfileEntry, so any other item type
            // in the source throws an InvalidCastException partway through, leaving the entries
            // copied so far in this collection.
            foreach (MachineProfileEntry i in (System.Collections.IEnumerable)value) {
                this.AddEntry(i);
            }
        }

        /// <summary>
        /// Inserts a <see cref="MachineProfileEntry"/> into the <see cref="MachineProfileEntryCollection"/> at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which value should be inserted.</param>
        /// <param name="value">The <see cref="MachineProfileEntry"/> to insert.</param>
        /// <seealso cref="MachineProfileEntryCollection.AddEntry"/>
        public void InsertEntry(int index, MachineProfileEntry value) {
            // Inserting shifts every later entry up by one, so indexes held by callers for those
            // entries become stale.
            this.InnerList.Insert(index, value);
        }

        /// <summary>
        /// Removes the specified <see cref="MachineProfileEntry"/> from the collection.
        /// </summary>
        /// <param name="value">The <see cref="MachineProfileEntry"/> to remove from the <see cref="MachineProfileEntryCollection"/> .</param>
        public void RemoveEntry(MachineProfileEntry value) {
            // Removal goes by the list's own equality test on value, and a value that is absent is
            // passed on without any check here.
            this.InnerList.Remove(value);
        }
        /// <summary>
        /// Copies the <see cref="MachineProfileEntryCollection"/> values to a one-dimensional <see cref="System.Array"/> instance at the specified index.
        /// </summary>
        /// <param name="array">The one-dimensional <see cref="System.Array"/> that is the destination of the values copied from <see cref="MachineProfileEntryCollection"/>. </param>
        /// <param name="index">The index in array where copying begins.</param>
        /// <exception cref="System.ArgumentException">
        /// array is multidimensional.<para>-or-</para>
        /// <para>The number of elements in the <see cref="MachineProfileEntryCollection"/> is greater than the available space between index and the end of array.</para>
        /// </exception>
        /// <exception cref="System.ArgumentNullException">array is null. </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">index is less than zero.</exception>
        public void CopyEntriesTo(MachineProfileEntry[] array, int index) {
            // Copying is delegated as is, so the bounds and null rules listed above apply to array
            // and index.
            this.InnerList.CopyTo(array, index);
        }

        /// <summary>
        /// Returns the index of a <see cref="MachineProfileEntry"/> in the <see cref="MachineProfileEntryCollection"/>.
        /// </summary>
        /// <param name="value">The <see cref="MachineProfileEntry"/> to locate in the <see cref="MachineProfileEntryCollection"/>.</param>
        /// <returns>
        /// The zero-based index of the entry of value in the <see cref="MachineProfileEntryCollection"/>, if found; otherwise, -1.
        /// </returns>
        public int IndexOfEntry(MachineProfileEntry value) {
            // The search also goes by the list's equality test, so it finds the first entry equal
            // to value and returns -1 when there is none.
            return (this.InnerList.IndexOf(value));
        }

        /// <summary>
        /// Determines whether a <see cref="MachineProfileEntry"/> is in the <see cref="MachineProfileEntryCollection"/>.
        /// </summary>
        /// <param name="value">The <see cref="MachineProfileEntry"/> to locate in the <see cref="MachineProfileEntryCollection"/>.</param>
        /// <returns><c>true</c> if value is found in the <see cref="MachineProfileEntryCollection"/>; otherwise, <c>false</c>.</returns>
        public bool ContainsEntry(MachineProfileEntry value) {
            return (this.InnerList.Contains(value));
        }

        /// <summary>
        /// Marks the current state as a read-only object.
        /// </summary>
        /// <param name="isReadOnly">Whether the collection becomes read-only.</param>
        protected override void MakeReadOnly(bool isReadOnly) {
            // The base class handles the whole change; this override adds no behaviour of its own.
            base.MakeReadOnly (isReadOnly);
        }
    }
}
