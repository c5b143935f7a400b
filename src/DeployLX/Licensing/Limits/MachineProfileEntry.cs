using System;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// One kind of machine data that an <see cref="ActivationProfile"/> is made of, named by its
	/// type (see <see cref="SystemProfile"/>).
	/// </summary>
	[Serializable()]
	internal sealed class MachineProfileEntry {
		/// <summary>
		/// The type of the entry, e.g. "ServerId".
		/// </summary>
		internal string _type;

		public MachineProfileEntry(string type) {
			_type = type;
		}
	}
}
