/*
 * Base class for Layouts application pages that holds an untyped license state and offers a static
 * license check run against a panel.
 */
namespace SolleLia
{
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint.WebControls;

    public class LicensePageBase : LayoutsPageBase
    {

        #region Fields

        private object licenseState;

        #endregion

        #region Properties

        internal object LicenseState
        {
            get
            {
                return licenseState;
            }

            set
            {
                licenseState = value;
            }
        }

        #endregion

        #region Supporting functions

        /// <summary>
        /// The result comes only from VLicense.CheckLicense on the given panel; the page and
        /// withAdd arguments do not change it.
        /// </summary>
        internal static bool CheckLicense(LicensePageBase page, Panel panel, bool withAdd)
        {
            var lic = new VLicense();
            return lic.CheckLicense(panel);
        }

        #endregion

    }
}
