using System;

namespace melmelor
{
    /*
     * This Enum defines the progress that the application can display to the customer.
     * The device will send the messages defined here to the SDK only.
     * The additional message field present in the onProgress method of the ProgressHandler interface, 
     * will hold information in case there is EMV error reported by the device. 
     * This is an option based on whether the progress message is to be displayed  
     */
    public enum ProgressMessage
    {
        /*
            Application selection completed
            Additional text:	NA
        */
        ApplicationSelectionCompleted,	//0
        /*
            Application selection started. May display the app label on a multi-path EMV transaction.
            Additional text:	NA
        */
        ApplicationSelectionStarted,
        /*
            Cardholder cancelled the transaction
            Additional text:	Card error: (Error description)
        */
        CardHolderPressedCancelKey,
        /*
            The card has been inserted into the contact reader.
            Additional text:	NA
        */
        CardInserted,
        /*
             The card tapped on the contactless reader is a non-EMVCo card, cannot complete transaction.
             Additional text:	NA
        */
        ContactlessTransactionRevertedToContact,
        /*
            Command is being sent to the device.
            Additional text:	NA
        */
        CommandSent,
        /*
            Used when device is busy with another command.
            Additional text:	NA
        */
        DeviceBusy,
        /*
            Done swiping and started decoding. Takes some time between this, and when the data is sent to SDK or the number of progress bar - can be used as a wait message..
            Additional text:	NA
        */
        DecodingStarted,
        /*
            First try at PIN entry. Can be used to show a PIN prompt. This is sent when the prompt should be displayed on the dongle (sometimes on the device too.).
            Additional text:	Text to display on device (if the device supports it).
        */
        FirstPinEntryPrompt,
        /*
            Unable to read the contactless common data.
            Additional text:	NA
        */
        ErrorReadingContactlessCard,
        /*
            The chip could not be read. The card should be swiped.
            Additional text:	NA
        */
        ICCErrorSwipeCard,
        /*
            Last try to enter PIN. If the next PIN entry is wrong, the card will be blocked.
            Additional text:	Last try at PIN entry prompt; wrong PIN card will be blocked
        */
        LasttPinEntryPrompt,
        /*
            During contactless transactions, multiple cards are sensed in the field.
            Additional text:	NA
        */
        MultipleContactlessCardsDetected,
        /*
            Pin entry has failed.
            Additional text:	PIN Entry Failed
        */
        PinEntryFailed,
        /*
            Pin entry in progress
            Additional text:	PIN Entry in progress 
        */
        PinEntryInProgress,
        /*
            Pin entry is successful
            Additional text:	PIN Entry Successful
        */
        PinEntrySuccessful,
        /*
            (Display message) Prompt the user to insert the card after the device has been powered up.
            Additional text:	NA
        */
        PleaseInsertCard,
        /*
            The device is waiting for card to be removed. This may present  more messages to come, depending on the situation.
            Additional text:	NA
        */
        PleaseRemoveCard,
        /*
            Retry for PIN entry.
            Additional text:	Retry at PIN Entry
        */
        RetrytPinEntryPrompt,
        /*
            Sends back mag card data when the pan is read from track 2.
            Additional text:	NA
        */
        SwipeDetected,
        /*
            The card is swiped at a wrong speed or direction (only). The customer should swipe again.
            Additional text:	NA
        */
        SwipeErrorReswipeMagStripe,
        /*
            Used when the device is waiting for the customer to swipe. Send sometimes when the device is waiting for command.
            Additional text:	NA
        */
        WaitingforCardSwipe,
        /*
            Used when the device is waiting for the customer to insert the EMV card. 
            Additional text:	EMV/Chip card
        */
        WaitingforDevice,
        /*
            Used when firmware update is in progress.
            Additional text:	NA
        */
        UpdatingFirmware,
        /*
            Some mag stripe error (decoding failed or the data is wrong).
            Additional text:	NA
        */
        CardReadError,
        /*
            Mag card was swiped in dongle which has chip reader.
            Additional text:	NA
        */
        MagCardDataInsertCard,
        /*
            A contactless payment card has been placed on the reader. This message may indicate that the credit or debit card 
               has been placed on the reader.  This  message may indicate that a message has to be displayed  on the card reader. 
               When this message is displayed by the card reader, the screen is to indicate "Tap Detected.Please Wait".
            Additional text:	NA
        */
        TapDetected,
        /*
            The message may mean that the outcome of the transaction was that a message has to be displayed  on the card reader. 
            When this message is displayed by the card reader, the message on the screen is to indicate "Please wait." 
            Or "Please contact the issuer" Please check the issuer response for wording on display.
            Additional text:	NA
        */
        PleaseSeePhone,
        /*
            This message is sent / displayed after the cardholder holds the contactless card for the first time, which may be mobile or plastic card on a contactless reader. 
            This message is typically displayed after the "TAP Detected " message. The action that the cardholder should take is to present the card again . 
            When present the card again (by removing the card from the reader and presenting it again for reading) will allow the card to be read.
            Additional text:	NA
        */
        PresentCardAgain,
        /*
            This message may indicate that during a transaction, the cardholder's card has been removed from the contactless card reader either before or after the transaction was processed. 
            The user should determine the status of the transaction if the user has removed the card from the reader before the transaction concluded. The SDK / application should validate the 
            outcome with the processor if this happens before the transaction was completed.
            Additional text:	NA
        */
        CardRemoved,
        /*	
            The mobile (or plastic card) that has been placed / presented on the contactless card reader could not be read on the contactless card reader after multiple attempts. 
            The SDK should instruct the cardholder to insert the card in the chip and EMV card reader and attempt the transaction.
            Additional text:	NA
        */
        ContactlessInterfaceFailedTryContact,
        /*
            This message indicates that the card that has been presented has been blocked and no transactions can be done. Go online and check with the card issuer for the status of the card.
            Additional text:	NA
        */
        CardBlocked,
        /*
            Go online and check with the card issuer for the status of the card.
            Additional text:	NA
        */
        NotAuthorized,
        /*
            This message comes to indicate the transaction is complete.
            Additional text:	NA
        */
        CompleteCardRemove,
        /*
            This message is sent / displayed by a user interface when the transaction is complete and the system is waiting for user input.
            Additional text:	NA
        */
        RemoveCard,
        /*
            The package can display the message to remind user to insert or swipe card for transaction.
            Additional text:	NA
        */
        InsertOrSwipeCard,
        /*
            This message indicates that the transaction is stopped by system or cancelled by user. To end this message, you may display Remove Card message and wait for user to remove card.
            Additional text:	NA
        */
        TransactionVoid,
        /*
            Indicates that card has been read but MSR data reader still waits for user to remove card to finalize the transaction. After this message you should display a message to wait for 
            user to remove the card or display final approved message and beep to indicate the transaction is finished.
            Additional text:	NA
        */
        CardReadOkRemoveCard,
        /*
            The transaction is being processed.
            Additional text:	NA
        */
        ProcessingTransaction,
        /*
            The cardholder bypassed the PIN entry.
            Additional text:	NA
        */
        CardHolderBypassedPIN,
        /*
            The transaction was not accepted.
            Additional text:	NA
        */
        NotAccepted,
        /*
            The transaction is being processed; the card must not be removed.
            Additional text:	NA
        */
        ProcessingDoNotRemoveCard,
        /*
            This message is to indicate reader has sent online authorize request to host.
            Additional text:	NA
        */
        Authorizing,
        /*
            This message is to force user to remove card after the transaction was not accepted.
            Additional text:	NA
        */
        NotAcceptedRemoveCard,
        /*
            An error occurred while reading the card.
            Additional text:	NA
        */
        CardError,
        /*
            This message is to require user to remove card to finalize the transaction after a card error.
            Additional text:	NA
        */
        CardErrorRemoveCard,
        /*
            The transaction was cancelled.
            Additional text:	NA
        */
        Cancelled,
        /*
            This message is to require user to remove card to finalize the transaction cancelled by user.
            Additional text:	NA
        */
        CancelledRemoveCard,
        /*
            This message is to require user to remove card to finalize the void transaction.
            Additional text:	NA
        */
        TransactionVoidRemoveCard,
        /*
            The application identifier of the card is not known.
            Additional text:	NA
        */
        UnknownAID,
        /*
            The package can display the message to ask user to reinsert chip card so that reader can detect it again.
            Additional text:	NA  
        */
        ReinsertCard,
        /*
            Pin change operation failed in the issuer host.
            Additional text:	NA
        */
        PINChangeFailed,
        /*
            Pin change operation has ended.
            Additional text:	NA
        */
        PINChangeEnded,
        /*
            Used when the device is waiting for the customer to insert a chip card.
            Additional text:	NA
        */
        WaitChipCard,
        /*
            Used when the device is waiting for the customer to swipe a card.
            Additional text:	NA
        */
        WaitSwipeCard,
        /*
            Used when the device is waiting for the customer to insert or swipe a card.
            Additional text:	NA
        */
        WaitChipAndSwipe,
        /*
            Used when the device is waiting for the customer to tap a card.
            Additional text:	NA
        */
        WaitTapCard,
        /*
            Used when the device is waiting for the customer to insert or tap a card.
            Additional text:	NA
        */
        WaitChipAndTap,
        /*
            Used when the device is waiting for the customer to swipe or tap a card.
            Additional text:	NA
        */
        WaitSwipeAndTap,
        /*
            Used when the device is waiting for the customer to insert, swipe or tap a card.
            Additional text:	NA
        */
        WaitChipSwipeAndTap,
        /*
            Displayed when a card encounters a fallback condition in which the chip on the card fails and the non-chip-capable (magnetic card) must be used.
            Additional text:	NA
        */
        WaitFallbackSwipe,
        /*
            Displayed when a card encounters a fallback condition in which the chip must be used.
            Additional text:	NA
        */
        WaitFallbackChip,
        /// <summary>
        /// Unknown is not the last member. Members after it keep counting upward, so it cannot
        /// serve as an upper bound when validating a received value.
        /// </summary>
        Unknown,
        /*
            The contactless card is still in the field of the reader.
            Additional text:	NA
        */
        ContactlessCardStillInField,
        /*
            First time new PIN entry for change pin operation.
            Additional text:	NA
        */
        FirstEnterNewPINPrompt,
        /*
            PIN verification for change pin operation.
            Additional text:	NA
        */
        ValidateNewPINPrompt,
        /*
            Retry new PIN entry for change pin operation.
            Additional text:	NA
        */
        RetryEnterNewPINPrompt,
        /*
            CardHolder's language choice
            Additional text:	NA
        */
        CardHolderLanguageChoice,
        /*
            Message to indicate the transaction is Approved.
            Additional text:	NA
        */
        Approved,
        /*
             Message to Remove Card as Transaction is Approved.
             Additional text:	NA
        */
        CompleteRemoveCard,
        /*
            Message to indicate the transaction is complete.
             Additional text:	NA
        */
        Complete,
        /*
            Message to indicate the transaction is wait for insert chip again.
             Additional text:	NA
        */
        WaitReinsertChip,
        /*
            Message to indicate that the transaction is wait for both chip and magnetic stripe.
             Additional text:	NA
        */
        WaitReinsertAll,
        /*
            Message to indicate that an error occurred during the swipe.
             Additional text:	NA
        */
        WaitSwipeError,
        /*
            Message to indicate that SDK gets more than one contactless cards in the reader.
             Additional text:	NA
        */
        WaitTapCardCollision,
        /*
            Message to indicate that the card has been fully removed from the reader.
             Additional text:	NA
        */
        WaitCardFullRemoval,
        /*
            Message to indicate that the cardholder should see the phone for instructions.
             Additional text:	NA
        */
        WaitPleaseSeePhone,
        /*
            This message is sent /displayed when the cardholder should hold the contactless card at the reader for a second time or if the card reader has lost the reference to the electronic payment device. 
            The SDK may prompt the user to tap the card again until the transaction is completed.
             Additional text:	NA
        */
        WaitTapAgain,
        /*
            Message to indicate that the cardholder should tap another card.
             Additional text:	NA
        */
        WaitTapOther,
        /*
            Message to indicate that the transaction is wait for insert chip or tap another contactless card.
             Additional text:	NA
        */
        WaitChipAndTapOther,
        /*
            Message to indicate that the transaction is wait for insert chip or swipe mag stripe or tap contactless card.
             Additional text:	NA
        */
        WaitSwipeChipAndTapOther,
        /*
            Message to indicate that the transaction is wait for insert chip or swipe another card.
             Additional text:	NA
        */
        WaitChipAndSwipeOther,
        /// <summary>
        /// The three JSON provisioning messages come after WaitChipAndSwipeOther, and their values
        /// depend on every earlier member staying in place.
        /// </summary>
        JsonProvisioningStart,
        JsonProvisioningChunk,
        JsonProvisioningEnd,
        // Names the LorroTra driver uses that this library had not held yet.
        CAPK_ERROR,
        CARD_BAD_READ,
        CARD_INSERT_SWIPE_FAILURE_LIMIT_EXCEEDED,
        CARD_TIMEOUT,
        CODEC_FORMAT_ERROR,
        CTLSPIN_TRY_LIMIT_EXCEED,
        CTLS_CARD_BAD_READ,
        CTLS_CARD_BAD_READ_TRY_ANOTHER_INTERFACE,
        CTLS_ICC_ERROR,
        CTLS_PIN_ERROR,
        CTLS_SWIPE,
        CTLS_SWIPE_PENDING,
        CTLS_USE_IC_READER,
        DEVICE_ERROR,
        DEVICE_WARNING,
        DO_DECLINE_REMOVE_CARD,
        DO_ENTER_PIN,
        DO_INSERT_CARD,
        DO_INSERT_OR_PRESENT_CARD,
        DO_INSERT_OR_SWIPE_CARD,
        DO_REFUND_DONE_REMOVE_CARD,
        DO_REMOVE_CARD,
        DO_SUCCESS_WITH_SCREEN,
        DO_SUCCESS_WITH_SIGN_CARDHOLDER,
        DO_SUCCESS_WITH_SIGN_MERCHANT,
        DO_SWIPE_CARD,
        DO_USE_CTLS_READER_CARD,
        DO_USE_CTLS_READER_CHIP_CARD,
        DO_USE_OTHER_INTERFACE,
        DO_VOID_DONE_REMOVE_CARD,
        ENTER_PIN,
        FIRMWARE_UPDATED,
        ICC_CARD_DECLINED,
        ICC_ERROR,
        ICC_NOT_ACCEPTED,
        ICC_UNKNOWN_AID,
        INPUT_TIMEOUT,
        INSERT_CHIP_CARD,
        INSERT_OR_SWIPE_CARD,
        INSERT_SWIPE_PENDING,
        LAST_PIN_TRY,
        PED_PINERROR,
        PED_RESET,
        PED_WRONGPIN,
        PIN_ERROR,
        PIN_OK,
        PIN_TRY_LIMIT_EXCEED,
        PLUG_IN_CARD_READER,
        PRESENT_CARD_OR_INSERT_OR_SWIPE,
        PRESENT_CARD_OR_INSERT_OR_SWIPE_FOR_REFUND,
        PRESENT_CARD_OR_INSERT_OR_SWIPE_FOR_VOID,
        PROCESSING_PAYMENT,
        REENTER_PIN,
        REMOVE_CARD,
        REMOVE_CARD_FOR_REFUND,
        REMOVE_CARD_FOR_VOID,
        SWIPE_CARD,
        SWIPE_OR_CHIP_CARD,
        SWIPE_REQUIRED,
        SWIPE_REQUIRED_BAD_READ,
        T2INCOMPATIBLE_REMOVE_CARD,
        T2INCOMPATIBLE_USE_DIP_READER,
        USE_CHIP_READER,
        USE_SWIPE_READER,
        WAIT
    }
}
