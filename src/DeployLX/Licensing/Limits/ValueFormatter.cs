using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Reads and writes the values of a RegistrationLimit in license XML.
	/// </summary>
	internal static class ValueFormatter
	{
		public static string DateTimeToXml(DateTime d)
		{
			return XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind);
		}

		public static DateTime ParseDateTime(string s)
		{
			return XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind);
		}

		/// <summary>
		/// HTML-encodes an address for an attribute; Unescape reads it back. Null stays null.
		/// </summary>
		public static string HtmlEncode(string s)
		{
			return s == null ? null : WebUtility.HtmlEncode(s);
		}

		public static string Unescape(string s)
		{
			return s == null ? null : WebUtility.HtmlDecode(s);
		}

		/// <summary>
		/// True when a network is available to reach activation servers.
		/// </summary>
		public static bool CanActivate(object o)
		{
			return NetworkInterface.GetIsNetworkAvailable();
		}

		/// <summary>
		/// The address of a license page.
		/// </summary>
		public static Uri CreateLicenseUrl(string url, SecureLicenseContext context)
		{
			return LicenseChecker.CreateServerUri(url, context);
		}
	}
}
