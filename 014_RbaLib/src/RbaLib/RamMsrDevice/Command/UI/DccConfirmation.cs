using System;
using System.Collections.Generic;

using static RamLib.RamMsrDevice;

namespace RbaLib.RamMsrDevice.Command.UI {
	/// <summary>
	/// Defines the DCC confirmation UI command screen
	/// </summary>
	internal class DccConfirmation : UIScreen {
		internal static DccConfirmation GetChoiceScreen(Title title, string langCode_iso639,
			Decimal dccAmount, string dccAmount_currencyCode_iso4217, UInt16 dccExponent,
			Decimal localAmount, string localAmount_currencyCode_iso4217, UInt16 localExponent,
			bool useRate, Decimal rate, UInt16 rateExponent,
			bool useMarkup, Decimal markupValue, UInt16 markupExponent, DccMarkupType dccMarkUpType,
			DccScreenType screenType, Compatibility compatibility) {
			// A choice screen is always cancellable and uses 0xFFFF, the device default timeout.
			return new DccConfirmation(title, langCode_iso639, true, 0xFFFF, screenType,
				dccAmount, dccAmount_currencyCode_iso4217, dccExponent,
				localAmount, localAmount_currencyCode_iso4217, localExponent,
				useRate, rate, rateExponent,
				useMarkup, markupValue, markupExponent, dccMarkUpType, compatibility);
		}

		internal static DccConfirmation GetConfirmScreen(Title title, string langCode_iso639,
			Decimal dccAmount, string dccAmount_currencyCode_iso4217, UInt16 dccExponent,
			bool useRate, Decimal rate, UInt16 rateExponent,
			bool useMarkup, Decimal markupValue, UInt16 markupExponent, DccMarkupType dccMarkUpType,
			Compatibility compatibility) {
			// The confirm screen shows only the DCC amount. Its empty local currency code makes
			// GetDataBytes write the single 0 marker instead of a second amount.
			return new DccConfirmation(title, langCode_iso639, true, 0xFFFF, DccScreenType.DCCFinalPinpadDCCSelection,
				dccAmount, dccAmount_currencyCode_iso4217, dccExponent,
				0.0m, String.Empty, 0,
				useRate, rate, rateExponent,
				useMarkup, markupValue, markupExponent, dccMarkUpType, compatibility);
		}

		/// <summary>
		/// Initialize a new instance of the DccConfirmationScreen class.
		/// </summary>
		/// <param name="title">Displays in the upper-left. If null uses custom UI string.</param>
		/// <param name="langCode_iso639">Custom UI language</param>
		/// <param name="cancellable">Does red-X cancel</param>
		/// <param name="timeout">Timeout length in seconds, or 0xFFFF for default.</param>
		/// <param name="screenType">UI screen type.</param>
		/// <param name="dccAmount">DCC amount to display</param>
		/// <param name="dccAmount_currencyCode_iso4217">DCC currency code</param>
		/// <param name="dccAmount_currencyExponent">Exponent of the DCC amount's currency</param>
		/// <param name="localAmount">Local amount to display</param>
		/// <param name="localAmount_currencyCode_iso4217">Local currency code, or empty string for no local amount</param>
		/// <param name="localAmount_currencyExponent">Exponent of the local amount's currency</param>
		/// <param name="includeRate">Whether to display a conversion rate</param>
		/// <param name="dccRateValue">DCC conversion rate to display when includeRate is true</param>
		/// <param name="dccRateExponent">Exponent of the DCC conversion rate</param>
		/// <param name="useMarkup">Whether to display a mark-up rate</param>
		/// <param name="markupValue">DCC mark-up to display when useMarkup is true</param>
		/// <param name="markupExponent">Exponent of the DCC mark-up rate</param>
		/// <param name="dccMarkUpType">DCC Mark Up Type</param>
		/// <param name="compatibility">Expected reader command/response format</param>
		private DccConfirmation(Title title, string langCode_iso639, bool cancellable, UInt16 timeout,
			DccScreenType screenType,
			Decimal dccAmount, string dccAmount_currencyCode_iso4217, UInt16 dccAmount_currencyExponent,
			Decimal localAmount, string localAmount_currencyCode_iso4217, UInt16 localAmount_currencyExponent,
			bool includeRate, Decimal dccRateValue, UInt16 dccRateExponent,
			bool useMarkup, Decimal markupValue, UInt16 markupExponent, DccMarkupType dccMarkUpType,
			Compatibility compatibility)
			: this(title, langCode_iso639, cancellable, timeout, screenType,
			dccAmount, dccAmount_currencyCode_iso4217, dccAmount_currencyExponent,
			localAmount, localAmount_currencyCode_iso4217, localAmount_currencyExponent,
			includeRate, dccRateValue, dccRateExponent, CurrencyFormatting.DefaultFormat, 0,
			useMarkup, markupValue, markupExponent, dccMarkUpType, compatibility) { }

		private DccConfirmation(Title title, string langCode_iso639, bool cancellable, UInt16 timeout,
			DccScreenType screenType,
			Decimal dccAmount, string dccAmount_currencyCode_iso4217, UInt16 dccAmount_currencyExponent,
			Decimal localAmount, string localAmount_currencyCode_iso4217, UInt16 localAmount_currencyExponent,
			bool includeRate, Decimal dccRateValue, UInt16 dccRateExponent,
			CurrencyFormatting currencyFormatting, UInt16 countryCode_iso3166,
			bool useMarkup, Decimal markupValue, UInt16 markupExponent, DccMarkupType dccMarkUpType,
			Compatibility compatibility)
			: this(GetDataBytes(title, langCode_iso639, cancellable, timeout, screenType,
			dccAmount, dccAmount_currencyCode_iso4217, dccAmount_currencyExponent,
			localAmount, localAmount_currencyCode_iso4217, localAmount_currencyExponent,
			includeRate, dccRateValue, dccRateExponent,
			currencyFormatting, countryCode_iso3166,
			useMarkup, markupValue, markupExponent, dccMarkUpType, compatibility)) { }

		/// <summary>
		/// Output layout: header, DCC amount, then an optional local amount, rate and markup block.
		/// Each optional block starts with a tag byte, and 0 means absent. Currency format comes
		/// last.
		/// </summary>
		private static byte[] GetDataBytes(Title title, string langCode_iso639, bool cancellable, UInt16 timeout,
			DccScreenType screenType, Decimal dccAmount, string dccAmount_currencyCode_iso4217,
			UInt16 dccAmount_currencyExponent, Decimal localAmount, string localAmount_currencyCode_iso4217,
			UInt16 localAmount_currencyExponent, bool includeRate, Decimal dccRateValue, UInt16 dccRateExponent,
			CurrencyFormatting currencyFormatting, UInt16 countryCode_iso3166,
			bool includeMarkup, Decimal markupValue, UInt16 markupExponent, DccMarkupType dccMarkUpType,
			Compatibility compatibility) {
			List<byte> dataBytes = GetCommandHeader(title, langCode_iso639, cancellable, timeout, screenType, compatibility);

			AppendAmount(dataBytes, dccAmount, dccAmount_currencyCode_iso4217, dccAmount_currencyExponent);
			// The local amount is skipped when its currency code is null or empty, whatever
			// localAmount holds.
			if (!String.IsNullOrEmpty(localAmount_currencyCode_iso4217)) {
				dataBytes.Add(7);  //Second LCD Dtring BCD place holder
				AppendAmount(dataBytes, localAmount, localAmount_currencyCode_iso4217, localAmount_currencyExponent);
			}
			else
				dataBytes.Add(0);
			if (includeRate) {
				dataBytes.Add(5);
				// The rate is scaled to an integer before sending. For example, 1.2345 with
				// exponent 4 gives 12345. A value over Int32 range makes the cast throw
				// OverflowException.
				Int32 i = (Int32)(dccRateValue * (decimal)Math.Pow(10, dccRateExponent));  //Command packet max of 4 bytes to hold amount
				// The integer is written big-endian in four bytes, followed by its exponent byte.
				dataBytes.Add((byte)(i >> 24));
				dataBytes.Add((byte)(i >> 16));
				dataBytes.Add((byte)(i >> 8));
				dataBytes.Add((byte)i);
				dataBytes.Add((byte)dccRateExponent);
			}
			else
				dataBytes.Add(0);

			// The markup block is dropped on the final selection screen even when includeMarkup is
			// true. In that case only the 0 marker is written.
			if (includeMarkup && screenType != DccScreenType.DCCFinalPinpadDCCSelection) {		//Do NOT display mark up on final DCC choice screen
				// The tag byte is 5 for a plain MarkUp and 6 for any other markup type. Only tag 6
				// carries the extra type byte added after the exponent.
				if (dccMarkUpType != DccMarkupType.Markup)
					dataBytes.Add(6);
				else
					dataBytes.Add(5);

				// The same scaling as the rate applies here. For example, 3.5 with exponent 2
				// gives 350, written in four big-endian bytes.
				Int32 i = (Int32)(markupValue * (decimal)Math.Pow(10, markupExponent));  //Command packet max of 4 bytes to hold amount
				dataBytes.Add((byte)(i >> 24));
				dataBytes.Add((byte)(i >> 16));
				dataBytes.Add((byte)(i >> 8));
				dataBytes.Add((byte)i);
				dataBytes.Add((byte)markupExponent);

				if(dccMarkUpType != DccMarkupType.Markup)
					dataBytes.Add((byte)dccMarkUpType);
			}
			else
				dataBytes.Add(0);

			AppendCurrencyFormat(dataBytes, currencyFormatting, countryCode_iso3166);
			return dataBytes.ToArray();
		}

		/// <summary>
		/// Parses a reader response out of the data byte array
		/// </summary>
		/// <param name="data">A reader response byte array</param>
		private DccConfirmation(byte[] data) : base(2, data) { }
	}
}
