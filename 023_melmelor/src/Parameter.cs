/*
 * Names the data items the program exchanges with the card reader, used as the keys of the
 * Dictionary<Parameter, string> that sendCommand takes. Members without an initializer take
 * consecutive int values in declaration order, from AcquirerExclusionList = 0 up to
 * TLV_AMOUNT_FOR_TRANS_RESULT_2 = 340. Each name in the closing block is set to an existing
 * member, so it adds a second name for a value that already exists rather than a new one. The
 * System import supplies the Obsolete attribute used on EnableContactlessPINBypass.
 */
using System;

namespace melmelor
{
    /// <summary>
    /// The underlying type is int by default. default(Parameter), and so any field of this type
    /// that is never assigned, is 0, which is AcquirerExclusionList and not Unknown. A cast from
    /// any int compiles, even one with no member such as 341 or -1; Enum.IsDefined reports whether
    /// a name exists for such a number.
    /// </summary>
    public enum Parameter
    {
        /// <summary>
        /// The number after each arrow in the trailing comments records that member's implicit
        /// value. The compiler ignores these notes, so they stay accurate only while nothing is
        /// inserted, removed or reordered above them. Inserting one member here would raise every
        /// later value by one; PINBypassCFG, for example, would move from 286 to 287.
        /// </summary>
        AcquirerExclusionList,                                 //11->0
        AcquirerIdentifier,                                    //11->1
        AdditionalTerminalCapabilities,                        //11->2
        AlternateMessageForRemoveCardPrompt,                   //11->3
        AmexExpresspayPseudoTrack1Data,                        //11->4
        AmexExpresspayPseudoTrack2Data,                        //11->5
        AmexExpresspayUnpredictableNumberRange,                //11->6
        /// <summary>
        /// AmountAuthorizedBinary (7) and AmountAuthorizedNumeric (8) are distinct keys. Of the
        /// aliases below, TLV_AMOUNT_AUTHORIZED_NUMBER resolves to 7 and TLV_AMOUNT_AUTHORIZED
        /// resolves to 8.
        /// </summary>
        AmountAuthorizedBinary,                                //11->7
        AmountAuthorizedNumeric,                               //11->8
        AmountOfLasttransactionWithSameCard,                   //11->9
        /// <summary>
        /// AmountOtherBinary is 10 and AmountOtherNumeric is 11. TLV_AMOUNT_OTHER_BINARY resolves
        /// to 10 and TLV_AMOUNT_OTHER_NUMERIC to 11, each matching its target by name.
        /// </summary>
        AmountOtherBinary,                                     //11->10
        AmountOtherNumeric,                                    //11->11
        AmountReferenceCurrency,                               //11->12
        ApplicationCurrencyExponent,                           //11->13
        ApplicationCurrencyCode,                               //11->14
        ApplicationCryptogram,                                 //11->15
        ApplicationDiscretionaryData,                          //11->16
        ApplicationEffectiveDate,                              //11->17
        ApplicationExpirationDate,                             //11->18
        ServiceCode,                                           //11->19
        ApplicationFileLocator,                                //11->20
        /// <summary>
        /// ApplicationIdentifier is 21. APPLICATION_ID aliases this member, not
        /// ListOfApplicationIdentifiers (216).
        /// </summary>
        ApplicationIdentifier,                                 //11->21
        ApplicationInterchangeProfile,                         //11->22
        ApplicationLabel,                                      //11->23
        ApplicationPreferredName,                              //11->24
        ApplicationPriorityIndicator,                          //11->25
        ApplicationTemplate,                                   //11->26
        ApplicationTransactionCounter,                         //11->27
        ApplicationUsageControl,                               //11->28
        ApplicationVersionNumber,                              //11->29
        TerminalApplicationVersionNumber,                      //11->30
        AuthorizationCode,                                     //11->31
        AuthorizationResponseCode,                             //11->32
        AuthorizationResponseCodeList,                         //11->33
        BankIndentifierCode,                                   //11->34
        CanadianFlag,                                          //11->35
        CardAdditionalProcesses,                               //11->36
        CardholderLanguage,                                    //11->37
        CardHolderName,                                        //11->38
        CardholderVerificationMethodList,                      //11->39
        /// <summary>
        /// CardholderVerificationMethodResult is 40, and CVM_RESULTS in the alias block resolves to
        /// the same 40.
        /// </summary>
        CardholderVerificationMethodResult,                    //11->40
        CardIsInTheHotlist,                                    //11->41
        CardRiskManagementDataObjectList1,                     //11->42
        CardRiskManagementDataObjectList2,                     //11->43
        CertificationAuthorityPublicKeyIndex,                  //11->44
        CertificationVerificationValue,                        //11->45
        ContactlessInformationOut,                             //11->46
        ContactlessKernelIdentifier,                           //11->47
        ContactlessSignatureCheckResult,                       //11->48
        CryptogramInformationData,                             //11->49
        CustomerExclusiveData,                                 //11->50
        CVMOUTresult,                                          //11->51
        DedicatedFileName,                                     //11->52
        DefaultValueForDDOL,                                   //11->53
        DefaultValueForTDOL,                                   //11->54
        DirectoryDefinitionFile,                               //11->55
        DirectoryDiscretionaryTemplate,                        //11->56
        DynamicDataAuthenticationDataObjectList,               //11->57
        ExtraProgressMessageFlag,                              //11->58
        FileControlInformationIssuerDiscretionaryData,         //11->59
        FileControlInformationTemplate,                        //11->60
        FDDAVersion,                                           //11->61
        FormFactorIndicator,                                   //11->62
        GenerateACControl,                                     //11->63
        HandOverCardFlag,                                      //11->64
        ICCDynamicNumber,                                      //11->65
        ICCPINEnciphermentPublicKeyCertificate,                //11->66
        ICCPINEnciphermentPublicKeyExponent,                   //11->67
        ICCPINEnciphermentPublicKeyRemainder,                  //11->68
        ICCPublicKeyCertificate,                               //11->69
        ICCPublicKeyExponent,                                  //11->70
        ICCPublicKeyRemainder,                                 //11->71
        InterfaceDeviceSerialNumber,                           //11->72
        InternationalBankAccountNumber,                        //11->73
        IssuerApplicationData,                                 //11->74
        IssuerAuthenticationData,                              //11->75
        IssuerCountryCode,                                     //11->76
        IssuerCountryCodeAlpha2,                               //11->77
        IssuerCountryCodeAlpha3,                               //11->78
        IssuerIdentificationNumber,                            //11->79
        IssuerPublicKeyExponent,                               //11->80
        IssuerPublicKeyRemainder,                              //11->81 
        IssuerScript1,                                         //11->82
        IssuerScript2,                                         //11->83
        IssuerScriptCommand,                                   //11->84
        IssuerScriptResults,                                   //11->85
        IssuerScriptResultsForProcessor,                       //11->86
        ListOfTransactionTypesUsedByTheApplication,            //11->87
        LanguagePreference,                                    //11->88
        LogFormat,                                             //11->89
        MACData,                                               //11->90
        MACDOL,                                                //11->91
        MACInitialisationVector,                               //11->92
        MasterSessionKeyLocator,                               //11->93
        Maximumtargetpercentage,                               //11->94
        MerchantCategoryCode,                                  //11->95
        MerchantIdentifier,                                    //11->96
        OnlinePINBlock,                                        //11->97
        OnlinePINBlockFormat,                                  //11->98
        OnlinePINBlockKeyLocator,                              //11->99
        OnlinePINKeyLocator,                                   //11->100
        OnlinePINSMID,                                         //11->101
        OverallContactlessTransactionLimit,                    //11->102
        /// <summary>
        /// PAN is 103. Last4PANDigits (215), ManuallyEnteredPAN (253) and RedactedCardNumber (257)
        /// are separate keys with their own values, not aliases of this one.
        /// </summary>
        PAN,                                                   //11->103
        PANSequenceNumber,                                     //11->104
        PayPassThirdPartyData,                                 //11->105
        PayPassTransactionOutcome,                             //11->106
        PINEntryDisplayPromptString,                           //11->107
        POSEntryMode,                                          //11->108
        ProcessingOptionsDataObjectList,                       //11->109
        ReaderRiskParameterRecord,                             //11->110
        ResponseMessageTemplateFormat1,                        //11->111
        ResponseMessageTemplateFormat2,                        //11->112
        ResultofOnlineProcess,                                 //11->113
        RetryConfigurationFlag,                                //11->114
        RoamEncryptedEMVdata,                                  //11->115
        SignedDynamicApplicationData,                          //11->116
        SignedStaticApplicationData,                           //11->117
        StaticDataAuthenticationTagList,                       //11->118
        Targetpercentage,                                      //11->119
        TerminalActionCodeDefault,                             //11->120
        TerminalActionCodeDenial,                              //11->121
        TerminalActionCodeOnline,                              //11->122
        TerminalApplicationIdentifier,                         //11->123
        TerminalCapabilities,                                  //11->124
        TerminalConfiguration,                                 //11->125
        TerminalCountryCode,                                   //11->126
        TerminalDecisionafterGenerateAC,                       //11->127
        TerminalFloorLimit,                                    //11->128
        TerminalIdentification,                                //11->129
        TerminalOptions,                                       //11->130
        TerminalRiskManagementData,                            //11->131
        TerminalType,                                          //11->132
        ThresholdValue,                                        //11->133
        Track1Data,                                            //11->134
        /// <summary>
        /// Four track 2 keys have distinct values: Track2DataMasterCard 135, Track2EquivalentData
        /// 136, Track2DataContactless 193 and Track2Data 223. The TRACK_2_DATA alias reaches only
        /// 223.
        /// </summary>
        Track2DataMasterCard,                                  //11->135
        Track2EquivalentData,                                  //11->136
        TransactionCertificateDataObjectList,                  //11->137
        TransactionCertificateHashValue,                       //11->138
        TransactionClass,                                      //11->139
        TransactionCurrencyCode,                               //11->140
        TransactionCurrencyExponent,                           //11->141
        /// <summary>
        /// TransactionDate is 142 and TransactionTime is 149. TLV_TRANSACTION_DATE resolves to 142,
        /// while TLV_TERMINAL_TIME resolves to 149.
        /// </summary>
        TransactionDate,                                       //11->142
        TransactionForcedOnline,                               //11->143
        TransactionPersonalIdentificationNumberData,           //11->144
        TransactionReferenceCurrency,                          //11->145
        TransactionReferenceCurrencyExponent,                  //11->146
        TransactionSequenceCounter,                            //11->147
        TransactionStatusInformation,                          //11->148
        TransactionTime,                                       //11->149
        TransactionType,                                       //11->150
        TransactionTypeDescription,                            //11->151
        TerminalVerificationResults,                           //11->152
        UnpredictableNumber,                                   //11->153
        VerificationonlyTransactionFlag,                       //11->154
        TransactionCategoryCode,                               //11->155
        VisaContactlessOfflineAvailableSpendingAmount,         //11->156
        VisaDebitOptOut,                                       //11->157
        VisaTerminalEntryCapability,                           //11->158
        WrapperforIssuerScriptTagWithIncorrectLength,          //11->159
        ApplicationReferenceCurrency,                          //11->160
        ApplicationReferenceCurrencyExponent,                  //11->161
        CardholderNameExtended,                                //11->162
        DataAuthenticationCode,                                //11->163
        FCITemplate,                                           //11->164
        IssuerActionCodeDefault,                               //11->165
        IssuerActionCodeDenial,                                //11->166
        IssuerActionCodeOnline,                                //11->167
        IssuerCodeTableIndex,                                  //11->168
        IssuerPublicKeyCertificate,                            //11->169
        LowerConsecutiveOfflineLimit,                          //11->170
        PersonalIdentificationNumberTryCounter,                //11->171
        ShortFileIndicator,                                    //11->172
        Track1DiscretionaryData,                               //11->173
        Track2DiscretionaryData,                               //11->174
        UpperConsecutiveOfflineLimit,                          //11->175
        CVC3,                                                  //11->176
        PCVC3,                                                 //11->177
        LogEntry,                                              //11->178
        IssuerURL,                                             //11->179
        VLPAvailableFunds,                                     //11->180
        VLPFundsLimit,                                         //11->181
        VLPIssuerAuthorisationCode,                            //11->182
        VLPSingleTransactionLimit,                             //11->183
        TerminalCompatibilityIndicator,                        //11->184
        VLPResetThreshold,                                     //11->185
        VLPTerminalTransactionLimit,                           //11->186
        LastOnlineApplicationTransactionCounterRegister,       //11->187
        PUNATCTrack1,                                          //11->188
        NATCTrack2,                                            //11->189
        CVC3Track1,                                            //11->190
        NATCTrack1,                                            //11->191
        PCVC3Track2,                                           //11->192
        Track2DataContactless,                                 //11->193
        CertificationAuthorityPKI,                             //11->194
        IssuerScriptIdentifier,                                //11->195
        MerchantNameLocation,                                  //11->196
        VLPTerminalSupportIndicator,                           //11->197
        AccountType,                                           //11->198
        PUNATCTrack2,                                          //11->199
        CardTransactionQualifiers,                             //11->200
        BatteryLevel,                                          //11->201
        CardExpDate,                                           //11->202
        CardType,                                              //11->203
        ResponseData,                                          //11->204
        /// <summary>
        /// Command is 205, and three names share that value: Command, COMMAND and CommandCode. In a
        /// Dictionary&lt;Parameter, string&gt; they are one key. Calling Add with two of them
        /// throws ArgumentException, and the indexer keeps only the last value written.
        /// </summary>
        Command,                                               //11->205
        EncryptedTrack,                                        //11->206
        PackedEncryptedTrack,                                  //11->207
        EncryptedTrackDataMode,                                //11->208
        ErrorCode,                                             //11->209
        ErrorDetails,                                          //11->210
        EMVTLVData,                                            //11->211
        FormatID,                                              //11->212
        /// <summary>
        /// KSN is 213. OnGuardKSN (298) and AESKSN (312) are separate keys, and the
        /// OnGuard_DUKPT_KSN alias resolves to 298, not to this one.
        /// </summary>
        KSN,                                                   //11->213
        EncryptedIsoPinBlock,                                  //11->214
        Last4PANDigits,                                        //11->215
        /// <summary>
        /// ListOfApplicationIdentifiers is 216, and both AidList and ApplicationIdentifierList
        /// resolve to it.
        /// </summary>
        ListOfApplicationIdentifiers,                          //11->216
        OnGuardModeStatus,                                     //11->217
        PartialTrackData,                                      //11->218
        ReaderVersion,                                         //11->219
        /// <summary>
        /// ResponseCode (220) and ResponseType (221) are members of this enum that share their
        /// names with the separate ResponseCode and ResponseType enum types. Inside this enum there
        /// is no clash, but outside it Parameter.ResponseCode and ResponseCode.Success must be
        /// written qualified as shown.
        /// </summary>
        ResponseCode,                                          //11->220
        ResponseType,                                          //11->221
        RawResponse,                                           //11->222
        /// <summary>
        /// Track1Data is 134, while Track2Data (223) and Track3Data (224) sit far from it, followed
        /// by Track1Status to Track3Status at 225 to 227. The TRACK_n_DATA and TRACK_n_STATUS
        /// aliases map onto these values one to one.
        /// </summary>
        Track2Data,                                            //11->223
        Track3Data,                                            //11->224
        Track1Status,                                          //11->225
        Track2Status,                                          //11->226
        Track3Status,                                          //11->227
        VirtualTrackData,                                      //11->228
        /// <summary>
        /// SystemCountPowerON through SystemCountCommands form a contiguous run of 18 values, from
        /// 229 to 246.
        /// </summary>
        SystemCountPowerON,                                    //11->229
        SystemCountKeyHit,                                     //11->230
        SystemCountTotalSwipes,                                //11->231
        SystemCountAudioJackInsertions,                        //11->232
        SystemCountUSBEvent,                                   //11->233
        SystemCountBadSwipes,                                  //11->234
        SystemCountFallbackSwipes,                             //11->235
        SystemCountChipInsertions,                             //11->236
        SystemCountPowerOnFailForChipCards,                    //11->237
        SystemCountAPDUFailForChipCards,                       //11->238
        SystemCountRFWupa,                                     //11->239
        SystemCountClessActivateFail,                          //11->240
        SystemCountClessAPDUFail,                              //11->241
        SystemCountCharges,                                    //11->242
        SystemCountBluetoothConnectionsLost,                   //11->243
        SystemCountOutOfBattery,                               //11->244
        SystemCountCompleteCharge,                             //11->245
        SystemCountCommands,                                   //11->246
        /// <summary>
        /// ReaderVersionInfo is 247 and VersionInfo aliases it. ReaderVersionInfoExt (297) is a
        /// different key, reached by VersionInfoExt.
        /// </summary>
        ReaderVersionInfo,                                     //11->247
        MobileSDKContactlessMSR,                               //11->248
        /// <summary>
        /// P2Field is 249, and TLV_EMV_OPERATION resolves to it.
        /// </summary>
        P2Field,                                                //11->249
        DiscoverDPASPseudoTrack1Data,                          //11->250
        DiscoverDPASPseudoTrack2Data,                          //11->251
        EncryptedEMVData,                                      //11->252
        ManuallyEnteredPAN,                                    //11->253
        ManuallyEnteredExpiryDate,                             //11->254
        /// <summary>
        /// ForceOnlinePIN is 255, and TLV_FOR_PIN resolves to it.
        /// </summary>
        ForceOnlinePIN,                                        //11->255
        /// <summary>
        /// Any reference to EnableContactlessPINBypass compiles with a warning carrying this
        /// message. The member still occupies 256, and deleting it would shift every later member
        /// down by one, moving PINBypassCFG from 286 to 285.
        /// </summary>
        [Obsolete("Use PinByPassCFG instead")]
        EnableContactlessPINBypass,                            //11->256,
        RedactedCardNumber,                                    //11->257
        FirmwareVersionString,                                 //11->258
        /// <summary>
        /// Unknown is an ordinary member with value 259. It is neither the default value nor what a
        /// cast of an undefined int produces, since such a cast keeps the raw number.
        /// </summary>
        Unknown,                                               //11->259
        OutcomeParameterSet,                                   //11->260
        KeyMappingInfo,                                        //11->261
        EnableUSQuickChipMode,                                 //11->262
        ZipCode,                                               //11->263
        TipAmount,                                             //11->264
        CustomMenuSelectionResponse,                           //11->265
        /// <summary>
        /// The Read-Only and Write-Only notes here and on USDebitCreditMenuFilter, SetE2EKey and
        /// EnablePinOnGlass are comments only. Nothing in the enum prevents such a member from
        /// being used as an input key.
        /// </summary>
        IsDeviceCharging, //Read - Only                                          //11->266
        DeviceLogs, //Read - Only                                               //11->267
        MagStripeFallbackRules,                                //11->268
        FirmwareChecksum,                                      //11->269
        VASTransactionResult,                                  //11->270
        VASData,                                               //11->271
        VASTransactionTimeout,                                 //11->272
        VASCancelMethod,                                       //11->273
        VASResponseCodeInfo,                                   //11->274
        ComputedMac,                                           //11->275
        /// <summary>
        /// ComputedMac is 275 and VerifyMacResult is 276. ComputeMacMasterSession (317) and
        /// VerifyMacMasterSession (318) are separate keys.
        /// </summary>
        VerifyMacResult,                                       //11-276
        /// <summary>
        /// The nine INTERAC_TAG members take the consecutive values 277 through 285.
        /// </summary>
        INTERAC_TAG_IC_FFI,                                    //11->277
        INTERAC_TAG_IC_CTI,                                    //11->278
        INTERAC_TAG_TERM_TTI,                                  //11->279
        INTERAC_TAG_TERM_TTT,                                  //11->280
        INTERAC_TAG_TERM_FLOORLMT,                             //11->281
        INTERAC_TAG_TERM_TOS,                                  //11->282
        INTERAC_TAG_TERM_MTI,                                  //11->283
        INTERAC_TAG_RECEIPT_LMT,                               //11->284
        INTERAC_TAG_RECEIPT_FLG,                               //11->285
        /// <summary>
        /// PINBypassCFG is 286, the number the PinByPassOption comment cites. Going by that
        /// comment, the value sent under this key is the option's number (0 to 3) rather than a
        /// byte array.
        /// </summary>
        PINBypassCFG,                                          //11->286
        CaptureKeyPress,                                       //11->287
        EnableUSDebitCreditMenu,                               //11->288
        USDebitCreditMenuFilter, //Write - Only                // 11->289
        MinBatteryLevel,                                       //11->290
        ApplicationSelectionRegisteredProprietaryData,         //11->291
        //Start MSRRU commands from here                       
        RUAParameterRSAEncryptedDataWM,                        //11->292
        RUAParameterRSAEncryptedDataOAEP,                      //11->293
        RUAParameterCardSecurityCode,                          //11->294
        RUAParameterRSAKeyIDOAEP,                              //11->295
        RUAParameterRSAKeyIDWM,                                //11->296
        ReaderVersionInfoExt,                                  //11->297
        OnGuardKSN,                                            //11->298
        CardInsertionStatus,                                   //11->299
        SetE2EKey, // Write Only                                //11->300
        EnablePinOnGlass, // Write Only                         //11->301
        VirtualTrack6,                                         //11->302
        VASVersion,                                          //11->303
        VASMerchantsCount,                                    //11->304
        LastVASErrorMessage,                                 //11->305
        VASExchangedMessageLog,                              //11->306
        ShouldProceedWithPayment,                            //11->307
        /// <summary>
        /// RSAEncryptedDataOAEP (308) and RSAEncryptedDataWM (310) are separate keys from
        /// RUAParameterRSAEncryptedDataOAEP (293) and RUAParameterRSAEncryptedDataWM (292).
        /// </summary>
        RSAEncryptedDataOAEP,                                //11->308
        SwipedDataWKPAN,                                    //11->309
        RSAEncryptedDataWM,                                   //11->310
        RoamAESEncryptedEMVdata,                              //11->311
        AESKSN,                                               //11->312
        SelectRsaOaepPublicKey,                               //11->313
        DeleteRsaOaepPublicKey,                               //11->314
        UpdateRsaOaepPublicKeyDynamically,                    //11->315
        // End MSRRU commands here
        Echo,                                                 //11->316
        /// <summary>
        /// ComputeMacMasterSession has no arrow note. Its value is 317, one after Echo, which the
        /// 318 noted on the next line confirms.
        /// </summary>
        ComputeMacMasterSession,
        VerifyMacMasterSession,                               //11->318
        /// <summary>
        /// These five members lack arrow notes and take 319 to 323 in order: QpsFlag 319, QpsLimit
        /// 320, CTQFlag 321, MerchantRoutingLimit 322 and MerchantRoutingFlag 323. VW_QPS_ENABLE,
        /// RDR_UNIT_STACK_VW_QPS_TERMINAL_FLOOR_LIMIT and RDR_UNIT_STACK_VW_CTQ resolve to 319, 320
        /// and 321.
        /// </summary>
        QpsFlag,
        QpsLimit,
        CTQFlag,
        MerchantRoutingLimit,
        MerchantRoutingFlag,
        // Names the LorroTra driver uses that this library had not held yet.
        ROAMDATA_TAG,
        ApplicationSerialNumber,
        CHIP_DATA,
        CVM_COMPLETED_REASON,
        ENCRYPTED_PIN_BLOCK,
        ENCRYPTED_TRACK_KSN,
        /// <summary>
        /// KEY_INDEX is 330, a value of its own. It is not the same key as the KeyId alias, which
        /// resolves to KeyMappingInfo (261).
        /// </summary>
        KEY_INDEX,
        TLV_ARPC,
        TLV_SCRIPT,
        TLV_TERMINAL_ACTION_CODE,
        TLV_OPERATION_RESPONSE,
        TLV_OTHER_AMOUNT,
        TLV_AUTHORIZATION_RESULT,
        TLV_REFERRAL,
        TLV_CARD_VERIFICATION_RESULT,
        TLV_AMOUNT_FOR_TRANS_RESULT_1,
        /// <summary>
        /// TLV_AMOUNT_FOR_TRANS_RESULT_2 is 340, the highest value in the enum. A new member that
        /// needs its own value belongs directly after this line, where it gets 341.
        /// </summary>
        TLV_AMOUNT_FOR_TRANS_RESULT_2,
        // Names the LorroTra driver uses for members this library holds under another name.
        COMMAND = Command,
        CommandCode = Command,
        /// <summary>
        /// Both list aliases resolve to ListOfApplicationIdentifiers (216), not to
        /// ApplicationIdentifier (21).
        /// </summary>
        AidList = ListOfApplicationIdentifiers,
        ApplicationIdentifierList = ListOfApplicationIdentifiers,
        APPLICATION_ID = ApplicationIdentifier,
        VersionInfo = ReaderVersionInfo,
        VersionInfoExt = ReaderVersionInfoExt,
        KeyId = KeyMappingInfo,
        /// <summary>
        /// ConfigurationRevisionNumber resolves to ReaderVersion (219), so reading or writing
        /// either name touches the same dictionary entry.
        /// </summary>
        ConfigurationRevisionNumber = ReaderVersion,
        TRACK_1_DATA = Track1Data,
        TRACK_2_DATA = Track2Data,
        TRACK_3_DATA = Track3Data,
        TRACK_1_STATUS = Track1Status,
        TRACK_2_STATUS = Track2Status,
        TRACK_3_STATUS = Track3Status,
        OnGuard_DUKPT_KSN = OnGuardKSN,
        CVM_RESULTS = CardholderVerificationMethodResult,
        /// <summary>
        /// This alias resolves to TerminalDecisionafterGenerateAC, whose value is 127.
        /// </summary>
        REQUEST_TERMINAL_DECISION_AFTER_GENERATE_AC = TerminalDecisionafterGenerateAC,
        VW_QPS_ENABLE = QpsFlag,
        RDR_UNIT_STACK_VW_QPS_TERMINAL_FLOOR_LIMIT = QpsLimit,
        RDR_UNIT_STACK_VW_CTQ = CTQFlag,
        /// <summary>
        /// VW_CONTACTLESS_STOP_AFTER_ONLINE resolves to ResultofOnlineProcess (113), and
        /// TLV_FOR_PIN on the next line resolves to ForceOnlinePIN (255).
        /// </summary>
        VW_CONTACTLESS_STOP_AFTER_ONLINE = ResultofOnlineProcess,
        TLV_FOR_PIN = ForceOnlinePIN,
        TLV_EMV_OPERATION = P2Field,
        TLV_TRANSACTION_DATE = TransactionDate,
        TLV_TRANSACTION_TYPE = TransactionType,
        TLV_TRANSACTION_CATEGORY_CODE = TransactionCategoryCode,
        TLV_TRANSACTION_CURRENCY_CODE = TransactionCurrencyCode,
        TLV_TRANSACTION_CURRENCY_EXPONENT = TransactionCurrencyExponent,
        /// <summary>
        /// TLV_AMOUNT_AUTHORIZED is 8 (AmountAuthorizedNumeric), while TLV_AMOUNT_AUTHORIZED_NUMBER
        /// on the next line is 7 (AmountAuthorizedBinary).
        /// </summary>
        TLV_AMOUNT_AUTHORIZED = AmountAuthorizedNumeric,
        TLV_AMOUNT_AUTHORIZED_NUMBER = AmountAuthorizedBinary,
        TLV_AMOUNT_OTHER_NUMERIC = AmountOtherNumeric,
        TLV_AMOUNT_OTHER_BINARY = AmountOtherBinary,
        TLV_TERMINAL_COUNTRY_CODE = TerminalCountryCode,
        TLV_TERMINAL_IDENTIFICATION = TerminalIdentification,
        TLV_TERMINAL_TIME = TransactionTime,
        TLV_TERMINAL_CAPABILITIES = TerminalCapabilities,
        TLV_ADDITIONAL_TERMINAL_CAPABILITIES = AdditionalTerminalCapabilities,
        TLV_EXTRA_PROGRESS_MESSAGE = ExtraProgressMessageFlag,
        TLV_TERMINAL_TYPE = TerminalType,
        TLV_ENTRY_MODE = POSEntryMode,
        TLV_AUTHORIZATION_RESPONSE_CODE_LIST = AuthorizationResponseCodeList,
        /// <summary>
        /// TLV_DDOL resolves to DefaultValueForDDOL (53), not to
        /// DynamicDataAuthenticationDataObjectList (57).
        /// </summary>
        TLV_DDOL = DefaultValueForDDOL,
        TLV_MERCHANT_CATEGORY_CODE = MerchantCategoryCode,
        TLV_AUTHORIZATION_CODE = AuthorizationCode,
        TLV_AUTHORIZATION_RESPONSE = AuthorizationResponseCode,
        TLV_TERMINAL_VERIFICATION_RESULTS = TerminalVerificationResults,
        /// <summary>
        /// This is the last member and it equals IssuerAuthenticationData, 75. A member appended
        /// after it without an initializer would get 76 and silently share IssuerCountryCode's
        /// value. A new distinct member therefore goes before the alias block or takes an explicit
        /// value.
        /// </summary>
        TLV_EMV_EVENT_ISSUER_AUTH_DATA = IssuerAuthenticationData
    }
}
