/*
 * Creates a list on the root web of the first site collection in the farm's Central Administration
 * web application when the feature activates, and deletes it when the feature deactivates.
 * Activation rebuilds the list each time: any existing list and its items are removed before a
 * fresh list with two URL columns is created.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SolleLia.Features.SolleLiaFarm
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("3686ee2c-a1e3-40f2-854d-6296c9145c31")]
    public class SolleLiaFarmEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Set when the receiver is constructed; both handlers take Sites[0] from it, so they work
        /// on the same site collection.
        /// </summary>
        private SPAdministrationWebApplication _adminWebApp = SPAdministrationWebApplication.Local;
        /// <summary>
        /// The same title is used to find, create and delete the list, so activation and
        /// deactivation act on one list.
        /// </summary>
        private string _listName = "SolleLia";


        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            using (SPSite spSite = _adminWebApp.Sites[0])
            {
                using (SPWeb spWeb = spSite.RootWeb)
                {
                    //check and delete custom list if exists
                    if (SharePointExtensions.ListExists(spWeb, _listName))
                    {
                        // Deleting the existing list, items included, means every activation
                        // starts from an empty list with the current schema.
                        SPList list = spWeb.Lists[_listName];
                        list.Delete();
                        spWeb.Update();
                    }
                    //create only if not exists
                    if (!SharePointExtensions.ListExists(spWeb, _listName))
                    {
                        // Add returns the new list's ID, which is then used to fetch the list
                        // object for configuration.
                        Guid guidList = spWeb.Lists.Add(_listName, "SolleLiaDescription", SPListTemplateType.GenericList);
                        SPList newList = spWeb.Lists[guidList];
                        newList.EnableAttachments = false;
                        SPField fieldTitle = newList.Fields.GetField("Title");
                        // Hiding the built-in Title column keeps it out of the list's forms.
                        fieldTitle.Hidden = true;
                        fieldTitle.Update();
                        // The third argument makes each column required; Note is multi-line text,
                        // so long URLs fit.
                        newList.Fields.Add("ShortUrl", SPFieldType.Note, true);
                        newList.Fields.Add("LongUrl", SPFieldType.Note, true);
                        SPView defaultView = newList.DefaultView;
                        defaultView.ViewFields.Add("ShortUrl");
                        defaultView.ViewFields.Add("LongUrl");
                        // The view's column changes are saved by this call, apart from the list's
                        // own Update below.
                        defaultView.Update();
                        newList.Update();
                    }
                }
            }
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            using (SPSite spSite = _adminWebApp.Sites[0])
            {
                using (SPWeb spWeb = spSite.RootWeb)
                {
                    SPList list = spWeb.Lists[_listName];
                    list.Delete();
                    spWeb.Update();
                }
            }
        }
    }
}
