/*
 * A SOAP client for a license server's single Dispatch operation. The synchronous call and the
 * Begin/End pair send the same eight arguments through the inherited Invoke methods and return the
 * first result as a byte array. The constructor sets no Url, so the caller must set it before any
 * call.
 */
namespace DeployLX.Licensing.Limits {
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System;
	using System.Xml.Serialization;

	[System.Web.Services.WebServiceBindingAttribute(Namespace="http://www.elrora.com/licensing/v3_0")]
	public sealed class _LicenseServer : System.Web.Services.Protocols.SoapHttpClientProtocol {
		public _LicenseServer() {
		}

		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.elrora.com/licensing/v3_0/Dispatch", RequestNamespace="http://www.elrora.com/licensing/v3_0", ResponseNamespace="http://www.elrora.com/licensing/v3_0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public byte[] Dispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt) {
			// The array order must match the web method's parameter order, because values are
			// bound by position.
			object[] results = this.Invoke("Dispatch", new object[] {
						command,
						licenseXml,
						licenseId,
						limitId,
						key,
						clientCulture,
						properties,
						salt});
			// The direct cast throws if the result is not a byte array, while EndDispatch uses
			// "as" and returns null in that case.
			return ((byte[])(results[0]));
		}

		public System.IAsyncResult BeginDispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt, System.AsyncCallback callback, object objectState) {
			// Returns at once. EndDispatch must later be called with the returned IAsyncResult to
			// get the reply or any fault.
			return this.BeginInvoke("Dispatch", new object[] {
						command,
						licenseXml,
						licenseId,
						limitId,
						key,
						clientCulture,
						properties,
						salt}, callback, objectState);
		}

		public byte[] EndDispatch(System.IAsyncResult result) {
			object[] results = this.EndInvoke(result);
			return results[0] as byte[];
		}
	}
}
