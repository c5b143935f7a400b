/*
 * Holds the settings for a blurred shadow (two offsets, colour, 0–255 opacity, blur size and
 * visibility) and writes them to and reads them from a compact "Shadow" XML element. Every
 * property setter raises Changed so an owner can react to edits. ResetToDefaults and ReadXml
 * assign the fields directly and raise nothing. The defaults (offsets 1, black, opacity 64, size
 * 3, visible) are repeated in the DefaultValue attributes, ResetToDefaults, HasNonDefaultValues,
 * WriteXml and ReadXml, so changing one default means changing all five to keep round-trips and
 * designer serialization in step.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Xml;
namespace DeployLX.Licensing.Limits
{
	[Serializable]
	[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	internal sealed class DropShadow
	{
		private bool _visible;
		private int _offsetY;
		private int _offsetX;
		private Color _color;
		private int _opacity;
		private int _size;
		/// <summary>
		/// Raised after a property setter stores its value, even when the new value equals the old
		/// one.
		/// </summary>
		public event EventHandler Changed;
		private void OnChanged(EventArgs e)
		{
			if (Changed!=null)
			{
				Changed(this, e);
			}
		}
		public DropShadow() : base()
		{
			this.ResetToDefaults();
		}
		/// <summary>
		/// Copies through the public setters, so the Opacity range check applies and Changed fires,
		/// though a new instance has no handlers attached yet.
		/// </summary>
		public DropShadow(DropShadow source)
		{
			this.OffsetX = source.OffsetX;
			this.ShadowColor = source.ShadowColor;
			this.OffsetY = source.OffsetY;
			this.Opacity = source.Opacity;
			this.Size = source.Size;
			this.Visible = source.Visible;
		}
		[System.ComponentModel.NotifyParentProperty(true)]
		[System.ComponentModel.Description("Indicates if the drop shadow is visible.")]
		[System.ComponentModel.DefaultValue(true)]
		public bool Visible
		{
			get
			{
				return _visible;
			}
			set
			{
				_visible = value;
				OnChanged(EventArgs.Empty);
			}
		}
		[System.ComponentModel.Description("Offset in the Y direction to move the shadow from the original object.")]
		[System.ComponentModel.NotifyParentProperty(true)]
		[System.ComponentModel.Category("Appearance")]
		[System.ComponentModel.DefaultValue(1)]
		public int OffsetY
		{
			get
			{
				return _offsetY;
			}
			set
			{
				_offsetY = value;
				OnChanged(EventArgs.Empty);
			}
		}
		[System.ComponentModel.Category("Appearance")]
		[System.ComponentModel.NotifyParentProperty(true)]
		[System.ComponentModel.DefaultValue(1)]
		[System.ComponentModel.Description("Offset in the X direction to move the shadow from the original object.")]
		public int OffsetX
		{
			get
			{
				return _offsetX;
			}
			set
			{
				_offsetX = value;
				OnChanged(EventArgs.Empty);
			}
		}
		[System.ComponentModel.DefaultValue(typeof(Color), "Black")]
		[System.ComponentModel.Category("Appearance")]
		[System.ComponentModel.Description("Color of the shadow.")]
		[System.ComponentModel.NotifyParentProperty(true)]
		public Color ShadowColor
		{
			get
			{
				return _color;
			}
			set
			{
				_color = value;
				OnChanged(EventArgs.Empty);
			}
		}
		[System.ComponentModel.NotifyParentProperty(true)]
		[System.ComponentModel.Category("Appearance")]
		[System.ComponentModel.DefaultValue(64)]
		[System.ComponentModel.Description("The opacity of the shadow from 0 - 255.")]
		public int Opacity
		{
			get
			{
				return _opacity;
			}
			set
			{
				// Accepts 0 through 255 inclusive; -1 or 256 throws, keeps the old value and
				// raises no Changed.
				if (value<0||value>255)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				_opacity = value;
				OnChanged(EventArgs.Empty);
			}
		}
		[System.ComponentModel.Description("The size of the blur applied to the shadow.")]
		[System.ComponentModel.DefaultValue(3)]
		[System.ComponentModel.NotifyParentProperty(true)]
		[System.ComponentModel.Category("Appearance")]
		public int Size
		{
			get
			{
				return _size;
			}
			set
			{
				_size = value;
				OnChanged(EventArgs.Empty);
			}
		}
		public override string ToString()
		{
			return "";
		}
		/// <summary>
		/// Writes nothing when every value is default, so an absent element means defaults.
		/// Otherwise it writes one "Shadow" element carrying only the attributes that differ.
		/// Always returns true.
		/// </summary>
		public bool WriteXml(XmlWriter writer, LicenseXml signing)
		{
			ArgumentGuard.NotNull(writer, "writer");
			if (!HasNonDefaultValues())
			{
				return true;
			}
			writer.WriteStartElement("Shadow");
			if (_offsetX != 1)
			{
				writer.WriteAttributeString("ox", XmlConvert.ToString(_offsetX));
			}
			if (_offsetY != 1)
			{
				writer.WriteAttributeString("oy", XmlConvert.ToString(_offsetY));
			}
			if (_color != Color.Black)
			{
				writer.WriteAttributeString("c", ImageEffects.ColorToHex(_color));
			}
			if (_opacity != 64)
			{
				writer.WriteAttributeString("o", XmlConvert.ToString(_opacity));
			}
			if (_size != 3)
			{
				writer.WriteAttributeString("s", XmlConvert.ToString(_size));
			}
			// XmlConvert writes false as "false", the exact string ReadXml compares against.
			if (!_visible)
			{
				writer.WriteAttributeString("v", XmlConvert.ToString(_visible));
			}
			writer.WriteEndElement();
			return true;
		}
		/// <summary>
		/// Expects the reader positioned on the element; if its name is not "Shadow" it returns
		/// false and every field is left unchanged. Only attributes are read, so moving the reader
		/// is left to the caller. Fields are set directly, so Changed is not raised.
		/// </summary>
		public bool ReadXml(XmlReader reader)
		{
			ArgumentGuard.NotNull(reader, "reader");
			if (reader.Name!="Shadow")
			{
				return false;
			}
			string value = reader.GetAttribute("ox");
			// A missing attribute resets its field to the default rather than keeping the current
			// value, mirroring WriteXml's omission of defaults; e.g. an element with only ox="4"
			// gives offsets 4 and 1, black, 64, 3 and visible.
			if (value!=null)
			{
				_offsetX = LicenseChecker.ParseInt32(value);
			}
			else
			{
				_offsetX = 1;
			}
			value = reader.GetAttribute("oy");
			if (value!=null)
			{
				_offsetY = LicenseChecker.ParseInt32(value);
			}
			else
			{
				_offsetY = 1;
			}
			value = reader.GetAttribute("c");
			if (value!=null)
			{
				_color = ImageEffects.ParseColor(value);
			}
			else
			{
				_color = Color.Black;
			}
			value = reader.GetAttribute("o");
			if (value!=null)
			{
				_opacity = LicenseChecker.ParseInt32(value);
			}
			else
			{
				_opacity = 64;
			}
			value = reader.GetAttribute("s");
			if (value!=null)
			{
				_size = LicenseChecker.ParseInt32(value);
			}
			else
			{
				_size = 3;
			}
			// Any value other than exactly "false", such as "False" or "0", or no attribute at
			// all, makes the shadow visible.
			_visible = reader.GetAttribute("v")!="false";
			return true;
		}
		/// <summary>
		/// Decides whether WriteXml emits an element; true as soon as any of the six fields differs
		/// from its default.
		/// </summary>
		public bool HasNonDefaultValues()
		{
			if (_offsetY != 1 || _offsetX != 1 || _color!=Color.Black || _opacity!=64 || _size!=3 || !_visible)
			{
				return true;
			}
			return false;
		}
		public void ResetToDefaults()
		{
			_opacity = 64;
			_offsetX = 1;
			_offsetY = 1;
			_color = Color.Black;
			_size = 3;
			_visible = true;
		}
	}
}
