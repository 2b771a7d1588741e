using MsrLib;
using WelsaLor.ReceiptData;
using WelsaLor.TransFlow;
using WelsaLor.Utilities;

namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// Describes an event which has occured during payment processing.
    /// </summary>
    public class PaymentDriverEvent
    {
        /// <summary>
        /// Gets type of the event.
        /// </summary>
        /// <value>The type of the event.</value>
        public readonly PaymentDriverEventType EventType;

        /// <summary>
        /// Gets the referral type.
        /// </summary>
        /// <value>The type of the referral.</value>
        public readonly ReferralType ReferralType;

        /// <summary>
        /// Gets the event data.
        /// </summary>
        /// <value>The event data.</value>
        public readonly MsrOperationEventArgs EventData;

        /// <summary>
        /// Gets the signature data.
        /// </summary>
        /// <value>The signature data.</value>
        public readonly ISigCapData SignatureData;
        
        /// <summary>
        /// Gets the payment response data.
        /// </summary>
        /// <value>The payment response data.</value>
        public readonly PaymentProcessorResponseData PaymentResponseData;

        /// <summary>
        /// Gets the receipt data which can later be transformed into a printed or XML receipt.
        /// </summary>
        /// <value>The receipt data.</value>
        public readonly ReceiptData.ReceiptData ReceiptData;

        /// <summary>
        /// The card event data.
        /// </summary>
        public MsrOperationEventArgs CardEventData;

        /// <summary>
        /// The serialized card data block.
        /// </summary>
        public readonly string SerializedCardDataBlock;

        /// <summary>
        /// Gets or sets the DCC rate response.
        /// </summary>
        /// <value>The DCC rate response.</value>
        public DccRateResponseData DccRateResponse;

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentDriverEvent"/> class.
        /// </summary>
        /// <param name="eventType">Type of the event.</param>
        protected PaymentDriverEvent(PaymentDriverEventType eventType)
        {
            // Only EventType is set here. Every other field keeps its default unless a chained
            // constructor assigns it.
            EventType = eventType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentDriverEvent"/> class.
        /// </summary>
        /// <param name="referralType">Type of the referral.</param>
        /// <param name="eventData">The event data.</param>
        /// <param name="sCardDatablock">The serialized card datablock information</param>
        public PaymentDriverEvent(ReferralType referralType ,MsrOperationEventArgs eventData, string sCardDatablock) : this(PaymentDriverEventType.Referral, eventData)
        {
            // The chained constructor fixes EventType to Referral and sets EventData, so this
            // constructor adds only the referral type and the card block.
            ReferralType = referralType;
            SerializedCardDataBlock = sCardDatablock;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentDriverEvent"/> class.
        /// </summary>
        /// <param name="signatureData">The signature data.</param>
        /// <param name="responseData">The response.</param>
        /// <param name="eventData">EventData</param>
        public PaymentDriverEvent(ISigCapData signatureData, PaymentProcessorResponseData responseData, MsrOperationEventArgs eventData = null) : this(PaymentDriverEventType.VerifySignature)
        {
            SignatureData = signatureData;
            EventData = eventData;
            PaymentResponseData = responseData;

            // responseData is dereferenced without a check, so this constructor requires a
            // non-null response. A null eventData only turns off the PIN-verified and
            // signature-line flags.
            ReceiptData = new ReceiptData.ReceiptData
            {
                IsApproved = responseData.IsApproved,
                PrintPinVerified = eventData?.PinVerified ?? false,
                PrintSignatureLine = eventData?.SignatureRequired ?? false
            };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentDriverEvent"/> class.
        /// </summary>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="eventData">The event data.</param>
        public PaymentDriverEvent(PaymentDriverEventType eventType, MsrOperationEventArgs eventData) : this(eventType)
        {
            EventData = eventData;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentDriverEvent"/> class.
        /// </summary>
        /// <param name="responseData">The response data.</param>
        /// <param name="eventData">The event data</param>
        public PaymentDriverEvent(PaymentProcessorResponseData responseData, MsrOperationEventArgs eventData = null)
        {
            EventData = eventData;

            // A null response is replaced by a declined placeholder, so PaymentResponseData is
            // never null and the event type becomes ReceiptDeclined.
            if (responseData == null)
            {
                responseData = new PaymentProcessorResponseData
                               {
                                   HostResponseData = new HostResponseData {AuthorizationResult = AuthorizationStatus.None},
                                   IsApproved = false
                               };
            }

            // The receipt event type follows IsApproved alone. HostResponseData is not consulted
            // here.
            EventType = responseData.IsApproved ? PaymentDriverEventType.ReceiptApproved : PaymentDriverEventType.ReceiptDeclined;

            PaymentResponseData = responseData;

            // Without eventData, the receipt prints neither a PIN-verified mark nor a signature
            // line.
            ReceiptData = new ReceiptData.ReceiptData
                          {
                              IsApproved = responseData.IsApproved,
                              PrintPinVerified = eventData?.PinVerified ?? false,
                              PrintSignatureLine = eventData?.SignatureRequired ?? false
                          };
        }
    }
}
