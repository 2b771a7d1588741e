using System.Globalization;
using Freeway.Clients.SoapWebReference;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.PoiDrivers;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace WelsaLor
{
    /// <summary>
    /// The payment processor of a step-by-step payment: the POSRequest template of beginPayment
    /// gives the transaction, the card comes from the device, and the gateway is reached through
    /// FigaroFreewayDispatcher. The results are handed back as POSResponse objects, so receipts are
    /// built from the template and the reply.
    /// </summary>
    public class PosRequestPaymentProcessor : AlsaNiaProcessor
    {
        private readonly POSRequest _posRequest;
        private readonly IMsrLogger _logger;
        private readonly FigaroFreewayDispatcher _dispatcher;

        private TransactionRequest _lastRequest;
        private PaymentProcessorResponseData _finalAuthorizationResult;
        private string _lastTransactionId;
        private bool _didTransaction;
        private string _followupSignature;
        private string _followupChipData;

        public PosRequestPaymentProcessor(POSRequest posRequest, string alternateServerUrlKey, IMsrLogger logger)
        {
            _posRequest = posRequest;
            _logger = logger;
            RequestType = posRequest.RequestType;
            _dispatcher = new FigaroFreewayDispatcher(new ConfigHelper(new AppSettingsConfigProvider()), null,
                logger as ILoggerInterface ?? new MsrLoggerToFigaroLogger(logger), null, alternateServerUrlKey);
        }

        public bool SafEnabled { get; set; }
        public string ReceiptEol { get; set; }
        public ReceiptDataFormat ReceiptFormat { get; set; }
        public int? ReceiptMargin { get; set; }
        public int? ReceiptWidth { get; set; }
        public POSRequestType RequestType { get; set; }
        public SignatureFormatType SignatureFormat { get; set; }

        #region AlsaNiaProcessor implementation

        public PaymentProcessorResponseData FinalAuthorizationResult
        {
            get { return _finalAuthorizationResult; }
        }

        public bool DidTransaction
        {
            get { return _didTransaction; }
        }

        public string LastTransactionId
        {
            get { return _lastTransactionId; }
        }

        public bool HasCredentialsForKeyExchange
        {
            get { return !string.IsNullOrEmpty(_posRequest.StoreId) && !string.IsNullOrEmpty(_posRequest.TerminalId); }
        }

        public PaymentProcessorResponseData Authorize(PaymentStateData psd, CardSwipeEvents e, bool allowSaf, bool forceOffline)
        {
            TransactionRequest treq = CreateTransactionRequest(GetTransactionType(RequestType));
            treq.DisableSAF = !(allowSaf && SafEnabled);

            _didTransaction = true;
            FigaroAuthorizeResponseData ard = _dispatcher.AuthorizePayment(treq, psd, e, !forceOffline);
            _lastRequest = treq;
            _finalAuthorizationResult = ToPaymentProcessorResponseData(ard, treq);
            return _finalAuthorizationResult;
        }

        public PaymentProcessorResponseData ApproveOffline(PaymentReferralResult referralResult, bool forceOffline)
        {
            return ApproveWithReferral(referralResult, AuthorizationStatus.OfflineApproval);
        }

        public PaymentProcessorResponseData PosStoreApproveOffline(PaymentReferralResult referralResult, bool useEmvChipApproval)
        {
            return ApproveWithReferral(referralResult, useEmvChipApproval ? AuthorizationStatus.OfflineChipApproval : AuthorizationStatus.OfflineApproval);
        }

        /// <summary>
        /// Voids the transaction this processor authorized (as a POS Void of its request id) and
        /// answers with the decision and error given. A declined authorization has nothing to
        /// reverse: its decline stays the answer. With none authorized null is returned.
        /// </summary>
        public PaymentProcessorResponseData Abort(string reversalReasonCode, string decisionCode, string errorCode, string errorMessage)
        {
            if (_finalAuthorizationResult != null && !_finalAuthorizationResult.IsApproved)
            {
                return _finalAuthorizationResult;
            }
            if (string.IsNullOrEmpty(_lastTransactionId))
            {
                return null;
            }

            _logger.LogMessage(MsrLogLevel.Info, "Reversing {0}: reason {1}, decision {2}, error {3} {4}", _lastTransactionId, reversalReasonCode, decisionCode, errorCode, errorMessage);
            TransactionRequest treq = CreateTransactionRequest(TransactionType.Void);
            treq.IsRefund = true;
            treq.RequestId = _lastTransactionId;
            _dispatcher.AuthorizePayment(treq, true);
            return new PaymentProcessorResponseData
            {
                IsApproved = false,
                ResponseObject = ToPosResponse(new TransactionResponse { RequestId = _lastTransactionId, Decision = decisionCode, ErrorCode = errorCode, Message = errorMessage })
            };
        }

        public void Followup()
        {
            if (string.IsNullOrEmpty(_lastTransactionId) || (_followupSignature == null && _followupChipData == null))
            {
                return;
            }

            TransactionRequest treq = CreateTransactionRequest(TransactionType.FollowUp);
            treq.RequestId = _lastTransactionId;
            treq.SigData = _followupSignature;
            treq.ChipData = _followupChipData;
            _dispatcher.PerformFollowupRequest(treq, false);
        }

        public void UpdateFollowupSigCap(string signature)
        {
            _followupSignature = signature;
        }

        public void UpdateFollowupMsrResults(MsrOperationEventArgs e, bool supportsOfflineChipApproval)
        {
            if (e?.ChipData != null)
            {
                _followupChipData = System.Convert.ToBase64String(e.ChipData.Serialize());
            }
        }

        public void UpdateOfflineChipData(CardSwipeEvents e)
        {
            if (_lastRequest != null)
            {
                _lastRequest.ChipData = e.CardDataBlock[CardDataField.emvData];
            }
        }

        public PaymentProcessorResponseData KeyExchange(PaymentStateData psd, CardSwipeEvents e)
        {
            TransactionRequest treq = CreateTransactionRequest(TransactionType.Support);
            FigaroAuthorizeResponseData ard = _dispatcher.AuthorizePayment(treq, psd, e, true);
            return ToPaymentProcessorResponseData(ard, treq);
        }

        public DccRateResponseData GetDccRate(PaymentStateData psd, CardSwipeEvents e)
        {
            // The rate is asked for in a dccService request of its own, on the card's BIN and the
            // amount (the flow engine turns the template's UseDCC off when the device offers DCC).
            TransactionRequest treq = CreateTransactionRequest(GetTransactionType(RequestType));
            decimal amount = e.TransactionAmount ?? treq.TransactionAmount;
            ReplyMessage reply = _dispatcher.RunFreewayRequest(new RequestMessage
            {
                clientId = treq.ClientId,
                storeId = treq.StoreId,
                terminalId = treq.TerminalId,
                dccService = new DccService
                {
                    run = "true",
                    amount = amount.ToString($"F{ CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits }", CultureInfo.InvariantCulture),
                    bin = psd.MaskedCardNumber.Substring(0, 6),
                },
                pos = new Pos { encMode = e.EncMode, trackKsn = e.TrackKsn, msrType = e.MsrType, track2e = e.Track2e },
            }, true);
            return new DccRateResponseData(amount, reply);
        }

        #endregion

        private PaymentProcessorResponseData ApproveWithReferral(PaymentReferralResult referralResult, AuthorizationStatus status)
        {
            var hrd = new HostResponseData
            {
                ApprovalCode = referralResult?.ApprovalCode,
                ApprovedAmount = referralResult?.ApprovedAmount ?? 0m,
                AuthorizationResult = status
            };
            _finalAuthorizationResult = new PaymentProcessorResponseData
            {
                IsApproved = true,
                HostResponseData = hrd,
                ResponseObject = new POSResponse
                {
                    Decision = "A",
                    ApprovalCode = hrd.ApprovalCode,
                    ApprovedAmount = hrd.ApprovedAmount,
                    MerchantReferenceCode = _posRequest.MerchantReferenceCode
                }
            };
            return _finalAuthorizationResult;
        }

        private PaymentProcessorResponseData ToPaymentProcessorResponseData(FigaroAuthorizeResponseData ard, TransactionRequest treq)
        {
            TransactionResponse trsp = _dispatcher.TransactionResponseFromAuthorizeResponseData(ard, treq.CardType);
            if (!string.IsNullOrEmpty(trsp.RequestId))
            {
                _lastTransactionId = trsp.RequestId;
            }

            return new PaymentProcessorResponseData
            {
                IsApproved = ard.HostResponseData != null && ard.HostResponseData.IsApproved,
                HostResponseData = ard.HostResponseData,
                ResponseObject = ToPosResponse(trsp)
            };
        }

        private POSResponse ToPosResponse(TransactionResponse trsp)
        {
            return new POSResponse
            {
                LaneId = _posRequest.LaneId,
                RequestGuid = _posRequest.RequestGuid,
                TransactionId = trsp.RequestId,
                RequestId = trsp.RequestId,
                Decision = trsp.Decision,
                ErrorCode = trsp.ErrorCode,
                ApprovalCode = trsp.ApprovalCode,
                ApprovalDate = trsp.ApprovalDate,
                ApprovedAmount = trsp.ApprovedAmount,
                AccountBalance = trsp.AccountBalance,
                MaskedCardNumber = trsp.MaskedCardNumber,
                Token = trsp.Token,
                TokenExpiration = trsp.TokenExpiration,
                ExpiryDate = trsp.ExpiryDate,
                EmvTagData = trsp.ChipData,
                MerchantReferenceCode = _posRequest.MerchantReferenceCode,
                ExchangeRate = trsp.ExchangeRate,
                ForeignAmount = trsp.ForeignAmount,
                ForeignCurrency = trsp.ForeignCurrency,
                ForeignCurrencyAlpha = trsp.ForeignCurrencyAlpha,
                ForeignCurrencyScale = trsp.ForeignCurrencyScale,
                Margin = trsp.Margin,
                DCCAccepted = trsp.DccElected,
                SignatureFormat = SignatureFormat,
            };
        }

        private static TransactionType GetTransactionType(POSRequestType requestType)
        {
            return requestType == POSRequestType.Refund ? TransactionType.Return : TransactionType.Purchase;
        }

        /// <summary>
        /// The template's fields, copied for the gateway; the card itself comes from the device.
        /// </summary>
        private TransactionRequest CreateTransactionRequest(TransactionType transactionType)
        {
            POSRequest p = _posRequest;
            return new TransactionRequest
            {
                LaneId = p.LaneId,
                StoreId = p.StoreId,
                TerminalId = p.TerminalId,
                CustomerId = p.CustomerId,
                ClerkId = p.ClerkId,
                MerchantReferenceCode = p.MerchantReferenceCode,
                InvoiceNumber = p.InvoiceNumber,
                InvoiceDate = p.InvoiceDate,
                PaymentDate = p.PaymentDate,
                TransactionAmount = p.ChargeAmount ?? 0m,
                Currency = p.Currency,
                AllowPartial = p.AllowPartial,
                TaxAmount = p.TaxAmount,
                TipAmount = p.TipAmount,
                HSTAmount = p.HSTAmount,
                GSTAmount = p.GSTAmount,
                PSTAmount = p.PSTAmount,
                QSTAmount = p.QSTAmount,
                CustomerPONumber = p.CustomerPONumber,
                CustomerPODate = p.CustomerPODate,
                CustomerCode = p.CustomerCode,
                CardType = p.CardType,
                ClientEnvironment = p.ClientEnvironment,
                IndustryDataType = p.IndustryType,
                FolioNumber = p.Hotel_FolioNumber,
                CheckinDate = p.Hotel_CheckInDate,
                CheckoutDate = p.Hotel_CheckOutDate,
                RoomRate = p.Hotel_RoomRate,
                RoomTax = p.Hotel_RoomTax,
                TransactionType = transactionType,
                TransactionMode = RequestType == POSRequestType.Auth ? TransactionMode.AuthOnly : TransactionMode.SaleMode,
                PromptForDcc = "Y".Equals(p.UseDCC, System.StringComparison.OrdinalIgnoreCase),
            };
        }
    }
}
