/*
 * Drives the layouts and Central Administration pages through the shared SiteHost as a browser
 * would, with farm state set up or inspected inside site.Run. The menu page must link to the
 * settings page while no short URL is configured, and once one is configured it must show the
 * expired licence without adding an item. The settings page must refuse URLs outside the farm and
 * otherwise store both URLs and activate the short URL feature.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace SolleLia.Tests
{
    public class PageTests
    {
        const string Menu = "http://127.0.0.1:8090/_layouts/SolleLia/GenerateMenu.aspx?Source=http%3a%2f%2f127.0.0.1%3a8090%2fdoc";
        const string Settings = "http://127.0.0.1:8091/_admin/Prirador.UrlShortener/SolleLiaSettings.aspx";
        /// <summary>
        /// Checked on the 8090 and 8092 applications after the settings are saved.
        /// </summary>
        static readonly Guid ShortUrlFeature = new Guid("b7f72322-9730-4986-a75b-f46fc6b33bb5");

        /// <summary>Posts the page back with its hidden state and the given fields, as a browser would.</summary>
        static string[] PostBack(SiteHost site, string url, string fields)
        {
            // Element 1 of Get's result is the page markup.
            string page = site.Get(url)[1];
            // Matches fields whose name begins with two underscores and equals their id, such as
            // ASP.NET's hidden state fields, and URL-encodes their values so that the second Get
            // posts them back with the given fields.
            var hidden = Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\1\" value=\"([^\"]*)\"").Cast<Match>()
                .Select(m => m.Groups[1].Value + "=" + HttpUtility.UrlEncode(m.Groups[2].Value));
            return site.Get(url, string.Join("&", hidden) + "&" + fields);
        }

        [Fact]
        public void GenerateMenuAsksForSettingsThenForALicence()
        {
            SiteHost site = SiteHost.Shared;
            site.Run(() =>
            {
                // Removing both settings makes the menu page fall back to a link to the settings
                // page.
                SPAdministrationWebApplication.Local.Properties.Remove("DefaultShortUrl");
                SPWebApplication.Lookup(new Uri("http://127.0.0.1:8090/")).Properties.Remove("ShortUrl");
                return null;
            });
            Assert.Contains("http://127.0.0.1:8091/_admin/Prirador.UrlShortener/SolleLiaSettings.aspx?App=http%3a%2f%2f127.0.0.1%3a8090%2f'>SolleLia Settings</a>", site.Get(Menu)[1]);

            site.Run(() =>
            {
                SPAdministrationWebApplication.Local.Properties["DefaultShortUrl"] = "http://127.0.0.1:8090";
                return null;
            });
            // Counts the items of the SolleLia list on Central Administration's root web; equal
            // counts before and after show that the unlicensed request stored no short URL.
            Func<object> shortUrls = () => SPAdministrationWebApplication.Local.Sites[0].RootWeb.Lists["SolleLia"].Items.Count;
            object before = site.Run(shortUrls);
            string page = site.Get(Menu)[1];
            Assert.Contains("Your License of SolleLia is expired.", page);
            Assert.Contains("<span id=\"LabelResult\"></span>", page);
            Assert.Equal(before, site.Run(shortUrls));
        }

        [Fact]
        public void SettingsPageChecksAndStoresTheShortUrlApplications()
        {
            SiteHost site = SiteHost.Shared;
            site.Run(() =>
            {
                // A third application gives a farm URL other than the content one to use as
                // ShortUrl.
                SPFarm.Local.AddWebApplication("http://127.0.0.1:8092/");
                SPAdministrationWebApplication.Local.Properties["DefaultShortUrl"] = "http://127.0.0.1:8090";
                return null;
            });
            string page = site.Get(Settings)[1];
            Assert.Contains("Your License of SolleLia is expired.", page);
            Assert.Contains("<input type=\"text\" name=\"ShortUrl\" id=\"ShortUrl\" />", page);
            Assert.Contains("<input type=\"text\" name=\"DefaultShortUrl\" id=\"DefaultShortUrl\" />", page);

            // example.org is not an application of the farm, so the page refuses the form and
            // DefaultShortUrl keeps its earlier value without a trailing slash.
            string refused = PostBack(site, Settings, "ShortUrl=http%3a%2f%2fexample.org%2f&DefaultShortUrl=http%3a%2f%2f127.0.0.1%3a8090%2f&ButtonOk=OK")[1];
            Assert.Contains("Both URLs must be addresses of web applications of this farm.", refused);
            Assert.Equal("http://127.0.0.1:8090", site.Run(() => SPAdministrationWebApplication.Local.Properties["DefaultShortUrl"]));

            PostBack(site, Settings, "ShortUrl=http%3a%2f%2f127.0.0.1%3a8092%2f&DefaultShortUrl=http%3a%2f%2f127.0.0.1%3a8090%2f&ButtonOk=OK");
            string stored = (string)site.Run(() =>
            {
                SPWebApplication content = SPWebApplication.Lookup(new Uri("http://127.0.0.1:8090/")), other = SPWebApplication.Lookup(new Uri("http://127.0.0.1:8092/"));
                return content.Properties["ShortUrl"] + " " + SPAdministrationWebApplication.Local.Properties["DefaultShortUrl"] + " "
                    + content.Features.Contains(ShortUrlFeature) + " " + other.Features.Contains(ShortUrlFeature);
            });
            // Both URLs are stored as posted, with a trailing slash, and the feature is active on
            // the content application and on the 8092 one.
            Assert.Equal("http://127.0.0.1:8092/ http://127.0.0.1:8090/ True True", stored);
        }
    }
}
