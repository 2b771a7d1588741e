namespace melmelor
{
    /// <summary>
    /// Members have no explicit values, so each number is its position in this list. Insert only
    /// before Unknown, at the end, or every later code shifts. The numbers in the DOWNLOAD_ERROR
    /// comments are not these enum values.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// [0xFF  0x27  0x01] ERROR: Odd frame sequence
        /// </summary>
        FailedToDecodeAudioWaveform,

        /// <summary>
        /// Processor was unable to allocate enough memory to process the audio waveform.
        /// </summary>
        NotEnoughMemory,

        /// <summary>
        /// Reader timeout occurred. No response from the reader.
        /// </summary>
        ReaderTimeout,

        /// <summary>
        /// A new data byte was received before the reader timeout expired.
        /// </summary>
        ByteFormatError,

        /// <summary>
        /// The start code was detected, but the end code was not detected for the received command.
        /// </summary>
        FrameFormatError,

        /// <summary>
        /// The decoder does not know what else has happened.
        /// </summary>
        UnknownError,

        /// <summary>
        /// Unknown event occurred during the Android playback include track close by system.
        /// </summary>
        AudioTrackWriteDataError,

        /// <summary>
        /// Returns value of AudioRecord.read() method whenever it returs an error value.
        /// </summary>
        AudioRecordReadDataError,

        /// <summary>
        /// Setting a new state while the state machine is already running is an invalid operation.
        /// </summary>
        ExchangeStateError,

        /// <summary>
        /// The response received from the reader was not the correct response for the application command.
        /// </summary>
        InvalidCommandResponse,

        /// <summary>
        /// The Command issued is not supported by this Reader
        /// </summary>
        NOT_SUPPORTED_BY_READER,

        /// <summary>
        /// The Mandatory Parameters for an operation were not submitted
        /// </summary>
        MISSING_MANDATORY_PARAMETERS,

        /// <summary>
        /// Error reading Card Reader Key Serial Number(KSN)
        /// </summary>
        ERROR_READING_KSN,

        /// <summary>
        /// Genreic Error Occured while Getting Version Information
        /// </summary>
        ERROR_READING_VERSION,

        /// <summary>
        /// Error reading Key Serial Number(KSN) due to the card not in the correct position.
        /// </summary>
        G4X_FAILED_TO_GET_KSN,

        /// <summary>
        /// Fail to get card KSN.
        /// </summary>
        G4X_DECODE_SWIPE_FAIL,

        /// <summary>
        /// Fail to get card KSN.
        /// </summary>
        G4X_DECODE_TAP_FAIL,

        /// <summary>
        /// CRC is wrong.
        /// </summary>
        G4X_DECODE_CRC_ERROR,

        /// <summary>
        /// Communication Error
        /// </summary>
        G4X_DECODE_COMM_ERROR,

        /// <summary>
        /// Card type not supported.
        /// </summary>
        G4X_DECODE_CARD_NOT_SUPPORTED,

        /// <summary>
        /// Unknown Error.
        /// </summary>
        G4x_DECODE_UNKNOWN_ERROR,

        /// <summary>
        /// Card reader was interrupted while it was in the middle of a transaction.
        /// </summary>
        ReaderInterrupted,

        /// <summary>
        /// Card Reader return error code of general error.
        /// </summary>
        ReaderGeneralError,

        /// <summary>
        /// Card Reader was not initialized.
        /// </summary>
        ReaderNotInitialized,

        /// <summary>
        /// No Card Reader was found.
        /// </summary>
        CardReaderNotConnected,

        /// <summary>
        /// Data length does not match with the declared LC byte in the command.
        /// </summary>
        InvalidTransmittedDataLength,

        /// <summary>
        /// The card reader does not support the instruction.
        /// </summary>
        InstructionNotSupportedByThisReader,

        /// <summary>
        /// One or more of the specified parameters are invalid.
        /// </summary>
        InvalidParameters,

        /// <summary>
        /// The command is not valid at the state the device is at.
        /// </summary>
        CommandNotValidAtThisPoint,

        /// <summary>
        /// A command took too long to complete.
        /// </summary>
        TimeoutExpired,

        /// <summary>
        /// The process did not complete due to the receipt of a cancel command.
        /// </summary>
        CommandCancelledUponReceiptOfACancelWaitCommand,

        /// <summary>
        /// Card Reader return error code of card reader failure.
        /// </summary>
        CardReaderGeneralError,

        /// <summary>
        /// The contact card was not inserted or was partially removed.
        /// </summary>
        CardNotPresentOrNotFullyInserted,

        /// <summary>
        /// ICC card interface could not be initialized.
        /// </summary>
        CardInterfaceGeneralError,

        /// <summary>
        /// Magnetic card reading is not active.
        /// </summary>
        BackgroundMagneticCardReadingIsInTheWrongStateForTheCommandThatWasIssued,

        /// <summary>
        /// This member has no description. It pairs with the background magnetic card reading state
        /// above.
        /// </summary>
        NoBackgroundMagneticCardDataAvailable,

        /// <summary>
        /// One or more pieces of mandatory EMV Tag Data is missing.
        /// </summary>
        MandatoryEMVTLVDataMissing,

        /// <summary>
        /// Not enough memory available.
        /// </summary>
        StorageFull,

        /// <summary>
        /// Card is either bad or is not an EMV card.
        /// </summary>
        NonEMVCardOrCardError,

        /// <summary>
        /// The card does not support any of the available AIDs.
        /// </summary>
        NoMutuallySupportedAIDs,

        /// <summary>
        /// AID not configured.
        /// </summary>
        AIDNotInListOfMutuallySupportedAIDs,

        /// <summary>
        /// DOL not configured.
        /// </summary>
        DOLNotConfigured,

        /// <summary>
        /// No key found for comparison
        /// </summary>
        RSAKeyNotFound,

        /// <summary>
        /// No keys available
        /// </summary>
        NoRSAKeysAvailable,

        /// <summary>
        /// Duplicate RSA key
        /// </summary>
        DuplicateRSAKey,

        /// <summary>
        /// Duplicate Application identifier
        /// </summary>
        DuplicateAID,

        /// <summary>
        /// ApplicationBlocked, CardBlocked and ExceededAllowedCardInsertions have no descriptions.
        /// </summary>
        ApplicationBlocked,

        CardBlocked,

        ExceededAllowedCardInsertions,

        /// <summary>
        /// The external Kernel Configuration does not comply with the EMV Kernel Requirements Specification.
        /// </summary>
        NonCertifiedEMVKernelConfiguration,

        /// <summary>
        /// EMV Kernel transmits following status_word: SW1 SW2 = 6F 99, reverting to contact("Try contact Interface").
        /// </summary>
        RevertedContactlessTransactionHasFailedButMayBeAttemptedOverAContactInterface,

        /// <summary>
        /// ICC has been inserted and insertion was not disabled ("Use contact Interface". An ICC has been inserted).
        /// </summary>
        ICCHasBeenInsertedButInsertionWasDisabled,

        /// <summary>
        /// Runtime error ("Media error").
        /// </summary>
        ContactlessNotPermitted,

        /// <summary>
        /// Some information are not correct ("Other card").
        /// </summary>
        ContactlessApplicationError,

        /// <summary>
        /// Invalid processSynchronousMessage flag in Response Message Data Field
        /// </summary>
        ExternalDeviceShouldUpdateTheDisplayAndRestartContactlessProcessing,

        /// <summary>
        /// One or more errors were found in the Risk Management Data records that were submitted with tag DF6B.
        /// </summary>
        ErrorsExistInTheRiskParameterRecordsSubmittedUsingTagDF6B,

        /// <summary>
        /// EMV Kernel transmits following status_word: SW1 SW2 = 6F 9A, reverting to contact interface ("Try contact Interface") but PIN Pad ICC processing is not configured.
        /// </summary>
        RevertedContactlessTransactionHasFailedAndMayBeAttemptedUsingContactICCOnlyButPINPadICCProcessingIsNotEnabled,

        /// <summary>
        /// BatteryTooLowError and TransmittedLengthNotMatchLC have no descriptions.
        /// </summary>
        BatteryTooLowError,

        TransmittedLengthNotMatchLC,

        /// <summary>
        /// Card Expired.
        /// </summary>
        CardExpired,

        /// <summary>
        /// Card not yet valid.
        /// </summary>
        CardNotYetValid,

        /// <summary>
        /// Invalid separator between tracks.
        /// </summary>
        InvalidTrackData,

        /// <summary>
        /// The command is not valid at the state the device is at for E2E.
        /// </summary>
        CommandNotValidAtThisPointE2E,

        /// <summary>
        /// Fleet Card PIN Verification Failed.
        /// </summary>
        FleetCardPINVerificationFailed,

        /// <summary>
        /// Fleet Card Encryption Key Not Available.
        /// </summary>
        FleetCardEncryptionKeyNotAvailable,

        /// <summary>
        /// TDES DUKPT: Key not found.
        /// </summary>
        TDESDUKPTKeyNotFound,

        /// <summary>
        /// TDES DUKPT: PIN Encryption / MAC calculation failed
        /// </summary>
        TDESDUKPTPINEncryptionORMACCalculationFailed,

        /// <summary>
        /// TDES DUKPT: Key Injection Failed.
        /// </summary>
        TDESDUKPTKeyInjectionFailed,

        /// <summary>
        /// TDES DUKPT: PIN Change Failed to complete successfully.
        /// </summary>
        TDESDUKPTPINChangeFailedToCompleteSuccessfully,

        /// <summary>
        /// AES : Secure Area Already exist.
        /// </summary>
        SecureAreaAlreadyExists,

        /// <summary>
        /// Genreic Error Occurred While Retreiving Master Key OR Session Key.
        /// </summary>
        MasterOrSessionKeyNotFound,

        /// <summary>
        /// Master Session Key : PIN Encryption Operation using master session key failed.
        /// </summary>
        MasterOrSessionPINEncryptionFailed,

        /// <summary>
        /// Master Session Key : Key Check Value does not match.
        ///This Error may come, in case of Session Key Load.
        /// </summary>
        MasterOrSessionKCVDoesnotMatch,

        /// <summary>
        /// Master Session Key : SHA1 Check sum for PIN verification is not same.
        /// </summary>
        SHA1ChecksumDoesnotMatch,

        /// <summary>
        /// Master Session Key : SHA1 Check sum integrity verification is failed.
        /// </summary>
        SHA1CalculationFailed,

        /// <summary>
        /// Master Session Key : Service Code is not valid hence PAN Number not Decrypted.
        /// </summary>
        PANDecryptionFailed,

        /// <summary>
        /// AES : AES DUKPT key not found.
        /// </summary>
        AESDUKPTKeyNotFound,

        /// <summary>
        /// Procedure to read data on the tracks failed.
        /// </summary>
        TRACK_READ_ERROR,

        /// <summary>
        /// The Microchip iPP3xx encountered serial communication errors.
        /// </summary>
        PIN_PAD_FAILURE,

        /// <summary>
        /// If the cancel button is pressed while processing the command, returns this error.
        /// </summary>
        PIN_ENTRY_ABORTED,

        /// <summary>
        /// Handle of the PIN block is not found in memory.
        /// </summary>
        NO_SSAHANDLE,

        /// <summary>
        /// Time-out in retrieving the PIN block.
        /// </summary>
        TIMEOUT_SSAHANDLE,

        /// <summary>
        /// PIN verification failed.
        /// </summary>
        PIN_VERIFICATION_FAILED,

        /// <summary>
        /// PIN Try Limit is exceeded.
        /// </summary>
        PIN_TRY_LIMIT_EXCEEDED1,

        /// <summary>
        /// PIN Try Limit is exceeded.
        /// </summary>
        PIN_TRY_LIMIT_EXCEEDED2,

        /// <summary>
        /// User pressed (X) to cancel PIN entry.
        /// </summary>
        PIN_ENTRY_CANCELLED,

        /// <summary>
        /// StopContactlessInterface.
        /// </summary>
        StopContactlessInterface,

        /// <summary>
        /// P2PEncryption Error.
        /// </summary>
        P2PEncryptionError,

        /// <summary>
        /// For android and ios this error is thrown when the UNS file type is not
        /// supported
        /// 升级文件类型不支持
        /// </summary>
        DOWNLOAD_ERROR_NOT_SURPPORT_FILE_TYPE,

        /// <summary>
        /// ! UNS 升级文件类型不支持
        /// </summary>
        DOWNLOAD_ERROR_NOT_SURPPORT_FILE_TYPE_IN_UNS,

        /// <summary>
        /// device not respond due to the hand shake condition has error;3
        /// 握手失败
        /// </summary>
        DOWNLOAD_ERROR_HANDSHAKE_FAILED,

        /// <summary>
        /// file path is fail ;4
        /// 文件路径出错
        /// </summary>
        DOWNLOAD_ERROR_FILEPATH_WRONG,

        /// <summary>
        /// file operate error;5
        /// 文件操作出错
        /// </summary>
        DOWNLOAD_ERROR_FILE_OPERATE_FAILED,

        /// <summary>
        /// Device is not connected;6
        /// 设备没有打开
        /// </summary>
        DOWNLOAD_ERROR_DEVICE_NOT_OPEN,

        /// <summary>
        /// the UpdateKernelProcess object is downloading file; 7
        /// SDK正在升级中
        /// </summary>
        DOWNLOAD_ERROR_IS_DOWNLOADING_STATE,

        /// <summary>
        /// no response files are received;8
        /// 不响应文件传输协议
        /// </summary>
        DOWNLOAD_ERROR_NO_RESPOND_ACK,

        /// <summary>
        /// the frame isn't correct;9
        /// 响应了错误的一帧
        /// </summary>
        DOWNLOAD_ERROR_WRONG_FRAM,

        /// <summary>
        /// the object is in the wrong state;10
        /// 当前是错误的状态
        /// </summary>
        DOWNLOAD_ERROR_EXCHANGE_ERROR_STATE,

        /// <summary>
        /// the device is offline;11
        /// 设备已下线
        /// </summary>
        DOWNLOAD_ERROR_BLUETOOTH_DISCONNECTED,

        /// <summary>
        /// Device does not respond during HandShake Mechanism; 12
        /// 握手超时
        /// </summary>
        DOWNLOAD_ERROR_HANDSHAKE_TIMEOUT,

        /// <summary>
        /// upgrade file crc is error;14
        /// 升级文件crc错误
        /// </summary>
        DOWNLOAD_ERROR_UNS_FILE_CRC_ERROR,

        /// <summary>
        /// 暂停更新可以执行
        /// </summary>
        DOWNLOAD_ERROR_SUSPEND_OK,

        /// <summary>
        /// 暂停更新不可以执行
        /// </summary>
        DOWNLOAD_ERROR_SUSPEND_FAILED,

        /// <summary>
        /// unknow error
        /// </summary>
        DOWNLOAD_ERROR_UNKNOWN_ERROR,

        /// <summary>
        /// 升级成功
        /// </summary>
        DOWNLOAD_ERROR_SUCCESS,

        /// <summary>
        /// ! 文件类型不支持
        /// </summary>
        DOWNLOAD_ERROR_FILE_TYPE_UNSUPPORT,

        /// <summary>
        /// ! file content error
        /// </summary>
        DOWNLOAD_ERROR_FILE_CONTENT_ERROR,

        /// <summary>
        /// 握手失败
        /// </summary>
        DOWNLOAD_ERROR_HANDSHAKE_FAILED2,

        /// <summary>
        /// file load failed
        /// </summary>
        DOWNLOAD_ERROR_FILE_LOAD_FAILED,

        /// <summary>
        /// 设备没有打开
        /// </summary>
        DOWNLOAD_ERROR_DEVICE_OPEN_FAILED,

        /// <summary>
        /// 设备已下线
        /// </summary>
        DOWNLOAD_ERROR_DEVICE_DISCONNECTED,

        /// <summary>
        /// 进入更新模式失败
        /// </summary>
        DOWNLOAD_ERROR_LAUNCHUPDATE_FAILED,

        /// <summary>
        /// 升级过程中出现通讯问题而导致升级失败
        /// </summary>
        DOWNLOAD_ERROR_DOWNLOAD_COMM_FAILED,

        /// <summary>
        /// 升级文件参数错误
        /// </summary>
        DOWNLOAD_ERROR_DOWNLOAD_PARAM_ERROR,

        /// <summary>
        /// 启动升级失败
        /// </summary>
        DOWNLOAD_ERROR_ROUTINE_START_FAILED,

        /// <summary>
        /// 升级被取消
        /// </summary>
        DOWNLOAD_ERROR_USER_CANCEL,

        /// <summary>
        /// 文件校验失败
        /// </summary>
        DOWNLOAD_ERROR_FILE_FILTER_ERROR,

        /// <summary>
        /// 未知错误
        /// </summary>
        DOWNLOAD_ERROR_UNKNOWN,

        /// <summary>
        /// RKI Mode is not enabled.
        /// </summary>
        RkiModeNotEnabled,

        /// <summary>
        /// Trigger RKI has Failed.
        /// </summary>
        TriggerRkiFailed,

        /// <summary>
        /// Certificate Files Version Info Not Available.
        /// </summary>
        CertificateFilesVersionInfoNotAvailable,

        /// <summary>
        /// Power not supplied to the Micro controller of the device from IOS, Android
        /// </summary>
        PowerNotAppliedToCard,

        /// <summary>
        /// Card Reader busy.
        /// </summary>
        CardReaderBusy,

        /// <summary>
        /// Custom Menu Selection Aborted
        /// </summary>
        CustomMenuSelectionAborted,

        /// <summary>
        /// VAS Bad Value
        /// </summary>
        VASBadValue,

        /// <summary>
        /// VAS Bad Length
        /// </summary>
        VASBadLength,

        /// <summary>
        ///VAS Parameter Not Set
        /// </summary>
        VASParameterNotSet,

        /// <summary>
        /// VAS Max MerchantLimit Reached
        /// </summary>
        VASMaxMerchantLimitReached,
        
        /// <summary>
        /// Catch-all for any error not listed above. It must stay last so that new codes do not
        /// move it.
        /// </summary>
        // Names the LorroTra driver uses that this library had not held yet.
        USER_REMOVED_CARD,
        CARD_READ_FAILURE,
        READER_OPERATION_ABORTED,
        READER_NOT_AVAILABLE,
        USER_TIMEOUT,
        ProcessingError,
        Unknown,
        // Names the LorroTra driver uses for members this library holds under another name.
        UNKNOWN = Unknown,
        READER_NOT_CONNECTED = CardReaderNotConnected
    }
}
