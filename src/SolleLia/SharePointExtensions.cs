/*
 * SharePoint extension methods that check whether a list title, a web application URL or a
 * ShortUrl field value already exists.
 */
using System;
using System.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace SolleLia
{
  internal static class SharePointExtensions
  {
    internal static bool ListExists(this SPWeb targetWeb, string listName)
    {
      foreach (SPList list in targetWeb.Lists)
      {
        // The title match is exact and case-sensitive.
        if (list.Title.Equals(listName))
        {
          return true;
        }
      }

      return false;
    }

    internal static bool HasWebApplication(this SPWebService webService, string url)
    {
      foreach (SPWebApplication siteAgent in webService.WebApplications)
      {
        // Only the Default zone's response URI is compared, so URLs of other zones are not found.
        if (siteAgent.GetResponseUri(SPUrlZone.Default).Equals(url))
        {
          return true;
        }
      }

      return false;
    }

    internal static bool HasShortUrl(this SPList targetList, string itemShortUrl)
    {
      var query = new SPQuery();
      // The value is escaped so characters such as < or & cannot break the CAML query XML.
      query.Query = "<Where><Eq><FieldRef Name='ShortUrl'/><Value Type='Text'>" + SecurityElement.Escape(itemShortUrl) + "</Value></Eq></Where>";
      var targetItems = targetList.GetItems(query);

      if (targetItems.Count > 0)
      {
        return true;
      }

      return false;
    }
  }
}
