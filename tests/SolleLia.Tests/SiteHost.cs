using System;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace SolleLia.Tests
{
    /// <summary>
    /// The example site, laid out by site/layout.sh, hosted by ASP.NET in this process: requests run
    /// through the real pipeline, the module that web.config registers and the farm that Global.asax makes.
    /// </summary>
    public sealed class SiteHost : MarshalByRefObject
    {
        /// <summary>
        /// Created on first use through Shared and then reused by every later test in the process.
        /// </summary>
        static SiteHost shared;

        internal static SiteHost Shared => shared ?? (shared = Start());

        static SiteHost Start()
        {
            // A new temporary folder for each start, so runs never share a laid-out site.
            string site = Path.Combine(Path.GetTempPath(), "sollelia-site-" + Guid.NewGuid().ToString("N"));
            // Goes five levels up from the test binaries to reach site/layout.sh, so this path
            // depends on how deep the build output folder is.
            string layout = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "site", "layout.sh"));
            // The script gets the site folder and the test binary folder. Waiting for it to exit
            // means the site is fully laid out before ASP.NET is pointed at it.
            Process.Start(new ProcessStartInfo("bash", $"\"{layout}\" \"{site}\" \"{AppDomain.CurrentDomain.BaseDirectory}\"") { UseShellExecute = false }).WaitForExit();
            // CreateApplicationHost makes a new application domain rooted at the site folder and
            // returns a proxy to a SiteHost living inside it. Later calls to Get and Run therefore
            // execute in that domain.
            var host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
            // A first request starts the application, so its startup work is done before any test
            // calls Run or Get.
            host.Get("http://127.0.0.1:8090/");
            return host;
        }

        /// <summary>
        /// A null lifetime service means the proxy's lease never expires, however long the tests
        /// run between calls.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        /// <summary>Runs one request, a POST of the form when one is given; returns the status, then the Location header or the body.</summary>
        public string[] Get(string url, string form = null)
        {
            var output = new StringWriter();
            // The form is sent as UTF-8 bytes. Having a body is what switches the verb to POST and
            // adds the form headers.
            var request = new Request(new Uri(url), output) { Body = form == null ? null : System.Text.Encoding.UTF8.GetBytes(form) };
            HttpRuntime.ProcessRequest(request);
            // ProcessRequest can return before the response is finished, so this waits for
            // EndOfRequest for up to 30 seconds. After that it reads whatever was captured.
            request.Done.WaitOne(TimeSpan.FromSeconds(30));
            return new[] { request.Status.ToString(), request.Location ?? output.ToString() };
        }

        /// <summary>Runs code inside the site's application domain, beside its farm.</summary>
        public object Run(Func<object> code) => code();

        /// <summary>
        /// Feeds one request from a Uri and an optional preloaded body into the runtime. It records
        /// only the status and the Location header, and writes the body to the given writer.
        /// </summary>
        sealed class Request : SimpleWorkerRequest
        {
            readonly Uri uri;
            internal readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);
            internal int Status = 200;
            internal string Location;
            internal byte[] Body;

            /// <summary>
            /// The base class takes the page path without its leading slash and the query without
            /// its question mark.
            /// </summary>
            internal Request(Uri uri, TextWriter output) : base(uri.AbsolutePath.TrimStart('/'), uri.Query.TrimStart('?'), output) { this.uri = uri; }

            public override string GetUriPath() => uri.AbsolutePath;
            public override string GetFilePath() => uri.AbsolutePath;
            public override string GetPathInfo() => "";
            /// <summary>
            /// Maps the URL path onto the site folder that the host was created with.
            /// </summary>
            public override string GetFilePathTranslated() => Path.Combine(GetAppPathTranslated(), uri.AbsolutePath.TrimStart('/'));
            public override string GetServerName() => uri.Host;
            public override int GetLocalPort() => uri.Port;
            public override string GetLocalAddress() => uri.Host;
            public override string GetHttpVerbName() => Body == null ? "GET" : "POST";
            public override byte[] GetPreloadedEntityBody() => Body;
            /// <summary>
            /// The whole body is preloaded, so the runtime never asks to read more.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override string GetKnownRequestHeader(int index) =>
                index == HeaderHost ? uri.Authority
                : index == HeaderContentType && Body != null ? "application/x-www-form-urlencoded"
                : index == HeaderContentLength && Body != null ? Body.Length.ToString()
                : base.GetKnownRequestHeader(index);
            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            public override void SendKnownResponseHeader(int index, string value)
            {
                // The redirect target may arrive as either a known or an unknown header, so both
                // paths record it.
                if (index == HeaderLocation) Location = value;
            }
            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name == "Location") Location = value;
            }
            /// <summary>
            /// The event is signalled only after the base class finishes, which releases the wait
            /// in Get.
            /// </summary>
            public override void EndOfRequest() { base.EndOfRequest(); Done.Set(); }
        }
    }
}
