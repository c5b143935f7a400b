using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using System.Security;
using Microsoft.SharePoint.Administration;

namespace SolleLia
{
    /// <summary>
    /// Defines basic functionaly to work with urls
    /// </summary>
    internal static class ShortUrlManager
    {
        /// <summary>
        /// Adds new item  
        /// </summary>
        /// <param name="nameLong">full url address</param>
        /// <param name="nameShort">short url address</param>
        /// <param name="list">SharePoint list</param>
        /// <param name="site">SharePoint web site</param>
        private static void AddNewItem(string nameLong, string nameShort, SPList list, SPWeb site)
        {
            SPListItem newItem = list.Items.Add();
            newItem["LongUrl"] = nameLong;
            newItem["ShortUrl"] = nameShort;
            // Unsafe updates are allowed on the web only around this update and switched back
            // afterwards.
            site.AllowUnsafeUpdates = true;
            newItem.Update(); //sounds like a song.
            site.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// Changes item  
        /// </summary>
        /// <param name="nameLong">full url address</param>
        /// <param name="nameShort">short url address</param>
        /// <param name="list">SharePoint list</param>
        /// <param name="nameOld">nameOld full url address</param>
        /// <param name="site">SharePoint site</param>
        private static void ChangeItem(string nameLong, string nameShort, string nameOld, SPList list, SPWeb site)
        {
            SPQuery query = new SPQuery();
            // The old short URL is escaped so characters such as < or & cannot break the CAML
            // query.
            query.Query = "<Where><Eq><FieldRef Name='ShortUrl'/><Value Type='Text'>" + SecurityElement.Escape(nameOld) + "</Value></Eq></Where>";
            SPListItemCollection col = list.GetItems(query);
            // Nothing changes unless exactly one entry holds the old short URL.
            if (col.Count == 1)
            {
                SPListItem currentItem = col[0];
                currentItem["ShortUrl"] = nameShort;
                currentItem["LongUrl"] = nameLong;
                site.AllowUnsafeUpdates = true;
                currentItem.Update();
                site.AllowUnsafeUpdates = false;
            }
        }

        /// <summary>
        /// The 52 letters make the code base 52. No digits are used, and an int gives at most 6
        /// characters.
        /// </summary>
        private const string ShortCodeCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private static int BaseCount = ShortCodeCharacters.Length;

        /// <summary>
        /// Gets the hash from string.
        /// </summary>
        /// <param name="s">String </param>
        /// <returns>Hash from string</returns>
        internal static string GenerateShortCode(string s)
        {
            // A fresh GUID is mixed in, so the same URL gets a different code on every call.
            return GetHashFromInt(string.Concat(s, Guid.NewGuid()).GetHashCode());
        }

        /// <summary>
        /// Gets the hash form int.
        /// </summary>
        /// <param name="i">Int parameter</param>
        /// <returns>Hash</returns>
        private static string GetHashFromInt(int i)
        {
            // Math.Abs throws OverflowException when the hash is int.MinValue.
            i = Math.Abs(i);
            if (i == 0) return ShortCodeCharacters[0].ToString();
            string result = string.Empty;
            while (i > 0)
            {
                // Digits come out least significant first. For example, 53 = 1*52 + 1 gives "bb",
                // and 52 gives "ab".
                result += ShortCodeCharacters[i % BaseCount];
                i = i / BaseCount;
            }
            return result;
        }

        /// <summary>
        /// Gets the default URL.
        /// </summary>
        /// <param name="webApplicationInfo">Sharepoint web application.</param>
        /// <returns></returns>
        internal static string GetShortUrlBase(SPWebApplication webApplicationInfo)
        {
            // The web application's own ShortUrl wins over the farm-wide DefaultShortUrl. The
            // result is null when neither is set.
            string webAppShortUrl = (string)webApplicationInfo.Properties["ShortUrl"];
            if (!string.IsNullOrEmpty(webAppShortUrl))
            {
                return (string)webApplicationInfo.Properties["ShortUrl"];
            }
            SPAdministrationWebApplication _adminWebApp = SPAdministrationWebApplication.Local;
            string defaultWebAppShortUrl = (string)_adminWebApp.Properties["DefaultShortUrl"];
            if (!string.IsNullOrEmpty(defaultWebAppShortUrl))
            {
                return (string)_adminWebApp.Properties["DefaultShortUrl"];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Generates short url.
        /// </summary>
        /// <param name="longLink">Input url.</param>
        /// <param name="shortLink">Short Link,</param>
        /// <param name="OldUrl">Old Url .</param>
        /// <returns>Generated sort url</returns>
        internal static string CreateShortUrl(string longLink, string shortLink, string OldUrl)
        {
            string resultedUrl = "";
            string shortUrlBase="";
            if (string.IsNullOrEmpty(shortLink))
            {
                shortLink = ShortUrlManager.GenerateShortCode(longLink);
            }
            else
            {
                // Spaces are removed from a custom name, so "my link" becomes "mylink".
                shortLink = shortLink.Replace(" ","");
            }
            shortUrlBase = ShortUrlManager.GetShortUrlBase(SPContext.Current.Site.WebApplication);
            if (string.IsNullOrEmpty(shortUrlBase)) //no short url base is configured, so there is no address to make one under
            {
                return resultedUrl;
            }
            string shortUrl = shortUrlBase.TrimEnd('/') + "/" + shortLink;
            SPAdministrationWebApplication adminWebApp = SPAdministrationWebApplication.Local;
            SPSecurity.RunWithElevatedPrivileges(delegate() //using elevted privilegies
            {
                // All short URLs live in one SolleLia list in the root web of the first Central
                // Administration site collection. Every web application shares it.
                using (SPSite site = adminWebApp.Sites[0]) //getting sitecollection
                {
                    using (SPWeb rootSite = site.RootWeb) //getting rootweb
                    {
                        SPList list = rootSite.Lists["SolleLia"]; //getting list
                        // A taken short URL is accepted only when it is the entry being edited.
                        // Otherwise the result is an asterisk followed by OldUrl, which callers
                        // detect.
                        if ((SharePointExtensions.HasShortUrl(list, shortUrl)) && (shortUrl!=OldUrl)) //Check Url for duplicate in the list, return true if exists.
                        {
                            resultedUrl = "*" + OldUrl; //generate error
                            return;
                        }
                        if (string.IsNullOrEmpty(OldUrl)) //if need to add new url to the list
                        {
                            AddNewItem(longLink, shortUrl, list, rootSite);
                        }
                        else //if need to change existing url
                        {
                            ChangeItem(longLink, shortUrl, OldUrl, list, rootSite);
                        }
                        // Returned only after the list entry has been added or changed.
                        resultedUrl = shortUrl; //returns sourse url
                    }
                }
            });
            return resultedUrl;
        }

        /// <summary>
        /// Gets the current item URL.
        /// </summary>
        /// <param name="list">SharePoint list</param>
        /// <param name="itemId">Id of item.</param>
        /// <param name="pageUrl">url of page</param>
        /// <returns></returns>
        internal static string BuildItemUrl(SPList list, int itemId, string pageUrl)
        {
            SPListItem item = list.GetItemById(itemId);
            string currentUrl;
            // The document choice is the item's own URL and gets no ID parameter. Form pages get
            // ?ID=.
            if (pageUrl == item.Url)
            {
                currentUrl = SPContext.Current.Web.Url + "/" + pageUrl;
            }
            else
            {
                currentUrl = SPContext.Current.Web.Url + "/" + pageUrl + "?ID=" + itemId;
            }
            return currentUrl;
        }
    }
}
