/*
 * Turns a device reply that begins with "04." into a SetPaymentTypeResponse. Filter checks the
 * prefix through the shared base helper. Parse checks the length and prefix, then decodes
 * everything after the prefix. The first character is the force result, the second is a payment
 * type letter and the rest is the amount text. Unrecognised characters are logged as warnings and
 * mapped to Unknown values rather than rejected.
 */
using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Response from the device to the Set Payment Type request. 
    /// </summary>
    internal class SetPaymentTypeResponse : UppMessage {
        /// <summary>
        /// Unknown is -1 so that it stays distinct from Successful, which is 0.
        /// </summary>
        public enum ForcePaymentTypeStatus {
            Unknown = -1,
            Successful = 0,
            Failed = 1,
            ChangedCustomerSelection = 2
        }

        public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("04.");

        /// <summary>
        /// Three prefix bytes plus at least three payload bytes; Parse reads the first two payload
        /// characters without any further length check.
        /// </summary>
        private const int MinimumSize = 6;

        private readonly ForcePaymentTypeStatus _forcePaymentTypeResult;
        private readonly UppPaymentType _paymentType;
        private readonly string _paymentAmount;

        public ForcePaymentTypeStatus ForcePaymentTypeResult {
            get { return _forcePaymentTypeResult; }
        }
        public UppPaymentType PaymentType {
            get { return _paymentType; }
        }
        public string PaymentAmount {
            get { return _paymentAmount; }
        }

        public SetPaymentTypeResponse(ForcePaymentTypeStatus forcePaymentTypeResult, UppPaymentType paymentType,
                                      string paymentAmount) : base(UppMessageId.SetPaymentType) {
            _forcePaymentTypeResult = forcePaymentTypeResult;
            _paymentType = paymentType;
            _paymentAmount = paymentAmount;
        }

        public static bool Filter(byte[] data) {
            return Filter(data, Prefix);
        }

        public static SetPaymentTypeResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {
            if (data == null) throw new ArgumentNullException("data");
            if (data.Length < MinimumSize) {
                throw new ArgumentOutOfRangeException(string.Format("Set Payment Type response data must be at least {0} bytes: {1}",
                    MinimumSize, data.Length));
            }
            // Length is checked before the prefix, so a short message throws
            // ArgumentOutOfRangeException even when its prefix is also wrong.
            if (!data.StartsWith(Prefix)) throw new ArgumentException("Message header is incorrect - require 04.");

            // Decodes only the payload after the three prefix bytes, so index 0 is the force
            // result: "04.0B1234" gives "0B1234".
            string responseData = messageEncoding.GetString(data, 3, data.Length - 3);

            ForcePaymentTypeStatus forcePayment;
            // Only '0', '1' and '2' are recognised; any other character is logged and reported as
            // Unknown instead of throwing.
            switch (responseData[0]) {
                case '0':
                    forcePayment = ForcePaymentTypeStatus.Successful;
                    break;
                case '1':
                    forcePayment = ForcePaymentTypeStatus.Failed;
                    break;
                case '2':
                    forcePayment = ForcePaymentTypeStatus.ChangedCustomerSelection;
                    break;
                default:
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown force payment type result value: {0}", responseData[0]);
                    forcePayment = ForcePaymentTypeStatus.Unknown;
                    break;
            }

            UppPaymentType paymentType;
            // Letters 'A' to 'H' map to payment types; any other character is logged and gives
            // UNKNOWN.
            switch (responseData[1]) {
                case 'A':
                    paymentType = UppPaymentType.DEBIT;
                    break;
                case 'B':
                    paymentType = UppPaymentType.CREDIT;
                    break;
                case 'C':
                    paymentType = UppPaymentType.EBT_CASH;
                    break;
                case 'D':
                    paymentType = UppPaymentType.EBT_FOOD_STAMP;
                    break;
                case 'E':
                    paymentType = UppPaymentType.STORE_CHARGE;
                    break;
                case 'F':
                    paymentType = UppPaymentType.LOYALTY;
                    break;
                case 'G':
                    paymentType = UppPaymentType.PAYPAL;
                    break;
                case 'H':
                    paymentType = UppPaymentType.EMV;
                    break;
                default:
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown payment type: {0}", responseData[1]);
                    paymentType = UppPaymentType.UNKNOWN;
                    break;
            }

            string paymentAmount;

            // Whatever follows the payment type letter is the amount, kept as text without
            // parsing. In the example above, the result is Successful, CREDIT and "1234".
            if (responseData.Length > 2) {
                paymentAmount = responseData.Substring(2);
            } else {
                paymentAmount = string.Empty;
            }

            return new SetPaymentTypeResponse(forcePayment, paymentType, paymentAmount);
        }
    }
}
