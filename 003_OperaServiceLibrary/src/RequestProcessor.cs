using System;
using System.Data;
using System.Globalization;
using Hermes;
using MsrLib.Logging;
using OperaServiceLibrary.Offline;
using OperaServiceLibrary.ReceiptData;
using PellaRen.StoreAndForwardComponent;
using WelsaLor;
using WelsaLor.Offline;
using WelsaLor.ReceiptData;
using WelsaLor.Util;
using WelsaLor.Utilities;
using static OperaServiceLibrary.Data.Database;

namespace OperaServiceLibrary
{
	/// <summary>
	/// The payment engine behind every listener. One POSRequest is run per call: internal and
	/// database requests are answered here, payment requests are recorded in the FCC database,
	/// sent to the gateway through the Freeway dispatcher, approved or declined offline by the
	/// store-and-forward rules when the gateway cannot be reached, and turned into a POSResponse.
	/// The statics are set once by OperaService and shared by every request.
	/// </summary>
	public class RequestProcessor
	{
		internal static Logger logger;
		internal static DeviceServiceAssetManagementClient amaClient;
		internal static WelsaLor.SynolixConn.SynolixConnectionManager connMgr;

		/// <summary>
		/// Rows older than this many days are deleted by the daily purge request.
		/// </summary>
		private static readonly int PurgeDays = ConfigurationManagerEx.GetIntSetting("databasePurgeDays", 90);

		/// <summary>
		/// How long a POI agent may take over a card sale (reading the card and the authorization), in ms.
		/// </summary>
		private static readonly int PoiAgentTimeout = ConfigurationManagerEx.GetIntSetting("clientTimeout", 300000);

		/// <summary>
		/// Set by a GoOffline request and cleared by GoOnline: while set, every payment request is
		/// sent with ForceOffline, so it follows the offline rules.
		/// </summary>
		private static volatile bool forceOffline;

		private readonly HttpRequestContext _context;

		public RequestProcessor(HttpRequestContext context)
		{
			_context = context;
		}

		/// <summary>
		/// Runs one request. With an internal request type the request is run as that type, else as
		/// its POSRequestType. Errors never leave this method: they come back as an "E" response
		/// with the error code of the exception.
		/// </summary>
		public POSResponse RunRequest(POSRequest preq, HttpRequestContext ctx, POSInternalRequestType? internalRequestType)
		{
			ctx = ctx ?? _context;
			var rsi = new RequestStateInfo { preq = preq ?? new POSRequest() };
			rsi.rw = internalRequestType.HasValue ? new POSRequestWrapper(internalRequestType.Value) : new POSRequestWrapper(rsi.preq.RequestType);
			// A context without its own entry (internal callers) gets one that is emitted here.
			var ownEntry = ctx?.entry == null;
			rsi.entry = ctx?.entry ?? new LogEntry(ctx?.Title ?? "Transaction", "LogEntry");
			try
			{
				rsi.entry.AddAttribute("requestType", rsi.rw.req.ToString());
				if (rsi.rw.IsDatabaseRequest || IsInternalRequest(rsi.rw.req))
				{
					RunInternalRequest(rsi);
				}
				else
				{
					RunPaymentRequest(rsi);
				}
				return Error.Response(rsi.prsp);
			}
			catch (Exception ex)
			{
				rsi.ex = ex;
				rsi.entry.LogMessage(ex);
				var prsp = Error.Response(ex);
				prsp.TransactionId = rsi.prsp.TransactionId;
				prsp.MerchantReferenceCode = rsi.preq.MerchantReferenceCode;
				return prsp;
			}
			finally
			{
				if (ownEntry)
				{
					logger?.EndMessage(rsi.entry);
				}
			}
		}

		/// <summary>
		/// The requests answered by this server itself, without the gateway.
		/// </summary>
		private static bool IsInternalRequest(POSInternalRequestType req)
		{
			switch (req)
			{
				case POSInternalRequestType.Heartbeat:
				case POSInternalRequestType.GoOffline:
				case POSInternalRequestType.GoOnline:
				case POSInternalRequestType.ReplayOffline:
				case POSInternalRequestType.ReplayOfflineDeclines:
				case POSInternalRequestType.ForceOfflineReplay:
				case POSInternalRequestType.DatabasePurge:
				case POSInternalRequestType.TruncateDatabase:
					return true;
				default:
					return false;
			}
		}

		private static void Approve(RequestStateInfo rsi, string message)
		{
			rsi.prsp.Decision = "A";
			rsi.prsp.ErrorCode = (string)ErrorCode.Approved;
			rsi.prsp.Message = message;
		}

		private void RunInternalRequest(RequestStateInfo rsi)
		{
			DataRow row;
			switch (rsi.rw.req)
			{
				case POSInternalRequestType.Heartbeat:
					Approve(rsi, "Heartbeat");
					break;
				case POSInternalRequestType.GoOffline:
				case POSInternalRequestType.GoOnline:
					forceOffline = rsi.rw.req == POSInternalRequestType.GoOffline;
					FCCOfflineTrackerTool.SetOverrideOfflineStatus(forceOffline, logger);
					Approve(rsi, forceOffline ? "Offline" : "Online");
					break;
				case POSInternalRequestType.ReplayOffline:
				case POSInternalRequestType.ReplayOfflineDeclines:
				case POSInternalRequestType.ForceOfflineReplay:
					var daemon = SfcDaemon<OfflineData, OfflineData>.Instance;
					if (daemon == null)
					{
						throw new FigaroException(ErrorCode.InternalError, "Store and forward is not running");
					}
					daemon.ForceReplay();
					Approve(rsi, "Replay started");
					break;
				case POSInternalRequestType.DatabasePurge:
					var deleteDate = DateTime.UtcNow.AddDays(-PurgeDays);
					FccDatabase.DeleteBeforeDate(deleteDate);
					OpiDatabase.DeleteBeforeDate(deleteDate);
					PosiTouchDatabase.DeleteBeforeDate(deleteDate);
					OfflineDatabase.PerformMaintenance();
					rsi.entry.AddAttribute("purgeBefore", deleteDate);
					Approve(rsi, "Purged");
					break;
				case POSInternalRequestType.TruncateDatabase:
					FccDatabase.Truncate();
					OpiDatabase.Truncate();
					PosiTouchDatabase.Truncate();
					OfflineDatabase.Truncate();
					Approve(rsi, "Truncated");
					break;
				case POSInternalRequestType.GetRequestInfoByTransactionId:
					row = FccDatabase.GetRequestInfoByTransactionId(GetId(rsi.preq.TransactionId));
					GetRequestInfo(row ?? throw new FigaroException(ErrorCode.TransactionIdNotFound, $"Trans ID {rsi.preq.TransactionId} not found in the Request DB"), rsi, false);
					break;
				case POSInternalRequestType.GetRequestInfoByFccRequestId:
					row = FccDatabase.GetRequestInfoByWppRequestId(GetId(rsi.preq.RequestId));
					GetRequestInfo(row ?? throw new FigaroException(ErrorCode.TransactionIdNotFound, $"Request {rsi.preq.RequestId} not found in the Request DB"), rsi, false);
					break;
				case POSInternalRequestType.GetRequestInfoByRequestId:
					row = FccDatabase.GetRequestInfoByRequestId(rsi.preq.RequestId);
					GetRequestInfo(row ?? throw new FigaroException(ErrorCode.TransactionIdNotFound, $"Request {rsi.preq.RequestId} not found in the Request DB"), rsi, false);
					break;
				case POSInternalRequestType.GetTransactionInfoByRequestId:
					row = FccDatabase.GetTransactionInfoByRequestId(rsi.preq.RequestId);
					GetRequestInfo(row ?? throw new FigaroException(ErrorCode.TransactionIdNotFound, $"Request {rsi.preq.RequestId} not found in the Request DB"), rsi, false);
					break;
				case POSInternalRequestType.GetRequestInfoByMerchantReferenceCode:
					row = FccDatabase.GetRequestInfoByMerchantReferenceCode(rsi.preq.MerchantReferenceCode);
					GetRequestInfo(row ?? throw new FigaroException(ErrorCode.TransactionIdNotFound, $"Reference {rsi.preq.MerchantReferenceCode} not found in the Request DB"), rsi, false);
					break;
				case POSInternalRequestType.GetAllMatchingUserData:
					// The request ids of the matching approved requests, one per line.
					var table = FccDatabase.GetMatchingUserData(rsi.preq.UserData);
					var ids = new System.Text.StringBuilder();
					foreach (DataRow r in table.Rows)
					{
						ids.AppendLine(Convert.ToString(r["requestId"], CultureInfo.InvariantCulture));
					}
					Approve(rsi, ids.ToString());
					rsi.prsp.UserData = rsi.preq.UserData;
					break;
				case POSInternalRequestType.AddRequestToDatabase:
					long wppRequestId;
					row = FccDatabase.AddRequestAndGetByRequestId(rsi.preq.RequestId, rsi.preq.MerchantReferenceCode, out wppRequestId);
					if (row != null)
					{
						GetRequestInfo(row, rsi, false);
					}
					Approve(rsi, wppRequestId.ToString(CultureInfo.InvariantCulture));
					break;
				default:
					throw new FigaroException(ErrorCode.UnsupportedOperaMessage, rsi.rw.req.ToString());
			}
		}

		/// <summary>
		/// A payment request: record it, authorize it (online, else offline), void a replaced
		/// authorization, answer, and void the result again when the POS gave up on it meanwhile.
		/// </summary>
		private void RunPaymentRequest(RequestStateInfo rsi)
		{
			var preq = rsi.preq;
			long wppRequestId = 0;

			if (rsi.rw.IsRequiresRid && string.IsNullOrEmpty(preq.RequestId) && string.IsNullOrEmpty(preq.TransactionId))
			{
				throw new FigaroException(ErrorCode.TransactionIdNotFound, "A RequestId or TransactionId is required for " + rsi.rw.req);
			}

			if (!string.IsNullOrEmpty(preq.TransactionId))
			{
				// A follow-on to a transaction of this server.
				var row = FccDatabase.AddRequestAndGetByTransactionId(GetId(preq.TransactionId), preq.MerchantReferenceCode, out wppRequestId);
				GetRequestInfo(row ?? throw new FigaroException(ErrorCode.TransactionIdNotFound, $"Trans ID {preq.TransactionId} not found in the Request DB"), rsi, true);
			}
			else if (!string.IsNullOrEmpty(preq.RequestId))
			{
				// A follow-on by gateway request id; it may belong to no transaction of this server.
				var row = FccDatabase.AddRequestAndGetByRequestId(preq.RequestId, preq.MerchantReferenceCode, out wppRequestId);
				if (row != null)
				{
					GetRequestInfo(row, rsi, true);
				}
			}
			else if (rsi.rw.req == POSInternalRequestType.Void && !string.IsNullOrEmpty(preq.MerchantReferenceCode))
			{
				// A timeout reversal: the POS lost the answer to a request and voids it by its
				// reference. A request still in progress is marked and voids itself when it ends.
				var row = FccDatabase.GetRequestInfoByMerchantReferenceCodeAndSetTor(preq.MerchantReferenceCode);
				if (row == null)
				{
					Approve(rsi, "Reversal queued");
					rsi.prsp.MerchantReferenceCode = preq.MerchantReferenceCode;
					return;
				}
				GetRequestInfo(row, rsi, true);
			}
			else
			{
				if (IsDuplicate(rsi))
				{
					return;
				}
				rsi.isInitialRequest = true;
				long transactionId;
				FccDatabase.AddTransaction(rsi, out transactionId, out wppRequestId);
				rsi.prsp.TransactionId = transactionId.ToString(CultureInfo.InvariantCulture);
			}
			rsi.fccRequestId = wppRequestId.ToString(CultureInfo.InvariantCulture);
			rsi.entry.AddAttribute("transactionId", rsi.prsp.TransactionId);

			rsi.cn = new CardNumber(preq);
			rsi.cardData = preq.CardDataBlockString;
			rsi.isVerbalAuth = !string.IsNullOrEmpty(preq.VerbalAuthCode);
			rsi.treq = MakeTransactionRequest(rsi);

			var dispatcher = new FigaroFreewayDispatcher(new ConfigHelper(new BasicConfigProvider()), amaClient, logger, rsi.entry);
			var agent = preq.IsFreewayRequest ? null : connMgr?.GetConnection(preq.WorkstationId, 0);
			if (agent != null)
			{
				rsi.trsp = AuthorizeOnPoiAgent(rsi, agent);
			}
			else if (rsi.rw.IsFreewayFollowupRequest)
			{
				rsi.isFreewayRequest = true;
				rsi.trsp = dispatcher.PerformFollowupRequest(rsi.treq, false);
			}
			else
			{
				rsi.trsp = AuthorizeFreewayRequest(rsi, dispatcher, "Transaction", rsi.treq, false);
			}

			if (Error.IsOfflineResponse(rsi.trsp))
			{
				AuthorizeOffline(rsi, wppRequestId);
			}
			else
			{
				// An approved re-authorization replaces the authorization it was made for.
				rsi.isReAuth = rsi.rw.IsAuthRequest && !rsi.isInitialRequest && !string.IsNullOrEmpty(preq.RequestId);
				if (string.Compare(dispatcher.GetAuthMode(rsi.treq) ?? string.Empty, FigaroFreewayDispatcher.AuthTypeAdjustment, true) != 0)
				{
					VoidReAuth(rsi, dispatcher, preq.RequestId);
				}
			}

			MakeResponse(rsi, rsi.entry, true);

			if (rsi.tor && rsi.prsp.Decision == "A" && !rsi.isOfflineTransaction)
			{
				// The POS reversed this request while it was in progress.
				rsi.entry.LogMessage("tor", "Voiding request " + rsi.prsp.RequestId + " reversed by the POS", false, true);
				var voidReq = MakeVoidRequest(rsi.treq, rsi.prsp.RequestId);
				var voidRsp = dispatcher.AuthorizePayment(voidReq, false);
				rsi.entry.AddAttribute("torDecision", voidRsp.Decision);
			}
		}

		/// <summary>
		/// A new request whose merchant reference code was already approved is answered from the
		/// stored approval and not sent to the gateway again.
		/// </summary>
		private static bool IsDuplicate(RequestStateInfo rsi)
		{
			if (string.IsNullOrEmpty(rsi.preq.MerchantReferenceCode))
			{
				return false;
			}
			var row = FccDatabase.GetRequestInfoByMerchantReferenceCode(rsi.preq.MerchantReferenceCode);
			if (row == null || Column(row, "errorCode") != (string)ErrorCode.Approved)
			{
				return false;
			}
			GetRequestInfo(row, rsi, false);
			rsi.prsp.Decision = "A";
			rsi.prsp.ErrorCode = (string)ErrorCode.Approved;
			rsi.prsp.Message = "Duplicate of request " + rsi.prsp.RequestId;
			rsi.entry.AddAttribute("duplicateOf", rsi.prsp.RequestId);
			return true;
		}

		/// <summary>
		/// The gateway could not answer: requests that may not run offline are declined; captures,
		/// refunds and voids are always accepted; the rest follow the store-and-forward rules. An
		/// accepted request is stored for replay under its FCC request id.
		/// </summary>
		private static void AuthorizeOffline(RequestStateInfo rsi, long wppRequestId)
		{
			var preq = rsi.preq;
			string message;
			SafResponse result;
			if (rsi.rw.NotAllowedOffline || preq.SafMode == PosRequestSafMode.No)
			{
				rsi.trsp.Decision = "R";
				rsi.trsp.ErrorCode = (string)ErrorCode.RequestNotAllowedOffline;
				rsi.trsp.Message = "Request not allowed offline";
				return;
			}
			if (rsi.rw.AlwaysAcceptOffline)
			{
				result = SafResponse.Approved;
				message = "Always accepted offline";
			}
			else
			{
				result = new StoreAndForwardRules(OfflineLimitTracker.Instance).ApproveOffline(new RequestStateInfoOffline(rsi), new SfcApprovalRules(), out message);
			}
			rsi.entry.AddAttribute("offlineDecision", result + ": " + message);

			if (result == SafResponse.Declined)
			{
				rsi.trsp.Decision = "R";
				rsi.trsp.ErrorCode = (string)ErrorCode.OfflineDecline;
				rsi.trsp.Message = message;
				return;
			}

			rsi.isOfflineTransaction = true;
			var safRequestId = wppRequestId.ToString(CultureInfo.InvariantCulture);
			rsi.treq.SafRequestId = safRequestId;
			rsi.trsp.Decision = "A";
			rsi.trsp.ErrorCode = (string)ErrorCode.OfflineAccept;
			rsi.trsp.Message = message;
			rsi.trsp.RequestId = safRequestId;
			rsi.trsp.ApprovedAmount = (preq.ChargeAmount ?? 0) + (preq.TipAmount ?? 0);
			rsi.trsp.ApprovalCode = preq.VerbalAuthCode;

			var offlineData = new OfflineData
			{
				AllowIncrementalAuthorization = rsi.allowIncrAuth,
				ApprovedAmount = rsi.trsp.ApprovedAmount,
				ApprovalCode = rsi.trsp.ApprovalCode,
				CardData = rsi.cardData,
				CardType = preq.CardType,
				ChipData = preq.Pos_chipData,
				OriginalChipData = preq.Pos_originalChipData,
				ClientEnvironment = preq.ClientEnvironment,
				ErrorCode = Convert.ToInt32(rsi.trsp.ErrorCode, CultureInfo.InvariantCulture),
				ExpiryDate = preq.ExpiryDate,
				FolioNumber = preq.Hotel_FolioNumber,
				MaskedCardNumber = preq.MaskedCardNumber,
				MerchantReferenceCode = preq.MerchantReferenceCode,
				PosRequestType = (long)preq.RequestType,
				SerializedTransactionRequest = Serialize.SerializeForTransportOrStorage(rsi.treq),
				SignatureData = preq.SigData,
				StoreId = preq.StoreId,
				TerminalId = preq.TerminalId,
				TipAmount = preq.TipAmount,
				TransactionId = rsi.prsp.TransactionId,
				UseDcc = rsi.dccElected == DCCState.Accepted,
				UserData = preq.UserData
			};
			// A follow-on to an offline request replays after it, under its parent's id.
			var parentType = string.IsNullOrEmpty(preq.RequestId) ? RequestIdType.None : RequestIdType.Real;
			long safRecordId;
			var rc = OfflineDatabase.AddRecord(offlineData, (int)preq.RequestType, safRequestId, NoVoidCode.None, parentType, preq.RequestId, out safRecordId);
			if (rc != SafErrorCode.Ok)
			{
				throw new FigaroException(ErrorCode.DatabaseAccessFailure, "Offline store failed: " + rc);
			}
		}

		/// <summary>
		/// A request without card data or request id is run by the POI agent connected for its
		/// workstation: the lane reads the card on its terminal and asks the gateway itself.
		/// </summary>
		private static TransactionResponse AuthorizeOnPoiAgent(RequestStateInfo rsi, WelsaLor.SynolixConn.SynolixConnection agent)
		{
			rsi.entry.AddAttribute("poiAgent", agent.ToString());
			var request = new System.IO.MemoryStream();
			new Synolix.Codec.Standard.TransactionRequestCodec().Encode(request, rsi.treq,
				new Synolix.Codec.Standard.StandardCookieData { HeaderData = Synolix.Codec.Standard.StandardCodecUtil.CreateMessageHeader(0, "POS", 1) });
			object cookie;
			var reply = new Synolix.Codec.Standard.StandardMessageCodex(null).Decode(agent.SendRequest(request.ToArray(), PoiAgentTimeout), out cookie);
			var trsp = reply as TransactionResponse ?? throw new FigaroException(ErrorCode.InternalError, "POI agent answered " + reply);
			rsi.entry.AddAttribute("TransactionDecision", trsp.Decision);
			return trsp;
		}

		/// <summary>
		/// Sends one request to the gateway. Used for live requests and for the offline replay.
		/// </summary>
		internal static TransactionResponse AuthorizeFreewayRequest(RequestStateInfo rsi, FigaroFreewayDispatcher dispatcher, string logTitle, TransactionRequest treq, bool alwaysGoOnline)
		{
			rsi.isFreewayRequest = true;
			rsi.entry.AddAttribute(logTitle + "Start", DateTime.Now);
			var trsp = dispatcher.AuthorizePayment(treq, alwaysGoOnline);
			rsi.entry.AddAttribute(logTitle + "Decision", trsp.Decision);
			return trsp;
		}

		/// <summary>
		/// After an approved re-authorization, voids the authorization it replaced (requestId),
		/// unless the gateway answered under that same id.
		/// </summary>
		internal static void VoidReAuth(RequestStateInfo rsi, FigaroFreewayDispatcher dispatcher, string requestId)
		{
			if (!rsi.isReAuth || rsi.trsp.Decision != "A" || string.IsNullOrEmpty(requestId) || requestId == rsi.trsp.RequestId)
			{
				return;
			}
			var voidRsp = dispatcher.AuthorizePayment(MakeVoidRequest(rsi.treq, requestId), false);
			rsi.entry.AddAttribute("reauthVoid", requestId + " " + voidRsp.Decision);
		}

		private static TransactionRequest MakeVoidRequest(TransactionRequest treq, string requestId)
		{
			return new TransactionRequest
			{
				TransactionType = TransactionType.Void,
				IsRefund = true,
				RequestId = requestId,
				ClientId = treq.ClientId,
				StoreId = treq.StoreId,
				TerminalId = treq.TerminalId,
				MerchantReferenceCode = treq.MerchantReferenceCode,
				ClientEnvironment = treq.ClientEnvironment
			};
		}

		/// <summary>
		/// Fills the POS response from the gateway response. With updateDatabase the request row
		/// is updated and its reversal flag read back into rsi.tor.
		/// </summary>
		internal static void MakeResponse(RequestStateInfo rsi, LogEntry entry, bool updateDatabase)
		{
			var trsp = rsi.trsp;
			var prsp = rsi.prsp;
			prsp.Decision = trsp.Decision;
			prsp.ErrorCode = trsp.ErrorCode;
			prsp.Message = trsp.Message;
			prsp.RequestId = trsp.RequestId;
			prsp.PrevRequestId = trsp.PrevRequestId;
			prsp.ApprovedAmount = trsp.ApprovedAmount;
			prsp.AmountDelta = trsp.AmountDelta;
			prsp.AccountBalance = trsp.AccountBalance;
			prsp.ApprovalCode = trsp.ApprovalCode;
			prsp.ApprovalDate = trsp.ApprovalDate;
			prsp.Token = trsp.Token ?? prsp.Token;
			prsp.TokenExpiration = trsp.TokenExpiration;
			prsp.ExpiryDate = trsp.ExpiryDate ?? prsp.ExpiryDate;
			prsp.MaskedCardNumber = trsp.MaskedCardNumber ?? prsp.MaskedCardNumber ?? rsi.preq.MaskedCardNumber;
			prsp.CardType = trsp.Brand ?? prsp.CardType ?? rsi.preq.CardType;
			prsp.NameOnCard = trsp.NameOnCard;
			prsp.IssuerName = trsp.CardIssuerName;
			prsp.MerchantReferenceCode = rsi.preq.MerchantReferenceCode;
			prsp.UserData = rsi.preq.UserData;
			prsp.AvsCode = trsp.AvsCode;
			prsp.AvsCodeRaw = trsp.AvsCodeRaw;
			prsp.CvCode = trsp.CvCode;
			prsp.CvCodeRaw = trsp.CvCodeRaw;
			prsp.EntryMode = trsp.EntryMode;
			prsp.Network = trsp.Network;
			prsp.NetworkProgramId = trsp.NetworkProgramId;
			prsp.ReconciliationId = trsp.ReconciliationId;
			prsp.ChipData = trsp.ChipData;
			prsp.Signature = trsp.Signature;
			prsp.SignatureRequired = trsp.SignatureRequired;
			prsp.PinVerified = trsp.PinVerified;
			prsp.TipAmount = trsp.TipAmount ?? rsi.preq.TipAmount;
			prsp.CashBackAmount = trsp.CashBackAmount;
			prsp.CheckTraceId = trsp.CheckTraceId;
			prsp.DCCAccepted = trsp.DccElected;
			prsp.ExchangeRate = trsp.ExchangeRate;
			prsp.ForeignAmount = trsp.ForeignAmount;
			prsp.ForeignCurrency = trsp.ForeignCurrency;
			prsp.ForeignCurrencyAlpha = trsp.ForeignCurrencyAlpha;
			prsp.DCCDisclaimer = trsp.DCCDisclaimer;

			try
			{
				// A requested receipt format gets the receipt text of the response.
				ReceiptResponseFormatter(rsi.preq.ReceiptFormat)?.PopulateReceiptData(rsi.preq, prsp, rsi.treq, trsp);
			}
			catch (Exception ex)
			{
				entry?.LogMessage(ex);
			}

			entry?.AddAttribute("decision", prsp.Decision);
			entry?.AddAttribute("errorCode", prsp.ErrorCode);

			if (updateDatabase && !string.IsNullOrEmpty(prsp.TransactionId))
			{
				rsi.tor = FccDatabase.UpdateRequestInfoAndGetTor(rsi, true);
			}
		}

		/// <summary>
		/// The receipt formatter of a requested format, with FigaroService's receipt settings; none
		/// when no receipt is asked for.
		/// </summary>
		private static IReceiptResponseFormatter ReceiptResponseFormatter(ReceiptDataFormat format)
		{
			var settings = new FigaroReceiptSettings();
			switch (format)
			{
				case ReceiptDataFormat.unspecified:
				case ReceiptDataFormat.None:
					return null;
				case ReceiptDataFormat.legacy:
					return new LegacyReceiptResponseFormatter(settings);
				case ReceiptDataFormat.europe:
				case ReceiptDataFormat.uk:
				case ReceiptDataFormat.global1:
					return new GlobalReceiptResponseFormatter(settings, logger);
				case ReceiptDataFormat.global2:
					return new GlobalReceiptResponseFormatter(settings, logger, true);
				case ReceiptDataFormat.gpehcan:
					return new GlobalEastCanadaReceiptResponseFormatter(settings, logger);
				default:
					return new UsReceiptResponseFormatter(settings, logger);
			}
		}

		/// <summary>
		/// The numeric FCC id in a TransactionId or FCC request id.
		/// </summary>
		internal static long GetId(string id)
		{
			long value;
			if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
			{
				throw new FigaroException(ErrorCode.TransactionIdNotFound, $"Invalid transaction id \"{id}\"");
			}
			return value;
		}

		/// <summary>
		/// Copies a stored request (joined with its transaction where the query joins them) into
		/// the POS response. With forFollowOn the stored gateway id and card token also complete
		/// the POS request, so a follow-on goes out against the original.
		/// </summary>
		internal static void GetRequestInfo(DataRow row, RequestStateInfo rsi, bool forFollowOn)
		{
			var prsp = rsi.prsp;
			var transactionId = Column(row, "transactionId") ?? Column(row, "Id");
			prsp.TransactionId = transactionId ?? prsp.TransactionId;
			prsp.RequestId = Column(row, "requestId") ?? prsp.RequestId;
			prsp.ApprovalCode = Column(row, "approvalCode");
			decimal amount;
			if (decimal.TryParse(Column(row, "approvedAmount"), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
			{
				prsp.ApprovedAmount = amount;
			}
			prsp.ErrorCode = Column(row, "errorCode") ?? prsp.ErrorCode;
			prsp.MerchantReferenceCode = Column(row, "merchantReferenceCode");
			prsp.UserData = Column(row, "userData");
			prsp.Token = Column(row, "token");
			prsp.ExpiryDate = Column(row, "expiryDate");
			prsp.MaskedCardNumber = Column(row, "maskedCardNumber");
			prsp.CardType = Column(row, "cardType");
			rsi.allowIncrAuth = Column(row, "allowIncrAuth") == "1";

			if (forFollowOn)
			{
				var preq = rsi.preq;
				preq.TransactionId = preq.TransactionId ?? prsp.TransactionId;
				if (string.IsNullOrEmpty(preq.RequestId))
				{
					preq.RequestId = prsp.RequestId;
				}
				if (string.IsNullOrEmpty(preq.CardNumber) && !string.IsNullOrEmpty(prsp.Token))
				{
					preq.CardNumber = prsp.Token;
					preq.CardType = "token";
					preq.ExpiryDate = preq.ExpiryDate ?? prsp.ExpiryDate;
				}
				rsi.isOfflineTransaction = Column(row, "offlineTrans") == "1";
			}
			else
			{
				prsp.Decision = "A";
				prsp.ErrorCode = prsp.ErrorCode ?? (string)ErrorCode.Approved;
			}
		}

		/// <summary>
		/// A column as text; null when the row has no such column or the value is null.
		/// </summary>
		private static string Column(DataRow row, string name)
		{
			if (!row.Table.Columns.Contains(name) || row.IsNull(name))
			{
				return null;
			}
			return Convert.ToString(row[name], CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The floor limit of the request; no floor limit means zero, as for the POI daemon's
		/// offline rules.
		/// </summary>
		internal static decimal CurrentFloorLimit(RequestStateInfo rsi)
		{
			return rsi.preq.FloorLimit ?? rsi.treq.FloorLimit ?? 0.00m;
		}

		/// <summary>
		/// The floor limit applies to every kind that takes money (auths, sales, captures) and not
		/// to refunds, voids and payments.
		/// </summary>
		internal static bool TransactionRequiresFloorLimitCheck(RequestStateInfo rsi)
		{
			return !rsi.rw.IsRefundRequest;
		}

		/// <summary>
		/// The gateway request for a POS request.
		/// </summary>
		private static TransactionRequest MakeTransactionRequest(RequestStateInfo rsi)
		{
			var preq = rsi.preq;
			TransactionType transactionType;
			try
			{
				transactionType = rsi.rw.ToTransactionType();
			}
			catch (NotSupportedException)
			{
				transactionType = TransactionType.Unknown;
			}
			// Auth only, capture only or sale; kinds without a mode keep the request's default, a sale.
			TransactionMode transactionMode;
			try
			{
				transactionMode = rsi.rw.ToTransactionMode();
			}
			catch (NotSupportedException)
			{
				transactionMode = TransactionMode.SaleMode;
			}
			return new TransactionRequest
			{
				TransactionMode = transactionMode,
				TransactionType = transactionType,
				RequestId = preq.RequestId,
				ClientId = preq.ClientId,
				EsKey = preq.EsKey,
				StoreId = preq.StoreId,
				TerminalId = preq.TerminalId,
				CustomerId = preq.CustomerId,
				ClerkId = preq.ClerkId,
				MerchantReferenceCode = preq.MerchantReferenceCode,
				InvoiceNumber = preq.InvoiceNumber,
				InvoiceDate = preq.InvoiceDate,
				PaymentDate = preq.PaymentDate,
				TransactionAmount = preq.ChargeAmount ?? 0,
				Currency = preq.Currency,
				AllowPartial = preq.AllowPartial,
				TaxAmount = preq.TaxAmount,
				CustomerPONumber = preq.CustomerPONumber,
				CustomerPODate = preq.CustomerPODate,
				CustomerCode = preq.CustomerCode,
				HSTAmount = preq.HSTAmount,
				GSTAmount = preq.GSTAmount,
				PSTAmount = preq.PSTAmount,
				QSTAmount = preq.QSTAmount,
				TipAmount = preq.TipAmount,
				PromptForTip = preq.PromptForTip,
				TipPrompts = preq.TipPrompts,
				PercentTip = preq.PercentTip,
				PromptForDcc = "Y".Equals(preq.UseDCC, StringComparison.OrdinalIgnoreCase),
				CashBackAmount = preq.CashbackAmount,
				RegisterNumber = preq.RegisterNumber,
				Recurring = preq.Recurring,
				CommerceIndicator = preq.CommerceIndicator,
				InstallmentCount = preq.InstallmentCount,
				InstallmentNumber = preq.InstallmentNumber,
				CardType = preq.CardType,
				TokenType = preq.TokenType,
				CardNumber = preq.CardNumber,
				ExpiryDate = preq.ExpiryDate,
				CvNumber = preq.CvNumber,
				MaskedCardNumber = preq.MaskedCardNumber,
				CardPassword = preq.CardPassword,
				PaymentMethod = preq.PaymentMethod,
				ChipData = preq.Pos_chipData,
				SigData = preq.SigData,
				SignatureFormat = preq.SignatureFormat,
				VerbalAuthCode = preq.VerbalAuthCode,
				FloorLimit = preq.FloorLimit,
				QuickServeFloorLimit = preq.QuickServeFloorLimit,
				TokenDynExp = preq.TokenDynExp,
				KeepOriginalAuth = preq.KeepOriginalAuth,
				CreateTokenOnly = rsi.rw.req == POSInternalRequestType.CreateToken,
				UpdateToken = rsi.rw.req == POSInternalRequestType.UpdateToken,
				IsRefund = rsi.rw.IsRefundRequest,
				ForceOffline = forceOffline,
				FolioNumber = preq.Hotel_FolioNumber,
				CheckinDate = preq.Hotel_CheckInDate,
				CheckoutDate = preq.Hotel_CheckOutDate,
				RoomRate = preq.Hotel_RoomRate,
				RoomTax = preq.Hotel_RoomTax,
				FirstName = preq.BillTo_FirstName,
				LastName = preq.BillTo_LastName,
				Street1 = preq.BillTo_Street1,
				Street2 = preq.BillTo_Street2,
				City = preq.BillTo_City,
				State = preq.BillTo_State,
				PostalCode = preq.BillTo_PostalCode,
				PhoneNumber = preq.BillTo_PhoneNumber,
				DriversLicenseNumber = preq.BillTo_DriversLicenseNumber,
				DriversLicenseIssuer = preq.BillTo_DriversLicenseIssuer,
				EnableAVS = preq.EnableAVS,
				ClientEnvironment = preq.ClientEnvironment,
				ClientVersion = preq.ClientVersion,
				CheckBankTransitNumber = preq.CheckBankTransitNumber,
				CheckAccountNumber = preq.CheckAccountNumber,
				CheckNumber = preq.CheckNumber,
				CheckMicr = preq.CheckMicr,
				// No check type on the POS request is a personal check, the type the gateway request
				// leaves out.
				CheckType = preq.CheckType == WelsaLor.CheckType.unspecified ? WelsaLor.CheckType.Personal : preq.CheckType,
				Items = preq.Items,
				Offline = preq.Offline,
				AutoVoidChain = preq.AutoVoidChain
			};
		}
	}
}
