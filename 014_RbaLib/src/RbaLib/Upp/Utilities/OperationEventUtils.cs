/*
 * Turns card, barcode and token reads from the terminal into MsrOperationEventFields records. The
 * swipe, EMV, barcode, token and manual-entry builders tag each record with the "ingenico" reader
 * type. The swipe and EMV builders take tracks and the cardholder name either from OnGuard
 * encryption data or from clear card data, split PIN data into a block and a KSN, and reconcile
 * the transaction and cashback amounts. The payment-complete builders call them and then add
 * signature details. All CreateFailureResult overloads funnel into one method that builds an
 * OperationFailed event, optionally enriched from the card read.
 */
using System;
using MsrLib;
using MsrLib.Enums;
using RbaLib.Upp.Barcode;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;

namespace RbaLib.Upp.Utilities
{
    static class OperationEventUtils
    {
        internal static MsrOperationEventFields BuildDynamicManualEntryBinmapLookupEventFields(MsrOperationType operationType, DynamicManualEntryFlowRequest request)
        {
            // The masked PAN keeps the leading and trailing digits and fills the middle with X.
            // For example, leading "411111", trailing "1111" and length 16 give 411111XXXXXX1111.
            // If the known digits are longer than PanLength, the repeat count goes negative and
            // the string constructor throws.
            var maskedPan = request.PanLeadingDigits
                            + new string('X', request.PanLength - request.PanLeadingDigits.Length - request.PanTrailingDigits.Length)
                            + request.PanTrailingDigits;

            return new MsrOperationEventFields
            {
                EventType = MsrEventType.BinmapLookupRequest,
                OperationType = operationType,
                NotificationType = MsrEventNotificationType.ResponseRequired,
                Result = MsrOperationResult.Unspecified,
                EntryMode = UppCardSource.Keyed.ToString(),
                MsrType = "ingenico",
                PanMasked = maskedPan
            };
        }

        /// <summary>
        /// Builds fields for non-EMV reads. The initializer sets the amounts straight from the
        /// inputs, and the block below may overwrite them once a requested amount is known.
        /// </summary>
        internal static MsrOperationEventFields BuildSwipeEventFields(
            MsrOperationType operationType,
            MsrEventType eventType,
            MsrEventNotificationType notificationType,
            MsrOperationResult result,
            String cardType,
            PaymentOptions paymentOptions,
            decimal? cashbackAmount,
            FallbackMode fallbackMode,
            CardReadData cardData,
            FormFactor formFactor)
        {
            var res = new MsrOperationEventFields
            {
                EventType = eventType,
                OperationType = operationType,
                Result = result,
                CardType = cardType,
                NotificationType = notificationType,
                EntryMode = cardData.CardSource.ConvertToEntryMode(),
                MsrType = "ingenico",
                TransactionAmount = paymentOptions?.Amount,
                CashBackAmount = cashbackAmount,
                FallbackReason = fallbackMode,
                FormFactor = formFactor,
            };

            // Amounts are adjusted only when an amount was requested. If no cashback was captured
            // (null or zero), any cashback already in the options is reported as it stands.
            // Otherwise the captured cashback is folded into the total.
            if (paymentOptions != null && paymentOptions.Amount != null)
            {
                if (!cashbackAmount.HasValue || cashbackAmount.Value == 0)
                {
                    if (paymentOptions.CashbackAmount != null)
                    {
                        // Set Transaction Amount and CashBackAmount if cashback is requested
                        res.TransactionAmount = paymentOptions.Amount;
                        res.CashBackAmount = paymentOptions.CashbackAmount;
                    }
                }
                else
                {
                    // Add cash back registered from the AmountRequest to the transaction amount
                    res.TransactionAmount = paymentOptions.Amount;
                    // Example: a requested amount of 20.00 with 5.00 captured cashback reports
                    // TransactionAmount 25.00 and CashBackAmount 5.00.
                    res.TransactionAmount += cashbackAmount;
                    res.CashBackAmount = cashbackAmount.Value;
                }
            }

            // PIN data must be longer than 20 characters. The last 20 characters are the KSN and
            // everything before them is the PIN block, so 36 characters split into a 16-character
            // block and a 20-character KSN.
            if (Utils.IsValidPinData(cardData.PinData))
            {
                res.PinKsn = cardData.PinData.Substring(cardData.PinData.Length - 20, 20);
                res.PinBlock = cardData.PinData.Substring(0, cardData.PinData.Length - 20);
            }

            // Encrypted reads expose only the masked tracks plus the encrypted payload and its
            // DUKPT KSN. Clear tracks are copied only when the read is unencrypted.
            if (cardData.IsEncrypted)
            {
                res.EncryptionMode = "onguard";
                res.Encrypted = true;
                res.NameOnCard = cardData.OnGuardEncryptionData.CardHolderName;
                res.Track1Masked = cardData.OnGuardEncryptionData.GetMaskedTrack1();
                res.Track2Masked = cardData.OnGuardEncryptionData.GetMaskedTrack2();
                res.Track2Encrypted = cardData.OnGuardEncryptionData.IcEncryptedCardData;
                res.TrackKsn = cardData.OnGuardEncryptionData.DukptKsn;
            }
            else
            {
                res.NameOnCard = cardData.CardHolderName;

                // Null tracks are left unset, and Track3 is also skipped when it is empty.
                if (cardData.Track1 != null)
                {
                    res.Track1 = cardData.Track1;
                }

                if (cardData.Track2 != null)
                {
                    res.Track2 = cardData.Track2;
                }

                if (!String.IsNullOrEmpty(cardData.Track3))
                {
                    res.Track3 = cardData.Track3;
                }
            }

            // Contactless magstripe-mode reads can still carry EMV tags. For authorization they
            // are attached as chip data, without the authorization response code tag 8A if
            // present.
            if (eventType == MsrEventType.Authorize && cardData.CardSource == UppCardSource.MsdContactless &&
                cardData.EmvTags.Any)
            {
                if (cardData.EmvTags.ContainsTag(0x8A))
                {
                    res.ChipData = new ChipData(cardData.EmvTags.RemoveTags(0x8A));
                }
                else
                {
                    res.ChipData = new ChipData(cardData.EmvTags);
                }

                res.ChipMode = true;
            }

            return res;
        }

        /// <summary>
        /// Builds a one-way successful payment event through BuildSwipeEventFields, then attaches
        /// the signature flag and the captured signature.
        /// </summary>
        internal static MsrOperationEventFields BuildSwipePaymentCompleteEvent(
            String cardType,
            PaymentOptions paymentOptions,
            decimal? cashbackAmount,
            FallbackMode fallbackMode,
            CardReadData cardData,
            Boolean signatureRequired,
            ISigCapData sigCapData,
            FormFactor formFactor)
        {
            var res = BuildSwipeEventFields(
                MsrOperationType.Payment,
                MsrEventType.PaymentComplete,
                MsrEventNotificationType.OneWay,
                MsrOperationResult.Success,
                cardType,
                paymentOptions,
                cashbackAmount,
                fallbackMode,
                cardData,
                formFactor);

            res.SignatureRequired = signatureRequired;
            res.SigCapData = sigCapData;

            return res;
        }

        /// <summary>
        /// Unlike the swipe builder, this method dereferences paymentOptions directly, so it must
        /// not be null. Chip tags are the source for the name, track 2, PAN and amounts.
        /// </summary>
        internal static MsrOperationEventFields BuildEmvEventFields(
            MsrOperationType operationType,
            MsrEventType eventType,
            MsrEventNotificationType notificationType,
            MsrOperationResult result,
            UppCardSource cardSource,
            String cardType,
            PaymentOptions paymentOptions,
            decimal? cashbackAmount,
            FallbackMode fallbackMode,
            CardReadData cardData,
            FormFactor formFactor,
			UppConfigurationManager config)
        {
            ChipData chipData;

            // Only authorization events drop tag 8A, the authorization response code; every other
            // event keeps the full tag set.
            if (eventType == MsrEventType.Authorize && cardData.EmvTags.ContainsTag(0x8A))
            {
                chipData = new ChipData(cardData.EmvTags.RemoveTags(0x8A));
            }
            else
            {
                chipData = new ChipData(cardData.EmvTags);
            }

            var res = new MsrOperationEventFields
            {
                EventType = eventType,
                OperationType = operationType,
                Result = result,
                CardType = cardType,
                NotificationType = notificationType,
                EntryMode = cardData.CardSource.ConvertToEntryMode(),
                MsrType = "ingenico",
                TransactionAmount = paymentOptions.Amount,
                CashBackAmount = cashbackAmount,
                FallbackReason = fallbackMode,
                ChipMode = true,
                ChipData = chipData,
                FormFactor = formFactor,
            };

            // The name comes from chip tag 5F20, and this method does not replace it later, even
            // for encrypted reads.
            res.NameOnCard = res.ChipData.GetStringValue(0x5F20);

            if (Utils.IsValidPinData(cardData.PinData))
            {
                res.PinKsn = cardData.PinData.Substring(cardData.PinData.Length - 20, 20);
                res.PinBlock = cardData.PinData.Substring(0, cardData.PinData.Length - 20);
            }

            var track2 = res.ChipData.GetStringValue(0x57);
            if (!String.IsNullOrEmpty(track2))
            {
                // Track 2 equivalent data uses 'D' as the separator and 'F' as padding. Converting
                // it gives the '=' form, so 1234D2512F becomes 1234=2512.
                track2 = track2.Replace("D", "=").Replace("F", "");
                res.Track2Masked = MsrLibUtil.GetMaskedTrack2(track2);
            }

            var pan = res.ChipData.GetStringValue(0x5A);
            if (!String.IsNullOrEmpty(pan))
            {
                // Shows only the first 6 and last 4 digits; the rest become 'X'.
                res.PanMasked = MsrPaymentUtil.GetMaskedPan(pan, 'X', 6, 4);
            }

            // The exponent is resolved once and used to read both the authorized amount (9F02) and
            // the other amount (9F03).
            var exponent = GetCurrencyExponent(res.ChipData, config);
            decimal? authAmount = res.ChipData.GetNumericValue(0x9F02, exponent);
            decimal? otherAmount = res.ChipData.GetNumericValue(0x9F03, exponent);
            // For contact chip reads, the card's authorized amount replaces the requested amount
            // unless a partial refund is in progress. A nonzero other amount becomes the cashback;
            // failing that, the cashback from the options is used.
            if (cardSource == UppCardSource.EmvContact)
            {
                if (authAmount != null && cardData.RefundMode != UppRefundMode.Partial)
                {
                    res.TransactionAmount = authAmount;
                }

                if (otherAmount != null && otherAmount != 0)
                {
                    res.CashBackAmount = otherAmount;
                }
                else if (paymentOptions.CashbackAmount != null)
                {
                    res.CashBackAmount = paymentOptions.CashbackAmount;
                }
            }
            else if (cardSource == UppCardSource.EmvContactQuickChip || cardSource == UppCardSource.EmvContactless)
            {
                if (otherAmount != null && otherAmount != 0)
                {
                    res.TransactionAmount = authAmount ?? 0;
                    res.CashBackAmount = otherAmount.Value;
                }
                else
                {
                    res.TransactionAmount = paymentOptions.Amount ?? 0;

                    if (paymentOptions.CashbackAmount == null)
                    {
                        res.TransactionAmount += cashbackAmount ?? 0;
                        res.CashBackAmount = cashbackAmount ?? 0;
                    }
                    else
                    {
                        res.CashBackAmount = paymentOptions.CashbackAmount;
                    }
                }
            }

            if (cardData.IsEncrypted)
            {
                res.EncryptionMode = "onguard";
                res.Encrypted = true;
                res.Track1Masked = cardData.OnGuardEncryptionData.GetMaskedTrack1();
                res.Track2Masked = cardData.OnGuardEncryptionData.GetMaskedTrack2();
                res.Track2Encrypted = cardData.OnGuardEncryptionData.IcEncryptedCardData;
                res.TrackKsn = cardData.OnGuardEncryptionData.DukptKsn;
            }
            else
            {
                // Unlike the swipe path, Encrypted is set to false explicitly, and the clear track
                // 2 comes from the chip tag rather than from cardData.
                res.Encrypted = false;

                if (!String.IsNullOrEmpty(track2))
                {
                    res.Track2 = Utils.AsciiToSecretString(track2);
                }
                else
                {
                    // With no track 2 in the chip data, both clear tracks carry a fixed marker
                    // text instead of being left empty.
                    res.Track1 = Utils.AsciiToSecretString("UNENCRYPTED CARD READ");
                    res.Track2 = Utils.AsciiToSecretString("UNENCRYPTED CARD READ");
                }
            }

            // Add CVM Info - Default to NoCvm
            ChipDataElement cvmTag;
            // CvmOption changes only when tag 0x101C is present. A first byte of ASCII '0' means
            // Required, and an empty value or any other first byte means NoCvm. When the tag is
            // absent, this method leaves the field untouched.
            if (cardData.EmvTags.TryGetElement(0x101C, out cvmTag))
            {
                if (cvmTag.Value.Length != 0 && cvmTag.Value[0] == (byte)'0')
                {
                    res.CvmOption = CvmRequiredSetting.Required;
                }
                else
                {
                    res.CvmOption = CvmRequiredSetting.NoCvm;
                }
            }

            return res;
        }

        /// <summary>
        /// Builds the EMV counterpart of the swipe payment-complete event. ConsumerDeviceVerified
        /// is set only when the string value of tag 0x101D is exactly "1"; otherwise the flag is
        /// left as initialized.
        /// </summary>
        internal static MsrOperationEventFields BuildEmvPaymentCompleteEvent(
            UppCardSource cardSource,
            String cardType,
            PaymentOptions paymentOptions,
            decimal? cashbackAmount,
            FallbackMode fallbackMode,
            CardReadData cardData,
            Boolean signatureRequired,
            ISigCapData sigCapData,
            FormFactor formFactor,
			UppConfigurationManager config)
        {
            var res = BuildEmvEventFields(
                MsrOperationType.Payment,
                MsrEventType.PaymentComplete,
                MsrEventNotificationType.OneWay,
                MsrOperationResult.Success,
                cardSource,
                cardType,
                paymentOptions,
                cashbackAmount,
                fallbackMode,
                cardData,
                formFactor,
				config);

            res.SignatureRequired = signatureRequired;
            res.SigCapData = sigCapData;
            ChipDataElement consumerDeviceTag;
            if (cardData.EmvTags.TryGetElement(0x101D, out consumerDeviceTag)
                && consumerDeviceTag.StringValue == "1")
            {
                res.ConsumerDeviceVerified = true;
            }
            return res;
        }

        /// <summary>
        /// Barcode scans always report the entry mode "scanned". The symbology is converted to its
        /// reported name.
        /// </summary>
        internal static MsrOperationEventFields BuildBarcodeEventFields(
            MsrOperationType operationType,
            MsrEventType eventType,
            MsrEventNotificationType notificationType,
            MsrOperationResult result,
            BarcodeReadData barcodeData,
            string cardType = null /* optional */,
            decimal? transactionAmount = null /* optional */,
            decimal? cashbackAmount = null /* optional */,
            FallbackMode fallbackMode = FallbackMode.NoFallback /* optional */)
        {
            if (barcodeData == null)
                throw new ArgumentNullException(nameof(barcodeData));

            var eventFields = new MsrOperationEventFields
            {
                EventType = eventType,
                OperationType = operationType,
                Result = result,
                NotificationType = notificationType,
                EntryMode = "scanned",
                MsrType = "ingenico",
                CardType = cardType,
                TransactionAmount = transactionAmount,
                CashBackAmount = cashbackAmount,
                FallbackReason = fallbackMode,
                Encrypted = barcodeData.IsEncrypted,
                BarcodeSymbology = barcodeData.Symbology.ConvertToBarcodeSymbologyName()
            };

            // Encrypted content goes to Track2Encrypted as a native string. Clear content goes to
            // Track2 unchanged.
            if (barcodeData.IsEncrypted)
            {
                eventFields.Track2Encrypted = barcodeData.Content.ToNativeString();
            }
            else
            {
                eventFields.Track2 = barcodeData.Content;
            }

            return eventFields;
        }

        /// <summary>
        /// Empty strings count as missing for tokenType, cardType and entryMode. A caller that
        /// passes null explicitly for cardType or entryMode gets an exception, not the default.
        /// Only Track2 is taken from cardData.
        /// </summary>
        internal static MsrOperationEventFields BuildTokenEventFields(
            MsrOperationType operationType,
            MsrEventType eventType,
            MsrEventNotificationType notificationType,
            MsrOperationResult result,
            string tokenType,
            CardReadData cardData,
            string cardType = "token", /* optional */
            string entryMode = "keycard", /* optional */
            decimal? transactionAmount = null /* optional */,
            decimal? cashbackAmount = null /* optional */,
            FallbackMode fallbackMode = FallbackMode.NoFallback /* optional */)
        {
            if (String.IsNullOrEmpty(tokenType))
                throw new ArgumentNullException(nameof(tokenType));

            if (cardData == null)
                throw new ArgumentNullException(nameof(cardData));

            if (String.IsNullOrEmpty(cardType))
                throw new ArgumentNullException(nameof(cardType));

            if (String.IsNullOrEmpty(entryMode))
                throw new ArgumentNullException(nameof(entryMode));

            var eventFields = new MsrOperationEventFields
            {
                EventType = eventType,
                OperationType = operationType,
                Result = result,
                NotificationType = notificationType,
                EntryMode = entryMode,
                MsrType = "ingenico",
                CardType = cardType,
                TransactionAmount = transactionAmount,
                CashBackAmount = cashbackAmount,
                FallbackReason = fallbackMode,
                Track2 = cardData.Track2,
                TokenType = tokenType
            };

            return eventFields;
        }

        internal static MsrOperationEventFields CreateFailureResult(MsrOperationResult res)
        {
            // The cast picks the string overload; a bare null would match several overloads.
            return CreateFailureResult(res, (string)null);
        }
        internal static MsrOperationEventFields CreateFailureResult(MsrOperationResult res, CardReadData cardData)
        {
            return CreateFailureResult(res, cardData, null);
        }
        internal static MsrOperationEventFields CreateFailureResult(MsrOperationResult res, string errorMessage)
        {
            return CreateFailureResult(res, null, errorMessage);
        }
        /// <summary>
        /// Unspecified is promoted to UnknownError, so a failure event never carries an unspecified
        /// result. MsrType and OperationType are not set here.
        /// </summary>
        internal static MsrOperationEventFields CreateFailureResult(MsrOperationResult res, CardReadData cardData, string errorMessage)
        {
            var result = new MsrOperationEventFields
            {
                EventType = MsrEventType.OperationFailed,
                NotificationType = MsrEventNotificationType.OneWay,
                Result = res == MsrOperationResult.Unspecified ? MsrOperationResult.UnknownError : res,
                ErrorMessage = errorMessage
            };

            if (cardData != null)
            {
                result.EntryMode = cardData.CardSource.ConvertToEntryMode();

                // Chip data is attached only for EMV sources that have at least one tag.
                if (cardData.CardSource.IsEmvCard() && cardData.EmvTags.Any)
                {
                    result.ChipData = new ChipData(cardData.EmvTags);
                }

                // Follows the same encrypted/clear split as the swipe builder, so failure events
                // carry the same card fields.
                if (cardData.IsEncrypted)
                {
                    result.EncryptionMode = "onguard";
                    result.Encrypted = true;
                    result.NameOnCard = cardData.OnGuardEncryptionData.CardHolderName;
                    result.Track1Masked = cardData.OnGuardEncryptionData.GetMaskedTrack1();
                    result.Track2Masked = cardData.OnGuardEncryptionData.GetMaskedTrack2();
                    result.Track2Encrypted = cardData.OnGuardEncryptionData.IcEncryptedCardData;
                    result.TrackKsn = cardData.OnGuardEncryptionData.DukptKsn;
                }
                else
                {
                    result.NameOnCard = cardData.CardHolderName;

                    if (cardData.Track1 != null)
                    {
                        result.Track1 = cardData.Track1;
                    }

                    if (cardData.Track2 != null)
                    {
                        result.Track2 = cardData.Track2;
                    }

                    if (!String.IsNullOrEmpty(cardData.Track3))
                    {
                        result.Track3 = cardData.Track3;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Formats the message with string.Format before delegating. A null message or null args
        /// throw up front, and placeholders beyond the supplied args throw FormatException.
        /// </summary>
        internal static MsrOperationEventFields CreateFailureResult(MsrOperationResult res, string errorMessage, params object[] args)
        {
            if (errorMessage == null)
                throw new ArgumentNullException(nameof(errorMessage));

            if (args == null)
                throw new ArgumentNullException(nameof(args));

            return CreateFailureResult(res, string.Format(errorMessage, args));
        }
        internal static MsrOperationEventFields CreateFailureResult(MsrOperationResult res, CardReadData cardData, string errorMessage, params object[] args)
        {
            if (errorMessage == null)
                throw new ArgumentNullException(nameof(errorMessage));

            if (args == null)
                throw new ArgumentNullException(nameof(args));

            return CreateFailureResult(res, cardData, string.Format(errorMessage, args));
        }

        /// <summary>
        /// Prefers the application currency exponent (9F44), then the transaction currency exponent
        /// (5F36), and only then the configured default.
        /// </summary>
        private static int GetCurrencyExponent(ChipData src, UppConfigurationManager config)
        {
            ChipDataElement elem;
            if ((elem = src.FindByTagId(0x9F44)) != null)
            {
                return elem.GetTagInfo(true).GetNumericValue(elem);
            }
            if ((elem = src.FindByTagId(0x5F36)) != null)
            {
                return elem.GetTagInfo(true).GetNumericValue(elem);
            }
            return config.DefaultCurrencyExponent;
        }
    }
}
