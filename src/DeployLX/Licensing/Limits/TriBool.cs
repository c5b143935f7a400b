/*
 * Models a three-state flag (Default, Yes, No) as a serializable value type, where Default means
 * no value has been set. Implicit conversions let it mix with bool, int and TriBoolValue.
 * TriBoolConverter lets property grids offer the three standard values and lets designer code
 * serialization recreate a value through the TriBoolValue constructor. A value is read either by
 * conversion to bool, which throws when unset, or by ValueOr, which falls back to a value the
 * caller gives.
 */
namespace DeployLX.Licensing.Limits
{
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using System.Runtime.CompilerServices;

	[Serializable, TypeConverter(typeof(TriBoolConverter))]
	internal struct TriBool : IFormattable, IComparable
	{
		public const TriBoolValue No = TriBoolValue.No;
		public const TriBoolValue Yes = TriBoolValue.Yes;
		public const TriBoolValue Default = TriBoolValue.Default;
		
		// Fields
		private TriBoolValue _value;

		// Methods
		public TriBool(TriBoolValue value)
		{
			_value = value;
		}

		public TriBool(bool value)
		{
			_value = value ? TriBoolValue.Yes : TriBoolValue.No;
		}

		// Properties
		public TriBoolValue Value
		{
			get
			{
				return _value;
			}
			set
			{
				_value = value;
			}
		}


		public bool HasValue
		{
			get
			{
				return (_value != TriBoolValue.Default);
			}
		}
		// Methods
		public int CompareTo(object obj)
		{
			// obj must be a boxed TriBool. An unset value sorts before any set one, and two unset
			// values are equal. Set values compare by their TriBoolValue order.
			TriBool other = (TriBool)obj;
			if (!HasValue && !other.HasValue)
			{
				return 0;
			}
			if (!HasValue)
			{
				return -1;
			}
			if (!other.HasValue)
			{
				return 1;
			}
			return Value.CompareTo(other.Value);
		}

		public override string ToString()
		{
			return ToString("", CultureInfo.InvariantCulture);
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			// Format and provider are ignored, and the result is the TriBoolValue member name.
			return Value.ToString();
		}

		public bool ValueOr(bool defaultValue)
		{
			// Default yields the caller's fallback; for example, ValueOr(true) on an unset value
			// returns true.
			if (_value == TriBoolValue.Default)
			{
				return defaultValue;
			}
			return (_value == TriBoolValue.Yes);
		}

		// Operators
		public static bool operator ==(TriBool value, TriBool value2)
		{
			return value.Equals(value2);
		}

		public static bool operator <(TriBool value, TriBool value2)
		{
			return (value.CompareTo(value2) < 0);
		}

		public static bool operator >(TriBool value, TriBool value2)
		{
			return (value.CompareTo(value2) > 0);
		}

		public static bool operator !=(TriBool value, TriBool value2)
		{
			return !value.Equals(value2);
		}

		// Implicit Booleans
		public static implicit operator bool(TriBool value)
		{
			// Reading an unset value as bool throws SecureLicenseException instead of picking a
			// value. ValueOr is the way to read it with a fallback.
			if (!value.HasValue)
			{
				throw new SecureLicenseException("E_ValueNotSet");
			}
			return (value.Value == TriBoolValue.Yes);
		}

		public static implicit operator TriBool(bool value) 
		{
			return new TriBool(value ? TriBoolValue.Yes : TriBoolValue.No);
		}

		// Implicit Ints
		public static implicit operator TriBool(int value)
		{
			// Only 1 and 0 map to Yes and No. Any other number, such as 2 or -1, gives Default.
			if (value == 1)
			{
				return new TriBool(TriBoolValue.Yes);
			}
			if (value == 0)
			{
				return new TriBool(TriBoolValue.No);
			}
			return TriBoolValue.Default;
		}

		public static implicit operator int(TriBool value)
		{
			// Returns the underlying number of the stored TriBoolValue member.
			return (int)value.Value;
		}

		public static implicit operator TriBool(TriBoolValue value)
		{
			return new TriBool(value);
		}

		public static implicit operator TriBoolValue(TriBool value)
		{
			return value.Value;
		}

		// Parsing
		public static TriBool Parse(string text)
		{
			// Null or empty text means Default. Full words are matched ignoring case, such as
			// "yes" or "FALSE". The one-character forms D, T, Y, 1, F, N and 0 must match exactly,
			// so "y" throws InvalidCastException.
			if ((text == null) || (text.Length == 0))
			{
				return TriBoolValue.Default;
			}
			if ((string.Compare(text, "Default", true) == 0) || (text == "D"))
			{
				return TriBoolValue.Default;
			}
			if ((((string.Compare(text, "Yes", true) == 0) || (string.Compare(text, "True", true) == 0)) || ((text == "T") || (text == "1"))) || (text == "Y"))
			{
				return TriBoolValue.Yes;
			}
			if ((((string.Compare(text, "No", true) == 0) || (string.Compare(text, "False", true) == 0)) || ((text == "F") || (text == "0"))) || (text == "N"))
			{
				return TriBoolValue.No;
			}
			throw new InvalidCastException();
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			// Equality depends only on the stored TriBoolValue, and GetHashCode uses the same
			// field, so equal values hash alike.
			TriBool other = (TriBool)obj;
			return (_value == other.Value);
		}

		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}
	}

	internal sealed class TriBoolConverter : TypeConverter
	{
		// Methods
		public TriBoolConverter()
		{
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if ((sourceType == typeof(string)) || (sourceType == typeof(bool)) || (sourceType == typeof(TriBoolValue)))
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if ((((destinationType == typeof(string)) || (destinationType == typeof(bool))) || (destinationType == typeof(TriBoolValue))) || (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor)))
			{
				return true;
			}
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (text != null)
			{
				// Strings go through Enum.Parse on TriBoolValue, ignoring case, not through
				// TriBool.Parse. Only text that Enum.Parse accepts converts, and an unknown name
				// throws ArgumentException.
				return new TriBool((TriBoolValue)Enum.Parse(typeof(TriBoolValue), text, true));
			}
			if (value is bool)
			{
				return new TriBool((bool)value);
			}
			if (value is TriBoolValue)
			{
				return new TriBool((TriBoolValue)value);
			}
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == null)
			{
				throw new ArgumentNullException("destinationType");
			}
			if (destinationType == typeof(string))
			{
				if (value == null)
				{
					return null;
				}
				return ((TriBool)value).ToString(null, culture);
			}
			if (destinationType == typeof(bool))
			{
				// Converting an unset value to bool throws through the implicit bool operator.
				return (bool)((TriBool)value);
			}
			if (destinationType == typeof(TriBoolValue))
			{
				return ((TriBool)value).Value;
			}
			if (destinationType != typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
			{
				return base.ConvertTo(context, culture, value, destinationType);
			}
			// Describes the value as a call to the TriBool(TriBoolValue) constructor, which lets
			// designer code serialization recreate it.
			object[] args = new object[] { ((TriBool)value).Value };
			Type[] types = new Type[] { typeof(TriBoolValue) };
			System.Reflection.ConstructorInfo constructor = typeof(TriBool).GetConstructor(types);
			return new System.ComponentModel.Design.Serialization.InstanceDescriptor(constructor, args);
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			// Because the standard values are exclusive, editors are limited to these three,
			// listed in the order Default, Yes, No.
			TriBool[] values = new TriBool[3];
			values[0] = new TriBool(TriBoolValue.Default);
			values[1] = new TriBool(TriBoolValue.Yes);
			values[2] = new TriBool(TriBoolValue.No);
			return new TypeConverter.StandardValuesCollection(values);
		}
	}
}
