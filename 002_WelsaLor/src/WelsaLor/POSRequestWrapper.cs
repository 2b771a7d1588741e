/*
 * Turns a request type received from the POS into an internal request kind held in req, then maps
 * that kind to a payment mode, a transaction mode and a transaction type, and tests it against
 * flag masks. Either constructor sets req, and every other member only reads it. req has a public
 * setter, so all mappings follow its current value, not the one given at construction. Each
 * mapping method covers its own set of kinds and throws NotSupportedException for the rest, so
 * callers must ask only for mappings that apply to the kind. The Is and Requires properties treat
 * the kind's value as a set of bits and test it against group masks of the same enum.
 */
using System;
using MsrLib;

namespace WelsaLor
{
    public class POSRequestWrapper
    {

        /// <summary>
        /// The only state of the wrapper. If the first constructor gets a POSRequestType value its
        /// switch does not list, no case assigns it and it keeps default(POSInternalRequestType),
        /// the enum's zero value.
        /// </summary>
        public POSInternalRequestType req { get; set; }
        /// <summary>
        /// Maps each listed POS request type to the internal kind of the same name, with two
        /// exceptions: Sale and Debit both become Sale, and Internal becomes Special. The switch
        /// has no default branch, so an unlisted input neither throws nor logs; it leaves req at
        /// its default.
        /// </summary>
        public POSRequestWrapper(POSRequestType rt)
        {
            switch(rt)
            {
                case POSRequestType.Heartbeat:
                    {
                        req = POSInternalRequestType.Heartbeat;
                        break;
                    }
                case POSRequestType.Auth:
                    {
                        req = POSInternalRequestType.Auth;
                        break;
                    }
                case POSRequestType.Capture:
                    {
                        req = POSInternalRequestType.Capture;
                        break;
                    }
                case POSRequestType.Sale:
                // After this fold the wrapper cannot tell a Debit request from a Sale:
                // POSRequestType.Debit gives req Sale, and ToPaymentMode then returns Credit for
                // it.
                case POSRequestType.Debit:
                    {
                        req = POSInternalRequestType.Sale;
                        break;
                    }
                case POSRequestType.Refund:
                    {
                        req = POSInternalRequestType.Refund;
                        break;
                    }
                case POSRequestType.Void:
                    {
                        req = POSInternalRequestType.Void;
                        break;
                    }
                case POSRequestType.Cancel:
                    {
                        req = POSInternalRequestType.Cancel;
                        break;
                    }
                case POSRequestType.QueryRequest:
                    {
                        req = POSInternalRequestType.QueryRequest;
                        break;
                    }
                case POSRequestType.GoOffline:
                    {
                        req = POSInternalRequestType.GoOffline;
                        break;
                    }
                case POSRequestType.GoOnline:
                    {
                        req = POSInternalRequestType.GoOnline;
                        break;
                    }
                case POSRequestType.TruncateDatabase:
                    {
                        req = POSInternalRequestType.TruncateDatabase;
                        break;
                    }
                case POSRequestType.CreateToken:
                    {
                        req = POSInternalRequestType.CreateToken;
                        break;
                    }
                case POSRequestType.UpdateToken:
                    {
                        req = POSInternalRequestType.UpdateToken;
                        break;
                    }
                case POSRequestType.RefreshToken:
                    {
                        req = POSInternalRequestType.RefreshToken;
                        break;
                    }
                case POSRequestType.Followup:
                    {
                        req = POSInternalRequestType.Followup;
                        break;
                    }
                case POSRequestType.DccRateLookup:
                    {
                        req = POSInternalRequestType.DccRateLookup;
                        break;
                    }
                case POSRequestType.Signature:
                    {
                        req = POSInternalRequestType.Signature;
                        break;
                    }
                case POSRequestType.ForceDeviceUpdate:
                    {
                        req = POSInternalRequestType.ForceDeviceUpdate;
                        break;
                    }
                case POSRequestType.Internal:
                    {
                        // The only case whose target name differs from its source name.
                        req = POSInternalRequestType.Special;
                        break;
                    }
                case POSRequestType.ForceOfflineReplay:
                    {
                        req = POSInternalRequestType.ForceOfflineReplay;
                        break;
                    }
                case POSRequestType.FreewayFollowup:
                    {
                        req = POSInternalRequestType.FreewayFollowup;
                        break;
                    }
                case POSRequestType.CardRead:
                    {
                        req = POSInternalRequestType.CardRead;
                        break;
                    }
                case POSRequestType.Abort:
                    {
                        req = POSInternalRequestType.Abort;
                        break;
                    }
                case POSRequestType.GetReplayStatus:
                    {
                        req = POSInternalRequestType.GetReplayStatus;
                        break;
                    }
                case POSRequestType.EodSettlement:
                    {
                        req = POSInternalRequestType.EodSettlement;
                        break;
                    }
                case POSRequestType.Activate:
                    {
                        req = POSInternalRequestType.Activate;
                        break;
                    }
                case POSRequestType.Reload:
                    {
                        req = POSInternalRequestType.Reload;
                        break;
                    }
                case POSRequestType.Issue:
                    {
                        req = POSInternalRequestType.Issue;
                        break;
                    }
                case POSRequestType.Cashout:
                    {
                        req = POSInternalRequestType.Cashout;
                        break;
                    }
                case POSRequestType.Inquiry:
                    {
                        req = POSInternalRequestType.Inquiry;
                        break;
                    }
                case POSRequestType.Deactivate:
                    {
                        req = POSInternalRequestType.Deactivate;
                        break;
                    }
                case POSRequestType.Payment:
                    {
                        req = POSInternalRequestType.Payment;
                        break;
                    }
                case POSRequestType.NoShow:
                    {
                        req = POSInternalRequestType.NoShow;
                        break;
                    }
                case POSRequestType.DelayedCharges:
                    {
                        req = POSInternalRequestType.DelayedCharges;
                        break;
                    }
                case POSRequestType.SupportDeviceInfo:
                    {
                        req = POSInternalRequestType.SupportDeviceInfo;
                        break;
                    }
                case POSRequestType.SupportDeviceReset:
                    {
                        req = POSInternalRequestType.SupportDeviceReset;
                        break;
                    }
            }
        }

        /// <summary>
        /// Stores the kind as given, with no translation. This is how kinds the first constructor
        /// never produces, such as GetDcc, can reach the mapping methods.
        /// </summary>
        public POSRequestWrapper(POSInternalRequestType rt)
        {
            req = rt;
        }

        /// <summary>
        /// Covers fourteen kinds. Credit goes to Auth, Capture, Sale, NoShow, DelayedCharges,
        /// Cashout, Inquiry and Deactivate. Debit goes to Refund, Void, Activate, Reload, Issue and
        /// Payment. Any other kind throws, token, device and control kinds included, for example
        /// Heartbeat, CreateToken or CardRead.
        /// </summary>
        public PaymentMode ToPaymentMode()
        {
            switch(req)
            {
                case POSInternalRequestType.Auth:
                    {
                        return PaymentMode.Credit;
                    }
                case POSInternalRequestType.Capture:
                    {
                        return PaymentMode.Credit;
                    }
                case POSInternalRequestType.Sale:
                    {
                        return PaymentMode.Credit;
                    }
                // Refund and Void are grouped with Activate, Reload, Issue and Payment under
                // Debit, while Cashout, Inquiry and Deactivate stay under Credit. The split is by
                // kind only, not by amount or card data.
                case POSInternalRequestType.Refund:
                    {
                        return PaymentMode.Debit;
                    }
                case POSInternalRequestType.Void:
                    {
                        return PaymentMode.Debit;
                    }
                case POSInternalRequestType.NoShow:
                    {
                        return PaymentMode.Credit;
                    }
                case POSInternalRequestType.DelayedCharges:
                    {
                        return PaymentMode.Credit;
                    }
                case POSInternalRequestType.Activate:
                    {
                        return PaymentMode.Debit;
                    }
                case POSInternalRequestType.Reload:
                    {
                        return PaymentMode.Debit;
                    }
                case POSInternalRequestType.Issue:
                    {
                        return PaymentMode.Debit;
                    }
                case POSInternalRequestType.Cashout:
                    {
                        return PaymentMode.Credit;
                    }
                case POSInternalRequestType.Inquiry:
                    {
                        return PaymentMode.Credit;
                    }
                case POSInternalRequestType.Deactivate:
                    {
                        return PaymentMode.Credit;
                    }
                case POSInternalRequestType.Payment:
                    {
                        return PaymentMode.Debit;
                    }
                default:
                    {
                        // Thrown with no message, so a caller that logs the exception learns only
                        // that the kind was unsupported. Callers that accept arbitrary kinds
                        // should catch this or check the kind first.
                        throw new NotSupportedException();
                    }
            }
        }


        ///Transaction modes
        ///CaptureOnly: capture only
        ///AuthOnly: auth only so we do not charge right away
        ///SaleMode: for sale so we charge
        ///None: no special transaction mode
        public TransactionMode ToTransactionMode()
        {
            // Covers more kinds than ToPaymentMode. Auth and Inquiry give AuthOnly, Capture gives
            // CaptureOnly, and the charge kinds as well as Refund and Void give SaleMode. The
            // token kinds and the device or control kinds give None. Kinds not listed throw, among
            // them Heartbeat, Cancel, QueryRequest, GoOffline, GoOnline, TruncateDatabase,
            // Followup, FreewayFollowup, DccRateLookup, Special, ForceOfflineReplay,
            // GetReplayStatus and both SupportDevice kinds.
            switch (req)
            {
                case POSInternalRequestType.Auth:
                    {
                        return TransactionMode.AuthOnly;
                    }
                case POSInternalRequestType.Capture:
                    {
                        return TransactionMode.CaptureOnly;
                    }
                case POSInternalRequestType.Sale:
                    {
                        return TransactionMode.SaleMode;
                    }
                case POSInternalRequestType.NoShow:
                    {
                        return TransactionMode.SaleMode;
                    }
                case POSInternalRequestType.DelayedCharges:
                    {
                        return TransactionMode.SaleMode;
                    }
                case POSInternalRequestType.Cashout:
                    {
                        return TransactionMode.SaleMode;
                    }
                // Inquiry is the only kind besides Auth that maps to AuthOnly, so it never charges
                // under this mapping.
                case POSInternalRequestType.Inquiry:
                    {
                        return TransactionMode.AuthOnly;
                    }
                case POSInternalRequestType.Deactivate:
                    {
                        return TransactionMode.SaleMode;
                    }
                case POSInternalRequestType.Activate:
                    {
                        return TransactionMode.SaleMode;
                    }
                case POSInternalRequestType.Reload:
                    {
                        return TransactionMode.SaleMode;
                    }
                case POSInternalRequestType.Issue:
                    {
                        return TransactionMode.SaleMode;
                    }
                case POSInternalRequestType.Payment:
                    {
                        return TransactionMode.SaleMode;
                    }
                // Refund and Void get no mode of their own here. What sets them apart from a sale
                // comes from ToTransactionType, which returns Return and Void for them.
                case POSInternalRequestType.Refund:
                    {
                        return TransactionMode.SaleMode;
                    }
                case POSInternalRequestType.UpdateToken:
                    {
                        // UpdateToken, RefreshToken and CreateToken all map to None here, but in
                        // ToTransactionType only UpdateToken and CreateToken are listed, so
                        // RefreshToken throws there.
                        return TransactionMode.None;
                    }
                case POSInternalRequestType.RefreshToken:
                    {
                        return TransactionMode.None;
                    }
                case POSInternalRequestType.CreateToken:
                    {
                        return TransactionMode.None;
                    }
                case POSInternalRequestType.Void:
                    {
                        return TransactionMode.SaleMode;
                    }
                // GetDcc can be set only through the second constructor, since the first never
                // produces it.
                case POSInternalRequestType.GetDcc:
                    {
                        return TransactionMode.None;
                    }
                case POSInternalRequestType.Signature:
                    {
                        return TransactionMode.None;
                    }
                case POSInternalRequestType.ForceDeviceUpdate:
                    {
                        return TransactionMode.None;
                    }
                case POSInternalRequestType.CardRead:
                    {
                        return TransactionMode.None;
                    }
                case POSInternalRequestType.Abort:
                    {
                        return TransactionMode.None;
                    }
                // EodSettlement is handled here with None but is not listed in ToTransactionType,
                // so it throws there.
                case POSInternalRequestType.EodSettlement:
                    {
                        return TransactionMode.None;
                    }
                default:
                    {
                        throw new NotSupportedException();
                    }
            }
        }


        ///For FreewayJsonProcessRequestV2 and FreewayMsrLib.RB8Essentials.TransactionType
        ///Purchase: purchase for auth captures and sales
        ///Unknown: unknown request type
        ///Return: return or refunds
        ///Void: voidng
        public TransactionType ToTransactionType()
        {
            // Purchase covers CardRead, Auth, Sale, Capture, UpdateToken and CreateToken. So the
            // auth-versus-capture distinction lives only in ToTransactionMode, and the two results
            // are used together. The value-card kinds each map to a type of the same name, and the
            // remaining listed kinds map to Unknown, FollowUp or Support.
            switch (req)
            {
                case POSInternalRequestType.CardRead:
                    return TransactionType.Purchase;
                case POSInternalRequestType.Auth:
                    {
                        return TransactionType.Purchase; ;
                    }
                case POSInternalRequestType.Sale:
                    {
                        return TransactionType.Purchase;
                    }
                case POSInternalRequestType.UpdateToken:
                    {
                        return TransactionType.Purchase;
                    }
                case POSInternalRequestType.CreateToken:
                    {
                        return TransactionType.Purchase;
                    }
                case POSInternalRequestType.Capture:
                    {
                        return TransactionType.Purchase;
                    }
                case POSInternalRequestType.NoShow:
                    {
                        return TransactionType.NoShow;
                    }
                case POSInternalRequestType.DelayedCharges:
                    {
                        return TransactionType.DelayedCharges;
                    }
                case POSInternalRequestType.Refund:
                    {
                        return TransactionType.Return;
                    }
                case POSInternalRequestType.Void:
                    {
                        return TransactionType.Void;
                    }
                // GetDcc, Signature, ForceDeviceUpdate and Abort map to Unknown instead of
                // throwing. These four also return None from ToTransactionMode, so both mappings
                // succeed for them.
                case POSInternalRequestType.GetDcc:
                    {
                        return TransactionType.Unknown;
                    }
                case POSInternalRequestType.Signature:
                    {
                        return TransactionType.Unknown;
                    }
                case POSInternalRequestType.ForceDeviceUpdate:
                    {
                        return TransactionType.Unknown;
                    }
                case POSInternalRequestType.Abort:
                    {
                        return TransactionType.Unknown;
                    }
                // Only FreewayFollowup is handled. The plain Followup kind falls to the default
                // branch and throws, as it does in ToTransactionMode.
                case POSInternalRequestType.FreewayFollowup:
                    {
                        return TransactionType.FollowUp;
                    }
                case POSInternalRequestType.Activate:
                    {
                        return TransactionType.Activate;
                    }
                case POSInternalRequestType.Reload:
                    {
                        return TransactionType.Reload;
                    }
                case POSInternalRequestType.Issue:
                    {
                        return TransactionType.Issue;
                    }
                case POSInternalRequestType.Cashout:
                    {
                        return TransactionType.Cashout;
                    }
                case POSInternalRequestType.Inquiry:
                    {
                        return TransactionType.Inquiry;
                    }
                case POSInternalRequestType.Deactivate:
                    {
                        return TransactionType.Deactivate;
                    }
                case POSInternalRequestType.Payment:
                    {
                        return TransactionType.Payment;
                    }
                // Both support kinds share one type. They are listed in neither of the other two
                // mappings, so for them this is the only call that does not throw.
                case POSInternalRequestType.SupportDeviceInfo:
                case POSInternalRequestType.SupportDeviceReset:
                    {
                        return TransactionType.Support;
                    }
                default:
                    {
                        throw new NotSupportedException();
                    }
            }
        }


        /// <summary>
        /// Tests the bits of the Heartbeat member, not Special. Like every property below, it
        /// returns true only when all bits of the mask are set in req. For a mask made of bits 4
        /// and 2 and a req holding only bit 4, the AND gives 4, which differs from 6, so the result
        /// is false.
        /// </summary>
        public bool IsSpecialRequest
        {
            get { return (req & POSInternalRequestType.Heartbeat) == POSInternalRequestType.Heartbeat; }
        }


        /// <summary>
        /// AuthRequest is a mask, not a single kind. Whether one kind or several report true
        /// depends on how the enum assigns bits, not on the switch statements above.
        /// </summary>
        public bool IsAuthRequest
        {
            get { return (req & POSInternalRequestType.AuthRequest) == POSInternalRequestType.AuthRequest; }
        }

        /// <summary>
        /// Capture and CaptureRequest are separate members. This property tests the mask's bits and
        /// does not compare req for equality with the Capture kind.
        /// </summary>
        public bool IsCaptureRequest
        {
            get { return (req & POSInternalRequestType.CaptureRequest) == POSInternalRequestType.CaptureRequest; }
        }

        /// <summary>
        /// Independent of ToPaymentMode and ToTransactionType. A kind can pass this test while
        /// those methods throw for it, or the other way round, depending on the enum's bits.
        /// </summary>
        public bool IsRefundRequest
        {
            get { return (req & POSInternalRequestType.RefundRequest) == POSInternalRequestType.RefundRequest; }
        }

        /// <summary>
        /// Reports whether the kind carries the database group bits. The wrapper itself touches no
        /// storage.
        /// </summary>
        public bool IsDatabaseRequest
        {
            get { return (req & POSInternalRequestType.DatabaseRequest) == POSInternalRequestType.DatabaseRequest; }
        }

        /// <summary>
        /// This and the next three properties report which inputs the kind's value marks as needed.
        /// The wrapper holds no request fields, so any check that those inputs are present must
        /// happen in the caller.
        /// </summary>
        public bool IsRequiresRid
        {
            get { return (req & POSInternalRequestType.RequiresRid) == POSInternalRequestType.RequiresRid; }
        }

        public bool IsRequiresCardNumber
        {
            get { return (req & POSInternalRequestType.RequiresCardNumber) == POSInternalRequestType.RequiresCardNumber; }
        }

        public bool IsRequiresTokenType
        {
            get { return (req & POSInternalRequestType.RequiresTokenType) == POSInternalRequestType.RequiresTokenType; }
        }

        /// <summary>
        /// Like the other masks, this may span several bits, and all of them must be present in req
        /// for a true result.
        /// </summary>
        public bool IsRequiresInitialRequestFields
        {
            get { return (req & POSInternalRequestType.RequiresInitialRequestFields) == POSInternalRequestType.RequiresInitialRequestFields; }
        }

        /// <summary>
        /// NotAllowedOffline and AlwaysAcceptOffline test different masks independently. Nothing
        /// here stops both from being true, or both false, for one kind; that depends only on the
        /// enum's values.
        /// </summary>
        public bool NotAllowedOffline
        {
            get { return (req & POSInternalRequestType.NotAllowedOffline) == POSInternalRequestType.NotAllowedOffline; }
        }

        public bool AlwaysAcceptOffline
        {
            // The enum member is spelled AlwayAcceptOffline while the property is
            // AlwaysAcceptOffline. A search for one name will not find the other.
            get { return (req & POSInternalRequestType.AlwayAcceptOffline) == POSInternalRequestType.AlwayAcceptOffline; }
        }

        /// <summary>
        /// FreewayFollowupRequest is a mask distinct from the FreewayFollowup kind. A kind counts
        /// as a follow-up here only if its value includes all of the mask's bits.
        /// </summary>
        public bool IsFreewayFollowupRequest
        {
            get { return (req & POSInternalRequestType.FreewayFollowupRequest) == POSInternalRequestType.FreewayFollowupRequest; }
        }

    }
}
