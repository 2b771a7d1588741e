using System;
using System.Threading;
using MsrLib;
using MsrLib.Logging;

namespace RbaLib
{
    /// <summary>
    /// The CPX link with the terminal's EMV kernel channel added. EMV messages travel as length-prefixed
    /// "F1." frames (see <see cref="CpxCommManager"/>); their payload starts with the channel byte:
    /// <list type="bullet">
    /// <item>'S' synchronous: function, status, data. The host sends a command (function, data) and
    /// the kernel answers with the same function and its status.</item>
    /// <item>'A' asynchronous: function (Request from the kernel, Command from the host), status,
    /// service, reason, data. A kernel request is acknowledged once the host has taken it.</item>
    /// </list>
    /// The session is opened with "51.0" (the kernel answers with an OpenSession sync message) and
    /// closed with "51.1" (the kernel reports EmvClosedSession).
    /// </summary>
    internal class CpxEmvCommManager : CpxCommManager
    {
        private const byte SyncChannel = (byte)'S';
        private const byte AsyncChannel = (byte)'A';
        private const int F1HeaderLength = 5; // "F1." + 2-byte length

        private readonly string _name;
        private readonly object _waitSyncRoot = new object();
        private CpxEmvSyncMessage _syncReply;
        private CpxEmvAsyncMessage _asyncReply;
        private CpxEmvSyncFunction _syncWaitFunction;
        private VegaEmvService _asyncWaitService = VegaEmvService.EMV_SERVICE_NONE;
        private readonly ManualResetEvent _replyArrived = new ManualResetEvent(false);

        public CpxEmvCommManager(string name, IMsrLogger logger, TeliumStreamBase stream)
            : base(logger, stream)
        {
            _name = name;
        }

        public CpxEmvSyncResponseCallback EmvSyncResponseReceived { get; set; }

        /// <summary>
        /// Takes a kernel request; the request is ACKed when the result is a success, NAKed otherwise.
        /// </summary>
        public Func<CpxEmvCommManager, CpxEmvAsyncMessage, AsyncMessageResult> EmvAsyncMessageReceived { get; set; }

        public static CpxEmvCommandStatus GetEmvSyncCommandStatus(CpxEmvSyncMessage message)
        {
            return message == null ? CpxEmvCommandStatus.Timeout : message.Status;
        }

        public bool StartEmvSession()
        {
            return WriteMessage("51.0");
        }

        public bool StopEmvSession()
        {
            return WriteMessage("51.1");
        }

        /// <summary>
        /// Loads the kernel's initialisation data and waits for its answer.
        /// </summary>
        public bool EmvInit(byte[] data, int count, out CpxEmvCommandStatus status)
        {
            byte[] payload = new byte[2 + count];
            payload[0] = SyncChannel;
            payload[1] = (byte)CpxEmvSyncFunction.Init;
            Array.Copy(data, 0, payload, 2, count);

            lock (_waitSyncRoot)
            {
                _syncReply = null;
                _syncWaitFunction = CpxEmvSyncFunction.Init;
                _replyArrived.Reset();
                try
                {
                    if (!WriteF1Message(payload))
                    {
                        status = CpxEmvCommandStatus.NotAcknowledged;
                        return false;
                    }
                    if (!_replyArrived.WaitOne(EmvCommandTimeout, false))
                    {
                        status = CpxEmvCommandStatus.Timeout;
                        return false;
                    }
                    status = GetEmvSyncCommandStatus(_syncReply);
                    return status == CpxEmvCommandStatus.OK;
                }
                finally
                {
                    _syncWaitFunction = 0;
                }
            }
        }

        public bool SendEmvAsyncCommand(VegaEmvService service, VegaEmvReason reason, byte[] data, out CpxEmvCommandStatus status)
        {
            bool ok = WriteF1Message(BuildAsyncCommand(service, reason, data));
            status = ok ? CpxEmvCommandStatus.OK : CpxEmvCommandStatus.NotAcknowledged;
            return ok;
        }

        /// <summary>
        /// Sends a service command and waits for the kernel's message for the same service; null when
        /// the command is not taken or not answered in time.
        /// </summary>
        public CpxEmvAsyncMessage SendEmvAsyncCommandAndWait(VegaEmvService service, VegaEmvReason reason, byte[] data, out CpxEmvCommandStatus status)
        {
            lock (_waitSyncRoot)
            {
                _asyncReply = null;
                _asyncWaitService = service;
                _replyArrived.Reset();
                try
                {
                    if (!WriteF1Message(BuildAsyncCommand(service, reason, data)))
                    {
                        status = CpxEmvCommandStatus.NotAcknowledged;
                        return null;
                    }
                    if (!_replyArrived.WaitOne(EmvCommandTimeout, false))
                    {
                        status = CpxEmvCommandStatus.Timeout;
                        return null;
                    }
                    status = CpxEmvCommandStatus.OK;
                    return _asyncReply;
                }
                finally
                {
                    _asyncWaitService = VegaEmvService.EMV_SERVICE_NONE;
                }
            }
        }

        private static byte[] BuildAsyncCommand(VegaEmvService service, VegaEmvReason reason, byte[] data)
        {
            int count = data == null ? 0 : data.Length;
            byte[] payload = new byte[5 + count];
            payload[0] = AsyncChannel;
            payload[1] = (byte)CpxEmvAsyncFunction.Command;
            payload[2] = (byte)CpxEmvAsyncMessageStatus.Normal;
            payload[3] = (byte)service;
            payload[4] = (byte)reason;
            if (count > 0)
                Array.Copy(data, 0, payload, 5, count);
            return payload;
        }

        /// <summary>
        /// "F1." + 2-byte big-endian payload length + payload.
        /// </summary>
        private bool WriteF1Message(byte[] payload)
        {
            byte[] msg = new byte[F1HeaderLength + payload.Length];
            msg[0] = 0x46;
            msg[1] = 0x31;
            msg[2] = 0x2E;
            msg[3] = (byte)(payload.Length >> 8);
            msg[4] = (byte)(payload.Length & 0xFF);
            payload.CopyTo(msg, F1HeaderLength);
            return WriteMessage(msg, 0, msg.Length);
        }

        private static bool IsAsyncMessage(ReadMessageType msgType, byte[] message)
        {
            return msgType == ReadMessageType.F1 && message.Length > F1HeaderLength && message[F1HeaderLength] == AsyncChannel;
        }

        protected override void SendAck(ReadMessageType msgType, byte[] message)
        {
            // A kernel request is answered once the host has taken it (OnMessageReceived).
            if (IsAsyncMessage(msgType, message))
                return;
            base.SendAck(msgType, message);
        }

        protected override void OnMessageReceived(ReadMessageType msgType, byte[] message)
        {
            if (msgType != ReadMessageType.F1)
            {
                base.OnMessageReceived(msgType, message);
                return;
            }
            if (message.Length <= F1HeaderLength + 2)
            {
                DebugOut("{0}: F1 message too short ({1} bytes)", _name, message.Length);
                return;
            }

            if (message[F1HeaderLength] == SyncChannel)
            {
                var sync = new CpxEmvSyncMessage
                {
                    Function = (CpxEmvSyncFunction)message[F1HeaderLength + 1],
                    Status = (CpxEmvCommandStatus)message[F1HeaderLength + 2],
                    RawMessage = message,
                    DataOffset = F1HeaderLength + 3,
                };
                if (sync.Function == _syncWaitFunction && _syncReply == null)
                {
                    _syncReply = sync;
                    _replyArrived.Set();
                }
                var cb = EmvSyncResponseReceived;
                if (cb != null)
                    cb(this, sync);
                return;
            }

            if (message[F1HeaderLength] != AsyncChannel || message.Length < F1HeaderLength + 5)
            {
                DebugOut("{0}: unknown EMV message channel {1:X2}", _name, message[F1HeaderLength]);
                return;
            }

            var async = new CpxEmvAsyncMessage
            {
                Function = (CpxEmvAsyncFunction)message[F1HeaderLength + 1],
                Status = (CpxEmvAsyncMessageStatus)message[F1HeaderLength + 2],
                Service = (VegaEmvService)message[F1HeaderLength + 3],
                Reason = (VegaEmvReason)message[F1HeaderLength + 4],
                Data = message,
                DataOffset = F1HeaderLength + 5,
                DataCount = message.Length - (F1HeaderLength + 5),
            };

            AsyncMessageProcessResult result;
            if (async.Service == _asyncWaitService)
            {
                _asyncReply = async;
                _replyArrived.Set();
                result = AsyncMessageProcessResult.InternalSuccess;
            }
            else
            {
                var handler = EmvAsyncMessageReceived;
                result = handler == null
                    ? new AsyncMessageProcessResult(AsyncMessageResult.Failure, async)
                    : new AsyncMessageProcessResult(handler(this, async), async);
            }

            if (result.Success)
                base.SendAck(msgType, message);
            else
                SendNak(msgType, message);
            result.InvokePostAckCallback();
        }
    }
}
