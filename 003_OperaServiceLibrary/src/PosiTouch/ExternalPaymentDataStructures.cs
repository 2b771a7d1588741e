/*
 * Enumerations that classify point-of-sale payment traffic: the message protocol, numeric message
 * and transaction codes, approval outcomes and card or media kinds. Most values are set
 * explicitly, so renumbering a member changes the integer stored or compared for it.
 */
using System;
using System.Web;
using WelsaLor;
using System.Xml.Serialization;

namespace OperaServiceLibrary.PosiTouch
{
	/// <summary>
	/// Members take implicit values 0 to 5, so Unknown is 0 and is the default for an unset field
	/// of this type.
	/// </summary>
	[Serializable]
	public enum MessageProtocolType
	{
		Unknown,
		ISLMessage,
		PCCMessage,
		HaloMessage,
		RequestMapperMessage,
		WcfMessage
	}

	/// <summary>
	/// Codes fall in bands of hundreds (1-2, 101-113, 201-211, 301, 401-402, 501-506, 551-552,
	/// 601-603, 700, 800, 999), with Dummy and Unknown negative so they sit outside every band.
	/// </summary>
	public enum PosMessageType
	{
		Inquiry = 1,
		OutletCharge = 2,
		CreditAuth = 101,
		BatchOpen = 102,
		BatchClose = 103,
		BatchTransfer = 104,
		IslPayment = 105,
		IslVoid = 106,
		BatchInquiry = 107,
		CreditAuthReversal = 108,
		StandInPaymentInquiry = 109,
		StandInPaymentCrunch = 110,
		IslReversal = 111,
		IslFollowup = 112,
		DccRateLookup = 113,
		CheckAuthSearch = 201,
		AuthLookup = 202,
		AdjustTokenAmount = 205,
		VoidSearch = 211,
		EMsr = 203,
		EMsrTest = 204,
		MsrKeyExchange = 206,
		MsrManualAuth = 207,
		MsrOnlineToken = 208,
		Magick = 301,
		ImageGenerator = 401,
		QRChecksum = 402,
		CheckInit = 501,
		CheckLine = 502,
		CheckLoyalty = 503,
		CheckBarcode = 504,
		OpenCheck = 505,
		CloseCheck = 506,
		DiscountList = 551,
		DiscountApplied = 552,
		Bulk = 601,
		AsyncStart = 602,
		AsyncEnd = 603,
		RpcCall = 700,
		TagLookup = 800,
		Unsupported = 999,
		Dummy = -1,
		Unknown = -2
	}

	/// <summary>
	/// No member is 0, so default(PositouchDecision) matches none of these outcomes.
	/// </summary>
	public enum PositouchDecision
	{
		Approved = 250,
		Declined = 206,
		CommError = 207,
	}

	public enum PositouchTransType
	{
		Authorize = 4,
		Void = 9,
		Gratuity = 19,
		Credit = 8,
		PostAuth = 13,
		VoidCredit = 10,
		TipAdjust = 20,
		LoyaltyIncrement = 50,
		LoyaltyRedeem = 51,
		LoyaltyDecrement = 52,
		AtomicTransaction = 60,
		AtomicInquiry = 61,
		AtomicVoid = 62,
		IssueGiftCard = 80,
		IncrementGiftCard = 81,
		DebitRequest = 94
	}

	/// <summary>
	/// Numbering starts at 2, so 0 and 1 map to no media type.
	/// </summary>
	public enum PositouchMediaType
	{
		Amex = 2,
		Visa = 3,
		Mastercard = 4,
		Discover = 5,
		Other = 6,
		DinersClub = 7,
		JCB = 8,
		Debit = 9,
		Gift = 10,
		Loyalty = 20,
		AirMiles = 50,
		Disney = 60,
		Outback = 70,
		Unknown = 99
	}
}
