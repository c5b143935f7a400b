using System;
using System.ComponentModel;
using System.Security.Permissions;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	[Serializable]
	internal abstract class SuperFormLimit : Limit
	{
		string _customForm;

		protected SuperFormLimit()
		{
		}

		/// <summary>
		/// Gets or sets a form used for the user interface
		/// </summary>
		public string CustomForm
		{
			get { return _customForm; }
			set
			{
				this.EnsureWritable();
				
				// The change event is raised only when the value actually differs. Setting null is
				// allowed and leaves "customForm" out of the XML.
				if (_customForm != value)
				{
					_customForm = value;
					this.RaisePropertyChanged("CustomForm");
				}
			}
		}

		/// <summary>
		/// Gets whether the form has been shown to the user (this is not foolproof).
		/// </summary>
		[Browsable(false)]
		public bool FormShown
		{
			get
			{
				if (this.License == null)
					return false;
				// The flag is stored in the license data, keyed by the qualified id, not on the
				// limit. Example key: "<LicenseId>.<LimitId>.FormShown". Without a license it
				// reads false, and writes are dropped.
				object o = this.License.SessionStore[this.QualifiedLimitId + ".FormShown"];
				return o != null && (bool)o == true;
			}
			set
			{
				if (this.License != null)
				{
					this.License.SessionStore[this.QualifiedLimitId + ".FormShown"] = value;
				}
			}
		}

		#region ISecureLicenseable Members

		/// <summary>
		/// Save form information to a XML location specified.
		/// </summary>
		protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseXml signing)
		{
			if (_customForm != null)
				writer.WriteAttributeString("customForm", _customForm);
			return true;
		}

		protected override bool ReadFromXml(System.Xml.XmlReader reader)
		{
			// A missing attribute resets the form to null, so reading always replaces any earlier
			// value.
			_customForm = reader.GetAttribute("customForm");
			return true;
		}


		#endregion
	}
}
