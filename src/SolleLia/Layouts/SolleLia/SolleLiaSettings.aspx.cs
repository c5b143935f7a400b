/*
 * Central Administration page that picks a web application and stores two addresses: that
 * application's ShortUrl and the farm-wide DefaultShortUrl. Both must belong to existing web
 * applications. Saving deactivates a feature with a fixed ID on the web applications behind the
 * old values, replaces the stored properties, and activates the feature on the new ones.
 * OnLoadComplete fills the boxes from the stored values unless the last save failed.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using SolleLia;

namespace SolleLia.Layouts.SolleLia
{
    public class SolleLiaSettings : LicensePageBase
    {
        /// <summary>
        /// Set while a save fails validation, so that OnLoadComplete, which runs after the click
        /// handler, leaves the user's input and the error in place.
        /// </summary>
        private bool _isInited = false;
        private bool _isLicenseValidate;

        protected Panel HidePanel;
        protected WebApplicationSelector WebAppSelector;
        protected TextBox ShortUrl;
        protected TextBox DefaultShortUrl;
        protected Literal LiteralErrorUrl;
        protected Button ButtonOk;
        protected Button ButtonCancel;

        protected override void OnInit(EventArgs e)
        {
            ButtonOk.Click += ButtonOk_OnClick;
            ButtonCancel.Click += ButtonCancel_OnClick;
            // The license is checked in OnInit, before the click handlers and OnLoadComplete run.
            _isLicenseValidate = CheckLicense(this, HidePanel, true);
            base.OnInit(e);
        }

        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            if (_isLicenseValidate)
            {
                if (!_isInited)
                {
                    // An App parameter, as sent from the short URL page, preselects its web
                    // application.
                    if (!string.IsNullOrEmpty(Request.QueryString["App"]))
                    {
                        SetCurrentEntry(Request.QueryString["App"]);
                    }

                    // Stored values then override the App prefill wherever they exist.
                    SPWebApplication webApp = WebAppSelector.CurrentItem;
                    SPAdministrationWebApplication _adminWebApp = SPAdministrationWebApplication.Local;
                    if (webApp.Properties.ContainsKey("ShortUrl"))
                    {
                        ShortUrl.Text = (string)webApp.Properties["ShortUrl"];
                    }
                    if (_adminWebApp.Properties.ContainsKey("DefaultShortUrl"))
                    {
                        DefaultShortUrl.Text = (string)_adminWebApp.Properties["DefaultShortUrl"];
                    }
                }
            }
        }

        protected void ButtonOk_OnClick(object sender, EventArgs e)
        {
            SPWebService contentService = SPWebService.ContentService;
            _isInited = true;
            // Both addresses must resolve to a web application of the content service, or nothing
            // is changed.
            if (!SharePointExtensions.HasWebApplication(contentService, DefaultShortUrl.Text) || !SharePointExtensions.HasWebApplication(contentService, ShortUrl.Text))
            {
                LiteralErrorUrl.Visible = true;
                return;
            }
            _isInited = false;

            SPAdministrationWebApplication _adminWebApp = SPAdministrationWebApplication.Local;
            SPWebApplication currentWebApp = WebAppSelector.CurrentItem;
            string _defaultShortUrl = DefaultShortUrl.Text;
            string currentShortUrl = ShortUrl.Text;


            // The feature is removed from the web application behind the old default; any failure
            // is only logged, so the settings can still be replaced.
            if (_adminWebApp.Properties.ContainsKey("DefaultShortUrl"))
            {
                object _oldDefaultShortUrl = _adminWebApp.Properties["DefaultShortUrl"];
                SPWebApplication oldWebApplication = SPWebApplication.Lookup(new Uri((string)_oldDefaultShortUrl));
                try
                {
                     oldWebApplication.Features.Remove(new Guid("b7f72322-9730-4986-a75b-f46fc6b33bb5"), true);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex);
                }
                 _adminWebApp.Properties.Remove("DefaultShortUrl");
            }

            if (currentWebApp.Properties.ContainsKey("ShortUrl"))
            {
                object _oldShortUrl = currentWebApp.Properties["ShortUrl"];
                SPWebApplication OldShortWebApplication = SPWebApplication.Lookup(new Uri((string)_oldShortUrl));
                try
                {
                    OldShortWebApplication.Features.Remove(new Guid("b7f72322-9730-4986-a75b-f46fc6b33bb5"), true);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex);
                }
                currentWebApp.Properties.Remove("ShortUrl");
            }
            // The old keys have been removed above because Add on the properties table throws when
            // a key already exists.
            _adminWebApp.Properties.Add("DefaultShortUrl", _defaultShortUrl);
            currentWebApp.Properties.Add("ShortUrl", currentShortUrl);
            _adminWebApp.Update();
            currentWebApp.Update();

            SPWebApplication webAppDefaultShort = SPWebApplication.Lookup(new Uri(_defaultShortUrl));
            SPWebApplication webAppShort = SPWebApplication.Lookup(new Uri(currentShortUrl));
            string webAppDefaultShortUrl = webAppDefaultShort.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            string webAppShortUrl = webAppShort.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            webAppDefaultShort.Features.Add(new Guid("b7f72322-9730-4986-a75b-f46fc6b33bb5"), true);
            // The default-zone addresses are compared so that the feature is not activated twice
            // when both settings point to the same web application.
            if (webAppDefaultShortUrl != webAppShortUrl)
            {
                webAppShort.Features.Add(new Guid("b7f72322-9730-4986-a75b-f46fc6b33bb5"), true);  
            }
        }

        protected void ButtonCancel_OnClick(object sender, EventArgs e)
        {
            // Cancel returns to the Central Administration applications page.
            string url = SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri + "applications.aspx";
            Response.Redirect(url);
        }

        private void SetCurrentEntry(string url)
        {
            // Selects the web application that owns the given URL and uses that URL for both
            // settings.
            WebAppSelector.CurrentId = SPWebApplication.Lookup(new Uri(url)).Id.ToString();
            DefaultShortUrl.Text = url;
            ShortUrl.Text = url;
        }
    }
}
