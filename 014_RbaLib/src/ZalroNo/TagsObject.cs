using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace ZalroNo
{
	#region TagsObject
	/// <summary>
	/// Keyed store of transaction data; each Element holds at most one value, kept as a string.
	/// </summary>
	public class TagsObject
	{
		public event UpdatedTagsEventHandler UpdatedTagsEvent;

		/// <summary>
		/// GetIntValue returns this when a tag is absent.
		/// </summary>
		public const int NotSet = -1;		// indicates bool or integer tags have not been set

		#region public enum Element
		// id's beginning with a 't' are Tags or Data Elements that will be read directly from the PINpad
		public enum Element
		{
			/// <summary>
			/// Engine-defined IDs start at 1 and count up; the t-prefixed members use their EMV tag
			/// numbers, and new engine IDs must not reach 0x4F.
			/// </summary>
			TXN_OUTCOME = 1,
			TXN_STATUS,
			TXN_CLASS,
			TXN_TYPE,
			ORIGINAL_TXN_TYPE,
			ORIGINAL_TXN_AMOUNT,
			CARD_ENTRY_METHOD,
			CARD_BRAND,
			CARDHOLDER_LANGUAGE,
			ACCOUNT_TYPE,
			FALLBACK,
			EMV_DATA_FLAG,
			CASHBACK_AMOUNT,
			TIP_AMOUNT,
			PIN_BLOCK,
			NEW_PIN_BLOCK,
			DUKPT_KSN,
			HOST_RESULT,
			HOST_RESPONSE_CODE,
			HOST_REVERSAL_TYPE,
			HOST_DOWNLOAD_REQUIRED,
			SIGNATURE_REQUIRED,
			PARTIAL_AUTHORIZATION,
			MERCHANT_DISPLAY_TEXT,
			CARDHOLDER_DISPLAY_TEXT,
			MERCHANT_RECEIPT_TEXT,
			CARDHOLDER_RECEIPT_TEXT,
			PINPAD_SERIAL_NUMBER,
			READER_SERIAL_NUMBER,
			PINPAD_SW_VERSION,
			READER_SW_VERSION,
			SIGNATURE_CAPTURE_FILE,
			AVS_ZIPCODE,
			AVS_ADDRESS,
			AVS_RESULT_CODE,
			CVV_DIGITS,
			CVV_PRESENCE,
			CVV_RESULT_CODE,
			HOST_CUSTOM,
			SECURE_PROMPT_ENTRY,
			CUSTOM_FORM_DATA,
			ORIGINAL_TXN_GUID,
			TERMINAL_BATCH_TOTALS,
			HOST_BATCH_TOTALS,
			t4F_AID					= 0x004F,
			t50_APP_LABEL			= 0x0050,
			t57_TRACK2_DATA			= 0x0057,
			t5A_APP_PAN				= 0x005A,
			t71_ISSUER_SCRIPT		= 0x0071,
			t72_ISSUER_SCRIPT		= 0x0072,
			t82_AIP					= 0x0082,
			t84_DEDICATED_FILENAME	= 0x0084,
			t89_APPROVAL_CODE		= 0x0089,
			t8A_AUTH_RESPONSE_CODE	= 0x008A,
			t91_ISSUER_AUTH_DATA	= 0x0091,
			t95_TVR					= 0x0095,
			t9A_TRANSACTION_DATE	= 0x009A,
			t9B_TSI					= 0x009B,
			t9C_EMV_TXN_TYPE		= 0x009C,
			t5F20_CARDHOLDER_NAME	= 0x5F20,
			t5F24_EXPIRY_DATE       = 0x5F24,
			t5F25_APP_EFFECT_DATE	= 0x5F25,
			t5F28_ISSUER_COUNTRY_CODE= 0x5F28,
			t5F2A_CURRENCY_CODE		= 0x5F2A,
			t5F30_SERVICE_CODE		= 0x5F30,
			t5F34_APP_PAN_SEQ_NUMBER= 0x5F34,
			t9F02_PRIMARY_AMOUNT	= 0x9F02,
			t9F03_SECONDARY_AMOUNT	= 0x9F03,
			t9F06_AID_TERMINAL		= 0x9F06,
			t9F08_ICC_APP_VERSION_NUMBER=0x9F08,
			t9F09_ICC_APP_VERSION_NUMBER=0x9F09,
			t9F0D_IAC_DEFAULT		= 0x9F0D,
			t9F0E_IAC_DENIAL		= 0x9F0E,
			t9F0F_IAC_ONLINE		= 0x9F0F,
			t9F10_ISSUER_APP_DATA	= 0x9F10,
			t9F11_ISSUER_CODETABLE	= 0x9F11,
			t9F12_APP_PREFERRED_NAME= 0x9F12,
			t9F1A_TERMINAL_COUNTRY_CODE = 0x9F1A,
			t9F1E_IFD_SERIAL_NUMBER = 0x9F1E,
			t9F21_TRANSACTION_TIME  = 0x9F21,
			t9F26_CRYPTOGRAM		= 0x9F26,
			t9F27_CRYPTO_INFO_DATA	= 0x9F27,
			t9F33_TERMINAL_CAPABILITIES = 0x9F33,
			t9F34_CVM				= 0x9F34,
			t9F35_TERMINAL_TYPE		= 0x9F35,
			t9F36_ATC				= 0x9F36,
			t9F37_UNPREDICTABLE_NUMBER=0x9F37,
			t9F39_POS_ENTRY_MODE	= 0x9F39,
			t9F41_TRANSACTION_SEQUENCE_COUNTER = 0x9F41,
			t9F5B_ISSUER_SCRIPT_RESULTS= 0x9F5B,
			t9F66_VISA_TTQ			= 0x9F66,
			t9F6E_PROPRIETARY_BRAND_DATA=0x9F6E,
			t9F7C_VISA_CUSTOMER_EXCLUSIVE_DATA = 0x9F7C,
			/// <summary>
			/// These keep the first values of 9F26 and 9F27; the numbers are only internal keys,
			/// picked apart from the real tag values.
			/// </summary>
			t9F26_1ST_CRYPTOGRAM	= 0x1A05E,
			t9F27_1ST_CRYPTO_INFO_DATA=0x1A05F
		}
		#endregion

		#region Tag (list of)
		public class TagItem
		{
			[XmlIgnore]
			public Element TagID;

			/// <summary>
			/// Serialized as a plain int, so stored XML depends on these numeric values staying the
			/// same.
			/// </summary>
			[XmlAttribute("ID")]
			public int ID
			{
				get { return (int) TagID; }
				set { TagID = (Element) value; }
			}

			[XmlAttribute("Val")]
			public string TagValue;

			public TagItem()
			{
			}
			public TagItem(Element id, string value)
			{
				this.TagID = id;
				this.TagValue = value;
			}
		}

		[XmlRoot("TagList")]
		public class BareBonesTagList
		{
			[XmlElement("Tag")]
			public List<TagItem> TagList { get; set; }
		}

		private List<TagsObject.TagItem> _tagList = new List<TagsObject.TagItem>();

		/// <summary>
		/// Starts status, outcome, entry method and brand at 0 so integer reads of them never
		/// return NotSet.
		/// </summary>
		public TagsObject()
		{
			// initialize list and some Elements at 0
			this._tagList.Clear();
			SetIntValue(TagsObject.Element.TXN_STATUS, 0);		// initial status
			SetIntValue(TagsObject.Element.TXN_OUTCOME, 0);		// initial outcome
			SetIntValue(TagsObject.Element.CARD_ENTRY_METHOD, 0);
			SetIntValue(TagsObject.Element.CARD_BRAND, 0);
		}

		/// <summary>
		/// store string tag in Tags Object
		/// </summary>
		public void SetStringValue(Element tagID, string tagValue)
		{
			// A null value is ignored and leaves any existing value alone.
			if (tagValue == null)
				return;
			TagItem item = GetTagItem(tagID);
			if (item == null)
			{
				TagItem newItem = new TagItem(tagID, tagValue);
				this._tagList.Add(newItem);
			}
			else
			{
				// if specific tags are being overwritten (9F26 and 9F27), store the previous value as a 1st one.
				if (tagID == Element.t9F26_CRYPTOGRAM &&
					(item = GetTagItem(Element.t9F26_CRYPTOGRAM)) is TagItem && tagValue != item.TagValue)		// only do this when the new value is different from the old value
				{
					TagItem firstItem = new TagItem(Element.t9F26_1ST_CRYPTOGRAM, GetStringValue(Element.t9F26_CRYPTOGRAM));		// save the previous value of this tag as a 1st one.
					this._tagList.Add(firstItem);
				}
				if (tagID == Element.t9F27_CRYPTO_INFO_DATA &&
					(item = GetTagItem(Element.t9F27_CRYPTO_INFO_DATA)) is TagItem && tagValue != item.TagValue)	// only do this when the new value is different from the old value
				{
					TagItem firstItem = new TagItem(Element.t9F27_1ST_CRYPTO_INFO_DATA, GetStringValue(Element.t9F27_CRYPTO_INFO_DATA));	// save the previous value of this tag as a 1st one.
					this._tagList.Add(firstItem);
				}
				// The item here is the looked-up item, or the same tag found again by the checks
				// above.
				item.TagValue = tagValue;
			}
			TriggerUpdatedTagsEvent();
		}

		/// <summary>
		/// retrieve string value out of Tags Object, return empty string if it has not been set
		/// </summary>
		public string GetStringValue(Element tagID)
		{
			TagItem item = GetTagItem(tagID);
			if (item != null)
				return item.TagValue;
			return "";
		}

		/// <summary>
		/// store integer in Tags Object
		/// </summary>
		public void SetIntValue(Element tagID, int tagValue)
		{
			SetStringValue(tagID, tagValue.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// retrieve integer out of Tags Object, return NotSet if it has not been set
		/// </summary>
		public int GetIntValue(Element tagID)
		{
			// Convert.ToInt32 throws FormatException if a string tag that is not numeric is read
			// as an integer.
			TagItem item = GetTagItem(tagID);
			if (item != null)
				return Convert.ToInt32(item.TagValue, CultureInfo.InvariantCulture);
			return NotSet;
		}

		/// <summary>
		///  store boolean in Tags Object
		/// </summary>
		public void SetBoolValue(Element tagID, bool tagValue)
		{
			if (tagValue)
				SetStringValue(tagID, "1");		// true
			else
				SetStringValue(tagID, "0");		// false
		}

		/// <summary>
		///  retrieve boolean out of Tags Object, return false if it has not been set
		/// </summary>
		public bool GetBoolValue(Element tagID)
		{
			TagItem item = GetTagItem(tagID);
			// Only "1" counts as true; any other stored text reads as false.
			if (item != null && item.TagValue == "1")
				return true;
			return false;
		}

		/// <summary>
		///  remove tag from object
		/// </summary>
		public void RemoveTag(TagsObject.Element tagID)
		{
			TagItem item = GetTagItem(tagID);
			if (item != null)
			{
				this._tagList.Remove(item);
				TriggerUpdatedTagsEvent();
			}
		}

		/// <summary>
		///  remove all tags from TagsObject
		/// </summary>
		public void RemoveAllTags()
		{
			this._tagList.Clear();
			TriggerUpdatedTagsEvent();
		}

		/// <summary>
		/// retrieves the tag list entry with the specifed id
		/// </summary>
		private TagItem GetTagItem(Element id)
		{
			// Returns the first match, or null when the tag has not been set.
			return this._tagList.Find(x => x.TagID == id);
		}

		/// <summary>
		/// event handler when tags list gets updated
		/// </summary>
		private void TriggerUpdatedTagsEvent()
		{
		}
		#endregion
	}
	#endregion
}
