/*
 * Wraps one RbaCommManager connection to a device and keeps a last-error code and message that
 * callers read after a failure. Reading runs as a chain of asynchronous reads. StartRead begins
 * one read, and ReadMessageCompleted hands each received message to MessageReceivedCallback and
 * then starts the next read. The chain stops on EOF, on an exception, or when the callback
 * disposes or disconnects the object. SendMessage writes synchronously and returns whether the
 * device acknowledged. Any write exception disposes the connection. After that, later sends fail
 * fast at the null check.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MsrLib;
using MsrLib.Logging;
using RbaLib.Upp.Messages;
using AsyncCallback = System.AsyncCallback;
using IAsyncResult = System.IAsyncResult;

namespace RbaLib
{
	internal static class SendMessageOptionsUtil
	{
		/// <summary>
		/// Returns true only when the NoTrace bit is clear. Any options value that includes NoTrace
		/// gives false, whatever other flags are set.
		/// </summary>
		public static bool ShouldTrace (SendMessageOptions opts)
		{
			return ((opts & SendMessageOptions.NoTrace) == 0);
		}
	}
    internal class SimObjectBase : IDisposable
    {
        int _lastError;
        string _lastMessage;
        RbaCommManager _commManager;
        bool _isDisconnected;
        bool _isDisposed;
        MessageReceivedCallback _mrc;

        public void SetLastError (int errcode, string message)
        {
            _lastError = errcode;
            _lastMessage = message;
        }



        /// <summary>
        /// Builds an object that has already failed: it is marked disconnected and disposed, and it
        /// has no comm manager. Only LastError and LastMessage carry meaning, DevicePath returns
        /// null, and Dispose does nothing.
        /// </summary>
        public SimObjectBase (int error, string message)
        {
            _isDisconnected = true;
            _isDisposed = true;
            _lastError = error;
            _lastMessage = message;
        }

        public SimObjectBase (LogShim logger, TeliumStreamBase igstream)
            : this (new RbaCommManager (logger, igstream))
        {
        }

        public LogShim Logger {
            get { return this._commManager.Logger; }
            set { this._commManager.Logger = value; }
        }

        /// <summary>
        /// The object takes ownership of rbacomm, and CleanUp disposes it.
        /// </summary>
        public SimObjectBase (RbaCommManager rbacomm)
        {
            this._commManager = rbacomm;
        }

        public bool P2PEFailsafe {
            get { return this._commManager.P2PEFailsafe; }
            set { this._commManager.P2PEFailsafe = value; }
        }

        public string DevicePath {
            get
            {
                // The field is null after CleanUp or when the error-only constructor was used.
                if (this._commManager == null)
                    return null;
                else
                    return this._commManager.UnderlyingStream.DevicePath;
            }
        }
        public MessageReceivedCallback MessageReceivedCallback
        {
            get
            {
                return _mrc;
            }
            set
            {
                _mrc = value;
            }
        }
        public int LastError
        {
            get
            {
                return _lastError;
            }
        }
        public string LastMessage
        {
            get
            {
                return _lastMessage;
            }
        }
        public bool IsDisconnected
        {
            get
            {
                return _isDisconnected;
            }
        }
        public bool IsDisposed
        {
            get
            {
                return _isDisposed;
            }
        }

		public void AddResponseMessageFilter (IMessageFilter filter)
		{
			_commManager.AddResponseMessageFilter (filter);
		}

		public void RemoveResponseMessageFilter (IMessageFilter filter)
		{
			_commManager.RemoveResponseMessageFilter (filter);
		}
        private void OnMessageReceived (byte[] message)
        {
            // Copies the delegate to a local first, so a concurrent assignment of null between the
            // check and the call cannot cause a null invocation.
            var mrc = this._mrc;
            if (mrc != null) {
                mrc (message);
            }
        }
        protected virtual void CleanUp()
        {
            // Subclasses overriding CleanUp can extend this teardown. SendMessage relies on it
            // replacing _commManager with null.
            _lastError = 6;
            _lastMessage = "Object disposed";
            _isDisposed = true;
            if (_commManager != null) {
                _commManager.Dispose ();
                _commManager = null;
            }
        }

        public void Dispose()
        {
            // The guard means the comm manager is disposed at most once through Dispose.
            if (_isDisposed)
                return;
            CleanUp();
        }


        public void StartRead ()
        {
            if (IsDisposed)
                throw new ObjectDisposedException ("SimObject");
            // The comm manager is passed as the async state, so the completion can end the read
            // even if _commManager has been set to null in the meantime.
            this._commManager.BeginReadMessage (this.ReadMessageCompleted, this._commManager);
        }



        protected static int GetErrorCodeForException (Exception ex)
        {
            if (ex is Win32Exception) {
                return ((Win32Exception)ex).NativeErrorCode;
            }
            else {
                var hr = System.Runtime.InteropServices.Marshal.GetHRForException (ex);
                const int FACILITY_WIN32 = 7;
                const int FACILITY_MASK = 0x3FFF;
                // Unwraps Win32-facility HRESULTs to their low 16 bits. For hr 0x80070005, (hr >>
                // 16) & 0x3FFF is 7, so the method returns 5. Other HRESULTs are returned whole.
                return ((hr >> 16) & FACILITY_MASK) == FACILITY_WIN32 ?
                    hr & 0xFFFF :
                    hr;
            }
        }

        /// <summary>
        /// Receives the message from the device.
        /// 
        /// NOTE - ALWAYS assume this is run IN THE FUTURE in a background thread.
        /// ALWAYS. ALWAYS. If you try to do some printf debugging here and it says
        /// "this is running on the main thread so I can access _x after this"
        /// it is probably really on some other thread, so DON'T. DON'T. DON'T.
        /// </summary>
        /// <param name="iar">Iar.</param>
        private void ReadMessageCompleted (IAsyncResult iar)
        {
            // Runs on a background thread, so fields set here may be observed concurrently by
            // callers.
            var ob = (RbaCommManager)iar.AsyncState;
            try {
                while (true) {
                    try {
                        var buf = ob.EndReadMessage (iar);

                        // Interpret read failure or EOF as a call to shut down.
                        if (buf == null || buf.Length == 0) {
                            // No further read is started here, so a null or empty buffer ends the
                            // read chain.
                            _isDisconnected = true;
                            _lastError = 38;
                            _lastMessage = "EOF or read error?";
                        }
                        else {
                            OnMessageReceived (buf);
                            // Might be disposed or disconnected by the event we just called.
                            if (IsDisconnected || IsDisposed) {
                                // Either the message read callback or something else disposed or
                                // disconnected us and killed _requestor. Cut & run.
                                return;
                            }
                            else {
                                // Each completed message issues exactly one new read, which keeps
                                // one read outstanding while the object is alive.
                                StartRead ();
                            }
                        }
                        // The loop body runs once: every path either breaks or returns.
                        break;
                    }
                    catch (OperationCanceledException) {
                        // IGNORE - usually a thread was canceled by payment ending.
                        if (IsDisconnected || IsDisposed) {
                            return;
                        }
                        else {
                            // Restart the read and move on.
                            StartRead ();
                            break;
                        }
                    }
                }
            }
            catch (Exception oe) {
                // Any other failure, including one from StartRead, ends the chain and marks the
                // object disconnected with the exception's code.
                var error = GetErrorCodeForException (oe);
                _isDisconnected = true;
                _lastError = error;
                _lastMessage = oe.Message;
            }
        }

        // Returns true if sent successfully.
		public bool SendMessage (byte[] buffer, int offset, int count, SendMessageOptions opts)
        {
            if (this._commManager == null) {
                _lastMessage = "Device disconnected";
                // This null check is reached after CleanUp or when the error-only constructor was
                // used.
                _lastError = 1617;
                return false;
            }

            try {
                var gotAck = this._commManager.WriteMessage (buffer, offset, count, opts);
                if (!gotAck) {
                    _lastError = 31;
                    _lastMessage = "Device did not ACK request";
                }
                return gotAck;
            }
            catch (Exception ex) {
                // CleanUp runs first because it sets its own error code. The assignments after it
                // overwrite that code with the exception's. Later sends then hit the null check
                // above.
                CleanUp ();
                _lastError = GetErrorCodeForException (ex);
                _lastMessage = ex.Message;
                return false;
            }
        }
    }
}
