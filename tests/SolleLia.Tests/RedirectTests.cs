/*
 * Stores short-to-long URL pairs in the SolleLia list inside the hosted site's application domain,
 * then requests them through SiteHost. A known short URL gives a 302 to its long URL, and a
 * javascript: target is returned as a script page. An unknown path, or one under _vti_bin even
 * when stored, passes through to a 404.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace SolleLia.Tests
{
    public class RedirectTests
    {
        /// <summary>
        /// Adds one item to the SolleLia list on the root web of the administration application's
        /// first site. That list must already exist there.
        /// </summary>
        internal static void Store(string shortUrl, string longUrl)
        {
            SPListItem item = SPAdministrationWebApplication.Local.Sites[0].RootWeb.Lists["SolleLia"].Items.Add();
            item["ShortUrl"] = shortUrl;
            item["LongUrl"] = longUrl;
            item.Update();
        }

        [Fact]
        public void ShortUrlsRedirectOrRunTheirScriptAndOthersPassThrough()
        {
            SiteHost site = SiteHost.Shared;
            // Storing inside Run puts the items into the farm of the site's own domain, the same
            // farm that later serves Get.
            site.Run(() =>
            {
                Store("http://127.0.0.1:8090/abc", "http://example.org/x");
                Store("http://127.0.0.1:8090/js", "javascript:alert(1)");
                Store("http://127.0.0.1:8090/_vti_bin/owssvr.dll", "http://example.org/never");
                return null;
            });

            Assert.Equal(new[] { "302", "http://example.org/x" }, site.Get("http://127.0.0.1:8090/abc"));
            Assert.Contains("<html><script language=javascript>alert(1)</script></html>", site.Get("http://127.0.0.1:8090/js")[1]);
            // This path has a stored match, yet it still ends in a 404.
            Assert.Equal("404", site.Get("http://127.0.0.1:8090/_vti_bin/owssvr.dll")[0]);
            Assert.Equal("404", site.Get("http://127.0.0.1:8090/unknown")[0]);
        }
    }
}
