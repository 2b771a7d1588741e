/*
 * Parses the fixed 10-byte 09.x card status message into a card type, message version, transaction
 * type and inserted/removed status. Parse checks the exact size and the "09." prefix. It then
 * decodes the two-character codes at bytes 3–4 and 7–8, keeps bytes 5–6 as a raw version string,
 * and reads byte 9 as a status letter. Codes outside the known sets become Unknown and are logged
 * as warnings rather than rejected.
 */
using System;
using System.Text;
using RbaLib.Upp.Utilities;
using MsrLib.Logging;

namespace RbaLib.Upp.Messages
{
    // Card Status Response - used to provide information about the card status
    internal class CardStatusResponse : UppMessage
    {
        #region Enumerations

        /// <summary>
        /// These values are internal ordinals, not wire codes; Parse maps the two-digit wire code
        /// onto them, for example "02" to EmvSmartCard and "98" to EmvOrNonEmvCardSelfOnly.
        /// </summary>
        public enum CardType
        {
            // Unknown card type
            Unknown = 0,

            //  - Generic Smart Card
            GenericSmartCard = 1,

            //  - EMV Smart Card
            EmvSmartCard = 2,

            //  - Non-EMV Magnetic Stripe Card
            NonEmvCard = 3,

            //  - EMV or Non-EMV Magnetic Stripe Card Self Only
            EmvOrNonEmvCardSelfOnly = 4,

            //  - Damaged Or Invalid Card
            DamagedOrInvalidCard = 5
        };

        /// <summary>
        /// Wire code "00" and any unrecognised code both map to Unknown, but only an unrecognised
        /// code logs a warning.
        /// </summary>
        public enum TransactionType
        {
            // Card is not EMV Smart Card
            Unknown = 0,

            //  - Purchase (Contact Smart Card Only)
            Purchase = 1,

            //  - Void (Contact Smart Card Only)
            Void = 2,

            //  - Return (Contact Smart Card Only)
            Refund = 3,

            //  - Void Return (Contact Smart Card Only)
            VoidRefund = 4
        };

        /// <summary>
        /// Only 'I' and 'R' map to Inserted and Removed; every other byte, including 'P', maps to
        /// Unknown.
        /// </summary>
        public enum CardStatus
        {
            // Contact Card has been inserted
            Inserted = 0,

            // Contact Card has been removed
            Removed = 1,

            // Unknown prefix
            Unknown = 2
        };

        #endregion

        /// <summary>
        /// Layout: 3 prefix bytes, 2 card-type bytes, 2 version bytes, 2 transaction-type bytes and
        /// 1 status byte.
        /// </summary>
        private const int RequiredSize = 10;

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("09.");

        private readonly CardType _card;
        private readonly string _messageVersion;
        private readonly TransactionType _transaction;
        private readonly CardStatus _status;

        #region Properties

        public CardType Card
        {
            get { return _card; }
        }

        public string MessageVersion
        {
            get { return _messageVersion; }
        }

        public TransactionType Transaction
        {
            get { return _transaction; }
        }

        public CardStatus Status
        {
            get { return _status; }
        }

        #endregion

        public CardStatusResponse(CardType cardType, string messageVersion, TransactionType transactionType, CardStatus cardStatus)
            : base(UppMessageId.CardStatus)
        {
            _card = cardType;
            _messageVersion = messageVersion;
            _transaction = transactionType;
            _status = cardStatus;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static CardStatusResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The length must match exactly; a longer or shorter message throws instead of being
            // partly parsed.
            if (data.Length != RequiredSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Card status response data must be {0} bytes: {1}", RequiredSize, data.Length));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require " + Encoding.ASCII.GetString(Prefix));
            }

            CardType card;
            // The card type is decoded with the shared UPP encoding, while the version and
            // transaction type below use the caller's messageEncoding.
            var cardTypeString = Utils.UppEncoding.GetString(data, 3, 2);
            switch (cardTypeString)
            {
                case "00":
                    card = CardType.GenericSmartCard;
                    break;

                case "02":
                    card = CardType.EmvSmartCard;
                    break;

                case "03":
                    card = CardType.NonEmvCard;
                    break;

                case "98":
                    card = CardType.EmvOrNonEmvCardSelfOnly;
                    break;

                case "99":
                    card = CardType.DamagedOrInvalidCard;
                    break;

                // Codes such as "01" land here: the card type becomes Unknown and a warning is
                // logged, but parsing continues.
                default:
                    card = CardType.Unknown;
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown card type: {0}", cardTypeString);
                    break;
            }

            // Kept as the raw two characters, without validation.
            var messageVersion = messageEncoding.GetString(data, 5, 2);

            TransactionType transaction;
            var transactionString = messageEncoding.GetString(data, 7, 2);
            switch (transactionString)
            {
                case "00":
                    transaction = TransactionType.Unknown;
                    break;

                case "01":
                    transaction = TransactionType.Purchase;
                    break;

                case "02":
                    transaction = TransactionType.Void;
                    break;

                case "03":
                    transaction = TransactionType.Refund;
                    break;

                case "04":
                    transaction = TransactionType.VoidRefund;
                    break;

                default:
                    transaction = TransactionType.Unknown;
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown transaction type: {0}", transactionString);
                    break;
            }

            CardStatus status;
            // Byte 9 is the last byte of the message, and its character decides the card status.
            switch ((char)data[9])
            {
                case 'I':
                    status = CardStatus.Inserted;
                    break;

                case 'R':
                    status = CardStatus.Removed;
                    break;

                // The default case and 'P' share one branch, so a 'P' status is logged as unknown
                // just like any unlisted byte.
                default:
                case 'P':
                    status = CardStatus.Unknown;
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown card status: {0}", (char)data[9]);
                    break;
            }

            return new CardStatusResponse(card, messageVersion, transaction, status);
        }
    }
}
