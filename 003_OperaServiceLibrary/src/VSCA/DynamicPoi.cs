/*
 * Runs a card-payment session against a device service reached over HTTP by posting XML messages,
 * each named by an action such as beginTrans, beginRead, beginPayment, waitEvent or endTrans.
 * BeginTrans zeroes the session state and stores the cookie from an accepted reply. Later calls
 * carry that cookie, and each reply passed to CheckTransCookie may replace it. Read, payment and
 * referral requests return once the device accepts them; WaitEventResponse then polls waitEvent
 * with a running sequence number until a recognised event arrives. Every request goes through
 * SubmitRequest and DeserializeResponse, and SubmitRequest publishes a cancellation source that
 * Cancel uses to abort the request in flight before it sends abortFlow.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using WelsaLor;
using WelsaLor.PoiDrivers;
using WelsaLor.ReceiptData;
using WelsaLor.TransFlow;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.VSCA
{
    internal class DynamicPoi
    {
        /// <summary>
        /// Lane sent by beginTrans, endTrans and the approved-amount display update. Other requests
        /// write a literal 0, and beginPayment sets no lane at all.
        /// </summary>
        private const int _laneId = 0;

        /// <summary>
        /// Session cookie. It is zeroed and then set from an approved beginTrans, sent with most
        /// later requests, and replaced by CheckTransCookie whenever a response reports a different
        /// value.
        /// </summary>
        private int _tranCookie;
        /// <summary>
        /// Last sequence number returned by waitEvent. Each wait sends it back and stores the one
        /// it receives, and BeginTrans resets it to 0.
        /// </summary>
        private int _waitEventSeqNumber;
        private string _storeId;
        private string _terminalId;
        private string _registerNumber;
        /// <summary>
        /// Set by SubmitRequest for the length of one HTTP exchange so that Cancel can abort it. It
        /// is cleared after a request that completes without throwing.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _clientEnviroment;
        private int _waitTimeout;
        private int _manualEntryWaitTimeout;
        private bool _allowPartial;
        private string _dpoiUrl;
        private string _device;
        /// <summary>
        /// Usable width of a line-item row: 42 characters for the "250" display format, and 56 for
        /// any other value, including the default "7000".
        /// </summary>
        private int _deviceLineMax { get { return (_device == "250") ? 42 : 56; } }

        private Logger logger { get; set; }
        private int _floorLimit;

        /// <summary>
        /// Reads the two wait timeouts, display format, partial-approval flag and floor limit from
        /// configuration, with defaults of 60000 ms, 60000 ms, "7000", false and 50. They are read
        /// only here, so a configuration change applies only to instances created afterwards.
        /// </summary>
        internal DynamicPoi(Logger logger, string storeId, string terminalId, string registerNumber, string clientEnviroment, string url)
        {
            this.logger = logger;
            _storeId = storeId;
            _terminalId = terminalId;
            _registerNumber = registerNumber;
            _clientEnviroment = clientEnviroment;
            _dpoiUrl = url;
            _waitTimeout = ConfigurationManagerEx.GetIntSetting("VSCA.DPOI.Wait.Timeout", 60000);
            _manualEntryWaitTimeout = ConfigurationManagerEx.GetIntSetting("VSCA.DPOI.ManualEntry.Wait.Timeout", 60000);
            _device = ConfigurationManagerEx.GetStringSetting("VSCA.Display.Format", "7000");
            _allowPartial = ConfigurationManagerEx.GetBooleanSetting("VSCA.AllowPartial", defaultValue: false);
            _floorLimit = ConfigurationManagerEx.GetIntSetting("floorLimit", 50);
        }

        #region Public Methods

        /// <summary>
        /// Cancels the current operation.
        /// </summary>
        internal bool Cancel()
        {
            // Aborts the HTTP request in flight, if any, through the token registration made in
            // SubmitRequest, then sends abortFlow with the current cookie. The abortFlow result is
            // not passed on: the method returns true whenever abortFlow does not throw.
            if (_cts != null)
            {
                _cts.Cancel();
            }
            AbortFlow();
            return true;
        }

        /// <summary>
        /// Start a DPOI transaction.
        /// </summary>
        internal BeginTransResponse BeginTrans()
        {
            // Clears the previous session's cookie and event sequence, so a refused or failed
            // beginTrans leaves the cookie at 0 rather than at the old value.
            _tranCookie = 0;
            _waitEventSeqNumber = 0;

            var req = new BeginTransRequest
            {
                LaneId = _laneId,
            };

            // beginTrans carries no cookie, and its reply is not passed to CheckTransCookie. The
            // cookie is taken only from a decision of "A".
            var data = SubmitRequest("beginTrans", req, typeof(BeginTransRequest));
            var resp = (BeginTransResponse)DeserializeResponse(data.RawMessage, typeof(BeginTransResponse));

            if (resp != null && resp.Decision == "A")
            {
                _tranCookie = resp.tranCookie;
            }
            else if (resp != null)
            {
                LogResponseError("beginTrans", resp.Decision, resp.Message);
            }
            return resp;
        }

        /// <summary>
        /// Update the customer facing display.
        /// </summary>
        internal UpdateDisplayResponse UpdateDisplay(LineItemManager lineItems)
        {
            // Redraws the totals, the header and the full list of merchandise and offer rows from
            // the line-item manager. Whether the device clears first follows lineItems.ClearLines.
            var displayData = CreateDisplayData(lineItems);
            var req = new UpdateDisplayRequest
            {
                LaneId = 0,
                tranCookie = _tranCookie,
                DisplayData = displayData,
            };

            var data = SubmitRequest("updateDisplay", req, typeof(UpdateDisplayRequest));
            var resp = (UpdateDisplayResponse)DeserializeResponse(data.RawMessage, typeof(UpdateDisplayResponse));
            CheckTransCookie(resp);

            // A decision other than "A" is only logged. The response is returned either way, and
            // the caller acts on it.
            if (resp != null)
            {
                if (resp.Decision != "A")
                {
                    LogResponseError("updateDisplay", resp.Decision, resp.Message);
                }
            }
            return resp;
        }

        /// <summary>
        /// Changes only the LABEL3/AMOUNT3 pair, which is the total row, and does not request a
        /// clear, so the rows sent by UpdateDisplay are not resent.
        /// </summary>
        internal UpdateDisplayResponse UpdateDisplayCaptureAmount(decimal amount)
        {
            const string label3Id = "LABEL3";
            const string amount3Id = "AMOUNT3";

            var displayData = new DisplayData
            {
                ClearDisplay = false,
                placeholders = new[]
                {
                    new FormPlaceholder { id = label3Id, value = "Total: " },
                    new FormPlaceholder { id = amount3Id, value = ReceiptUtil.FormatCurrency(amount) },
                },
            };
            var req = new UpdateDisplayRequest
            {
                LaneId = 0,
                tranCookie = _tranCookie,
                DisplayData = displayData,
            };

            var data = SubmitRequest("updateDisplay", req, typeof(UpdateDisplayRequest));
            var resp = (UpdateDisplayResponse)DeserializeResponse(data.RawMessage, typeof(UpdateDisplayResponse));
            CheckTransCookie(resp);

            if (resp != null)
            {
                if (resp.Decision != "A")
                {
                    LogResponseError("updateDisplay", resp.Decision, resp.Message);
                }
            }
            return resp;
        }

        /// <summary>
        /// Shows the remaining amount due in AMOUNT3 and adds one scrolling row for the amount
        /// paid. The blank quantity makes GetMerchandisesLineItem pad the row, so its amount lands
        /// in the same column as merchandise amounts: the 30-character description gets a quantity
        /// padded to 26 at width 56.
        /// </summary>
        internal UpdateDisplayResponse UpdateDisplayAmountApproved(decimal amountPaid, decimal amountDue)
        {
            const string amount3Id = "AMOUNT3";

            var displayData = new DisplayData
            {
                ClearDisplay = false,
                placeholders = new[]
                {
                    new FormPlaceholder { id = amount3Id, value = ReceiptUtil.FormatCurrency(amountDue) },
                },
                scrollingLines = new[] { GetMerchandisesLineItem("               Payment Applied", " ", amountPaid) }
            };
            var req = new UpdateDisplayRequest
            {
                LaneId = _laneId,
                tranCookie = _tranCookie,
                DisplayData = displayData,
            };

            var data = SubmitRequest("updateDisplay", req, typeof(UpdateDisplayRequest));
            var resp = (UpdateDisplayResponse)DeserializeResponse(data.RawMessage, typeof(UpdateDisplayResponse));
            CheckTransCookie(resp);

            if (resp != null)
            {
                if (resp.Decision != "A")
                {
                    LogResponseError("updateDisplay", resp.Decision, resp.Message);
                }
            }
            return resp;
        }

        /// <summary>
        /// Requests a card read and, once it is accepted, blocks in WaitEventResponse until a
        /// recognised event arrives; forceManual switches that wait to the manual-entry timeout. A
        /// refused beginRead becomes a WaitEventResponse carrying its decision and message, so
        /// callers handle a single type.
        /// </summary>
        internal WaitEventResponse BeginRead(TransType trxnType, bool forceManual)
        {
            var req = new BeginReadRequest
            {
                LaneId = 0,
                tranCookie = _tranCookie,
                ForceManual = forceManual,
                TransType = trxnType,
            };

            var data = SubmitRequest("beginRead", req, typeof(BeginReadRequest));
            var resp = (BeginReadResponse)DeserializeResponse(data.RawMessage, typeof(BeginReadResponse));
            CheckTransCookie(resp);

            if (resp.Decision == "A")
            {
                return (forceManual) ? WaitEventResponse(_manualEntryWaitTimeout) : WaitEventResponse();
            }
            else
            {
                LogResponseError("beginRead", resp.Decision, resp.Message);
                return new WaitEventResponse
                {
                    Decision = resp.Decision,
                    Message = resp.Message,
                };
            }
        }

        /// <summary>
        /// Returns one event, or two when the first is PaymentSignature, in which case a second
        /// wait picks up the event that follows. A refused beginPayment yields a single built entry
        /// holding the refusal's decision and message.
        /// </summary>
        internal System.Collections.Generic.List<WaitEventResponse> BeginPayment(
            string invoice, string merchRefCode, decimal amount, TransMode trxnMode, bool suppressSignature)
        {
            var list = new System.Collections.Generic.List<WaitEventResponse>();
            var req = CreateBeginPaymentRequest(invoice, merchRefCode, amount, trxnMode, suppressSignature);
            var data = SubmitRequest("beginPayment", req, typeof(BeginPaymentRequest));
            var resp = (BeginPaymentResponse)DeserializeResponse(data.RawMessage, typeof(BeginPaymentResponse));
            CheckTransCookie(resp);

            if (resp.Decision == "A")
            {
                var frEventResp = WaitEventResponse();
                list.Add(frEventResp);
                if (frEventResp.EventType == TransactionEventType.PaymentSignature)
                {
                    // We are getting the actual pamynet response here.
                    var eventResp = WaitEventResponse();
                    list.Add(eventResp);
                }
                return list;
            }
            else
            {
                LogResponseError("beginPayment", resp.Decision, resp.Message);
                var eventResp = new WaitEventResponse
                {
                    Decision = resp.Decision,
                    Message = resp.Message,
                };
                list.Add(eventResp);
                return list;
            }
        }

        /// <summary>
        /// Reports the outcome of a referral; the approval code and amount stay null when not
        /// given. An accepted request leads to a wait for the next event, and a refusal is wrapped
        /// as in BeginRead.
        /// </summary>
        internal WaitEventResponse CompleteReferral(PaymentReferralStatus result, string approvalCode = null, decimal? approvedAmount = null)
        {
            WaitEventResponse eventResp = null;
            var req = new CompleteReferralRequest
            {
                LaneId = 0,
                tranCookie = _tranCookie,
                Result = result,
                ApprovalCode = approvalCode,
                ApprovedAmount = approvedAmount,
            };

            var data = SubmitRequest("completeReferral", req, typeof(CompleteReferralRequest));
            var resp = (CompleteReferralResponse)DeserializeResponse(data.RawMessage, typeof(CompleteReferralResponse));
            CheckTransCookie(resp);

            if (resp.Decision == "A")
            {
                eventResp = WaitEventResponse();
            }
            else
            {
                LogResponseError("completeReferral", resp.Decision, resp.Message);
                eventResp = new WaitEventResponse
                {
                    Decision = resp.Decision,
                    Message = resp.Message,
                };
            }
            return eventResp;
        }

        /// <summary>
        /// Returns true at once, before endPayment is sent. The request runs on a thread-pool
        /// thread, so its outcome reaches only the log, and it reads _tranCookie when it runs
        /// rather than when it is queued.
        /// </summary>
        internal bool EndPayment()
        {
            ThreadPool.QueueUserWorkItem(RunEndPayment);
            return true;
        }

        /// <summary>
        /// Catches every exception here because an exception escaping a thread-pool work item would
        /// end the process.
        /// </summary>
        private void RunEndPayment(object stateInfo)
        {
            try
            {
                var requestObject = new EndPaymentRequest
                {
                    LaneId = 0,
                    tranCookie = _tranCookie
                };

                var data = SubmitRequest("endPayment", requestObject, typeof(EndPaymentRequest));
                var resp = (EndPaymentResponse)DeserializeResponse(data.RawMessage, typeof(EndPaymentResponse));
                CheckTransCookie(resp);

                if (resp.Decision != "A")
                {
                    LogResponseError("endPayment", resp.Decision, resp.Message);
                }
            }
            catch (Exception ex)
            {
                LogExceptionError(ex);
            }
        }

        /// <summary>
        /// Closes the session with a 120000 ms HTTP timeout instead of the default, sends no
        /// cookie, and returns false for any decision other than "A".
        /// </summary>
        internal bool EndTrans()
        {
            var req = new EndTransRequest
            {
                LaneId = _laneId,
            };

            var data = SubmitRequest("endTrans", req, typeof(EndTransRequest), 120000);
            var resp = (EndTransResponse)DeserializeResponse(data.RawMessage, typeof(EndTransResponse));

            if (resp.Decision == "A")
            {
                return true;
            }
            LogResponseError("endTrans", resp.Decision, resp.Message);
            return false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loops until a reply with a recognised event or a refused decision arrives. Each pass
        /// sends the last sequence number, stores the new one and adopts any new cookie. An
        /// approved reply whose event name is not one of the six mapped here is dropped and the
        /// wait is sent again; "paymentApproved", for example, is mapped to PaymentApproved and
        /// returned.
        /// </summary>
        private WaitEventResponse WaitEventResponse(int? overrideWaitTimeout = null)
        {
            WaitEventResponse resp = null;
            while (resp == null)
            {
                resp = SendWaitEvent(_waitEventSeqNumber, overrideWaitTimeout);
                _waitEventSeqNumber = resp.SequenceNumber;
                CheckTransCookie(resp);

                if (resp.Decision == "A")
                {
                    switch (resp._Xml_EventType)
                    {
                        case "infoCard":
                            resp.EventType = TransactionEventType.InfoCard;
                            break;
                        case "paymentCard":
                            resp.EventType = TransactionEventType.PaymentCard;
                            break;
                        case "paymentDeclined":
                            resp.EventType = TransactionEventType.PaymentDeclined;
                            break;
                        case "paymentApproved":
                            resp.EventType = TransactionEventType.PaymentApproved;
                            break;
                        case "paymentReferral":
                            resp.EventType = TransactionEventType.PaymentReferral;
                            break;
                        case "paymentSignature":
                            resp.EventType = TransactionEventType.PaymentSignature;
                            break;
                        default:
                            resp = null; // Keep waiting.
                            continue;
                    }
                }
                else
                {
                    // resp stays non-null, so this continue ends the loop and the refused reply is
                    // returned to the caller.
                    LogResponseError("waitEvent", resp?.Decision, resp?.Message);
                    continue;
                }
            }

            return resp;
        }

        /// <summary>
        /// The HTTP timeout is the device wait plus 10000 ms, so the default 60000 becomes 70000,
        /// and the device's own wait can run out before the HTTP request does.
        /// </summary>
        private WaitEventResponse SendWaitEvent(int sequenceNumber, int? overrideWaitTimeout = null)
        {
            int waitTimeout = overrideWaitTimeout ?? _waitTimeout;
            var req = new WaitEventRequest
            {
                LaneId = 0,
                tranCookie = _tranCookie,
                TimeoutMs = waitTimeout,
                SequenceNumber = sequenceNumber,
            };

            var data = SubmitRequest("waitEvent", req, typeof(WaitEventRequest), timeout: waitTimeout + 10000);
            return (WaitEventResponse)DeserializeResponse(data.RawMessage, typeof(WaitEventResponse));
        }

        /// <summary>
        /// Sends abortFlow for the current cookie and is called only from Cancel. True means the
        /// device answered "A"; any other decision is logged and gives false.
        /// </summary>
        private bool AbortFlow()
        {
            var req = new AbortFlowRequest
            {
                LaneId = 0,
                tranCookie = _tranCookie,
            };

            var data = SubmitRequest("abortFlow", req, typeof(AbortFlowRequest));
            var resp = (AbortFlowResponse)DeserializeResponse(data.RawMessage, typeof(AbortFlowResponse));
            CheckTransCookie(resp);

            if (resp.Decision == "A")
            {
                return true;
            }
            LogResponseError("abortFlow", resp.Decision, resp.Message);
            return false;
        }

        /// <summary>
        /// The placeholder set is fixed: three label/amount pairs plus a column header whose
        /// spacing depends on the display format.
        /// </summary>
        private WelsaLor.TransFlow.DisplayData CreateDisplayData(LineItemManager lineItems)
        {
            var dispData = new DisplayData
            {
                ClearDisplay = lineItems.ClearLines,
            };

            // Set display placeholders
            dispData.placeholders = new[]
            {
                new FormPlaceholder { id = "LABEL1", value = "Sub Total: " },
                new FormPlaceholder { id = "AMOUNT1", value = ReceiptUtil.FormatCurrency(lineItems.SubTotal) },
                new FormPlaceholder { id = "LABEL2", value = "Tax: " },
                new FormPlaceholder { id = "AMOUNT2", value = ReceiptUtil.FormatCurrency(lineItems.TaxTotal) },
                new FormPlaceholder { id = "LABEL3", value = "Total: " },
                new FormPlaceholder { id = "AMOUNT3", value = ReceiptUtil.FormatCurrency(lineItems.Total) },
                new FormPlaceholder
                {
                    id = "HEADER",
                    value = _device == "250"
                        ? " Item                                        Qty      Amount"
                        : "Item                                                 Qty     Amount",
                },
            };

            int i = 0;
            // Sized exactly to the merchandise and offer counts, so the two loops fill every slot.
            // Merchandise rows come first, and each group is ordered by key.
            var lineArray = new string[lineItems.Merchandises.Count + lineItems.Offers.Count];

            foreach (var m in lineItems.Merchandises.OrderBy(x => x.Key))
            {
                lineArray[i] = GetMerchandisesLineItem(m.Value.Description, m.Value.Quantity.ToString(), m.Value.TotalPrice);
                i++;
            }
            foreach (var o in lineItems.Offers.OrderBy(x => x.Key))
            {
                // Offer rows start with eight spaces and right-align the amount within
                // _deviceLineMax + 4 minus the description length. At width 56, "Coupon" (6
                // characters) gets its amount padded to 54, so the row ends at column 68. Math.Max
                // keeps the width from going negative, which PadLeft would reject with an
                // exception.
                var fprice = ReceiptUtil.FormatCurrency(o.Value.Amount).PadLeft(Math.Max(0, _deviceLineMax + 4 - o.Value.Description.Length));
                lineArray[i] = string.Format("        {0}{1}", o.Value.Description, fprice);
                i++;
            }
            dispData.scrollingLines = lineArray;

            return dispData;
        }

        /// <summary>
        /// Right-aligns the quantity so it ends at column _deviceLineMax, then adds a space and the
        /// amount right-aligned in 10 characters. At width 56, "Widget" with quantity "2" gets the
        /// quantity padded to 50, giving a 67-character row. A description already at the width
        /// gets padding 0, and the quantity follows it directly.
        /// </summary>
        private string GetMerchandisesLineItem(string description, string quantity, decimal amount)
        {
            var pqty = quantity.PadLeft(Math.Max(0, _deviceLineMax - description.Length));
            return string.Format("{0}{1} {2}", description, pqty, ReceiptUtil.FormatCurrency(amount).PadLeft(10));
        }

        /// <summary>
        /// Refund maps to POSReturn and every other mode to POSPurchase. Store-and-forward is
        /// requested when the amount is at or below the floor limit: with the default of 50, 50.00
        /// gives Yes and 50.01 gives No.
        /// </summary>
        private BeginPaymentRequest CreateBeginPaymentRequest(
            string invoice, string merchRefCode, decimal amount, TransMode trxnMode, bool suppressSignature)
        {
            POSRequestType reqType;
            if (trxnMode == TransMode.Refund)
            {
                reqType = POSRequestType.POSReturn;
            }
            else
            {
                reqType = POSRequestType.POSPurchase;
            }

            var req = new BeginPaymentRequest
            {
                TenderAmount = amount,
                TransMode = trxnMode,
                SignatureFormat = SignatureFormatType.none,
                tranCookie = _tranCookie,
                Template = new ServerRequestTemplate
                {
                    POSRequest = CreateNewPosRequest(invoice, merchRefCode, amount, reqType),
                },
                SafMode = (amount <= _floorLimit) ? StoreAndForwardMode.Yes : StoreAndForwardMode.No,
                SuppressSignature = suppressSignature,
            };

            return req;
        }

        /// <summary>
        /// The lane makes the gateway's sale from this template, so it carries the amount as its
        /// charge amount (the tender amount only sets up the device).
        /// </summary>
        private POSRequest CreateNewPosRequest(string invoice, string merchRefCode, decimal amount, POSRequestType reqType)
        {
            // InvoiceDate is local time in the current culture's default format, so its text
            // depends on the machine's culture settings.
            var acReq = new POSRequest
            {
                StoreId = _storeId,
                TerminalId = _terminalId,
                RegisterNumber = _registerNumber,
                InvoiceNumber = invoice,
                InvoiceDate = DateTime.Now.ToString(),
                ChargeAmount = amount,
                RequestType = reqType,
                ClientEnvironment = _clientEnviroment,
                MerchantReferenceCode = merchRefCode,
                AllowPartial = _allowPartial ? "Y" : "N",
            };

            return acReq;
        }

        /// <summary>
        /// The empty prefix mapping keeps the default xsi/xsd namespace declarations off the root
        /// element. The output has no XML declaration, is indented, and leaves newlines in content
        /// untouched.
        /// </summary>
        public string SerializeMessage(object o, Type toType)
        {
            var ser = new XmlSerializer(toType);
            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false), // don't emit BOM
                OmitXmlDeclaration = true,
                NewLineHandling = NewLineHandling.None,
                Indent = true,
            };
            var sw = new StringWriter();
            using (var writer = XmlWriter.Create(sw, settings))
            {
                ser.Serialize(writer, o, ns);
            }

            return sw.ToString();
        }

        /// <summary>
        /// Expects the raw byte[] from SubmitRequest, decodes it as ASCII and deserializes it into
        /// toType; the caller then casts the result to the matching response class. A value that is
        /// not byte[] raises InvalidCastException, and malformed XML raises
        /// InvalidOperationException from XmlSerializer.
        /// </summary>
        private object DeserializeResponse(object data, Type toType)
        {
            byte[] bytes = (byte[])data;
            using (var sr = new StringReader(Encoding.ASCII.GetString(bytes, 0, bytes.Length)))
            {
                var ser = new XmlSerializer(toType);
                return ser.Deserialize(sr);
            }
        }

        /// <summary>
        /// Returns the stream itself when it is already a MemoryStream. Otherwise it copies
        /// everything into a new one in bufferSize chunks and rewinds it; the caller here only
        /// calls ToArray, which ignores Position.
        /// </summary>
        private MemoryStream GetAsMemoryStream(Stream s, int bufferSize)
        {
            if (s is MemoryStream)
            {
                return (MemoryStream)s;
            }

            var dst = new MemoryStream();
            CopyStream(dst, s, new byte[bufferSize]);
            dst.Position = 0;
            return dst;
        }

        /// <summary>
        /// Reads until Read returns 0 at end of stream, writing only the numBytesRead bytes
        /// actually received on each short read.
        /// </summary>
        private void CopyStream(Stream dst, Stream src, byte[] buffer)
        {
            int numBytesRead;
            while ((numBytesRead = src.Read(buffer, 0, buffer.Length)) > 0)
            {
                dst.Write(buffer, 0, numBytesRead);
            }
        }

        /// <summary>
        /// Shared path of every request: serialize, ASCII-encode, POST to the base URL with the
        /// action name appended, and return the whole body as bytes plus its media type. The action
        /// name is appended directly, so the base URL must already end with the separator it needs.
        /// </summary>
        private DynamicPoiTransportData SubmitRequest(
            string requestAction, object requestObject, Type requestType, int? timeout = null)
        {
            var requestBody = SerializeMessage(requestObject, requestType);
            var requestBytes = System.Text.Encoding.ASCII.GetBytes(requestBody);
            var responseData = new DynamicPoiTransportData();

            // The new source replaces any previous one. Its registration aborts this request when
            // Cancel fires, turning a blocked GetRequestStream or GetResponse into a WebException.
            _cts = new CancellationTokenSource();
            var wreq = WebRequest.Create(_dpoiUrl + requestAction);
            var ctr = _cts.Token.Register(() => { wreq.Abort(); });

            // Turning off Expect: 100-continue sends the body together with the headers instead of
            // waiting for an interim reply. The cast assumes an http or https URL.
            try
            {
                ((HttpWebRequest)wreq).ServicePoint.Expect100Continue = false;
                wreq.ContentType = "application/xml";
                wreq.Method = "POST";
                // Without an explicit timeout, the HttpWebRequest default of 100 seconds applies.
                if (timeout != null)
                {
                    wreq.Timeout = (int)timeout;
                }

                using (var requestStream = wreq.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }

                // GetResponse throws WebException on timeouts, aborts and non-success statuses, so
                // such failures reach callers as exceptions rather than as responses.
                var resp = wreq.GetResponse();
                byte[] rawMessage = GetAsMemoryStream(resp.GetResponseStream(), 4096).ToArray();
                // Only the media type is kept, so "application/xml; charset=utf-8" becomes
                // "application/xml". A missing header leaves Encoding unset.
                var contentType = resp.ContentType;
                if (contentType != null)
                {
                    var ct = new System.Net.Mime.ContentType(contentType);
                    responseData.Encoding = ct.MediaType;
                }

                responseData.RawMessage = rawMessage;
                responseData.TransportData = new Hashtable();
                // Closing the response frees its connection; unclosed, the third request to the
                // terminal waits for ever on the two-connection limit under Mono.
                resp.Close();
            }
            finally
            {
                // Disposing the registration stops a later Cancel from aborting a request that has
                // already finished.
                ctr.Dispose();
            }

            // Reached only when no exception was thrown; after a failure, _cts keeps the source of
            // the failed request.
            _cts = null; // We can no longer cancel this DPOI action.

            return responseData;
        }

        /// <summary>
        /// Logs at error level in the form "beginPayment Decision:D, Message:text".
        /// </summary>
        private void LogResponseError(string requestType, string decision, string message)
        {
            this.LogError($"{requestType} Decision:{decision}, Message:{message}");
        }

        /// <summary>
        /// Logs the outer message, then one "Inner:" line for each nested exception down the chain,
        /// and ends with the outermost stack trace only.
        /// </summary>
        private void LogExceptionError(Exception e)
        {
            var ex = e;
            var sb = new StringBuilder();
            sb.AppendLine($"[VSCA] Error: {ex.Message}");
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                sb.AppendLine($"Inner: {ex.Message}");
            }

            sb.AppendLine($"Stack: {e.StackTrace}");
            this.logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, sb.ToString());
        }

        private void LogError(string message)
        {
            this.logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "[VSCA] " + message);
        }

        private void LogVerbose(string message)
        {
            this.logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, "[VSCA] " + message);
        }

        /// <summary>
        /// Adopts any cookie the device returns and logs the change at debug level; every later
        /// request then carries the device's value. The response must be non-null.
        /// </summary>
        private void CheckTransCookie(TransactionSessionResponseBase responseBase)
        {
            if (responseBase.tranCookie != _tranCookie)
            {
                LogVerbose(string.Format("tranCookie changed from {0} to {1}", _tranCookie, responseBase.tranCookie));
                _tranCookie = responseBase.tranCookie;
            }
        }
        #endregion
    }
}
