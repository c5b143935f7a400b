/*
 * Code-behind for the page that creates a short URL, either for an address passed as Source or for
 * a list item or document passed as List and ItemId. When no short URL base is configured, the
 * page replaces its panel with a link to the Central Administration settings page. Otherwise it
 * checks the license, and on the first load it stores a generated short URL straight away and
 * fills in the form. The OK button then updates that same stored entry, passing the shown result
 * as the old URL. Changing the form choice rebuilds the long URL and flags the client-side state.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using Prirador.Licensing;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Resources;

namespace SolleLia.Layouts.SolleLia
{
    public class GenerateMenu : LicensePageBase
    {
        private int _itemId;
        private string _longUrlText = string.Empty;
        private string _shortUrlText = string.Empty;
        private string _serviceUrl = string.Empty;
        /// <summary>
        /// Emitted as a startup script in OnPreRender; SelectedChanged sets it to 1.
        /// </summary>
        private string _jsCodeCurState = "var isOpen = 0;";
        SPList _currentList;
        SPListItem _currentListItem;
        /// <summary>
        /// Starts true so that OnPreRender registers no scripts unless OnLoad has found a
        /// configured base.
        /// </summary>
        private bool _isDisable = true;
        private bool _isLicenseValidate;

        protected Panel hidePanel;
        protected Label LabelResult;
        protected HyperLink HyperLinkLongUrl;
        protected TextBox txbLongUrl;
        protected Label LabelErrorUrl;
        protected TextBox txbCustomNameShortUrl;
        protected Label LabelExisting;
        protected HtmlGenericControl LinkTo;
        protected DropDownList ddlForms;
        protected Button ButtonOk;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ddlForms.SelectedIndexChanged += SelectedChanged;
            ButtonOk.Click += ButtonOk_Onclick;
        }

        protected override void OnLoad(EventArgs e)
        {
            // The page counts as disabled when neither the web application's ShortUrl nor the
            // farm's DefaultShortUrl is set, because GetShortUrlBase returns null in that case.
            _isDisable = string.IsNullOrEmpty(ShortUrlManager.GetShortUrlBase(SPContext.Current.Site.WebApplication));
            if (_isDisable)
            {
                hidePanel.Controls.Clear();
                SPUrlZone adminZone = SPContext.Current.Site.Zone;
                string adminUrl = SPAdministrationWebApplication.Local.GetResponseUri(adminZone).AbsoluteUri + "_admin/Prirador.UrlShortener/SolleLiaSettings.aspx";
                string serviceUrl = SPContext.Current.Site.WebApplication.GetResponseUri(adminZone).AbsoluteUri;
                // The App parameter carries this web application's URL, which the settings page
                // uses to preselect it and prefill both boxes.
                string message = "In order to use this application the systems administrator will need to configure in the <a href = '" + adminUrl + "?App=" + HttpUtility.UrlEncode(serviceUrl) + "'>SolleLia Settings</a> in the Sharepoint Central Adminstration website";
                System.Web.UI.LiteralControl content = new System.Web.UI.LiteralControl();
                content.Text = string.Format("<div><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:0px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", message);
                hidePanel.Controls.Add(content);
            }
            else
            {
                _isLicenseValidate = CheckLicense(this, hidePanel, true);
                if (_isLicenseValidate)
                {
                    string titleText = string.Empty;
                    string currentUrl = string.Empty;
                    // Without a List parameter, the page shortens the Source address and hides the
                    // form choice.
                    if (string.IsNullOrEmpty(Request.QueryString["List"]))
                    {
                        ddlForms.Visible = false;
                        currentUrl = Request.QueryString["Source"] ?? string.Empty;
                        // GenerateShortCode mixes in a new GUID, so it gives a different code on
                        // every call.
                        titleText = ShortUrlManager.GenerateShortCode(currentUrl);
                        if (!IsPostBack)
                        {
                            // The entry is saved to the list on the first load, and LabelResult
                            // keeps the resulting URL for ButtonOk_Onclick to pass as the old URL.
                            LabelResult.Text = ShortUrlManager.CreateShortUrl(currentUrl, titleText, null);
                        }
                    }
                    else
                    {
                        // A missing or non-numeric ItemId makes int.Parse throw.
                        _itemId = int.Parse(Request.QueryString["ItemId"]);
                        _currentList = SPContext.Current.Web.Lists[new Guid(Request.QueryString["List"])];
                        _currentListItem = _currentList.GetItemById(_itemId);
                        if (!IsPostBack)
                        {
                            LinkTo.Visible = true;
                            // An item without a file is a plain list item, so it offers the edit
                            // form; a document offers its own URL instead.
                            if (_currentListItem.File == null)
                            {
                                ddlForms.Items.Add(new System.Web.UI.WebControls.ListItem("Link to the Display Form", _currentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url));
                                ddlForms.Items.Add(new System.Web.UI.WebControls.ListItem("Link to the Edit Form", _currentList.Forms[PAGETYPE.PAGE_EDITFORM].Url));
                            }
                            else
                            {
                                ddlForms.Items.Add(new System.Web.UI.WebControls.ListItem("Link to the Display Form", _currentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url));
                                ddlForms.Items.Add(new System.Web.UI.WebControls.ListItem("Link to the document", _currentListItem.Url));
                            }
                            // The first entry, the display form, is selected by default, giving
                            // e.g. ".../Lists/Tasks/DispForm.aspx?ID=5".
                            currentUrl = ShortUrlManager.BuildItemUrl(_currentList, _itemId, ddlForms.SelectedValue);
                            titleText = ShortUrlManager.GenerateShortCode(currentUrl);
                            LabelResult.Text = ShortUrlManager.CreateShortUrl(currentUrl, titleText, null);
                        }
                    }
                    if (!IsPostBack)
                    {
                        // The link text is cut only for long addresses: a 30-character URL is
                        // shown whole, while a 60-character one shows its first 40 characters plus
                        // "...".
                        HyperLinkLongUrl.Text = HttpUtility.HtmlEncode(currentUrl.Length < 50 ? currentUrl : currentUrl.Substring(0, 40) + "...");
                        // Only a web, ftp or mail address becomes the link target; any other scheme, such as a script, is shown as text.
                        Uri longUri;
                        if (Uri.TryCreate(currentUrl, UriKind.Absolute, out longUri) && (longUri.Scheme == Uri.UriSchemeHttp || longUri.Scheme == Uri.UriSchemeHttps || longUri.Scheme == Uri.UriSchemeFtp || longUri.Scheme == Uri.UriSchemeMailto))
                        {
                            HyperLinkLongUrl.NavigateUrl = currentUrl;
                        }
                        txbLongUrl.Text = currentUrl;
                        txbCustomNameShortUrl.Text = titleText;
                    }
                }

            }
            base.OnLoad(e);
        }

        protected void ButtonOk_Onclick(object sender, EventArgs e)
        {
            if (IsValidUrl(txbLongUrl.Text))
            {
                // Passing LabelResult.Text as the old URL makes CreateShortUrl update the entry
                // that was saved on load, instead of adding another.
                _shortUrlText = ShortUrlManager.CreateShortUrl(txbLongUrl.Text, txbCustomNameShortUrl.Text, LabelResult.Text);
                if (string.IsNullOrEmpty(txbCustomNameShortUrl.Text))
                {
                    int pos = _shortUrlText.LastIndexOf('/') + 1;
                    int len = _shortUrlText.Length - pos;
                    txbCustomNameShortUrl.Text = _shortUrlText.Substring(pos, len);
                }
                // CreateShortUrl returns "*" plus the old URL when the requested short URL is
                // already taken, so the first character is stripped and the previous URL is shown
                // again.
                if (_shortUrlText.Contains("*"))
                {
                    LabelResult.Text = _shortUrlText.Substring(1, _shortUrlText.Length - 1);
                    LabelExisting.Visible = true;
                }
                else
                {
                    LabelResult.Text = _shortUrlText;
                }
            }
            else
            {
                LabelErrorUrl.Visible = true;
            }
        }

        protected void SelectedChanged(object sender, EventArgs e)
        {
            // This uses _currentList and _itemId, which OnLoad sets again on each postback in the
            // List branch.
            string currentUrl = ShortUrlManager.BuildItemUrl(_currentList, _itemId, ddlForms.SelectedValue);
            txbLongUrl.Text = currentUrl;
            _jsCodeCurState = "var isOpen = 1;";
        }

        private bool IsValidUrl(string url)
        {
            if (!string.IsNullOrEmpty(txbLongUrl.Text))
            {
                if ((url.Contains("http://") || url.Contains("https://") || url.Contains("ftp://") || url.Contains("mailto:") || url.Contains("javascript:")))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Styles and scripts are added only when the form is actually shown.
            if (!_isDisable && _isLicenseValidate)
            {
                CssRegistration.Register(ResolveClientUrl("/_layouts/Prirador.UrlShortener/scriptAndCss/prirador.urlshortener.css"));
                ScriptManager.RegisterStartupScript(this, this.GetType(), "currentState", _jsCodeCurState, true);
                ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "Prirador.UrlShortener.jqueryScript", ResolveClientUrl("/_layouts/Prirador.UrlShortener/scriptAndCss/jquery-1.7.min.js"));
                ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "Prirador.UrlShortener.script", ResolveClientUrl("/_layouts/Prirador.UrlShortener/scriptAndCss/prirador.urlshortener.js"));
            }
            base.OnPreRender(e);
        }
    }
}
