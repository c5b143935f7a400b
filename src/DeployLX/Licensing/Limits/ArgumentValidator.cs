using System;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// The argument checks of ArgumentGuard, under the names RegistrationLimit uses.
	/// </summary>
	internal static class ArgumentValidator
	{
		public static void NotNull(object value, string name)
		{
			ArgumentGuard.NotNull(value, name);
		}

		public static void AtLeast(int value, int minimum, string name)
		{
			ArgumentGuard.EnsureValue(value, minimum, name);
		}
	}
}
