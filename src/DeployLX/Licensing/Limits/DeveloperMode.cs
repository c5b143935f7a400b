using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Settings for a developer running the licensed code: the folder license data is kept in,
	/// the serial numbers a developer keeps there, and the server request settings while a
	/// debugger is attached.
	/// </summary>
	internal static class DeveloperMode
	{
		/// <summary>
		/// The machine-wide folder license data is kept in.
		/// </summary>
		public static string StorageFolder
		{
			get
			{
				return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeployLX"), "Licensing");
			}
		}

		/// <summary>
		/// The serial numbers kept for an assembly in StorageFolder, in the file named after the
		/// assembly with the extension ".serials", one a line. Null when there are none.
		/// </summary>
		public static string[] FindSerialNumbers(string assemblyName)
		{
			if (assemblyName == null || assemblyName.Length == 0)
				return null;
			string path = Path.Combine(StorageFolder, assemblyName + ".serials");
			if (!File.Exists(path))
				return null;
			ArrayList serials = new ArrayList();
			foreach (string line in File.ReadAllLines(path))
			{
				string serial = line.Trim();
				if (serial.Length > 0)
					serials.Add(serial);
			}
			if (serials.Count == 0)
				return null;
			return (string[])serials.ToArray(typeof(string));
		}

		/// <summary>
		/// The proxy server requests go through: the system proxy.
		/// </summary>
		public static IWebProxy Proxy
		{
			get { return WebRequest.DefaultWebProxy; }
		}

		/// <summary>
		/// True while a debugger is attached, when a developer runs the code.
		/// </summary>
		public static bool IsDebuggerAttached
		{
			get { return Debugger.IsAttached; }
		}

		/// <summary>
		/// Timeout of a server request in milliseconds: none while a debugger is attached, else
		/// the 100 seconds web service clients default to.
		/// </summary>
		public static int RequestTimeout
		{
			get { return Debugger.IsAttached ? System.Threading.Timeout.Infinite : 100000; }
		}
	}
}
