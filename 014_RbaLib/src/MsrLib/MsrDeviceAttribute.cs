/*
 * Describes named device properties for GetDeviceInfo-style queries. MsrDeviceAttributeType is an
 * immutable class-and-key descriptor, with predefined instances grouped into Device, Status and
 * Configuration classes. MsrDeviceAttribute carries a class, key, raw value and text form. Its
 * constructors funnel into the four-argument form, deriving the text through StringifyObject when
 * none is given.
 */
using System;
using System.Xml.Serialization;

namespace MsrLib
{
	/// <summary>
	/// Specifies the attribute of a device that should be returned from GetDeviceInfo
	/// </summary>
	[Serializable]
	public sealed class MsrDeviceAttributeType
	{
		/// <summary>
		/// Both fields are readonly, so a type instance never changes after construction and can be
		/// shared as a static.
		/// </summary>
		private readonly MsrDeviceAttributeClass _class;
		private readonly string _key;

		public MsrDeviceAttributeClass Class
		{
			get { return _class; }
		}

		public string Key
		{
			get { return _key; }
		}

		public MsrDeviceAttributeType(MsrDeviceAttributeClass cls, string key)
		{
			_class = cls;
			_key = key;
		}
	}

	/// <summary>
	/// Represents a data element that is part of a PaymentResult object
	/// </summary>
	[Serializable]
	public sealed class MsrDeviceAttribute
	{
		private MsrDeviceAttributeClass _class;
		private String _key;

		/// <summary>
		/// Standard device property string
		/// 
		/// Example responses:
		///		"852-3420-00-02-00-C1"
		///		"-82,-13,20"
		///		"1.09"
		/// </summary>
		private String _textvalue;

		/// <summary>
		/// Raw value, kept alongside the text form; the two are set independently and a caller may
		/// make them disagree.
		/// </summary>
		private Object _value;

		public MsrDeviceAttributeClass Class
		{
			get { return _class; }
			set { _class = value; }
		}

		public String Key
		{
			get { return _key; }
			set { _key = value; }
		}

		public String TextValue
		{
			get { return _textvalue; }
			set { _textvalue = value; }
		}

		public Object Value
		{
			get { return _value; }
			set { _value = value; }
		}

		#region Device Attribute Types

		/// <summary>
		/// Device-class keys: fixed identity, version and power properties.
		/// </summary>
		public static readonly MsrDeviceAttributeType ManufacturerId = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ManufacturerId");
		public static readonly MsrDeviceAttributeType ManufacturerName = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ManufacturerName");
		public static readonly MsrDeviceAttributeType ManufactureDate = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ManufactureDate");
		public static readonly MsrDeviceAttributeType ProductId = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ProductId");
		public static readonly MsrDeviceAttributeType ProductName = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ProductName");
		public static readonly MsrDeviceAttributeType SerialNumber = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "SerialNumber");
		public static readonly MsrDeviceAttributeType RamSize = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "RamSize");
		public static readonly MsrDeviceAttributeType RomSize = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "RomSize");
		public static readonly MsrDeviceAttributeType DigitizerVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "DigitizerVersion");
		public static readonly MsrDeviceAttributeType SecurityModuleVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "SecurityModuleVersion");
		public static readonly MsrDeviceAttributeType OsVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "OsVersion");
		public static readonly MsrDeviceAttributeType AppName = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "AppName");
		public static readonly MsrDeviceAttributeType AppVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "AppVersion");
		public static readonly MsrDeviceAttributeType TdaVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "TdaVersion");
		public static readonly MsrDeviceAttributeType EftlVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "EftlVersion");
		public static readonly MsrDeviceAttributeType EftpVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "EftpVersion");
		public static readonly MsrDeviceAttributeType BatteryLevel = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "BatteryLevel");
		public static readonly MsrDeviceAttributeType BatteryStatus = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "BatteryStatus");

		/// <summary>
		/// Status-class keys: counters and live state.
		/// </summary>
		public static readonly MsrDeviceAttributeType SwipeCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "SwipeCount");
		public static readonly MsrDeviceAttributeType Track1FailCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "Track1FailCount");
		public static readonly MsrDeviceAttributeType Track2FailCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "Track2FailCount");
		public static readonly MsrDeviceAttributeType Track3FailCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "Track3FailCount");
		public static readonly MsrDeviceAttributeType SignatureTotalCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "SignatureTotalCount");
		public static readonly MsrDeviceAttributeType RebootCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "RebootCount");
		public static readonly MsrDeviceAttributeType PenStatus = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "PenStatus");


		/// <summary>
		/// The only predefined Configuration-class key.
		/// </summary>
		public static readonly MsrDeviceAttributeType EmvEnabled = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Configuration, "EmvEnabled");
		#endregion

		/// <summary>
		/// Builds a throwaway type for keys outside the predefined list; the text form comes from
		/// StringifyObject with no format provider.
		/// </summary>
		public static MsrDeviceAttribute CreateDynamicAttribute(MsrDeviceAttributeClass attributeClass, String name, Object value)
		{
			return new MsrDeviceAttribute(new MsrDeviceAttributeType(attributeClass, name), value);
		}

		/// <summary>
		/// Leaves every field at its default; the public setters fill them in.
		/// </summary>
		public MsrDeviceAttribute()
		{
		}

		public MsrDeviceAttribute(MsrDeviceAttributeType attrtype, Object value)
			: this(attrtype.Class, attrtype.Key, value)
		{
		}

		public MsrDeviceAttribute(IFormatProvider fp, MsrDeviceAttributeType attrtype, Object value)
			: this(fp, attrtype.Class, attrtype.Key, value)
		{
		}

		public MsrDeviceAttribute(MsrDeviceAttributeType attrtype, Object value, string textvalue)
			: this(attrtype.Class, attrtype.Key, value, textvalue)
		{
		}

		/// <summary>
		/// Null gives "(null)" and strings pass through unchanged. Anything else goes through
		/// Convert.ToString with the given provider, and a throwing conversion gives "[Conversion
		/// error]".
		/// </summary>
		static private string StringifyObject(object x, IFormatProvider fp)
		{
			if (x == null)
			{
				return "(null)";				
			}
			if (x is string)
			{
				return (string) x;
			}

			try
			{
				return Convert.ToString(x, fp);
			}
			catch
			{
				return "[Conversion error]";
			}
		}

		/// <summary>
		/// With a null provider, culture-sensitive values such as numbers format using the current
		/// culture.
		/// </summary>
		public MsrDeviceAttribute(MsrDeviceAttributeClass cls, String key, Object value)
			: this(cls, key, value, StringifyObject(value,null))
		{
		}

		public MsrDeviceAttribute(IFormatProvider fp, MsrDeviceAttributeClass cls, String key, Object value)
			: this(cls, key, value, StringifyObject(value,fp))
		{
		}

		/// <summary>
		/// Chosen for string and null-literal arguments. The value doubles as its own text, so a
		/// null here leaves TextValue null rather than "(null)".
		/// </summary>
		public MsrDeviceAttribute(MsrDeviceAttributeClass cls, String key, String value)
			: this(cls, key, (object)value, value)
		{

		}

		/// <summary>
		/// Every constructor ends here. The properties are assigned without checks, so null keys
		/// and values are accepted.
		/// </summary>
		public MsrDeviceAttribute(MsrDeviceAttributeClass cls, String key, Object value, String textvalue)
		{
			Class = cls;
			Key = key;
			Value = value;
			TextValue = textvalue;
		}

		public override string ToString()
		{
			// Shows TextValue, not Value; the doubled braces produce literal braces, e.g. "{ Class
			// = Device, Key = ProductName, Value = x }".
			return String.Format("{{ Class = {0}, Key = {1}, Value = {2} }}", Class, Key, TextValue);
		}
	}
}
