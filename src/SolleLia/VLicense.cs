/*
 * Validates this type's license through the component-model LicenseManager and reports whether a
 * SecureLicense came back. The plain overload only returns that result. The Panel overload also
 * builds an HTML notice for the expired or trial case and writes it into a single reused div at
 * the top of the panel. Validation exceptions are logged to trace and counted as unlicensed.
 */
using System;
using System.ComponentModel;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.Licensing.Helpers;
using DeployLX.Licensing.Limits;

namespace SolleLia
{
    /// <summary>
    /// This attribute routes the LicenseManager.Validate calls below to SecureLicenseProvider.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseProvider))]
    public class VLicense
    {
        /// <summary>
        /// Returns true only when validation yields a SecureLicense, and never shows a message.
        /// </summary>
        public bool CheckLicense()
        {
            SecureLicense license = null;
            try
            {
                // The as cast turns any license object of another type into null, which counts as
                // unlicensed.
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception error)
            {
                PriradorTraceProvider.LogTrace(error.Message);
            }
            return (license != null);
        }

        readonly string productName = "SolleLia";
        readonly string attentionIcon = "~/_layouts/images/Prirador.UrlShortener/attention.gif";
        /// <summary>
        /// The {0} in strTrial gets the remaining-time text and the {0} in strExpire gets
        /// productName. Both are HTML that goes into the panel without escaping.
        /// </summary>
        readonly string strTrial = "You are using Trial Version. It's valid within {0}. Please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
        readonly string strExpire = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information." +
                            "If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>." +
                            "<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";
        /// <summary>
        /// Same validation as the plain overload, but it also writes a notice into pan when pan is
        /// not null.
        /// </summary>
        public bool CheckLicense(Panel pan)
        {

            SecureLicense license = null;
            try
            {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception error)
            {
                PriradorTraceProvider.LogTrace(error.Message);
            }

            bool licensed = (license != null);
            string licmsg = String.Empty;
            if (licensed == false)
            {
                licmsg = String.Format(this.strExpire, productName);
                licensed = false;
            }
            else
            {
                // An activated or full license returns here, before the panel is touched, so no
                // notice is written or updated.
                if (license.IsActivated == true || license.Full_Version == true)
                {return true;}
                // A valid license with no trial limit leaves licmsg empty, yet the notice box
                // below is still rendered with no text.
                if (license.HasTrialLimit == true)
                {
                    TimeSpan ts = license.GetUsageInfo().EvaluationExpires;
                    string remainingTime;
                    // Whole days take priority over hours. For example, 2 days 5 hours gives "2
                    // days", and 0 days 7 hours gives "7 hours".
                    remainingTime = ts.Days != 0 ? ts.Days + " days" : ts.Hours + (" hours");
                    string evaluationExpires = remainingTime;
                    licmsg = String.Format(this.strTrial, evaluationExpires);
                }
            }

            // Display license
            if (pan != null)
            {
                HtmlGenericControl link = null;
                // Reusing the existing divLicense means repeated calls on the same panel replace
                // one notice instead of adding more. AddAt(0) puts it first among the panel's
                // controls.
                if (pan.FindControl("divLicense") == null)
                {
                    link = new HtmlGenericControl("div");
                    link.ID = "divLicense";
                    pan.Controls.AddAt(0, link);
                }
                else
                {
                    link = pan.FindControl("divLicense") as HtmlGenericControl;
                }
                // {0} is the message and {1} is the attention icon, resolved from its app-relative
                // path for the current page.
                link.InnerHtml =
                    string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",licmsg, pan.Page.ResolveUrl(attentionIcon));
            }

            // Reaching this line means there is either a trial license (true) or a failed
            // validation (false).
            return licensed;
        }

    }
}
