/*
 * Sends card-read, abort-card-read and void requests for one store, terminal and register through
 * a single InputBase and returns its POSResponse. CardRead and VoidTransaction go through
 * RunRequest, which keeps a CancellationTokenSource in _cts only for the length of the blocking
 * call. Abort, while such a call is in progress, cancels that source and sends an abort request.
 * Once the running call returns, Aborted tells whether a cancel was requested during it. The token
 * is read only by RunRequest, to set Aborted.
 */
using System.Threading;

using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.VSCA
{
    internal class PosRequestDirect
    {
        private InputBase _inputBase;
        private string _storeId;
        private string _terminalId;
        private string _registerNumber;
        private string _clientEnvironment;
        /// <summary>
        /// Non-null only while RunRequest is waiting on InputBase; Abort uses it to tell whether a
        /// request is in progress.
        /// </summary>
        private CancellationTokenSource _cts;

        internal bool Aborted {
            get;
            private set;
        }

        internal PosRequestDirect(string storeId, string terminalId, string registerNumber, string clientEnvironment)
        {
            _storeId = storeId;
            _terminalId = terminalId;
            _registerNumber = registerNumber;
            _clientEnvironment = clientEnvironment;

            _inputBase = new InputBase(new HttpRequestContext(null, "VSCA"));
        }

        internal POSResponse CardRead(string invoiceNumber, string merchRefCode)
        {
            POSRequest posRequest = new POSRequest
            {
                RequestType = POSRequestType.CARD_READ,
                StoreId = _storeId,
                TerminalId = _terminalId,
                RegisterNumber = _registerNumber,
                InvoiceNumber = invoiceNumber,
                ClientEnvironment = _clientEnvironment,
                MerchantReferenceCode = merchRefCode
            };

            return RunRequest(posRequest);
        }

        /// <summary>
        /// Returns true at once without sending anything when no request is running; otherwise the
        /// result depends on the abort response.
        /// </summary>
        internal bool Abort(string invoiceNumber, string merchRefCode)
        {
            if (_cts != null)
            {
                _cts.Cancel();

                POSRequest posRequest = new POSRequest
                {
                    RequestType = POSRequestType.ABORT_CARD_READ,
                    StoreId = _storeId,
                    TerminalId = _terminalId,
                    RegisterNumber = _registerNumber,
                    InvoiceNumber = invoiceNumber,
                    ClientEnvironment = _clientEnvironment,
                    MerchantReferenceCode = merchRefCode
                };

                // Only a Decision of exactly "A" counts as success; any other value, including
                // null, gives false.
                return _inputBase.RunRequest(posRequest).Decision == "A";
            }

            return true;
        }

        internal POSResponse VoidTransaction(string invoiceNumber, string requestId, string merchRefCode)
        {
            POSRequest posRequest = new POSRequest
            {
                RequestType = POSRequestType.VOID,
                StoreId = _storeId,
                TerminalId = _terminalId,
                RegisterNumber = _registerNumber,
                InvoiceNumber = invoiceNumber,
                RequestId = requestId,
                ClientEnvironment = _clientEnvironment,
                MerchantReferenceCode = merchRefCode
            };

            return RunRequest(posRequest);
        }

        /// <summary>
        /// Run a request.
        /// </summary>
        /// <param name="posRequest"></param>
        private POSResponse RunRequest(POSRequest posRequest)
        {
            // Aborted is cleared first so it never carries a value over from an earlier request.
            Aborted = false;
            _cts = new CancellationTokenSource();

            POSResponse posResponse = _inputBase.RunRequest(posRequest);

            // Read after the call returns: true only if Abort cancelled _cts while InputBase was
            // running.
            Aborted = _cts.Token.IsCancellationRequested;
            // Clearing _cts means a later Abort sends nothing and returns true.
            _cts = null;

            return posResponse;
        }
    }
}
