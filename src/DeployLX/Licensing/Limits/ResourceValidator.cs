using System;
using System.Diagnostics;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Checks and opens the addresses of a RegistrationLimit.
	/// </summary>
	internal static class ResourceValidator
	{
		/// <summary>
		/// Checks an address, which may be relative (a resource name). With allowEmpty, null and
		/// empty text pass.
		/// </summary>
		public static Uri Validate(string value, bool allowEmpty)
		{
			return Hashing.CheckUri(value, allowEmpty, UriKind.RelativeOrAbsolute);
		}

		/// <summary>
		/// Opens the address with the program registered for it, such as the web browser. With
		/// ignoreErrors, a failure to start it is ignored.
		/// </summary>
		public static void LaunchUrl(string url, bool ignoreErrors)
		{
			try
			{
				Process.Start(url);
			}
			catch (Exception)
			{
				if (!ignoreErrors)
					throw;
			}
		}
	}
}
