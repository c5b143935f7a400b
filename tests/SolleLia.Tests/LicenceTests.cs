/*
 * Checks licence refusal with no valid licence in the farm. VLicense must report false and show
 * the expired message only once, and SecureLicenseProvider.Validate must refuse both when nothing
 * is stored and when an unsigned licence document is stored on the local server.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DeployLX.Licensing.Limits;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace SolleLia.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void CheckLicenseIsFalseAndShowsTheExpiredBoxOnce()
        {
            string shown = (string)SiteHost.Shared.Run(() =>
            {
                var licence = new VLicense();
                var page = new Page { AppRelativeVirtualPath = "~/_layouts/SolleLia/GenerateMenu.aspx" };
                var panel = new Panel();
                page.Controls.Add(panel);
                panel.Controls.Add(new Literal());
                // All three checks return false, so || runs each one; the first panel call inserts
                // the message box at index 0 and the second adds none, leaving 2 controls: the
                // box, then the Literal.
                bool licensed = licence.CheckLicense() || licence.CheckLicense(panel) || licence.CheckLicense(panel);
                return licensed + " " + panel.Controls.Count + " " + ((HtmlGenericControl)panel.Controls[0]).InnerHtml;
            });
            Assert.StartsWith("False 2 ", shown);
            Assert.Contains("Your License of SolleLia is expired.", shown);
        }

        /// <summary>
        /// A licence with registration values but no signature, which Validate must not accept.
        /// </summary>
        internal const string Document = "<LicenseFile><License version='3.0' licenseId='L1' keyName='Prirador'><SerialNumber prefix='SLL'/>"
            + "<RegistrationInfo><Value name='name' value='Ann'/><Value name='organization' value='Org'/><Value name='email' value='ann@example.org'/></RegistrationInfo>"
            + "</License></LicenseFile>";

        /// <summary>
        /// Flattens each validation record and its sub-records into one array of error codes.
        /// </summary>
        static string[] Codes(NoLicenseException error) =>
            error.Records.Cast<ValidationRecord>().SelectMany(r => new[] { r }.Concat(r.SubRecords.Cast<ValidationRecord>())).Select(r => r.ErrorCode).ToArray();

        [Fact]
        public void ValidateRefusesWhenNothingOrAnUnsignedDocumentIsStored()
        {
            Farm.New();
            // With nothing stored, Validate reports that no licence was found and never reaches a
            // validation attempt.
            var none = Assert.Throws<NoLicenseException>(() => SecureLicenseProvider.Validate(null, typeof(VLicense), null));
            Assert.Contains("E_NoLicensesFound", Codes(none));
            Assert.DoesNotContain("E_CouldNotValidate", Codes(none));

            // Storing the document in the local server's properties under the product tag makes
            // Validate find it and then fail validation.
            SPServer.Local.Properties[LicenseSettings2.GetProductTag()] = Document;
            var stored = Assert.Throws<NoLicenseException>(() => SecureLicenseProvider.Validate(null, typeof(VLicense), null));
            Assert.Contains("E_CouldNotValidate", Codes(stored));
        }
    }
}
