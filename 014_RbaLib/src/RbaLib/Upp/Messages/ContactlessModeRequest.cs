/*
 * Parses the device's 16.x contactless message into a subtype, a status, an additional-data flag
 * and a list of card records. The public Parse checks its arguments and the "16." prefix and turns
 * a too-short message into an IncompleteData result. Otherwise it decodes the whole buffer to text
 * for the private Parse, which reads fixed positions 3–5. Anything from index 6 on goes to
 * ParseCardRecords, which splits it into an index, type and UID per card. Unrecognised codes are
 * logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;
using MsrLib.Logging;

namespace RbaLib.Upp.Messages
{
    /// <summary>
    /// Contactless Card Mode
    /// <para />
    /// The MSR will send a 16 message to the host device when a contactless card has entered its field.
    /// When the device detects a card, it reads its serial number and sends message 16.x to the host.
    /// </summary>
    internal class ContactlessModeRequest : UppMessage
    {
        #region Constants

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("16.");
        /// <summary>
        /// Text form of the prefix, used only in the exception message.
        /// </summary>
        private const string PrefixText = "16.";

        /// <summary>
        /// The prefix plus the subtype, status and additional-data flag; card records begin at
        /// index 6.
        /// </summary>
        private const int MinimumSize = 6;
        private const int SubtypeIndex = 3;
        private const int StatusIndex = 4;
        private const int AdditionalDataFlagIndex = 5;
        private const int CardRecordsIndex = 6;

        /// <summary>
        /// Offsets within one card record: the index digit, the type character, then the UID for
        /// the rest of the record.
        /// </summary>
        private const int CardRecordCardIndexNumIndex = 0;
        private const int CardRecordCardTypeIndex = 1;
        private const int CardRecordCardUidIndex = 2;

        private const char NoAdditionalDataFlag = '0';
        private const char AdditionalDataFlag = '1';

        #endregion

        #region Nested Types

        /// <summary>
        /// Values are the wire characters, so casting the type character gives the member, for
        /// example '4' gives Classic4k.
        /// </summary>
        public enum MifareCardType
        {
            /// <summary>
            /// Fallback for unknown or fake types.
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// Contactless/NFC card is unknown to the device.
            /// </summary>
            Unsupported = '0',
            
            /// <summary>
            /// MIFARE Classic 1K card.
            /// </summary>
            Classic1k = '1',
            
            /// <summary>
            /// Ultralight card, or Contactless/NFC cards which are built on Ultralight.
            /// </summary>
            Ultralight = '2',
            
            /// <summary>
            /// Mini card, or Contactless/NFC cards which are built on Mini.
            /// </summary>
            Mini = '3',
            
            /// <summary>
            /// MIFARE Classic 4K card.
            /// </summary>
            Classic4k = '4'
        }

        /// <summary>
        /// Success, Failure, Unsupported and DataOverflow use wire characters; IncompleteData (1)
        /// does not appear on the wire and is set by Parse for short messages.
        /// </summary>
        public enum ContactlessModeStatus
        {
            /// <summary>
            /// Fallback for unknown or fake types.
            /// </summary>
            Unknown = 0,
            
            /// <summary>
            /// Data buffer did not have enough bytes to fill out card records.
            /// </summary>
            IncompleteData = 1,
            
            /// <summary>
            /// The operation succeeded.
            /// </summary>
            Success = '0',

            /// <summary>
            /// Internal failure.
            /// </summary>
            Failure = '1',
            
            /// <summary>
            /// Contactless/NFC reader is not supported by this device.
            /// </summary>
            Unsupported = '2',
            
            /// <summary>
            /// More cards than the device can handle.
            /// </summary>
            DataOverflow = '5'
        }

        #endregion

        /// <summary>
        /// One card seen by the reader, immutable after construction.
        /// </summary>
        public class CardRecord
        {
            public int CardIndex { get; private set; }
            public MifareCardType CardType { get; private set; }
            public string UID { get; private set; }

            public CardRecord(int cardIndex, MifareCardType cardType, string uid)
            {
                CardIndex = cardIndex;
                CardType = cardType;
                UID = uid;
            }
        }

        #region Properties

        public UppContactlessCardSubtype MessageSubType { get; private set; }

        public ContactlessModeStatus Status { get; private set; }

        public bool IsAdditionalData { get; private set; }

        public ReadOnlyCollection<CardRecord> Cards { get; private set; }

        #endregion
       
        /// <summary>
        /// cards must not be null; each construction in Parse passes a list, which is empty when
        /// there are no records.
        /// </summary>
        public ContactlessModeRequest(UppContactlessCardSubtype subType, ContactlessModeStatus status, bool isAdditionalData, ReadOnlyCollection<CardRecord> cards)
            : base(UppMessageId.ContactlessMode)
        {
            if (cards == null)
            {
                throw new ArgumentNullException("cards");
            }
            
            MessageSubType = subType;
            Status = status;
            IsAdditionalData = isAdditionalData;
            Cards = cards;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static ContactlessModeRequest Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require " + PrefixText);
            }

            // A short message is returned as an IncompleteData result with an Unknown subtype and
            // no cards instead of throwing. The prefix check above runs first, so a wrong header
            // still throws.
            if (data.Length < MinimumSize)
            {
                logger.LogMessage(MsrLogLevel.Warning, string.Format("16.x message is {0} - expected {1}", data.Length, MinimumSize));

                return new ContactlessModeRequest(UppContactlessCardSubtype.Unknown, ContactlessModeStatus.IncompleteData, false, new List<CardRecord>().AsReadOnly());
            }
            
            // The whole buffer, prefix included, is decoded, so the index constants refer to
            // positions in the full message.
            return Parse(messageEncoding.GetString(data), logger);
        }

        private static ContactlessModeRequest Parse(string data, IMsrLogger logger)
        {
            var messageSubtype = ((UppContactlessCardSubtype)data[SubtypeIndex]).GetEnumValue();
            if (messageSubtype == UppContactlessCardSubtype.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown contactless card subtype: [{0}]", data[SubtypeIndex]);
            }
            
            var status = ((ContactlessModeStatus)data[StatusIndex]).GetEnumValue();
            if (status == ContactlessModeStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown contactless mode status: {0}", data[StatusIndex]);
            }

            bool isAdditionalData;
            // Only '0' and '1' are expected; any other character is logged and treated as no
            // additional data.
            switch(data[AdditionalDataFlagIndex])
            {
                case NoAdditionalDataFlag:
                    isAdditionalData = false;
                    break;

                case AdditionalDataFlag:
                    isAdditionalData = true;
                    break;

                default:
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown additional data value, defaulting to false: [{0}]", data[AdditionalDataFlagIndex]);
                    isAdditionalData = false;
                    break;
            }

            // Exactly 6 characters means there are no card records, so Cards is empty.
            if (data.Length > CardRecordsIndex)
            {
                var cardRecords = ParseCardRecords(data.Substring(CardRecordsIndex), logger);
                return new ContactlessModeRequest(messageSubtype, status, isAdditionalData, cardRecords);
            }
            
            return new ContactlessModeRequest(messageSubtype, status, isAdditionalData, new List<CardRecord>().AsReadOnly());
        }

        /// <summary>
        /// Records are split on the field separator; a record "12ABCD" gives index 1, type '2'
        /// (Ultralight) and UID "ABCD". A record shorter than 2 characters throws
        /// UppMessageValidationException, and so does an empty record after a trailing separator.
        /// The exception propagates out of Parse, so one short record rejects the whole message.
        /// </summary>
        private static ReadOnlyCollection<CardRecord> ParseCardRecords(string src, IMsrLogger logger)
        {
            var cards = new List<CardRecord>();
            foreach (var cardData in src.Split((char)RbaConstants.FieldSeparator))
            {
                if (cardData.Length < 2)
                {
                    throw new UppMessageValidationException("Card record was truncated (less than 2 bytes)");
                }
                
                // char.GetNumericValue returns -1 for a non-digit, so a bad index character yields
                // -1 without a warning.
                var cardIndex = (int)char.GetNumericValue(cardData[CardRecordCardIndexNumIndex]);
                
                var cardType = ((MifareCardType)cardData[CardRecordCardTypeIndex]).GetEnumValue();
                if (cardType == MifareCardType.Unknown)
                {
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown contactless card type: {0}", cardData[CardRecordCardTypeIndex]);
                }

                // A 2-character record yields an empty UID, which is logged but kept.
                var uid = cardData.Substring(CardRecordCardUidIndex);
                if (uid == string.Empty)
                {
                    logger.LogMessage(MsrLogLevel.Warning, "No UID for card index {0}", cardIndex);
                }

                cards.Add(new CardRecord(cardIndex, cardType, uid));
            }

            return cards.AsReadOnly();
        }
    }
}
