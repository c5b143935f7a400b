// Stand-in for the SharePoint server object model (Microsoft.SharePoint.WebControls), written from
// this project's callers in src/: the layouts page base, CSS registration and the web application
// selector, over the in-memory farm of Administration.cs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
	public class LayoutsPageBase : Page
	{
	}

	public class CssRegistration : WebControl
	{
		private const string ItemsKey = "Microsoft.SharePoint.WebControls.CssRegistration";

		/// <summary>Remembers the style sheet name for the current request's page; nothing is rendered.</summary>
		public static void Register(string name)
		{
			HttpContext context = HttpContext.Current;
			if (context == null)
			{
				return;
			}
			List<string> names = context.Items[ItemsKey] as List<string>;
			if (names == null)
			{
				names = new List<string>();
				context.Items[ItemsKey] = names;
			}
			if (!names.Contains(name))
			{
				names.Add(name);
			}
		}
	}

	/// <summary>A drop-down list of the farm's content web applications.</summary>
	public class WebApplicationSelector : Control, IPostBackDataHandler
	{
		/// <summary>The Id (Guid text) of the selected web application; by default the first one's.</summary>
		public string CurrentId
		{
			get
			{
				string id = ViewState["CurrentId"] as string;
				if (!string.IsNullOrEmpty(id))
				{
					return id;
				}
				foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
				{
					return webApplication.Id.ToString();
				}
				return null;
			}
			set
			{
				ViewState["CurrentId"] = value;
			}
		}

		/// <summary>The selected web application (looked up by CurrentId in the farm), or null.</summary>
		public SPWebApplication CurrentItem
		{
			get
			{
				string id = CurrentId;
				if (string.IsNullOrEmpty(id))
				{
					return null;
				}
				foreach (SPWebApplication webApplication in SPFarm.Local.AllWebApplications())
				{
					if (webApplication.Id.ToString() == id)
					{
						return webApplication;
					}
				}
				return null;
			}
		}

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			string posted = postCollection[postDataKey];
			if (string.IsNullOrEmpty(posted) || posted == CurrentId)
			{
				return false;
			}
			CurrentId = posted;
			return true;
		}

		public void RaisePostDataChangedEvent()
		{
		}

		protected override void Render(HtmlTextWriter writer)
		{
			string current = CurrentId;
			writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			writer.RenderBeginTag(HtmlTextWriterTag.Select);
			foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
			{
				string id = webApplication.Id.ToString();
				writer.AddAttribute(HtmlTextWriterAttribute.Value, id);
				if (id == current)
				{
					writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
				}
				writer.RenderBeginTag(HtmlTextWriterTag.Option);
				writer.WriteEncodedText(webApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri);
				writer.RenderEndTag();
			}
			writer.RenderEndTag();
		}
	}
}
