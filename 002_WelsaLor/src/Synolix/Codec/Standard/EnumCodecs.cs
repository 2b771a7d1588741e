/*
 * Shared read-only tables, built with collection initializers on EnumCodec, that pair each member
 * of several enums with the string used for it on the wire. Each table is independent, so one code
 * can mean different things in different tables: "C" is Company in CheckTypeCodec and Cashout in
 * TransactionTypeCodec. Other codecs refer to these fields when they register a field, as
 * POSResponseCodec does with SignatureFormatTypeCodec.
 */
using System ;

namespace Synolix.Codec.Standard
{
	public static class EnumCodecs
	{
		/// <summary>
		/// Codes are lower-case forms of the member names, so MOTO becomes "moto". Each listed
		/// member has exactly one entry.
		/// </summary>
		public static readonly EnumCodec<WelsaLor.CommerceType> CommerceTypeCodec =
			new EnumCodec<WelsaLor.CommerceType>() {
				{WelsaLor.CommerceType.MOTO, "moto"},
				{WelsaLor.CommerceType.Internet, "internet" },
				{WelsaLor.CommerceType.Retail, "retail"},
				{WelsaLor.CommerceType.Recurring, "recurring"},
				{WelsaLor.CommerceType.Reauthorize, "reauthorize"},
                {WelsaLor.CommerceType.Unscheduled, "unscheduled"},
			};

        /// <summary>
        /// Single-letter codes that do not all match the member names: Cash is "M", Payroll is "S"
        /// and Travelers is "X".
        /// </summary>
        public static readonly EnumCodec<WelsaLor.CheckType> CheckTypeCodec =
            new EnumCodec<WelsaLor.CheckType>()
            {
                 {WelsaLor.CheckType.Cash, "M"},
                 {WelsaLor.CheckType.Company, "C"},
                 {WelsaLor.CheckType.Government, "G"},
                 {WelsaLor.CheckType.Payroll, "S"},
                 {WelsaLor.CheckType.Personal, "P"},
                 {WelsaLor.CheckType.Travelers, "X"}
            };
        /// <summary>
        /// Single letters, with RequestId coded "R" and Unknown coded "U".
        /// </summary>
        public static readonly EnumCodec<WelsaLor.PaymentDataSource> PaymentDataSourceCodec =
			new EnumCodec<WelsaLor.PaymentDataSource>() {
				{WelsaLor.PaymentDataSource.Unknown, "U" },
				{WelsaLor.PaymentDataSource.Card, "C" },
				{WelsaLor.PaymentDataSource.RequestId, "R" },
			};

		/// <summary>
		/// Single letters, where PosStored uses "P" and Forced uses "F".
		/// </summary>
		public static readonly EnumCodec<WelsaLor.PosRequestSafMode> PosRequestSafModeCodec =
			new EnumCodec<WelsaLor.PosRequestSafMode>() {
				{WelsaLor.PosRequestSafMode.Yes, "Y"},
				{WelsaLor.PosRequestSafMode.No, "N"},
				{WelsaLor.PosRequestSafMode.Forced, "F"},
				{WelsaLor.PosRequestSafMode.PosStored, "P"},
			};

		/// <summary>
		/// Each code is spelled exactly like its member name, case included. Renaming a member in
		/// the enum does not change the wire text unless the string here is edited as well.
		/// </summary>
		public static readonly EnumCodec<WelsaLor.POSRequestType> POSRequestTypeCodec =
			new EnumCodec<WelsaLor.POSRequestType>() {
				{WelsaLor.POSRequestType.Heartbeat, "Heartbeat"},
				{WelsaLor.POSRequestType.Auth, "Auth"},
				{WelsaLor.POSRequestType.Capture, "Capture"},
				{WelsaLor.POSRequestType.Sale, "Sale"},
				{WelsaLor.POSRequestType.Refund, "Refund"},
				{WelsaLor.POSRequestType.Void, "Void"},
				{WelsaLor.POSRequestType.Cancel, "Cancel"},
				{WelsaLor.POSRequestType.QueryRequest, "QueryRequest"},
				{WelsaLor.POSRequestType.GoOffline, "GoOffline"},
				{WelsaLor.POSRequestType.GoOnline, "GoOnline"},
				{WelsaLor.POSRequestType.TruncateDatabase, "TruncateDatabase"},
				{WelsaLor.POSRequestType.CreateToken, "CreateToken"},
				{WelsaLor.POSRequestType.UpdateToken, "UpdateToken"},
				{WelsaLor.POSRequestType.EodSettlement, "EodSettlement"},
				{WelsaLor.POSRequestType.Followup, "Followup"},
				{WelsaLor.POSRequestType.DccRateLookup, "DccRateLookup"},
				{WelsaLor.POSRequestType.Signature, "Signature"},
				{WelsaLor.POSRequestType.ForceDeviceUpdate, "ForceDeviceUpdate"},
				{WelsaLor.POSRequestType.ForceOfflineReplay, "ForceOfflineReplay"},
				{WelsaLor.POSRequestType.FreewayFollowup, "FreewayFollowup"},
				{WelsaLor.POSRequestType.CardRead, "CardRead"},
				{WelsaLor.POSRequestType.Abort, "Abort"},
				{WelsaLor.POSRequestType.GetReplayStatus, "GetReplayStatus"},
				{WelsaLor.POSRequestType.RefreshToken, "RefreshToken"},
                {WelsaLor.POSRequestType.Activate, "Activate"},
                {WelsaLor.POSRequestType.Reload, "Reload"},
                {WelsaLor.POSRequestType.Issue, "Issue"},
                {WelsaLor.POSRequestType.Cashout, "Cashout"},
                {WelsaLor.POSRequestType.Inquiry, "Inquiry"},
                {WelsaLor.POSRequestType.Deactivate, "Deactivate"},
                { WelsaLor.POSRequestType.Payment, "Payment" }
			};

        /// <summary>
        /// Codes are the member names unchanged and all lower case, including "none" and
        /// "suppressed".
        /// </summary>
        public static readonly EnumCodec<WelsaLor.SignatureFormatType> SignatureFormatTypeCodec =
            new EnumCodec<WelsaLor.SignatureFormatType>() {
                {WelsaLor.SignatureFormatType.none, "none"},
                {WelsaLor.SignatureFormatType.sde308200, "sde308200"},
                {WelsaLor.SignatureFormatType.scd1, "scd1"},
                {WelsaLor.SignatureFormatType.png, "png"},
                {WelsaLor.SignatureFormatType.oldpoints, "oldpoints"},
                {WelsaLor.SignatureFormatType.sigbin2, "sigbin2"},
                {WelsaLor.SignatureFormatType.suppressed, "suppressed"}
            };

		/// <summary>
		/// SaleMode is "S" and None is "N"; these letters have no tie to the same letters in
		/// TransactionTypeCodec.
		/// </summary>
		public static readonly EnumCodec<WelsaLor.TransactionMode> TransactionModeCodec =
			new EnumCodec<WelsaLor.TransactionMode>() {
				{WelsaLor.TransactionMode.AuthOnly, "A"},
				{WelsaLor.TransactionMode.CaptureOnly, "C"},
				{WelsaLor.TransactionMode.SaleMode, "S"},
				{WelsaLor.TransactionMode.None, "N"},
			};

		/// <summary>
		/// Letters are not always initials: FollowUp is "W", Reload "L", Inquiry "Q", Payment "Y",
		/// Support "M" and DelayedCharges "E".
		/// </summary>
		public static readonly EnumCodec<WelsaLor.TransactionType> TransactionTypeCodec =
			new EnumCodec<WelsaLor.TransactionType>() {
                {WelsaLor.TransactionType.Unknown, "U"},
                {WelsaLor.TransactionType.Purchase, "P","S"},
                {WelsaLor.TransactionType.Return, "R"},
				{WelsaLor.TransactionType.Void, "V"},
				{WelsaLor.TransactionType.FullVoid, "F"},
				{WelsaLor.TransactionType.FollowUp, "W"},
                {WelsaLor.TransactionType.Activate,"A"},
                {WelsaLor.TransactionType.Reload,"L"},
                {WelsaLor.TransactionType.Issue,"I"},
                {WelsaLor.TransactionType.Cashout,"C"},
                {WelsaLor.TransactionType.Inquiry,"Q"},
                {WelsaLor.TransactionType.Deactivate,"D"},
                {WelsaLor.TransactionType.Payment, "Y"},
                {WelsaLor.TransactionType.Support, "M"},
                {WelsaLor.TransactionType.NoShow, "N"},
                {WelsaLor.TransactionType.DelayedCharges, "E"},
			} ;
	}
}
