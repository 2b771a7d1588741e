// Stands in for the SOAP data type RequestMessage of the Freeway gateway client (outside code):
// the members the Synolix codecs register by name (as properties) and the callers use.
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Freeway.Clients.SoapWebReference
{
    [XmlRoot("requestMessage", Namespace = SoapNamespaces.Freeway)]
    [XmlType(Namespace = SoapNamespaces.Freeway)]
    public class RequestMessage
    {
        public string clientId { get; set; }
        public string storeId { get; set; }
        public string terminalId { get; set; }
        public string esKey { get; set; }
        public AdminService adminService { get; set; }
        public AutoRentalData autoRentalData { get; set; }
        public HealthcareDataWeb healthcareData { get; set; }
        public BillTo billTo { get; set; }
        public Card card { get; set; }
        public CCAuthService ccAuthService { get; set; }
        public CCCaptureService ccCaptureService { get; set; }
        public CCCreditService ccCreditService { get; set; }
        public CCFollowupService ccFollowupService { get; set; }
        public DccService dccService { get; set; }
        public DccInfo dcc { get; set; }
        public string clerkId { get; set; }
        public ClientMetadata clientMetadata { get; set; }
        public string comments { get; set; }
        public DiscountService discountService { get; set; }
        public EfvOptions efvOptions { get; set; }
        public FleetData fleetData { get; set; }
        public FraudCheckService fraudCheckService { get; set; }
        public InquiryService inquiryService { get; set; }
        public HotelData hotelData { get; set; }
        public InvoiceDiscountDetail invoiceDiscountDetail { get; set; }
        public InvoiceHeader invoiceHeader { get; set; }
        public Item[] items { get; set; }
        public string language { get; set; }
        public LoyaltyService loyaltyService { get; set; }
        public MerchantDefinedData merchantDefinedData { get; set; }
        public string magicCookie { get; set; }
        public string merchantReferenceCode { get; set; }
        public string merchantBatchId { get; set; }
        public MessageService messageService { get; set; }
        public MobileService mobileService { get; set; }
        public NetworkData networkData { get; set; }
        public OfflineControl offlineControl { get; set; }
        public string orderRequestID { get; set; }
        public string orderRequestToken { get; set; }
        public Pos pos { get; set; }
        public PromoService promoService { get; set; }
        public PurchaseTotals purchaseTotals { get; set; }
        public RestaurantData restaurantData { get; set; }
        public string responseFlags { get; set; }
        public string sessionKey { get; set; }
        public SessionService sessionService { get; set; }
        public ShipFrom shipFrom { get; set; }
        public ShipTo shipTo { get; set; }
        public TokenCreateService tokenCreateService { get; set; }
        public VendControlService vendControlService { get; set; }
        public VoidService voidService { get; set; }
        public TORService torService { get; set; }
        public EodService eodService { get; set; }
        public Check check { get; set; }
        public string clientApplication { get; set; }
        public string clientApplicationVersion { get; set; }

        /// <summary>
        /// Key that ties a later timeout reversal to this request. Set by SetTorKeys; the gateway
        /// keeps it with the transaction it authorised.
        /// </summary>
        public string torKey { get; set; }

        /// <summary>
        /// With true, gives the request a reversal key (kept if it has one already), taken before
        /// any later change of the store or terminal id; with false, removes it.
        /// </summary>
        public void SetTorKeys(bool enable)
        {
            if (!enable)
                torKey = null;
            else if (string.IsNullOrEmpty(torKey))
                torKey = Guid.NewGuid().ToString("N");
        }

        /// <summary>Fills offlineControl for a stored (offline) transaction that is sent later.</summary>
        public void SetOfflineFields(bool forcedKeyed, int retryCount, string paymentKey, DateTime originalSubmitDate, string safRequestId)
        {
            if (offlineControl == null)
                offlineControl = new OfflineControl();
            offlineControl.safSystemId = OfflineControlSafSystemIdValue.W;
            offlineControl.cao = OfflineControlCaoValue.Y;
            offlineControl.dtk = forcedKeyed ? "true" : null;
            offlineControl.retryCount = retryCount.ToString(CultureInfo.InvariantCulture);
            offlineControl.paymentKey = paymentKey;
            offlineControl.originalSubmitDate = originalSubmitDate.ToString("o", CultureInfo.InvariantCulture);
            offlineControl.safRequestId = safRequestId;
        }

        public void EnsureClientMetadata()
        {
            if (clientMetadata == null)
                clientMetadata = new ClientMetadata();
        }
    }
}
