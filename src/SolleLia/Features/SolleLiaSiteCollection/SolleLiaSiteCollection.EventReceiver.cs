/*
 * Wires the URL shortener into a web application when the feature is activated. On the first
 * activation it stores the web application's default-zone address in Central Administration as the
 * farm-wide default short URL base. It then registers the redirect module in web.config, in both
 * the classic and the integrated pipeline sections, and applies the change across the farm.
 * Deactivation removes every web.config entry owned by "Prirador" and applies the change again.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Resources;
using System.Security;

namespace SolleLia.Features.SolleLiaSiteCollection
{
    [Guid("73713412-b361-4654-8977-4a7d2c78f97b")]
    public class SolleLiaSiteCollectionEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPAdministrationWebApplication adminWebApplication = SPAdministrationWebApplication.Local;
            // The cast assumes a web application scoped feature; any other parent throws before
            // anything is stored.
            SPWebApplication webApplication = (SPWebApplication)properties.Feature.Parent;
            // The default is only seeded once, so a value set later on the settings page is never
            // overwritten by a reactivation.
            if (!adminWebApplication.Properties.ContainsKey("DefaultShortUrl"))
            {
                string defaultShortUrl = webApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
                if (defaultShortUrl.EndsWith("/"))
                {
                    defaultShortUrl = defaultShortUrl.TrimEnd('/');
                }
                adminWebApplication.Properties.Add("DefaultShortUrl", defaultShortUrl);
                adminWebApplication.Update();
            }
            try 
            {
                // EnsureChildNode with the name "add[@name='SolleLiaModule']" makes a reactivation
                // find the existing entry instead of adding a second one.
                webApplication.WebConfigModifications.Add(
                    CreateModification("add[@name='SolleLiaModule']", "configuration/system.web/httpModules",
                    string.Format("<add name='SolleLiaModule' type='{0}' />", typeof(UrlShortenerHttpModule).AssemblyQualifiedName)));

                // The same entry is added under system.webServer/modules, which IIS reads in
                // integrated pipeline mode.
                webApplication.WebConfigModifications.Add(
                    CreateModification("add[@name='SolleLiaModule']", "configuration/system.webServer/modules",
                    string.Format("<add name='SolleLiaModule' type='{0}' />", typeof(UrlShortenerHttpModule).AssemblyQualifiedName)));
                webApplication.Update();
                // The modifications are only stored by Update; ApplyWebConfigModifications writes
                // them into the web.config files.
                SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (Exception ex) {
                throw new SPException("Exception activating features: " + ex);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWebApplication webApplication = (SPWebApplication)properties.Feature.Parent;
                var priradorModifications = new System.Collections.Generic.List<SPWebConfigModification>();
                // The matches are collected first and removed in a second loop, because removing
                // items from a collection while it is being enumerated would break the
                // enumeration.
                foreach (SPWebConfigModification modification in webApplication.WebConfigModifications)
                {
                    // Entries are matched by owner, the same value CreateModification sets, so
                    // both module entries are removed together.
                    if (modification.Owner == "Prirador")
                    {
                        priradorModifications.Add(modification);
                    }
                }
                foreach (SPWebConfigModification mod in priradorModifications)
                {
                    webApplication.WebConfigModifications.Remove(mod);
                }
                webApplication.Update();
                SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (Exception ex) {
                throw new SPException("Exception deactivating feature: " + ex);
            }   
        }
        /// <summary>
        /// Builds one owned modification that ensures the given child node exists at the given
        /// XPath.
        /// </summary>
        protected SPWebConfigModification CreateModification(string name, string path, string value) 
        { 
            SPWebConfigModification modification = new SPWebConfigModification(name, path); 
            modification.Owner = "Prirador";
            modification.Value = value; 
            modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            return modification; 
        }
    }
}
