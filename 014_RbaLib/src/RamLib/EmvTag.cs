namespace RamLib
{
	/// <summary>
	/// The tags under which the terminal takes its EMV settings (AID selection data, contactless
	/// data, terminal defaults); the comment names the settings key each one is filled from.
	/// </summary>
	internal enum EmvTag
	{
		POS_CARD_ID_DISPLAYED = 0x9F01,                     // 0x9F01
		TerminalCountryCode = 0x9F1A,                       // 0x9F1A
		MerchantCustomData = 0x9F1B,                        // 0x9F1B
		MAGSTRIPE_APP_VERSION = 0x9F1D,                     // 0x9F1D
		TerminalCapabilities = 0x9F33,                      // 0x9F33
		TCC = 0x9F35,                                       // 0x9F35
		TerminalType = 0x9F39,                              // 0x9F39
		AdditionalTerminalCapabilities = 0x9F40,            // 0x9F40
		CardDataInputCapability = 0x9F4E,                   // 0x9F4E
		TerminalTransactionQualifiers = 0x9F66,             // 0x9F66
		MOBILE_SUPPORT_INDICATOR_CCL = 0x9F6D,              // 0x9F6D
		MOBILE_SUPPORT_INDICATOR_CVM = 0x9F6E,              // 0x9F6E
		TransactionCurrencyCode = 0x5F2A,                   // 0x5F2A
		TransactionCurrencyExponent = 0x5F36,               // 0x5F36

		MERCHANT_RISK_MANAGEMENT_HARD_OFFLINE_CCL = 0xDF03, // 0x9F8128, 0x9F918709
		MERCHANT_RISK_MANAGEMENT_MANUAL_CASH_CCL = 0xDF04,  // 0x9F8129, 0x9F91870A
		MERCHANT_RISK_MANAGEMENT_MESSAGE_HOLD_CTL_CCL = 0xDF05, // 0x9F812A, 0x9F91870B
		ReaderCvmRequiredLimit = 0xDF07,                    // 0x9F812B
		ReaderContactlessFLoorLimit = 0xDF08,               // 0x9F8127
		ReaderContactlessTransactionLimit = 0xDF09,         // 0x9F8126
		Authorization_Response_Code = 0xDF15,               // 0x9F8124
		Issuer_Authentication_Data = 0xDF18,                // 0x9F8125
		BASE_CHECKSUM = 0xDF54,                             // 0x9F918502
		MERCHANT_RISK_MANAGEMENT_STAIN_PARAMETERS = 0xDF65, // 0xDF65

		AmexAuthenticationFlags = 0xDF8401,                 // 0x9F918525
		AmexCapabilities = 0xDF8402,                        // 0x9F918526
		AmexCvmThreshold = 0xDF8403,                        // 0x9F918527
		AmexEnhancedContactlessCvm = 0xDF8404,              // 0x9F918528
		AmexTerminalPerTransactionLimit = 0xDF8405,         // 0x9F91851D
		AmexTornTransactionLog = 0xDF8406,                  // 0x9F918565
		AmexTransactionLog = 0xDF8407,                      // 0x9F918561
		DS_SUMMARY1 = 0xDF8420,                             // 0xDF8420
		DS_SUMMARY2 = 0xDF8421,                             // 0xDF8421
		DS_SUMMARY3 = 0xDF8422,                             // 0xDF8422
		DS_SUMMARY4 = 0xDF8423,                             // 0xDF8423

		SupportedTransactionCardsIndicator = 0xDFFF0B,      // 0xDFFF0B
		MerchantSupportedKernelIdentifiers1 = 0xDFFF0C,     // 0xDFFF0C
		MerchantSupportedKernelIdentifiers2 = 0xDFFF0D,     // 0xDFFF0D
		MCRDefaultActionCode = 0xDFFF0E,                    // 0xDFFF0E
		TOSIdList = 0xDFFF0F,                               // 0xDFFF0F

		// Chosen: one element per dynamic reader limit set (keys 0x9F6B00-0x9F6B15); no tag in the
		// tree fixes it, and DF61 is used by no other tag here or in ChipTags.
		DynamicReaderLimits = 0xDF61,
	}
}
