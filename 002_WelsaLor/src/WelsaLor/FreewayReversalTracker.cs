/*
 * Holds what is needed to void one earlier Freeway request and sends that void through
 * FreewayAuthorizeProcessor until one is accepted. The constructor keeps the original
 * RequestMessage, its request id and the processor. Reverse builds a fresh void message from
 * these, and Dispose drops the message and processor references.
 */
using System;
using System.Reflection;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor
{
    public class FreewayReversalTracker : IReversalTracker, IDisposable
    {
        private FreewayAuthorizeProcessor _processor;
        private RequestMessage _request;
        private string _requestId;

        public string ChipData { get; set; }

        public string Comment { get; set; }

        public bool Reversed { get; private set; }

        public string VoidReasonCode { get; set; }

        public string UniqueIdentifier { get; }

        public FreewayReversalTracker(RequestMessage req, string requestId, FreewayAuthorizeProcessor processor, string comment = "SynolixDispatcher failsafe", string voidReasonCode = null, string chipData = null)
        {
            UniqueIdentifier = Guid.NewGuid().ToString();
            _request = req;
            _requestId = requestId;
            _processor = processor;
            Comment = comment;
            VoidReasonCode = voidReasonCode;
            ChipData = chipData;
        }

        public bool Reverse()
        {
            // Once a void is accepted, later calls return true without sending again. A rejected
            // void leaves Reversed false, so Reverse can be retried.
            if (Reversed) { return true; }
            AssemblyName assemblyName = Assembly.GetEntryAssembly().GetName();
            // Only client, store, terminal and network data are copied from the original message.
            // orderRequestID points the void at the original request, and the application name and
            // version come from the entry assembly.
            var req = new RequestMessage
            {
                clientId = _request.clientId,
                storeId = _request.storeId,
                terminalId = _request.terminalId,
                voidService = new VoidService
                {
                    run = "true",
                    reason = VoidReasonCode,
                    offline = "N"
                },
                comments = Comment,
                orderRequestID = _requestId,
                clientApplication = assemblyName.Name,
                clientApplicationVersion = assemblyName.Version.ToString(),
                networkData = _request.networkData
            };

            // The pos block is attached only when chip data was given.
            if (ChipData != null)
            {
                req.pos = new Pos
                {
                    chipData = ChipData
                };
            }

            // The void is never forced offline and skips the site-code lookup, as
            // VoidFailedTransaction does.
            ReplyMessage res = _processor.RunFreewayRequest(req, forceOffline: false, bypassSiteCodeLookup: true);

            // Only an exact ACCEPT decision counts as reversed; any other value returns false.
            if (res.decision == "ACCEPT")
            {
                Reversed = true;
            }

            return Reversed;
        }

        /// <summary>
        /// Reverse reads _request and _processor, so it must not run after Dispose unless it had
        /// already succeeded.
        /// </summary>
        public void Dispose()
        {
            _request = null;
            _processor = null;
        }

    }
}
