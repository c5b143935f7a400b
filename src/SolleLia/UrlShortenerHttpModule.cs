/*
 * An HTTP module that checks every incoming request against the list kept in the Central
 * Administration site collection. When the full request URL matches exactly one stored ShortUrl,
 * it either redirects to the stored LongUrl or, for a "javascript:" value, writes a page that runs
 * that script. Requests that match nothing, or more than one entry, continue as normal.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security;

namespace SolleLia
{
    /// <summary>
    /// module with basic functionality
    /// </summary>
    public sealed class UrlShortenerHttpModule : IHttpModule
    {
        /// <summary>
        /// dispose method
        /// </summary>
        public void Dispose()
        {
        }
    
        /// <summary>
        /// inits the specified HTTP app.(implemented basic module method)
        /// </summary>
        /// <param name="httpApp">The HTTP app.</param>
        public void Init(HttpApplication httpApp)
        {
            // All the work happens at BeginRequest, before SharePoint handles the request.
            httpApp.BeginRequest += OnBeginRequest;
        }

        /// <summary>
        /// implemented OnBeginRequest method..
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">arguments.</param>
        private void OnBeginRequest(object sender, EventArgs e)
        {
            //gets context, and request url
            HttpContext context = HttpContext.Current;
            string requestUrl = context.Request.Url.ToString();
            // Requests to owssvr.dll are passed through without a lookup.
            if (requestUrl.ToLower().Contains("owssvr.dll"))
            {
                return;
            }
            if (requestUrl.Length > 1)
            {  
                
                // Elevation lets the lookup read the Central Administration list whatever the
                // caller's rights.
                SPSecurity.RunWithElevatedPrivileges(delegate()//using elevted privilegies here
                {
                    SPAdministrationWebApplication _adminWebApp = SPAdministrationWebApplication.Local;
                    using (SPSite site = _adminWebApp.Sites[0])
                    {
                        using (SPWeb rootSite = site.RootWeb)
                        {
                            if (SharePointExtensions.ListExists(rootSite, "SolleLia"))
                            {
                                SPList list = rootSite.Lists["SolleLia"];
                                SPQuery query = new SPQuery();
                                // SecurityElement.Escape keeps characters such as & or < in the
                                // URL from breaking the CAML query.
                                query.Query = "<Where><Eq><FieldRef Name='ShortUrl'/><Value Type='Text'>" + SecurityElement.Escape(requestUrl) + "</Value></Eq></Where>";
                                SPListItemCollection col = list.GetItems(query);
                                // Only a single match acts; zero or duplicate entries leave the
                                // request untouched.
                                if (col.Count == 1) //found an url, check javascript code
                                {
                                    SPListItem currentItem = col[0];
                                    string _longUrl = currentItem["LongUrl"].ToString();
                                    if (_longUrl.StartsWith("javascript:"))
                                    {
                                        // 11 is the length of "javascript:", so only the script
                                        // body after the prefix is kept.
                                        string command = _longUrl.Substring(11, _longUrl.Length - 11);
                                        context.Response.Clear();
                                        context.Response.Write("<html><script language=javascript>" + command + "</script></html>");
                                        // End stops the request, so SharePoint never handles the
                                        // short address.
                                        context.Response.End();
                                    }
                                    else // if its not javascript - redirect
                                    {
                                        // Redirect sends the browser to the stored long URL and
                                        // ends the request.
                                        context.Response.Redirect(currentItem["LongUrl"].ToString());
                                    }
                                }
                            }
                        }
                    }
                });
            }
        }
    }
}
