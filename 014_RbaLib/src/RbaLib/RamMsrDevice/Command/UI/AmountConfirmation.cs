using System;
using System.Collections.Generic;

using RamLib;
using static RamLib.RamMsrDevice;

namespace RbaLib.RamMsrDevice.Command.UI {
	/// <summary>
	/// Defines the amount confirmation UI command screen
	/// </summary>
	internal class AmountConfirmation : UIScreen {
		#region Constructors

		/// <summary>
		/// Initialize a new instance of the AmountConfirmation class with up to two amounts to
		/// display. Dollar-sign will follow the amount(s).
		/// </summary>
		/// <param name="title">Displays in the upper-left. If null uses custom UI string.</param>
		/// <param name="langCode_iso639">Custom UI language</param>
		/// <param name="cancellable">Does red-X cancel</param>
		/// <param name="timeout">Timeout length in seconds, or 0xFFFF for default.</param>
		/// <param name="screenType">UI screen type.</param>
		/// <param name="amount">(First) amount to display.</param>
		/// <param name="amount_currencyCode_iso4217">(First) currency code.</param>
		/// <param name="amount1_currencyExponent">Exponent of the first amount's currency</param>
		/// <param name="compatibility">Expected reader command/response format</param>
		private AmountConfirmation(Title title, string langCode_iso639, bool cancellable, UInt16 timeout,
			UIScreen.ScreenType screenType,
			Decimal amount, string amount_currencyCode_iso4217, UInt16 amount1_currencyExponent,
			Compatibility compatibility)
			: this(title, langCode_iso639, cancellable, timeout, screenType,
			amount, amount_currencyCode_iso4217, amount1_currencyExponent,
			0.0m, String.Empty, 0,
			CurrencyFormatting.None, 0, compatibility) { }

		/// <summary>
		/// Initialize a new instance of the AmountConfirmation class with up to two amounts to
		/// display. Dollar-sign will follow the amount(s).
		/// </summary>
		/// <param name="title">Displays in the upper-left. If null uses custom UI string.</param>
		/// <param name="langCode_iso639">Custom UI language</param>
		/// <param name="cancellable">Does red-X cancel</param>
		/// <param name="timeout">Timeout length in seconds, or 0xFFFF for default.</param>
		/// <param name="screenType">UI screen type.</param>
		/// <param name="amount">(First) amount to display.</param>
		/// <param name="amount_currencyCode_iso4217">(First) currency code.</param>
		/// <param name="amount1_currencyExponent">Exponent of the first amount's currency</param>
		/// <param name="amount2">Second amount to display</param>
		/// <param name="amount2_currencyCode_iso4217">Second currency code</param>
		/// <param name="amount2_currencyExponent">Exponent of the second amount's currency</param>
		/// <param name="compatibility">Expected reader command/response format</param>
		private AmountConfirmation(Title title, string langCode_iso639, bool cancellable, UInt16 timeout,
			UIScreen.ScreenType screenType,
			Decimal amount, string amount_currencyCode_iso4217, UInt16 amount1_currencyExponent,
			Decimal amount2, string amount2_currencyCode_iso4217, UInt16 amount2_currencyExponent,
			Compatibility compatibility)
			: this(title, langCode_iso639, cancellable, timeout, screenType,
			amount, amount_currencyCode_iso4217, amount1_currencyExponent,
			amount2, amount2_currencyCode_iso4217, amount2_currencyExponent,
			CurrencyFormatting.None, 0, compatibility) { }

		/// <summary>
		/// Initialize a new instance of the AmountConfirmation class with up to two amounts to
		/// display.
		/// </summary>
		/// <param name="title">Displays in the upper-left. If null uses custom UI string.</param>
		/// <param name="langCode_iso639">Custom UI language</param>
		/// <param name="cancellable">Does red-X cancel</param>
		/// <param name="timeout">Timeout length in seconds, or 0xFFFF for default.</param>
		/// <param name="screenType">UI screen type.</param>
		/// <param name="amount1">(First) amount to display.</param>
		/// <param name="amount1_currencyCode_iso4217">(First) currency code.</param>
		/// <param name="amount1_currencyExponent">Exponent of the first amount's currency</param>
		/// <param name="amount2">Second amount to display</param>
		/// <param name="amount2_currencyCode_iso4217">Second currency code</param>
		/// <param name="amount2_currencyExponent">Exponent of the second amount's currency</param>
		/// <param name="currencyFormatting">Specific or default amount formatting/currency symbol</param>
		/// <param name="countryCode_iso3166">Country code for currency formatting</param>
		/// <param name="compatibility">Expected reader command/response format</param>
		private AmountConfirmation(Title title, string langCode_iso639, bool cancellable, UInt16 timeout,
			UIScreen.ScreenType screenType,
			Decimal amount1, string amount1_currencyCode_iso4217, UInt16 amount1_currencyExponent,
			Decimal amount2, string amount2_currencyCode_iso4217, UInt16 amount2_currencyExponent,
			CurrencyFormatting currencyFormatting, UInt16 countryCode_iso3166,
			Compatibility compatibility)
			: this(GetDataBytes(title, langCode_iso639, cancellable, timeout, screenType,
		amount1, amount1_currencyCode_iso4217, amount1_currencyExponent,
		amount2, amount2_currencyCode_iso4217, amount2_currencyExponent,
		currencyFormatting, countryCode_iso3166, compatibility)) { }

		/// <summary>
		/// Gets the data portion of the instance 
		/// </summary>
		private static byte[] GetDataBytes(Title title, string langCode_iso639, bool cancellable, UInt16 timeout,
			UIScreen.ScreenType screenType, Decimal amount1, string amount1_currencyCode_iso4217,
			UInt16 amount1_currencyExponent, Decimal amount2, string amount2_currencyCode_iso4217,
			UInt16 amount2_currencyExponent, CurrencyFormatting currencyFormatting,
			UInt16 countryCode_iso3166, Compatibility compatibility) {
			// Header fields come first; GetCommandHeader decides their layout from the
			// compatibility value, so every amount appended below follows that header.
			List<byte> dataBytes =
				UIScreen.GetCommandHeader(title, langCode_iso639, cancellable, timeout, screenType, compatibility);

			// Both amount slots are always written, in this order, even when only one amount is
			// wanted. The one- and two-amount constructors pass zero and an empty code for any
			// slot they leave unused.
			UIScreen.AppendAmount(dataBytes, amount1, amount1_currencyCode_iso4217, amount1_currencyExponent);
			UIScreen.AppendAmount(dataBytes, amount2, amount2_currencyCode_iso4217, amount2_currencyExponent);
			// Currency formatting is the last field of the screen data. The shorter constructors
			// pass CurrencyFormatting.None and country 0 here.
			UIScreen.AppendCurrencyFormat(dataBytes, currencyFormatting, countryCode_iso3166);
			return dataBytes.ToArray();
		}

		#endregion

		/// <summary>
		/// Parses a reader response out of the data byte array
		/// </summary>
		/// <param name="data">A reader response byte array</param>
		private AmountConfirmation(byte[] data) : base(1, data) { }
	}
}
