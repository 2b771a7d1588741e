/*
 * Keeps a two-way lookup between Parameter enum values and fixed text names, held in two static
 * dictionaries that every caller shares. initialize fills both maps from one long list, passing
 * each pair through roam_addParameter. That method writes the forward entry, then the reverse
 * entry, and ignores duplicate-key errors. getStringFromParameter and getParameterFromString read
 * the maps by scanning them, and return "<unknown>" or Parameter.Unknown when no entry matches.
 * initialize must run before the lookups, because until then both maps are empty and every lookup
 * returns its fallback.
 */
using System;
using System.Collections.Generic;

namespace melmelor
{
	/// <summary>
	/// The class is static, so the maps last for the whole app domain and one initialize call
	/// serves every caller. Nothing here clears or rebuilds the maps once they are filled.
	/// </summary>
	public static class RUAParameter
	{
		/// <summary>
		/// Forward map from enum value to name. Keys are compared by the enum's underlying number,
		/// so two Parameter members sharing a numeric value would be one key, and only the first
		/// name registered for it would be kept.
		/// </summary>
		private static Dictionary<Parameter, string> paramToNameMapping = new Dictionary<Parameter, string>();
		/// <summary>
		/// Reverse map from name to enum value, keyed with the default string comparer, which is
		/// ordinal and case-sensitive. It is filled in the same call as the forward map, so a pair
		/// that registers cleanly exists in both directions.
		/// </summary>
		private static Dictionary<string, Parameter> nameToParamMapping = new Dictionary<string, Parameter>();
		/// <summary>
		/// Fills both maps with the full list of pairs. It can be called more than once, because
		/// the guard below makes later calls do nothing once the maps hold entries.
		/// </summary>
		public static void initialize()
		{
			// The body runs while either map is empty, so the first call fills them and later
			// calls skip straight past. roam_addParameter writes paramToNameMapping first, so on a
			// rerun any value already in that map adds nothing to either map: the first Add throws
			// and the second is never reached.
			if (paramToNameMapping.Count == 0 || nameToParamMapping.Count == 0)
			{
				// Each call registers one pair. In almost every line the string is the member's
				// own spelling, so AcquirerExclusionList maps to "AcquirerExclusionList", and
				// getParameterFromString("AcquirerExclusionList") gives the member back.
				roam_addParameter(Parameter.AcquirerExclusionList, "AcquirerExclusionList");
				roam_addParameter(Parameter.AcquirerIdentifier, "AcquirerIdentifier");
				roam_addParameter(Parameter.AdditionalTerminalCapabilities, "AdditionalTerminalCapabilities");
				roam_addParameter(Parameter.AlternateMessageForRemoveCardPrompt, "AlternateMessageForRemoveCardPrompt");
				roam_addParameter(Parameter.AmexExpresspayPseudoTrack1Data, "AmexExpresspayPseudoTrack1Data");
				roam_addParameter(Parameter.AmexExpresspayPseudoTrack2Data, "AmexExpresspayPseudoTrack2Data");
				roam_addParameter(Parameter.AmexExpresspayUnpredictableNumberRange, "AmexExpresspayUnpredictableNumberRange");
				roam_addParameter(Parameter.AmountAuthorizedBinary, "AmountAuthorizedBinary");
				roam_addParameter(Parameter.AmountAuthorizedNumeric, "AmountAuthorizedNumeric");
				roam_addParameter(Parameter.AmountOfLasttransactionWithSameCard, "AmountOfLasttransactionWithSameCard");
				roam_addParameter(Parameter.AmountOtherBinary, "AmountOtherBinary");
				roam_addParameter(Parameter.AmountOtherNumeric, "AmountOtherNumeric");
				roam_addParameter(Parameter.AmountReferenceCurrency, "AmountReferenceCurrency");
				roam_addParameter(Parameter.ApplicationCurrencyExponent, "ApplicationCurrencyExponent");
				roam_addParameter(Parameter.ApplicationCurrencyCode, "ApplicationCurrencyCode");
				roam_addParameter(Parameter.ApplicationCryptogram, "ApplicationCryptogram");
				roam_addParameter(Parameter.ApplicationDiscretionaryData, "ApplicationDiscretionaryData");
				roam_addParameter(Parameter.ApplicationEffectiveDate, "ApplicationEffectiveDate");
				roam_addParameter(Parameter.ApplicationExpirationDate, "ApplicationExpirationDate");
				// Order in this list matters only when keys collide, and then the earlier pair
				// wins. Otherwise placing ServiceCode among the application entries has no effect
				// on either lookup.
				roam_addParameter(Parameter.ServiceCode, "ServiceCode");
				roam_addParameter(Parameter.ApplicationFileLocator, "ApplicationFileLocator");
				roam_addParameter(Parameter.ApplicationIdentifier, "ApplicationIdentifier");
				roam_addParameter(Parameter.ApplicationInterchangeProfile, "ApplicationInterchangeProfile");
				roam_addParameter(Parameter.ApplicationLabel, "ApplicationLabel");
				roam_addParameter(Parameter.ApplicationPreferredName, "ApplicationPreferredName");
				roam_addParameter(Parameter.ApplicationPriorityIndicator, "ApplicationPriorityIndicator");
				roam_addParameter(Parameter.ApplicationTemplate, "ApplicationTemplate");
				roam_addParameter(Parameter.ApplicationTransactionCounter, "ApplicationTransactionCounter");
				roam_addParameter(Parameter.ApplicationUsageControl, "ApplicationUsageControl");
				roam_addParameter(Parameter.ApplicationVersionNumber, "ApplicationVersionNumber");
				roam_addParameter(Parameter.TerminalApplicationVersionNumber, "TerminalApplicationVersionNumber");
				roam_addParameter(Parameter.AuthorizationCode, "AuthorizationCode");
				roam_addParameter(Parameter.AuthorizationResponseCode, "AuthorizationResponseCode");
				roam_addParameter(Parameter.AuthorizationResponseCodeList, "AuthorizationResponseCodeList");
				roam_addParameter(Parameter.BankIndentifierCode, "BankIndentifierCode");
				roam_addParameter(Parameter.CanadianFlag, "CanadianFlag");
				roam_addParameter(Parameter.CardAdditionalProcesses, "CardAdditionalProcesses");
				roam_addParameter(Parameter.CardholderLanguage, "CardholderLanguage");
				roam_addParameter(Parameter.CardHolderName, "CardHolderName");
				roam_addParameter(Parameter.CardholderVerificationMethodList, "CardholderVerificationMethodList");
				roam_addParameter(Parameter.CardholderVerificationMethodResult, "CardholderVerificationMethodResult");
				roam_addParameter(Parameter.CardIsInTheHotlist, "CardIsInTheHotlist");
				roam_addParameter(Parameter.CardRiskManagementDataObjectList1, "CardRiskManagementDataObjectList1");
				roam_addParameter(Parameter.CardRiskManagementDataObjectList2, "CardRiskManagementDataObjectList2");
				roam_addParameter(Parameter.CertificationAuthorityPublicKeyIndex, "CertificationAuthorityPublicKeyIndex");
				roam_addParameter(Parameter.CertificationVerificationValue, "CertificationVerificationValue");
				roam_addParameter(Parameter.ContactlessInformationOut, "ContactlessInformationOut");
				roam_addParameter(Parameter.ContactlessKernelIdentifier, "ContactlessKernelIdentifier");
				roam_addParameter(Parameter.ContactlessSignatureCheckResult, "ContactlessSignatureCheckResult");
				roam_addParameter(Parameter.CryptogramInformationData, "CryptogramInformationData");
				roam_addParameter(Parameter.CustomerExclusiveData, "CustomerExclusiveData");
				roam_addParameter(Parameter.CVMOUTresult, "CVMOUTresult");
				roam_addParameter(Parameter.DedicatedFileName, "DedicatedFileName");
				roam_addParameter(Parameter.DefaultValueForDDOL, "DefaultValueForDDOL");
				roam_addParameter(Parameter.DefaultValueForTDOL, "DefaultValueForTDOL");
				roam_addParameter(Parameter.ExtraProgressMessageFlag, "ExtraProgressMessageFlag");
				roam_addParameter(Parameter.FileControlInformationTemplate, "FileControlInformationTemplate");
				roam_addParameter(Parameter.FormFactorIndicator, "FormFactorIndicator");
				roam_addParameter(Parameter.PayPassThirdPartyData, "PayPassThirdPartyData");
				roam_addParameter(Parameter.GenerateACControl, "GenerateACControl");
				roam_addParameter(Parameter.HandOverCardFlag, "HandOverCardFlag");
				roam_addParameter(Parameter.ICCDynamicNumber, "ICCDynamicNumber");
				roam_addParameter(Parameter.InterfaceDeviceSerialNumber, "InterfaceDeviceSerialNumber");
				roam_addParameter(Parameter.IssuerApplicationData, "IssuerApplicationData");
				roam_addParameter(Parameter.IssuerAuthenticationData, "IssuerAuthenticationData");
				roam_addParameter(Parameter.IssuerCountryCode, "IssuerCountryCode");
				roam_addParameter(Parameter.IssuerIdentificationNumber, "IssuerIdentificationNumber");
				roam_addParameter(Parameter.IssuerScript1, "IssuerScript1");
				roam_addParameter(Parameter.IssuerScript2, "IssuerScript2");
				roam_addParameter(Parameter.IssuerScriptResults, "IssuerScriptResults");
				roam_addParameter(Parameter.IssuerScriptResultsForProcessor, "IssuerScriptResultsForProcessor");
				roam_addParameter(Parameter.ListOfTransactionTypesUsedByTheApplication, "ListOfTransactionTypesUsedByTheApplication");
				roam_addParameter(Parameter.LanguagePreference, "LanguagePreference");
				roam_addParameter(Parameter.MACData, "MACData");
				roam_addParameter(Parameter.MACDOL, "MACDOL");
				roam_addParameter(Parameter.MACInitialisationVector, "MACInitialisationVector");
				roam_addParameter(Parameter.MasterSessionKeyLocator, "MasterSessionKeyLocator");
				roam_addParameter(Parameter.Maximumtargetpercentage, "Maximumtargetpercentage");
				roam_addParameter(Parameter.MerchantCategoryCode, "MerchantCategoryCode");
				roam_addParameter(Parameter.MerchantIdentifier, "MerchantIdentifier");
				roam_addParameter(Parameter.OnlinePINBlock, "OnlinePINBlock");
				roam_addParameter(Parameter.OnlinePINBlockFormat, "OnlinePINBlockFormat");
				roam_addParameter(Parameter.OnlinePINKeyLocator, "OnlinePINKeyLocator");
				roam_addParameter(Parameter.OnlinePINBlockKeyLocator, "OnlinePINBlockKeyLocator");
				roam_addParameter(Parameter.OnlinePINSMID, "OnlinePINSMID");
				roam_addParameter(Parameter.OverallContactlessTransactionLimit, "OverallContactlessTransactionLimit");
				// A worked case for the lookups: getStringFromParameter(Parameter.PAN) returns
				// "PAN", and getParameterFromString("PAN") returns Parameter.PAN.
				// getParameterFromString("pan") returns Parameter.Unknown, because string keys are
				// matched case-sensitively.
				roam_addParameter(Parameter.PAN, "PAN");
				roam_addParameter(Parameter.PANSequenceNumber, "PANSequenceNumber");
				roam_addParameter(Parameter.PayPassTransactionOutcome, "PayPassTransactionOutcome");
				roam_addParameter(Parameter.PINEntryDisplayPromptString, "PINEntryDisplayPromptString");
				roam_addParameter(Parameter.POSEntryMode, "POSEntryMode");
				roam_addParameter(Parameter.ReaderRiskParameterRecord, "ReaderRiskParameterRecord");
				roam_addParameter(Parameter.ResultofOnlineProcess, "ResultofOnlineProcess");
				roam_addParameter(Parameter.RetryConfigurationFlag, "RetryConfigurationFlag");
				roam_addParameter(Parameter.RoamEncryptedEMVdata, "RoamEncryptedEMVdata");
				roam_addParameter(Parameter.Targetpercentage, "Targetpercentage");
				roam_addParameter(Parameter.TerminalActionCodeDefault, "TerminalActionCodeDefault");
				roam_addParameter(Parameter.TerminalActionCodeDenial, "TerminalActionCodeDenial");
				roam_addParameter(Parameter.TerminalActionCodeOnline, "TerminalActionCodeOnline");
				roam_addParameter(Parameter.TerminalApplicationIdentifier, "TerminalApplicationIdentifier");
				roam_addParameter(Parameter.TerminalCapabilities, "TerminalCapabilities");
				roam_addParameter(Parameter.TerminalConfiguration, "TerminalConfiguration");
				roam_addParameter(Parameter.TerminalCountryCode, "TerminalCountryCode");
				roam_addParameter(Parameter.TerminalDecisionafterGenerateAC, "TerminalDecisionafterGenerateAC");
				roam_addParameter(Parameter.TerminalFloorLimit, "TerminalFloorLimit");
				roam_addParameter(Parameter.TerminalIdentification, "TerminalIdentification");
				roam_addParameter(Parameter.TerminalOptions, "TerminalOptions");
				roam_addParameter(Parameter.TerminalRiskManagementData, "TerminalRiskManagementData");
				roam_addParameter(Parameter.TerminalType, "TerminalType");
				roam_addParameter(Parameter.ThresholdValue, "ThresholdValue");
				roam_addParameter(Parameter.Track1Data, "Track1Data");
				// Track2DataMasterCard, Track2DataContactless and Track2EquivalentData are
				// separate members with separate names, and Track2Data is registered further down.
				// Each string resolves only to its own member.
				roam_addParameter(Parameter.Track2DataMasterCard, "Track2DataMasterCard");
				roam_addParameter(Parameter.Track2DataContactless, "Track2DataContactless");
				roam_addParameter(Parameter.Track2EquivalentData, "Track2EquivalentData");
				roam_addParameter(Parameter.TransactionCertificateHashValue, "TransactionCertificateHashValue");
				roam_addParameter(Parameter.TransactionClass, "TransactionClass");
				roam_addParameter(Parameter.TransactionCurrencyCode, "TransactionCurrencyCode");
				roam_addParameter(Parameter.TransactionCurrencyExponent, "TransactionCurrencyExponent");
				roam_addParameter(Parameter.TransactionDate, "TransactionDate");
				roam_addParameter(Parameter.TransactionForcedOnline, "TransactionForcedOnline");
				roam_addParameter(Parameter.TransactionPersonalIdentificationNumberData, "TransactionPersonalIdentificationNumberData");
				roam_addParameter(Parameter.TransactionReferenceCurrency, "TransactionReferenceCurrency");
				roam_addParameter(Parameter.TransactionReferenceCurrencyExponent, "TransactionReferenceCurrencyExponent");
				roam_addParameter(Parameter.TransactionSequenceCounter, "TransactionSequenceCounter");
				roam_addParameter(Parameter.TransactionStatusInformation, "TransactionStatusInformation");
				roam_addParameter(Parameter.TransactionTime, "TransactionTime");
				roam_addParameter(Parameter.TransactionType, "TransactionType");
				roam_addParameter(Parameter.TransactionTypeDescription, "TransactionTypeDescription");
				roam_addParameter(Parameter.TerminalVerificationResults, "TerminalVerificationResults");
				roam_addParameter(Parameter.UnpredictableNumber, "UnpredictableNumber");
				roam_addParameter(Parameter.VerificationonlyTransactionFlag, "VerificationonlyTransactionFlag");
				roam_addParameter(Parameter.TransactionCategoryCode, "TransactionCategoryCode");
				roam_addParameter(Parameter.VisaContactlessOfflineAvailableSpendingAmount, "VisaContactlessOfflineAvailableSpendingAmount");
				roam_addParameter(Parameter.VisaDebitOptOut, "VisaDebitOptOut");
				roam_addParameter(Parameter.VisaTerminalEntryCapability, "VisaTerminalEntryCapability");
				roam_addParameter(Parameter.WrapperforIssuerScriptTagWithIncorrectLength, "WrapperforIssuerScriptTagWithIncorrectLength");
				roam_addParameter(Parameter.ApplicationReferenceCurrency, "ApplicationReferenceCurrency");
				roam_addParameter(Parameter.ApplicationReferenceCurrencyExponent, "ApplicationReferenceCurrencyExponent");
				roam_addParameter(Parameter.CardholderNameExtended, "CardholderNameExtended");
				roam_addParameter(Parameter.DataAuthenticationCode, "DataAuthenticationCode");
				roam_addParameter(Parameter.FCITemplate, "FCITemplate");
				roam_addParameter(Parameter.IssuerActionCodeDefault, "IssuerActionCodeDefault");
				roam_addParameter(Parameter.IssuerActionCodeDenial, "IssuerActionCodeDenial");
				roam_addParameter(Parameter.IssuerActionCodeOnline, "IssuerActionCodeOnline");
				roam_addParameter(Parameter.IssuerCodeTableIndex, "IssuerCodeTableIndex");
				roam_addParameter(Parameter.IssuerPublicKeyCertificate, "IssuerPublicKeyCertificate");
				roam_addParameter(Parameter.LowerConsecutiveOfflineLimit, "LowerConsecutiveOfflineLimit");
				roam_addParameter(Parameter.PersonalIdentificationNumberTryCounter, "PersonalIdentificationNumberTryCounter");
				roam_addParameter(Parameter.ShortFileIndicator, "ShortFileIndicator");
				roam_addParameter(Parameter.Track1DiscretionaryData, "Track1DiscretionaryData");
				roam_addParameter(Parameter.Track2DiscretionaryData, "Track2DiscretionaryData");
				roam_addParameter(Parameter.UpperConsecutiveOfflineLimit, "UpperConsecutiveOfflineLimit");
				// CVC3 and PCVC3 here, and the CVC3Track1 and PCVC3Track2 entries further down,
				// are each their own key in both maps. The string "CVC3" therefore resolves only
				// to Parameter.CVC3.
				roam_addParameter(Parameter.CVC3, "CVC3");
				roam_addParameter(Parameter.PCVC3, "PCVC3");
				roam_addParameter(Parameter.LogEntry, "LogEntry");
				roam_addParameter(Parameter.IssuerURL, "IssuerURL");
				roam_addParameter(Parameter.VLPAvailableFunds, "VLPAvailableFunds");
				roam_addParameter(Parameter.VLPFundsLimit, "VLPFundsLimit");
				roam_addParameter(Parameter.VLPIssuerAuthorisationCode, "VLPIssuerAuthorisationCode");
				roam_addParameter(Parameter.VLPSingleTransactionLimit, "VLPSingleTransactionLimit");
				roam_addParameter(Parameter.TerminalCompatibilityIndicator, "TerminalCompatibilityIndicator");
				roam_addParameter(Parameter.VLPResetThreshold, "VLPResetThreshold");
				roam_addParameter(Parameter.VLPTerminalTransactionLimit, "VLPTerminalTransactionLimit");
				roam_addParameter(Parameter.LastOnlineApplicationTransactionCounterRegister, "LastOnlineApplicationTransactionCounterRegister");
				roam_addParameter(Parameter.PUNATCTrack1, "PUNATCTrack1");
				roam_addParameter(Parameter.NATCTrack2, "NATCTrack2");
				roam_addParameter(Parameter.CVC3Track1, "CVC3Track1");
				roam_addParameter(Parameter.NATCTrack1, "NATCTrack1");
				roam_addParameter(Parameter.PCVC3Track2, "PCVC3Track2");
				roam_addParameter(Parameter.CertificationAuthorityPKI, "CertificationAuthorityPKI");
				roam_addParameter(Parameter.IssuerScriptIdentifier, "IssuerScriptIdentifier");
				roam_addParameter(Parameter.MerchantNameLocation, "MerchantNameLocation");
				roam_addParameter(Parameter.VLPTerminalSupportIndicator, "VLPTerminalSupportIndicator");
				roam_addParameter(Parameter.AccountType, "AccountType");
				roam_addParameter(Parameter.PUNATCTrack2, "PUNATCTrack2");
				roam_addParameter(Parameter.CardTransactionQualifiers, "CardTransactionQualifiers");
				// The registered text is exactly what getParameterFromString must receive.
				// Changing a string anywhere in this list changes which inputs resolve, and any
				// caller passing the old text then gets Parameter.Unknown.
				roam_addParameter(Parameter.BatteryLevel, "BatteryLevel");
				roam_addParameter(Parameter.IsDeviceCharging, "IsDeviceCharging");
				roam_addParameter(Parameter.CardExpDate, "CardExpDate");
				roam_addParameter(Parameter.CardType, "CardType");
				roam_addParameter(Parameter.Command, "Command");
				roam_addParameter(Parameter.EncryptedTrack, "EncryptedTrack");
				roam_addParameter(Parameter.PackedEncryptedTrack, "PackedEncryptedTrack");
				roam_addParameter(Parameter.EncryptedTrackDataMode, "EncryptedTrackDataMode");
				roam_addParameter(Parameter.ErrorCode, "ErrorCode");
				roam_addParameter(Parameter.ErrorDetails, "ErrorDetails");
				roam_addParameter(Parameter.FormatID, "FormatID");
				roam_addParameter(Parameter.KSN, "KSN");
				roam_addParameter(Parameter.EncryptedIsoPinBlock, "EncryptedIsoPinBlock");
				roam_addParameter(Parameter.Last4PANDigits, "Last4PANDigits");
				roam_addParameter(Parameter.ListOfApplicationIdentifiers, "ListOfApplicationIdentifiers");
				roam_addParameter(Parameter.OnGuardModeStatus, "OnGuardModeStatus");
				roam_addParameter(Parameter.PartialTrackData, "PartialTrackData");
				roam_addParameter(Parameter.ReaderVersion, "ReaderVersion");
				roam_addParameter(Parameter.ResponseCode, "ResponseCode");
				roam_addParameter(Parameter.ResponseType, "ResponseType");
				roam_addParameter(Parameter.RawResponse, "RawResponse");
				roam_addParameter(Parameter.Track2Data, "Track2Data");
				roam_addParameter(Parameter.Track3Data, "Track3Data");
				roam_addParameter(Parameter.Track1Status, "Track1Status");
				roam_addParameter(Parameter.Track2Status, "Track2Status");
				roam_addParameter(Parameter.Track3Status, "Track3Status");
				roam_addParameter(Parameter.VirtualTrackData, "VirtualTrackData");
				// Each SystemCount entry is a distinct key in both maps, and each call adds one
				// forward entry and one reverse entry.
				roam_addParameter(Parameter.SystemCountPowerON, "SystemCountPowerON");
				roam_addParameter(Parameter.SystemCountKeyHit, "SystemCountKeyHit");
				roam_addParameter(Parameter.SystemCountTotalSwipes, "SystemCountTotalSwipes");
				roam_addParameter(Parameter.SystemCountAudioJackInsertions, "SystemCountAudioJackInsertions");
				roam_addParameter(Parameter.SystemCountUSBEvent, "SystemCountUSBEvent");
				roam_addParameter(Parameter.SystemCountBadSwipes, "SystemCountBadSwipes");
				roam_addParameter(Parameter.SystemCountFallbackSwipes, "SystemCountFallbackSwipes");
				roam_addParameter(Parameter.SystemCountChipInsertions, "SystemCountChipInsertions");
				roam_addParameter(Parameter.SystemCountPowerOnFailForChipCards, "SystemCountPowerOnFailForChipCards");
				roam_addParameter(Parameter.SystemCountAPDUFailForChipCards, "SystemCountAPDUFailForChipCards");
				roam_addParameter(Parameter.SystemCountRFWupa, "SystemCountRFWupa");
				roam_addParameter(Parameter.SystemCountClessActivateFail, "SystemCountClessActivateFail");
				roam_addParameter(Parameter.SystemCountClessAPDUFail, "SystemCountClessAPDUFail");
				roam_addParameter(Parameter.SystemCountCharges, "SystemCountCharges");
				roam_addParameter(Parameter.SystemCountBluetoothConnectionsLost, "SystemCountBluetoothConnectionsLost");
				roam_addParameter(Parameter.SystemCountOutOfBattery, "SystemCountOutOfBattery");
				roam_addParameter(Parameter.SystemCountCompleteCharge, "SystemCountCompleteCharge");
				roam_addParameter(Parameter.SystemCountCommands, "SystemCountCommands");
				roam_addParameter(Parameter.ReaderVersionInfo, "ReaderVersionInfo");
				roam_addParameter(Parameter.P2Field, "P2Field");
				roam_addParameter(Parameter.EMVTLVData, "EMVTLVData");
				// Here the text differs from the member name: MobileSDKContactlessMSR is stored
				// under "MobileSDK_MSRContactless". getStringFromParameter returns
				// "MobileSDK_MSRContactless" for it, while
				// getParameterFromString("MobileSDKContactlessMSR") finds no key and returns
				// Parameter.Unknown.
				roam_addParameter(Parameter.MobileSDKContactlessMSR, "MobileSDK_MSRContactless");
				roam_addParameter(Parameter.KeyMappingInfo, "KeyMappingInfo");
				roam_addParameter(Parameter.FirmwareVersionString, "FirmwareVersionString");
				roam_addParameter(Parameter.FirmwareChecksum, "FirmwareChecksum");
				roam_addParameter(Parameter.TipAmount, "TipAmount");
				roam_addParameter(Parameter.PINBypassCFG, "PINBypassCFG");
				roam_addParameter(Parameter.ZipCode, "ZipCode");
				roam_addParameter(Parameter.MagStripeFallbackRules, "MagStripeFallbackRules");
				roam_addParameter(Parameter.EnableUSDebitCreditMenu, "EnableUSDebitCreditMenu");
				roam_addParameter(Parameter.USDebitCreditMenuFilter, "USDebitCreditMenuFilter");
				roam_addParameter(Parameter.MinBatteryLevel, "MinBatteryLevel");
				roam_addParameter(Parameter.ApplicationSelectionRegisteredProprietaryData, "ApplicationSelectionRegisteredProprietaryData");
				// The RUAParameter-prefixed members are registered apart from RSAEncryptedDataWM
				// and RSAEncryptedDataOAEP further down, each under its own string. Both spellings
				// therefore resolve, each to its own member.
				roam_addParameter(Parameter.RUAParameterRSAEncryptedDataWM, "RUAParameterRSAEncryptedDataWM");
				roam_addParameter(Parameter.RUAParameterRSAEncryptedDataOAEP, "RUAParameterRSAEncryptedDataOAEP");
				roam_addParameter(Parameter.RUAParameterCardSecurityCode, "RUAParameterCardSecurityCode");
				roam_addParameter(Parameter.RUAParameterRSAKeyIDOAEP, "RUAParameterRSAKeyIDOAEP");
				roam_addParameter(Parameter.RUAParameterRSAKeyIDWM, "RUAParameterRSAKeyIDWM");
				roam_addParameter(Parameter.CaptureKeyPress, "CaptureKeyPress");
				roam_addParameter(Parameter.ReaderVersionInfoExt, "ReaderVersionInfoExt");
				roam_addParameter(Parameter.CardInsertionStatus, "CardInsertionStatus");
				roam_addParameter(Parameter.SetE2EKey, "SetE2EKey");
				roam_addParameter(Parameter.VirtualTrack6, "VirtualTrack6");
				roam_addParameter(Parameter.DeviceLogs, "DeviceLogs");
				roam_addParameter(Parameter.CustomMenuSelectionResponse, "CustomMenuSelectionResponse");
				// ManuallyEnteredPAN and ManuallyEnteredExpiryDate are separate keys from PAN and
				// CardExpDate above. A lookup by one name never returns the other member.
				roam_addParameter(Parameter.ManuallyEnteredPAN, "ManuallyEnteredPAN");
				roam_addParameter(Parameter.ManuallyEnteredExpiryDate, "ManuallyEnteredExpiryDate");
				roam_addParameter(Parameter.RedactedCardNumber, "RedactedCardNumber");
				roam_addParameter(Parameter.OnGuardKSN, "OnGuardKSN");
				roam_addParameter(Parameter.VASVersion, "VASVersion");
				roam_addParameter(Parameter.VASMerchantsCount, "VASMerchantsCount");
				roam_addParameter(Parameter.LastVASErrorMessage, "LastVASErrorMessage");
				roam_addParameter(Parameter.VASExchangedMessageLog, "VASExchangedMessageLog");
				roam_addParameter(Parameter.VASData, "VASData");
				roam_addParameter(Parameter.ShouldProceedWithPayment, "ShouldProceedWithPayment");
				roam_addParameter(Parameter.VASResponseCodeInfo, "VASResponseCodeInfo");
				roam_addParameter(Parameter.ComputedMac, "ComputedMac");
				roam_addParameter(Parameter.VerifyMacResult, "VerifyMacResult");
				// The INTERAC_ names keep their upper case and underscores in the stored text, so
				// a lookup must match that spelling character for character.
				roam_addParameter(Parameter.INTERAC_TAG_IC_FFI, "INTERAC_TAG_IC_FFI");
				roam_addParameter(Parameter.INTERAC_TAG_IC_CTI, "INTERAC_TAG_IC_CTI");
				roam_addParameter(Parameter.INTERAC_TAG_TERM_TTI, "INTERAC_TAG_TERM_TTI");
				roam_addParameter(Parameter.INTERAC_TAG_TERM_TTT, "INTERAC_TAG_TERM_TTT");
				roam_addParameter(Parameter.INTERAC_TAG_TERM_FLOORLMT, "INTERAC_TAG_TERM_FLOORLMT");
				roam_addParameter(Parameter.INTERAC_TAG_TERM_TOS, "INTERAC_TAG_TERM_TOS");
				roam_addParameter(Parameter.INTERAC_TAG_TERM_MTI, "INTERAC_TAG_TERM_MTI");
				roam_addParameter(Parameter.INTERAC_TAG_RECEIPT_LMT, "INTERAC_TAG_RECEIPT_LMT");
				roam_addParameter(Parameter.INTERAC_TAG_RECEIPT_FLG, "INTERAC_TAG_RECEIPT_FLG");
				roam_addParameter(Parameter.VASTransactionTimeout, "VASTransactionTimeout");
				roam_addParameter(Parameter.VASCancelMethod, "VASCancelMethod");
				roam_addParameter(Parameter.VASTransactionResult, "VASTransactionResult");
				roam_addParameter(Parameter.RSAEncryptedDataOAEP, "RSAEncryptedDataOAEP");
				roam_addParameter(Parameter.SwipedDataWKPAN, "SwipedDataWKPAN");
				// This name is distinct from "RUAParameterRSAEncryptedDataWM" registered above, so
				// the two never collide in nameToParamMapping and both pairs register fully.
				roam_addParameter(Parameter.RSAEncryptedDataWM, "RSAEncryptedDataWM");
				roam_addParameter(Parameter.RoamAESEncryptedEMVdata, "RoamAESEncryptedEMVdata");
				roam_addParameter(Parameter.AESKSN, "AESKSN");
				roam_addParameter(Parameter.SelectRsaOaepPublicKey, "SelectRsaOaepPublicKey");
				roam_addParameter(Parameter.DeleteRsaOaepPublicKey, "DeleteRsaOaepPublicKey");
				roam_addParameter(Parameter.UpdateRsaOaepPublicKeyDynamically, "UpdateRsaOaepPublicKeyDynamically");
				roam_addParameter(Parameter.Echo, "Echo");
				roam_addParameter(Parameter.ComputeMacMasterSession, "ComputeMacMasterSession");
				roam_addParameter(Parameter.VerifyMacMasterSession, "VerifyMacMasterSession");
                // Adding a new Parameter member needs a matching line inside this block. Without
                // one, getStringFromParameter returns "<unknown>" for the member and no string
                // resolves to it.
                roam_addParameter(Parameter.QpsFlag, "QpsFlag");
                roam_addParameter(Parameter.QpsLimit, "QpsLimit");
                roam_addParameter(Parameter.CTQFlag, "CTQFlag");
                roam_addParameter(Parameter.MerchantRoutingLimit, "MerchantRoutingLimit");
                roam_addParameter(Parameter.MerchantRoutingFlag, "MerchantRoutingFlag");
                // Several of the remaining names are upper case with underscores, spelled exactly
                // like their members, and they are matched with that exact case.
                roam_addParameter(Parameter.ROAMDATA_TAG, "ROAMDATA_TAG");
                roam_addParameter(Parameter.ApplicationSerialNumber, "ApplicationSerialNumber");
                roam_addParameter(Parameter.CHIP_DATA, "CHIP_DATA");
                roam_addParameter(Parameter.CVM_COMPLETED_REASON, "CVM_COMPLETED_REASON");
                roam_addParameter(Parameter.ENCRYPTED_PIN_BLOCK, "ENCRYPTED_PIN_BLOCK");
                roam_addParameter(Parameter.ENCRYPTED_TRACK_KSN, "ENCRYPTED_TRACK_KSN");
                roam_addParameter(Parameter.KEY_INDEX, "KEY_INDEX");
                roam_addParameter(Parameter.TLV_ARPC, "TLV_ARPC");
                roam_addParameter(Parameter.TLV_SCRIPT, "TLV_SCRIPT");
                roam_addParameter(Parameter.TLV_TERMINAL_ACTION_CODE, "TLV_TERMINAL_ACTION_CODE");
                roam_addParameter(Parameter.TLV_OPERATION_RESPONSE, "TLV_OPERATION_RESPONSE");
                roam_addParameter(Parameter.TLV_OTHER_AMOUNT, "TLV_OTHER_AMOUNT");
                roam_addParameter(Parameter.TLV_AUTHORIZATION_RESULT, "TLV_AUTHORIZATION_RESULT");
                roam_addParameter(Parameter.TLV_REFERRAL, "TLV_REFERRAL");
                roam_addParameter(Parameter.TLV_CARD_VERIFICATION_RESULT, "TLV_CARD_VERIFICATION_RESULT");
                roam_addParameter(Parameter.TLV_AMOUNT_FOR_TRANS_RESULT_1, "TLV_AMOUNT_FOR_TRANS_RESULT_1");
                // This is the last pair. Parameter.Unknown is not registered anywhere in the list,
                // so getStringFromParameter(Parameter.Unknown) returns "<unknown>" and not a name.
                roam_addParameter(Parameter.TLV_AMOUNT_FOR_TRANS_RESULT_2, "TLV_AMOUNT_FOR_TRANS_RESULT_2");
            }
		}

		/// <summary>
		/// Adds one pair to both maps. A duplicate key makes Dictionary.Add throw
		/// ArgumentException, which is caught and dropped, so a repeated value or string does not
		/// stop initialize from registering the rest of the list.
		/// </summary>
		private static void roam_addParameter(Parameter p, string s)
		{
			// The order inside the try matters. If the forward Add throws, the reverse Add is
			// skipped and neither map changes. If the forward Add succeeds and the reverse Add
			// throws because the string is already taken, the forward entry stays: the value gets
			// a name, but that name leads back to the earlier value.
			try
			{
				paramToNameMapping.Add(p, s);
				nameToParamMapping.Add(s, p);
			}
			catch (ArgumentException) { }
		}

		/// <summary>
		/// Returns the name registered for p by walking every forward entry and comparing keys, a
		/// linear scan rather than a hashed lookup. With a few hundred entries this costs at most
		/// one pass per call.
		/// </summary>
		public static string getStringFromParameter(Parameter p)
		{
			// Iteration order does not change the result, because each key appears at most once in
			// a Dictionary, so at most one entry can match.
			foreach (KeyValuePair<Parameter, string> kp in paramToNameMapping)
			{
				// == on enum values compares their underlying numbers. A value cast from an
				// integer equal to a registered member's number also matches, for example
				// returning "PAN" for the cast number of Parameter.PAN.
				if (kp.Key == p)
				{
					return kp.Value;
				}
			}
			// Returned when p was never registered, including every call made before initialize. A
			// caller can tell it from a real name only by comparing against this literal.
			return "<unknown>";
		}

		/// <summary>
		/// Returns the Parameter registered under s, again by scanning every reverse entry rather
		/// than using the dictionary's hashed lookup.
		/// </summary>
		public static Parameter getParameterFromString(string s)
		{
			// A null s does not throw here. It is compared with each non-null key, matches none
			// and falls through to Parameter.Unknown.
			foreach (KeyValuePair<string, Parameter> kp in nameToParamMapping)
			{
				// string == is an ordinal, case-sensitive comparison with no trimming, so "PAN"
				// matches but "Pan" or " PAN" do not.
				if (kp.Key == s)
				{
					return kp.Value;
				}
			}
			// This is the fallback for an empty, null, unregistered or differently cased name, and
			// for every name passed before initialize has run.
			return Parameter.Unknown;
		}
	}
}
