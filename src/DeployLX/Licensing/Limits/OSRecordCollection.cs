using System;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// The operating system records of an <see cref="OSLimit"/> list.
	/// </summary>
	[Serializable()]
	internal sealed class OSRecordCollection : WithEventsCollection {
		public OSRecordCollection() {
		}

		public int Add(RuntimeInfo record) {
			return this.List.Add(record);
		}
	}
}
