/*
 * Turns a card reader's response map, held in TransactionData, into MsrOperationEventFields for
 * three outcomes: an EMV chip read, a magnetic-stripe swipe (plain or as fallback from chip), and
 * a failure. Each builder creates fresh fields and runs PopulateEncryptionResponse first, so the
 * Encrypted flag is known. It then fills track data, either from the TLV block or through
 * GetTrackDataFromResponseMap, which turns the reader's hex track bytes into ASCII with
 * GetActualTrackData. PopulateEmvResponse and PopulateCardReadResponse also write back into the
 * shared TransactionData: the first puts the parsed chip data on PaymentOptions and the second
 * sets the entry mode on PaymentState.
 */
using MsrLib;
using RamLib;
using LorroTra.Data.Transaction;
using melmelor;
using System;
using System.Collections.Generic;
using System.Text;

namespace LorroTra.Data
{
    internal static class MsrOperationEventFieldsData
    {
        /// <summary>
        /// Requires ResponseMap to hold TLV_OPERATION_RESPONSE as a hex string, or the indexer
        /// throws KeyNotFoundException. The entry mode is read from PaymentState as it stands, so
        /// the caller must set it before this runs.
        /// </summary>
        public static MsrOperationEventFields PopulateEmvResponse(TransactionData transactionData, LogShim logShim)
        {
            MsrOperationEventFields result = new MsrOperationEventFields();

            Dictionary<Parameter, object> responseMap = transactionData.ResponseMap;
            PaymentOptions paymentOptions = transactionData.PaymentOptions;
            // The parsed TLV block is shared: the same ChipData instance goes on the result and on
            // PaymentOptions, so later steps that read PaymentOptions.ChipData see this card's
            // data.
            result.ChipData = paymentOptions.ChipData = new ChipData(HexUtil.HexToBytes(responseMap[Parameter.TLV_OPERATION_RESPONSE].ToString()), false);
            result.FallbackReason = FallbackMode.NONE;
            result.EntryMode = transactionData.PaymentState.CardEntryMode.ToString();
            result.IsScaUpgradeResponse = false;

            // Must run before the track 2 branch below, which reads the Encrypted flag that this
            // call sets.
            PopulateEncryptionResponse(responseMap, result);

            // Track 2 comes from tag 0x57. When that tag is absent or empty, tag 40811 is taken
            // instead if the card sent it; otherwise the empty or null element is kept.
            ChipDataElement track2 = result.ChipData.FindByTagId(0x57);
            if (track2 == null || track2.Value.Length == 0)
            {
                if (result.ChipData.FindByTagId(40811) != null)
                {
                    track2 = result.ChipData.FindByTagId(40811);
                }
            }
            // Encrypted track 2 is stored as a readable ASCII string and plain track 2 as a
            // SecretString, so only one of the two properties is set here.
            if (result.Encrypted)
            {
                result.Track2Encrypted = Encoding.ASCII.GetString(ChipTags.Formats.Decode_cn(track2));
            }
            else
            {
                result.Track2 = (SecretString)ChipTags.Formats.Decode_cn(track2);
            }
            // GetMaskedTrack2 is given both track 2 properties, and one of them is still unset at
            // this point.
            result.Track2Masked = RamUtil.GetMaskedTrack2(result.Track2Encrypted, result.Track2);

            logShim.LogMessage(MsrLib.Logging.MsrLogLevel.Info, "_paymentOptions.Amount = {0}", paymentOptions.Amount);
            // A null amount leaves TransactionAmount as it was rather than copying null into it.
            if (paymentOptions.Amount != null)
            {
                result.TransactionAmount = paymentOptions.Amount;
            }
            object keyIndex;
            object pinBlock;
            // PIN data is copied only when both the key index and the encrypted block are present,
            // and the key index value is what ends up in PinKsn.
            if (responseMap.TryGetValue(Parameter.KEY_INDEX, out keyIndex) && responseMap.TryGetValue(Parameter.ENCRYPTED_PIN_BLOCK, out pinBlock))
            {
                result.PinBlock = pinBlock.ToString();
                result.PinKsn = keyIndex.ToString();
            }
            result.FormFactor = FormFactor.INSERTED;
            return result;
        }

        /// <summary>
        /// Builds swipe fields after a chip or contactless attempt, with the three transaction
        /// flags choosing the fallback reason. If the card is not inserted, the read failed and
        /// fallback is set, the reason is CONTACTLESS_EMV_FAILURE. Inserted with fallback set gives
        /// EMV_FALLBACK. Inserted without fallback logs a warning and still gives
        /// CONTACTLESS_EMV_FAILURE. Not inserted with either other flag clear gives NONE.
        /// </summary>
        public static MsrOperationEventFields CreateFallbackTrackData(TransactionData transactionData, LogShim logShim)
        {
            MsrOperationEventFields result = new MsrOperationEventFields();

            Dictionary<Parameter, object> responseMap = transactionData.ResponseMap;
            result.ChipMode = false;
            result.EntryMode = "swiped";
            result.FormFactor = FormFactor.SWIPED_CHIP;
            result.TransactionAmount = transactionData.PaymentOptions.Amount;

            bool cardInserted = transactionData.CardInserted;
            bool cardReadFailed = transactionData.CardReadFailed;
            bool fallbackTriggered = transactionData.FallbackTriggered;

            if (!cardInserted && cardReadFailed && fallbackTriggered)
            {
                result.FallbackReason = FallbackMode.CONTACTLESS_EMV_FAILURE;
            }
            else if (cardInserted && fallbackTriggered)
            {
                result.FallbackReason = FallbackMode.EMV_FALLBACK;
            }
            else if (cardInserted)
            {
                logShim.LogMessage(MsrLib.Logging.MsrLogLevel.Warn, "Unexpected fallback scenario. Insert {0}, ReadFailed {1}, Fallback {2}", cardInserted, cardReadFailed, fallbackTriggered);
                result.FallbackReason = FallbackMode.CONTACTLESS_EMV_FAILURE;
            }
            else
            {
                result.FallbackReason = FallbackMode.NONE;
            }

            PopulateEncryptionResponse(responseMap, result);
            GetTrackDataFromResponseMap(responseMap, result);

            return result;
        }

        /// <summary>
        /// ChipMode is true unless the state says the card was swiped, and a null PaymentState also
        /// counts as chip; that null state is passed on to FillPaymentFailedEventFields as is.
        /// Because PopulateCardReadResponse sets the entry mode to swiped, a failure after a swipe
        /// reports ChipMode false.
        /// </summary>
        public static MsrOperationEventFields CreateFailureResult(MsrOperationResult res, string errorMessage, TransactionData transactionData, LogShim logShim)
        {
            PaymentState state = transactionData.PaymentState;
            bool isChip = state == null || state.CardEntryMode != CardEntryMode.swiped;

            MsrOperationEventFields fields = new MsrOperationEventFields
            {
                ChipMode = isChip,
                ErrorMessage = errorMessage,
            };
            MsrEventUtil.FillPaymentFailedEventFields(logShim, state, fields, res, true);
            return fields;
        }

        public static MsrOperationEventFields PopulateCardReadResponse(TransactionData transactionData, LogShim logShim)
        {
            MsrOperationEventFields result = new MsrOperationEventFields();

            Dictionary<Parameter, object> responseMap = transactionData.ResponseMap;
            // Writes into the shared PaymentState, so PaymentState must not be null. Later steps
            // such as CreateFailureResult then see the entry mode as swiped.
            transactionData.PaymentState.CardEntryMode = CardEntryMode.swiped;
            result.EntryMode = "swiped";
            result.FormFactor = FormFactor.SWIPED_CHIP;

            PopulateEncryptionResponse(responseMap, result);

            logShim.LogMessage(MsrLib.Logging.MsrLogLevel.Trace, "Read card data");
            GetTrackDataFromResponseMap(responseMap, result);

            return result;
        }

        /// <summary>
        /// A track is used only when its status key is present and equals "0000", and its data key
        /// must then be present too, or the indexer throws. Track 1 is decoded only to pull out the
        /// cardholder name and is not kept on the fields.
        /// </summary>
        static void GetTrackDataFromResponseMap(Dictionary<Parameter, object> responseMap, MsrOperationEventFields fields)
        {
            //Name on card
            if (responseMap.TryGetValue(Parameter.TRACK_1_STATUS, out object track1Status))
            {
                if (track1Status.ToString() == "0000")
                {
                    SecretString track1 = (SecretString)GetActualTrackData(responseMap[Parameter.TRACK_1_DATA].ToString(), 1);
                    fields.NameOnCard = MsrPaymentUtil.ExtractNameFromTrack1(track1);
                }
            }
            //Track2
            if (responseMap.TryGetValue(Parameter.TRACK_2_STATUS, out object track2Status))
            {
                if (track2Status.ToString() == "0000")
                {
                    if(fields.Encrypted)
                    {
                        // Encrypted track 2 becomes an ASCII string with any trailing '?'
                        // characters trimmed; the plain SecretString path and track 3 are not
                        // trimmed.
                        fields.Track2Encrypted = Encoding.ASCII.GetString(GetActualTrackData(responseMap[Parameter.TRACK_2_DATA].ToString(), 2)).TrimEnd('?');
                    }
                    else
                    {
                        fields.Track2 = (SecretString)GetActualTrackData(responseMap[Parameter.TRACK_2_DATA].ToString(), 2);
                    }
                }
                // Runs whenever the track 2 status key exists, even when the status is not "0000".
                // In that case it sees whatever track 2 values the fields already hold.
                fields.Track2Masked = RamUtil.GetMaskedTrack2(fields.Track2Encrypted, fields.Track2);
            }
            //Track3
            if (responseMap.TryGetValue(Parameter.TRACK_3_STATUS, out object track3Status))
            {
                if (track3Status.ToString() == "0000")
                {
                    fields.Track3 = Encoding.ASCII.GetString(GetActualTrackData(responseMap[Parameter.TRACK_3_DATA].ToString(), 3));
                }
            }
        }

        static byte[] GetActualTrackData(string trackData, int trackNum)
        {
            return GetActualTrackData(HexUtil.HexToBytes(trackData), trackNum);
        }

        /// <summary>
        /// Adds a fixed offset to every byte to get ASCII: 32 for track 1 and 48 for any other
        /// track number. For example, track 2 byte 0x05 becomes 0x35 ('5') and track 1 byte 0x21
        /// becomes 0x41 ('A'). The output has the same length as the input.
        /// </summary>
        static byte[] GetActualTrackData(byte[] buffer, int trackNum)
        {
            byte asciiOffset;
            if (trackNum == 1)
            {
                asciiOffset = 32;
            }
            else
            {
                asciiOffset = 48;
            }
            byte[] result = new byte[buffer.Length];
            for (int i = 0; i < buffer.Length; i++)
            {
                result[i] = (byte)(buffer[i] + asciiOffset);
            }
            return result;
        }

        /// <summary>
        /// Prefers ENCRYPTED_TRACK_KSN, and reads OnGuard_DUKPT_KSN (decoded from hex to ASCII)
        /// only when that is missing or empty. A non-empty serial from either key marks the fields
        /// as encrypted with the onguard mode and stores the serial as TrackKsn; otherwise the
        /// fields are left untouched.
        /// </summary>
        static void PopulateEncryptionResponse(Dictionary<Parameter, object> responseMap, MsrOperationEventFields fields)
        {
            responseMap.TryGetValue(Parameter.ENCRYPTED_TRACK_KSN, out object trackKsn);
            string encryptionSerialNumber = trackKsn is null ? null : trackKsn.ToString();
            if (string.IsNullOrEmpty(encryptionSerialNumber))
            {
                responseMap.TryGetValue(Parameter.OnGuard_DUKPT_KSN, out var onGuard);
                encryptionSerialNumber = onGuard is null ? null : HexUtil.HexToAscii(onGuard.ToString());
            }
            if (!string.IsNullOrEmpty(encryptionSerialNumber))
            {
                fields.MsrType = "ingenico";
                fields.EncryptionMode = "onguard";
                fields.Encrypted = true;
                fields.TrackKsn = encryptionSerialNumber.ToString();
            }
        }
    }
}
