using System;
using System.Diagnostics;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Opens the addresses of a RegistrationLimit.
	/// </summary>
	internal static class ResourceValidator
	{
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
