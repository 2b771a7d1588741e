namespace RbaLib.Upp
{
    using System;
    using System.Text;
    using System.Threading;
    using MsrLib;
    using MsrLib.Logging;
    using RbaLib.Upp.Messages;

    /// <summary>
    /// Manages communication traffic on the underlying system (USB)
    /// connection. Handles receipt of initial card read formatting,
    /// command response synchronization towards the underlying USB device,
    /// and event notification and callbacks.
    /// </summary>
    /// <remarks>
    /// Acts as interface between the UPP stream and the device-specific USB
    /// layer. The USB layer is divided into devices/drivers, each of which must
    /// support the IUppStream interface. Each UppCommManager is tied to an open
    /// USB stream, and will report errors from operations on that stream only.
    ///
    /// Threading: All operations must be run from the MsrDevice dispatch
    /// thread. Sending messages, etc., must all be processed from the
    /// dispatch thread. Not doing so results in undefined behavior, and may
    /// break device communications and possibly crash the device firmware.
    /// DeviceRemoved and MessageReceived may be fired from other threads.
    /// </remarks>
    internal sealed class UppCommManager : IDisposable
    {
        /// <summary>
        /// The constructor, requires a valid UPP stream and logger
        /// </summary>
        /// <param name="igstream">UPP compatible stream</param>
        /// <param name="logger">logger to send all logging to</param>
        /// <param name="messageQueue">queue of incoming messages to process</param>
        public UppCommManager(
            TeliumStreamBase igstream,
            LogShim logger,
            UppMessageQueue messageQueue)
        {
            // save off data
            this._igstream = igstream ?? throw new ArgumentNullException("igstream");
            // A null logger is rejected up front because every failure path below logs before it
            // throws.
            this._logger = logger ?? throw new ArgumentNullException("logger");
            this._messageQueue = messageQueue ?? throw new ArgumentNullException("messageQueue");

            // use UTF8 encoding until it is known what the device
            // actually supports
            this._deviceEncoding = Utilities.Utils.UppEncoding;

            // attach to the comm manager for event notifications
            this._igstream.DeviceRemoved += this.DeviceRemovedHandler;

            // setup the data stream
            this._simobj = new SimObjectBase(logger, igstream);
            // The callback is wired before StartRead so that no message read from the device can
            // arrive while no handler is attached.
            this._simobj.MessageReceivedCallback = this.OnMessageReceivedFromDevice;

            // start reading from the device
            this._simobj.StartRead();
        }

        // used for sending messages and getting replies
        public delegate void MessageReceivedHandler(byte[] msg);

        // device has been disconnected
        public event EventHandler DeviceRemoved;

        // callbacks
        public event MessageReceivedHandler MessageReceived;

        /// <summary>
        /// Gets the loaded device path
        /// </summary>
        public string DevicePath
        {
            get
            {
                // Every device-state property forwards to the stream object, so the values reflect
                // whatever that object recorded on its last failed operation.
                return this._simobj.DevicePath;
            }
        }

        /// <summary>
        /// Gets the last device error
        /// </summary>
        public int LastError
        {
            get
            {
                return this._simobj.LastError;
            }
        }

        /// <summary>
        /// Get the last device error message
        /// </summary>
        public string LastErrorMessage
        {
            get
            {
                return this._simobj.LastMessage;
            }
        }

        /// <summary>
        /// Disposal implementation
        /// </summary>
        public void Dispose()
        {
            // only run once
            if (this._isDisposed)
            {
                // A second call returns here, which keeps the wait handle from being closed twice.
                return;
            }

            // The stream object is disposed before the wait handle is closed, so the read callback
            // stops before the event it signals goes away.
            this._simobj.Dispose();

            this._synchronizedMessageEvent.Close();

            this._isDisposed = true;
        }

        /// <summary>
        /// Throws a runtime exception reflecting the last error. Formed into
        /// a verbose message including the originating
        /// </summary>
        /// <exception cref='MsrFailureException'>
        /// Always thrown
        /// </exception>
        public void ThrowLastError(string method)
        {
            // get the error, throw a MsrFailureException
            MsrErrorInfo ei = this.GetLastErrorInfo();
            // The error info is taken from the stream object at throw time, so it must be called
            // right after the failing operation, before anything else can overwrite LastError.
            throw new MsrFailureException(method, ei);
        }

        /// <summary>
        /// Sends a message to the device. Blocks until processed
        /// </summary>
        /// <remarks>
        /// SendMessage, and all QUERY functions, are expected to be called
        /// only from the MsrDevice dispatch thread.
        ///
        /// By default, sending a message will retry bad ACK related errors.
        /// This macro-function handles the process of sending the message,
        /// waiting for ACK (or retrying a limited amount of messages if ACK-
        /// bad sequence), waiting for STX, creating the buffer, and waiting
        /// for ETX and calculating/verifying LRC/VRC. This property does not
        /// apply to CommSendRawData, only CommSendMessage.
        /// </remarks>
        /// <param name="message">Message to send (raw bytes)</param>
        /// <exception cref="MsrFailureException">Device or communications error, details in LastError property</exception>
        public void SendMessage(byte[] message)
        {
            // Uses the default options, so bad-ACK retries stay on.
            this.SendMessage(message, SendMessageOptions.None);
        }

        /// <summary>
        /// Sends a message to the device. Blocks until processed
        /// </summary>
        /// <remarks>
        /// SendMessage, and all QUERY functions, are expected to be called
        /// only from the MsrDevice dispatch thread.
        ///
        /// By default, sending a message will retry bad ACK related errors.
        /// This macro-function handles the process of sending the message,
        /// waiting for ACK (or retrying a limited amount of messages if ACK-
        /// bad sequence), waiting for STX, creating the buffer, and waiting
        /// for ETX and calculating/verifying LRC/VRC. This property does not
        /// apply to CommSendRawData, only CommSendMessage.
        /// </remarks>
        /// <param name="message">Message to send (raw bytes)</param>
        /// <exception cref="MsrFailureException">Device or communications error, details in LastError property</exception>
        public void SendMessage(byte[] message, SendMessageOptions options)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            // Throws if the caller is not on the dispatch thread; sends from any other thread can
            // corrupt the device exchange.
            this._messageQueue.VerifyRunningFromDispatchThread();

            // A true result means the stream object sent the message and got it acknowledged, and
            // nothing more is done.
            if (this._simobj.SendMessage(message, 0, message.Length, options))
            {
                return;
            }

            // if disposed or disconnected from the device, this was to be expected
            if (this._simobj.IsDisposed || this._simobj.IsDisconnected)
            {
                // A failure after disposal or disconnect is expected, so it is logged separately
                // from protocol failures, but it still throws.
                this._logger.LogMessage(MsrLogLevel.Error, "SendMessage failed: Device has disconnected");
                this.ThrowLastError(@"SendMessage");
                // Never reached, because ThrowLastError always throws.
                return;
            }

            // other errors may be protocol related, so log it at a higher level
            // as it is not expected to occur
            this._logger.LogMessage(MsrLogLevel.Error, "SendMessage failed: Retry limit has been exceeded");

            // failures will call function to fill in LastError, and throw an exception
            this.ThrowLastError(@"SendMessage");
        }

        /// <summary>
        /// Changes the device encoding scheme, used for all future decoding
        /// and encoding of device-specific data.
        /// </summary>
        /// <param name="encoding">New device encoding</param>
        public void UpdateEncoding(Encoding encoding)
        {
            // Replies already parsed keep their old decoding; only parses that start after this
            // call use the new encoding.
            this._deviceEncoding = encoding ?? throw new ArgumentNullException("encoding");
        }

        /// <summary>
        /// Sends a message to the device, and waits for a response
        /// </summary>
        /// <remarks>
        /// Unlike SendMessage(), which only sends a message to the device and
        /// does not wait for any kind of reply, this function sends a message to the
        /// device and waits until the device *replies* to the host with the
        /// request filter establishing what type of reply is expected.
        /// </remarks>
        /// <typeparam name="TResponse">Response message type expected (filter)</typeparam>
        /// <param name="requestMsg">Request to send</param>
        /// <param name="filter">Filter so callback isn't called with all messages</param>
        /// <param name="parser">Callback to handle sent messages</param>
        /// <returns>Response message, or null if not found</returns>
        public TResponse SendAndReceive<TResponse>(
            byte[] requestMsg,
            Predicate<byte[]> filter,
            Func<Encoding, byte[], IMsrLogger, TResponse> parser)
            where TResponse : UppMessage
        {
            // The default timeout is 7000 ms, which is 7 seconds.
            return this.SendAndReceive<TResponse>(
                requestMsg,
                filter,
                parser,
                7000,
                SendMessageOptions.None);
        }

        /// <summary>
        /// Sends a message to the device, and waits for a response
        /// </summary>
        /// <remarks>
        /// Unlike SendMessage(), which only sends a message to the device and
        /// does not wait for any kind of reply, this function sends a message to the
        /// device and waits until the device *replies* to the host with the
        /// request filter establishing what type of reply is expected.
        /// </remarks>
        /// <typeparam name="TResponse">Response message type expected (filter)</typeparam>
        /// <param name="requestMsg">Request to send</param>
        /// <param name="filter">Filter so callback isn't called with all messages</param>
        /// <param name="parser">Callback to handle sent messages</param>
        /// <param name="timeoutMs">Timeout after which the operation will fail with a MsrFailureException</param>
        /// <returns>Response message, or null if not found</returns>
        public TResponse SendAndReceive<TResponse>(
            byte[] requestMsg,
            Predicate<byte[]> filter,
            Func<Encoding, byte[], IMsrLogger, TResponse> parser,
            int timeoutMs)
            where TResponse : UppMessage
        {
            return this.SendAndReceive<TResponse>(
                requestMsg,
                filter,
                parser,
                timeoutMs,
                SendMessageOptions.None);
        }

        /// <summary>
        /// Sends a message to the device, and waits for a response
        /// </summary>
        /// <remarks>
        /// Unlike SendMessage(), which only sends a message to the device and
        /// does not wait for any kind of reply, this function sends a message to the
        /// device and waits until the device *replies* to the host with the
        /// request filter establishing what type of reply is expected.
        /// </remarks>
        /// <typeparam name="TResponse">Response message type expected (filter)</typeparam>
        /// <param name="requestMsg">Request to send</param>
        /// <param name="filter">Filter so callback isn't called with all messages</param>
        /// <param name="parser">Callback to handle sent messages</param>
        /// <param name="timeoutMs">Timeout after which the operation will fail with a MsrFailureException</param>
        /// <param name="options">Options passed to the RbaCommManager</param>
        /// <returns>Response message, or null if not found</returns>
        public TResponse SendAndReceive<TResponse>(
            byte[] requestMsg,
            Predicate<byte[]> filter,
            Func<Encoding, byte[], IMsrLogger, TResponse> parser,
            int timeoutMs,
            SendMessageOptions options)
            where TResponse : UppMessage
        {
            if (parser == null)
            {
                throw new ArgumentNullException("parser");
            }

            // On timeout this call throws rather than returning null, so the parser runs only on a
            // matched reply.
            byte[] resultBuf = this.SendAndReceiveRaw(requestMsg, filter, timeoutMs, options);

            // Parse the response
            return resultBuf == null ? null : parser(this._deviceEncoding, resultBuf, this._logger);
        }

        /// <summary>
        /// Sends a message to the device and waits for a response.
        /// </summary>
        /// <param name="requestMsg">Request to send</param>
        /// <param name="filter">Filter that is called with all messages</param>
        /// <param name="timeoutMs">Timeout after which the operation will fail with an exception</param>
        /// <param name="options">Options passed to the RbaCommManager</param>
        /// <returns>Response message, or null if not found</returns>
        public byte[] SendAndReceiveRaw(
            byte[] requestMsg,
            Predicate<byte[]> filter,
            int timeoutMs,
            SendMessageOptions options = SendMessageOptions.None)
        {
            if (requestMsg == null)
            {
                throw new ArgumentNullException("requestMsg");
            }

            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            // A zero or negative timeout is rejected, which also rules out an infinite wait such
            // as -1.
            if (timeoutMs < 1)
            {
                throw new ArgumentOutOfRangeException("Timeout must be greater than 0");
            }

            // The single filter/reply slot only holds up because all synchronous requests come
            // from this one thread, so two of them never overlap.
            this._messageQueue.VerifyRunningFromDispatchThread();

            lock (this._synchronousMessageLock)
            {
                // Clear any previous excess data and reset
                this._synchronousReply = null;
                // The filter is armed and the event reset before the request is sent, so a reply
                // that arrives at once is still caught rather than missed.
                this._synchronizedMessageFilter = filter;
                this._synchronizedMessageEvent.Reset();
            }

            // send off the request
            this.SendMessage(requestMsg, options);

            // wait for the transaction to complete
            this._synchronizedMessageEvent.WaitOne(timeoutMs);

            lock (this._synchronousMessageLock)
            {
                // Remove the synchronizing filter
                this._synchronizedMessageFilter = null;

                // no message received =(
                if (this._synchronousReply == null)
                {
                    // Error code 258 is passed here to mark the timeout.
                    throw new MsrFailureException(
                        "Timed out waiting for message response",
                        new MsrErrorInfo(258, null, null));
                }

                // The reply is taken and the slot cleared under the lock, so a later request
                // cannot see a stale reply.
                byte[] resultBuf = this._synchronousReply;

                // clear out synchronous data
                this._synchronousReply = null;

                return resultBuf;
            }
        }

        /// <summary>
        /// Adds a filter so any messages from the device will have their
        /// response messages automatically ACK'ed or NAK'ed as desired
        /// </summary>
        /// <param name="filter">Filter to add</param>
        public void AddResponseMessageFilter(IMessageFilter filter)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            // Filters added here decide whether device messages get an automatic ACK or NAK; that
            // behaviour belongs to the stream object, not this class.
            this._simobj.AddResponseMessageFilter(filter);
        }

        /// <summary>
        /// Remove a message filter
        /// </summary>
        /// <param name="filter">Filter to remove</param>
        public void RemoveResponseMessageFilter(IMessageFilter filter)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            this._simobj.RemoveResponseMessageFilter(filter);
        }

        /// <summary>
        /// Synchronized message lock, controls
        /// </summary>
        private readonly object _synchronousMessageLock = new object();

        /// <summary>
        /// Event to be set when a synchronized event has arrived
        /// </summary>
        private ManualResetEvent _synchronizedMessageEvent = new ManualResetEvent(initialState: false);

        /// <summary>
        /// The disposed flag
        /// no need for volatile since this is on the dispatch thread
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// The UPP compatible stream
        /// </summary>
        private readonly TeliumStreamBase _igstream;

        /// <summary>
        /// Simulated object for reading the data
        /// </summary>
        private readonly SimObjectBase _simobj;

        /// <summary>
        /// Object to send logging trace to
        /// </summary>
        private readonly LogShim _logger;

        /// <summary>
        /// Message queue to process messages on
        /// </summary>
        private readonly UppMessageQueue _messageQueue;

        /// <summary>
        /// Filter to apply which will wake the waiting thread when a message
        /// is received
        /// </summary>
        private Predicate<byte[]> _synchronizedMessageFilter;

        /// <summary>
        /// Raw data for last synchronous response received
        /// </summary>
        private byte[] _synchronousReply;

        /// <summary>
        /// Encoding being used to communicate with the device
        /// </summary>
        private Encoding _deviceEncoding;

        /// <summary>
        /// Host has lost connection with the UPP device
        /// </summary>
        /// <param name="sender">The object firing the event</param>
        /// <param name="e">Event arguments, empty for this event</param>
        private void DeviceRemovedHandler(object sender, EventArgs e)
        {
            // callback that we're all done
            EventHandler handler = this.DeviceRemoved;
            // The delegate is copied to a local first, so a subscriber removed on another thread
            // cannot cause a null call between the check and the call.
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Last error information structure
        /// </summary>
        /// <returns>Error information structure</returns>
        private MsrErrorInfo GetLastErrorInfo()
        {
            // The third argument is always null here.
            return new MsrErrorInfo(this.LastError, this.LastErrorMessage, null);
        }

        /// <summary>
        /// Handle message received from device
        /// </summary>
        /// <param name="message">Message received</param>
        private void OnMessageReceivedFromDevice(byte[] message)
        {
            // This runs on the read thread, so the lock keeps the filter check and the reply store
            // atomic with respect to the waiting dispatch thread.
            lock (this._synchronousMessageLock)
            {
                // see if it hit the filter and wake the synchronized thread
                if (this._synchronizedMessageFilter != null)
                {
                    // Only the first message that passes the filter is kept; clearing the filter
                    // right away sends any later matches down the normal path.
                    if (this._synchronizedMessageFilter(message))
                    {
                        this._synchronizedMessageFilter = null;

                        // save off the data and wake the thread
                        this._synchronousReply = message;
                        this._synchronizedMessageEvent.Set();

                        // A matched reply is consumed here and never reaches MessageReceived
                        // subscribers.
                        return;
                    }

                    // out-of-band data
                    this._logger.LogMessage(
                        MsrLogLevel.Warning,
                        @"Warning: Out of band message received: {0}",
                        this._deviceEncoding.GetString(message));
                }
            }

            // process the data
            MessageReceivedHandler handler = this.MessageReceived;
            // The delegate is copied to a local first for the same null-race reason as in
            // DeviceRemovedHandler.
            if (handler != null)
            {
                handler(message);
            }
            else
            {
                // With no subscriber the message is only logged, then lost.
                this._logger.LogMessage(
                    MsrLogLevel.Warning,
                    @"Warning: No message handler subscribed, dropping message: {0}",
                    this._deviceEncoding.GetString(message));
            }
        }
    }
}
