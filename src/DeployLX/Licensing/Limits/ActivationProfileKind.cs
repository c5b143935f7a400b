using System;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Activation profile kinds.
	/// </summary>
	internal static class ActivationProfileKind
	{
		/// <summary>
		/// The kind of an activation profile that fits any system.
		/// </summary>
		internal static readonly string Any = "Any";
	}
}
