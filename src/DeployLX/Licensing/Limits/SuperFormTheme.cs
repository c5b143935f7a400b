using System;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// The theme a license file gives the forms shown for its licenses.
	/// </summary>
	[Serializable()]
	internal sealed class SuperFormTheme {
	}
}
