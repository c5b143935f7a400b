/*
 * Holds one registration field definition: a name, display name, field type and custom type name.
 * Every setter first refuses changes once IChange.MakeReadOnly has run, then raises Changed with
 * the property's name only when the new value differs from the stored one. ToString shows the
 * display name with the name, or the name alone, and falls back to the default text when both are
 * null.
 */
using System;

namespace DeployLX.Licensing.Limits
{
	[Serializable()]
	sealed class CustomRegistrationField : IChange
	{
		bool _isReadOnly;
		/// <summary>
		/// Backing delegate for Changed; it is null until a handler is added, which is why
		/// OnChanged tests it before invoking.
		/// </summary>
		LicenseEventHandler changed;
		string _name;
		string _displayName;
		LicenseFeatureLevel _fieldType;
		string _customTypeName;

		public event LicenseEventHandler Changed
		{
			add { changed = (LicenseEventHandler)Delegate.Combine(changed, value); }
			remove { changed = (LicenseEventHandler)Delegate.Remove(changed, value); }
		}

		void OnChanged(ComponentChangedArgs args)
		{
			if (changed != null)
				changed(this, args);
		}

		public CustomRegistrationField() { }

		public CustomRegistrationField(string fieldName, string displayName, LicenseFeatureLevel type, string customType)
		{
			_name = fieldName;
			_displayName = displayName;
			_fieldType = type;
			_customTypeName = customType;
		}

		public string Name
		{
			get { return _name; }
			set
			{
				CheckReadOnly();
				// String inequality here is an ordinal comparison, so a change in letter case
				// alone still counts as a change and raises Changed.
				if (_name != value)
				{
					_name = value;
					OnChanged(new ComponentChangedArgs("Name", this));
				}
			}
		}

		public string DisplayName
		{
			get { return _displayName; }
			set
			{
				CheckReadOnly();
				if (_displayName != value)
				{
					_displayName = value;
					OnChanged(new ComponentChangedArgs("DisplayName", this));
				}
			}
		}

		public LicenseFeatureLevel FieldType
		{
			get { return _fieldType; }
			set
			{
				CheckReadOnly();
				if (_fieldType != value)
				{
					_fieldType = value;
					OnChanged(new ComponentChangedArgs("FieldType", this));
				}
			}
		}

		public string CustomTypeName
		{
			get { return _customTypeName; }
			set
			{
				CheckReadOnly();
				if (_customTypeName != value)
				{
					_customTypeName = value;
					OnChanged(new ComponentChangedArgs("CustomTypeName", this));
				}
			}
		}

		public override string ToString()
		{
			if (_displayName != null)
			{
				// Display name "Email Address" with name "email" gives "Email Address (email)"; a
				// null name still takes this branch and leaves the parentheses empty.
				return String.Format("{0} ({1})", _displayName, _name);
			}
			if (_name != null)
			{
				return _name;
			}
			return base.ToString();
		}

		void IChange.MakeReadOnly()
		{
			_isReadOnly = true;
		}

		void CheckReadOnly()
		{
			// Once the flag is set there is no way back to writable, so every later setter call
			// throws with the "E_LicenseReadOnly" key.
			if (_isReadOnly)
				throw new SecureLicenseException("E_LicenseReadOnly");
		}
	}
}
