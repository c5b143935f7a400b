using System;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// The profiles of an <see cref="ActivationLimit"/>. Changes go through the list, so the
	/// owner hears of each profile added or removed.
	/// </summary>
	[Serializable()]
	internal sealed class ActivationProfileCollection : WithEventsCollection {
		public ActivationProfileCollection() {
		}

		public ActivationProfile this[int index] {
			get {return this.List[index] as ActivationProfile;}
		}

		public int Add(ActivationProfile profile) {
			return this.List.Add(profile);
		}

		public void Insert(int index, ActivationProfile profile) {
			this.List.Insert(index, profile);
		}

		public void Remove(ActivationProfile profile) {
			this.List.Remove(profile);
		}
	}
}
