/*
 * Builds the RequestMessage codec, the widest here, which mixes plain fields with nested struct
 * codecs and one items array of Item. Every nested codec is reached through its static Instance
 * field. As a result, the first use of RequestMessageCodec runs the static constructors of all
 * those codec classes, each finishing its own nested ones first, before this constructor
 * completes.
 */
namespace Synolix.Codec.Standard
{
	public static class RequestMessageCodec
	{
		public static readonly StandardStructCodec<Freeway.Clients.SoapWebReference.RequestMessage> Instance;

		static RequestMessageCodec()
		{
			var v = new StandardStructCodec<Freeway.Clients.SoapWebReference.RequestMessage>();
			// Instance is published before any nested codec is touched. A nested initializer
			// reading RequestMessageCodec.Instance on this thread would get this object with no
			// fields yet.
			Instance = v;

			// fields
			v.AddField("clientId", "clientId");
			v.AddField("storeId", "storeId");
			v.AddField("terminalId", "terminalId");
			v.AddField("esKey", "esKey");
			// Each nested registration passes the member's type as the generic argument and that
			// type's StandardStructCodec. A codec built for a different type would not compile
			// here.
			v.AddField<Freeway.Clients.SoapWebReference.AdminService>("adminService", "adminService", AdminServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.AutoRentalData>("autoRentalData", "autoRentalData", AutoRentalDataCodec.Instance);
			// This name differs from its type: the field is healthcareData, while the type and
			// codec are HealthcareDataWeb.
			v.AddField<Freeway.Clients.SoapWebReference.HealthcareDataWeb>("healthcareData", "healthcareData", HealthcareDataWebCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.BillTo>("billTo", "billTo", BillToCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.Card>("card", "card", CardCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.CCAuthService>("ccAuthService", "ccAuthService", CCAuthServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.CCCaptureService>("ccCaptureService", "ccCaptureService", CCCaptureServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.CCCreditService>("ccCreditService", "ccCreditService", CCCreditServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.CCFollowupService>("ccFollowupService", "ccFollowupService", CCFollowupServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.DccService>("dccService", "dccService", DccServiceCodec.Instance);
			// dccService and dcc are separate fields, tied by their generic arguments to
			// DccServiceCodec and DccInfoCodec respectively.
			v.AddField<Freeway.Clients.SoapWebReference.DccInfo>("dcc", "dcc", DccInfoCodec.Instance);
			// Plain fields such as clerkId are interleaved with nested ones. Registration order is
			// simply the order of these calls.
			v.AddField("clerkId", "clerkId");
			v.AddField<Freeway.Clients.SoapWebReference.ClientMetadata>("clientMetadata", "clientMetadata", ClientMetadataCodec.Instance);
			v.AddField("comments", "comments");
			v.AddField<Freeway.Clients.SoapWebReference.DiscountService>("discountService", "discountService", DiscountServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.EfvOptions>("efvOptions", "efvOptions", EfvOptionsCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.FleetData>("fleetData", "fleetData", FleetDataCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.FraudCheckService>("fraudCheckService", "fraudCheckService", FraudCheckServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.InquiryService>("inquiryService", "inquiryService", InquiryServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.HotelData>("hotelData", "hotelData", HotelDataCodec.Instance);
			// InvoiceDiscountDetailCodec, and through it EIDDetailCodec, are initialized here if
			// they have not been already. ItemCodec below reuses that same EIDDetail codec.
			v.AddField<Freeway.Clients.SoapWebReference.InvoiceDiscountDetail>("invoiceDiscountDetail", "invoiceDiscountDetail", InvoiceDiscountDetailCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.InvoiceHeader>("invoiceHeader", "invoiceHeader", InvoiceHeaderCodec.Instance);
			// items is the only array field on this codec. Its element codec, ItemCodec.Instance,
			// brings in the EIDDetail and TaxDetail codecs as well.
			v.AddArrayField<Freeway.Clients.SoapWebReference.Item>("items", "items", ItemCodec.Instance);
			v.AddField("language", "language");
			v.AddField<Freeway.Clients.SoapWebReference.LoyaltyService>("loyaltyService", "loyaltyService", LoyaltyServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.MerchantDefinedData>("merchantDefinedData", "merchantDefinedData", MerchantDefinedDataCodec.Instance);
			v.AddField("magicCookie", "magicCookie");
			v.AddField("merchantReferenceCode", "merchantReferenceCode");
			v.AddField("merchantBatchId", "merchantBatchId");
			v.AddField<Freeway.Clients.SoapWebReference.MessageService>("messageService", "messageService", MessageServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.MobileService>("mobileService", "mobileService", MobileServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.NetworkData>("networkData", "networkData", NetworkDataCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.OfflineControl>("offlineControl", "offlineControl", OfflineControlCodec.Instance);
			v.AddField("orderRequestID", "orderRequestID");
			v.AddField("orderRequestToken", "orderRequestToken");
			v.AddField<Freeway.Clients.SoapWebReference.Pos>("pos", "pos", PosCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.PromoService>("promoService", "promoService", PromoServiceCodec.Instance);
			// PurchaseTotalsCodec and ItemCodec both pass TaxDetailCodec.Instance, so one
			// TaxDetail codec object serves both places.
			v.AddField<Freeway.Clients.SoapWebReference.PurchaseTotals>("purchaseTotals", "purchaseTotals", PurchaseTotalsCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.RestaurantData>("restaurantData", "restaurantData", RestaurantDataCodec.Instance);
			v.AddField("responseFlags", "responseFlags");
			v.AddField("sessionKey", "sessionKey");
			v.AddField<Freeway.Clients.SoapWebReference.SessionService>("sessionService", "sessionService", SessionServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.ShipFrom>("shipFrom", "shipFrom", ShipFromCodec.Instance);
			// shipFrom and shipTo use separate codecs. ShipToCodec repeats ShipFromCodec's
			// eighteen fields and adds three more.
			v.AddField<Freeway.Clients.SoapWebReference.ShipTo>("shipTo", "shipTo", ShipToCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.TokenCreateService>("tokenCreateService", "tokenCreateService", TokenCreateServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.VendControlService>("vendControlService", "vendControlService", VendControlServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.VoidService>("voidService", "voidService", VoidServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.TORService>("torService", "torService", TORServiceCodec.Instance);
			v.AddField<Freeway.Clients.SoapWebReference.EodService>("eodService", "eodService", EodServiceCodec.Instance);
		}
	}
}
