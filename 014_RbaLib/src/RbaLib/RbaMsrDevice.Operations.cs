/*
 * Holds the nested helper types of the RBA device driver: a queue that runs device messages on a
 * pool thread, the file-write packet builder, payment, display, signature and user-input
 * operations, a session key manager, enums, and parsers for configuration and variable replies.
 * Incoming messages are posted to RbaEventQueue, and its single worker passes each one to a queued
 * callback or to the handler the owner picks for that message. The operations each build a request
 * string, send it through the owner and turn the device's reply codes into MsrOperationEventFields
 * posted back through the base operation classes. The payment and display operations save device
 * state when a user-input operation nests inside them and restore it when that operation ends.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using InTheHand.Net;
using InTheHand.Net.Sockets;

using MsrLib;
using MsrLib.Logging;

using LorroTra;
using RbaLib.Upp;
using RbaLib.Upp.Messages;

namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice
    {
        //
        // * event queueing and dispatch
        //
        private class RbaEventQueue
        {
            /// <summary>
            /// True while a pool work item is draining the queue. It is read and written only under
            /// the _queue lock, so at most one worker runs at a time.
            /// </summary>
            private bool _threadRunning = false;
            private readonly RbaMsrDevice _owner;
            /// <summary>
            /// Held around each handler call, so handlers never run concurrently. It is public so
            /// other code can take the same lock to keep out of the way of dispatching.
            /// </summary>
            public readonly object DispatchLock = new object();
            /// <summary>
            /// Thread currently draining the queue, or null when no worker is active.
            /// </summary>
            public Thread QueueThread;
            private Queue<MessageInfo> _queue = new Queue<MessageInfo>();

            public RbaEventQueue(RbaMsrDevice owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Adds an event and starts a worker if none is running. The flag is tested and set
            /// under the same lock the worker uses for its empty check, so an event posted just as
            /// the worker sees an empty queue starts a new worker rather than being missed.
            /// </summary>
            public void PostEvent(MessageInfo evt)
            {
                lock (_queue)
                {
                    _queue.Enqueue(evt);

                    if (!_threadRunning)
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(DispatchEvents));
                        _threadRunning = true;
                    }
                }
            }

            /// <summary>
            /// Worker loop. Each pass takes one event under the queue lock, then dispatches it
            /// outside that lock, so PostEvent can keep adding events while a handler runs. It
            /// returns once the queue is empty, clearing the running flag in the same locked block.
            /// </summary>
            private void DispatchEvents(object unused)
            {
                for (; ;)
                {
                    MessageInfo evt;

                    QueueThread = Thread.CurrentThread;
                    lock (_queue)
                    {
                        if (_queue.Count == 0)
                        {
                            QueueThread = null;
                            _threadRunning = false;
                            return;
                        }

                        evt = _queue.Dequeue();
                    }

                    try
                    {
                        // Dispatch happens under DispatchLock rather than the queue lock, so a
                        // slow handler serialises handlers without blocking posters.
                        lock (DispatchLock) DispatchEvent(evt);
                    }
                    catch (Exception ex)
                    {
                        // After a failed dispatch the loop stops and the code below clears the
                        // worker state. A later PostEvent then starts a fresh worker.
                        DispatchFailed(evt, ex);
                        break;
                    }
                }

                lock(_queue)
                {
                    this.QueueThread = null;
                    _threadRunning = false;
                }
            }

            /// <summary>
            /// Builds a short label for logs. Callback events keep their full text. A message
            /// starting "33." keeps its first five characters, so "33.05ABC" gives "33.05".
            /// Messages of two characters or fewer are returned whole, and longer ones lose their
            /// first two characters.
            /// </summary>
            private static string GetEventDesc(MessageInfo evt)
            {
                string s = evt.Message;

                if (evt.ApcThunk != null)
                    return s;

                if (s.StartsWith("33.") && s.Length >= 5)     // * special handling for composite password response
                {
                    return s.Substring(0, 5);
                }

                if (s.Length <= 2) return s;

                return s.Substring(2);
            }

            /// <summary>
            /// Recovery path for a handler exception: log it, try to reboot the device, and if
            /// Reboot itself throws, treat the device as removed.
            /// </summary>
            protected void DispatchFailed(MessageInfo evt, Exception ex)
            {
                _owner.LogMessage(MsrLogLevel.Error, "Unhandled exception dispatching {0}: {1}",
                                  GetEventDesc(evt), ex);

                try
                {
                    _owner.LogMessage(MsrLogLevel.Warning, "Attempting to reboot device");
                    _owner.Reboot();
                }
                catch
                {
                    _owner.LogMessage(MsrLogLevel.Warning, "Unable to reboot device; forcing detach");
                    _owner.OnDeviceRemoved();
                }
            }

            protected void DispatchEvent(MessageInfo evt)
            {
                // A callback attached to the event takes precedence. Otherwise the owner chooses a
                // handler from the message text. When neither exists, the event is dropped
                // silently.
                WaitCallback h = evt.ApcThunk ?? _owner.GetDeviceMessageHandler(evt.Message);
                if (h != null) h(evt.Message);
            }
        }

        private partial class FileWriteOperation
        {
            /// <summary>
            /// Sends Contents as a series of 62 packets and returns the final reply text, or null
            /// when a send fails or the device rejects a segment. Cancellation through progress
            /// reporting throws OperationCanceledException, and a cancel seen between segments
            /// first sends the cancel message.
            /// </summary>
            private string DoSendFile()
            {
                // * disable trace logging of binary data
                SendMessageOptions opt = SendMessageOptions.NoTrace;
                try
                {
                    if (MsrLibConfig.GetBoolSetting(_owner._kernel, "traceRbaFileWrite", false))
                        opt = SendMessageOptions.None;
                }
                catch(Exception ex)
                {
                    _owner.LogMessage(MsrLogLevel.Warning, "Error parsing traceRbaFileWrite setting: {0}", ex);
                }

                // In fast mode packets are sent without waiting for a reply per segment. In slow
                // mode every segment waits for a reply starting "62." and stops unless it begins
                // "62.0".
                bool fastMode = !_owner.IsCompatFlagActive(CompatFlags.MustUseSlowFileWrite);

                OSD_Start();

                _startTime = _lastProgressTime = Environment.TickCount;
                if (ReportProgress())
                    throw new OperationCanceledException();

                int segnum = 1;

                byte[] pkt = Setup62Message(true, segnum, fastMode);

                // Created before the first send so it exists before any reply to that packet can
                // arrive.
                _62_response_rcvd = new ManualResetEvent(false);
                if (fastMode && !_owner.SendMessage(pkt, opt))
                    return null;

                if (!fastMode)
                {
                    // A null reply (timeout or no match) becomes "", which fails the "62.0" test
                    // below and makes the method return null.
                    _62_response = _owner.SendMessageWaitReply(pkt, Timeout, Is62Response, opt) ?? "";
                    if (!_62_response.StartsWith("62.0")) return null;
                }

                while (_offset < Contents.Length)
                {
                    if (ReportProgressThrottled())
                    {
                        _owner.SendMessage("62.9");    // Cancel file transfer
                        throw new OperationCanceledException();
                    }

                    // Segment numbers run 1..99 and wrap back to 1, keeping them to the two digits
                    // written by Setup62Message.
                    if (++segnum > 99) segnum = 1;
                    pkt = Setup62Message(false, segnum, fastMode);

                    if (fastMode && !_owner.SendMessage(pkt, opt))
                        return null;

                    if (!fastMode)
                    {
                        _62_response = _owner.SendMessageWaitReply(pkt, Timeout, Is62Response, opt) ?? "";
                        if (!_62_response.StartsWith("62.0")) return null;
                    }
                }

                ReportProgress();
                // In fast mode, if no reply has been stored in _62_response yet, waits up to
                // Timeout for _62_response_rcvd to be signalled and returns null if it is not.
                if (fastMode && _62_response == null &&
                    !_62_response_rcvd.WaitOne(Timeout, false)) return null;

                _62_response_rcvd.Close();
                return _62_response;
            }

            private static bool Is62Response(string s)
            {
                return s.StartsWith("62.");
            }

            /// <summary>
            /// Builds one packet. The header is "62.", a segment-type character, '8', a two-digit
            /// segment number, "0000", the unpack flag and the fast flag, 13 bytes in all. The
            /// first record adds Filename and a 0x1C separator. File bytes then fill the space left
            /// up to Max62MessageSize, and _offset advances past each byte consumed.
            /// </summary>
            private byte[] Setup62Message(bool first_record, int segnum, bool fastMode)
            {
                var buf = new ByteArrayBuilder();
                buf.EnsureCapacity(Max62MessageSize);

                buf.Append("62.");
                buf.Append(first_record ? '1' : '2');
                buf.Append('8');                        // * fixed value
                buf.Append(segnum.ToString("D2"));
                buf.Append("0000");
                buf.Append(Unpack ? '0' : '1');
                buf.Append(fastMode ? '1' : '0');       // * (fast transfer)

                if (first_record)
                {
                    buf.Append(Filename);
                    buf.Append('\x1C');
                }

                // Room left for data once the header (and filename) are in place. Escaped bytes
                // take two slots of this budget.
                int len = Max62MessageSize - buf.Length;

                while (len > 0 && _offset < Contents.Length)
                {
                    byte b = Contents[_offset++];
                    len--;

                    // Bytes below KEY_LENGTH_DOUBLE, and 255 itself, go out as 255 followed by a
                    // second byte: 255 stays 255, and any other value has KEY_LENGTH_DOUBLE added.
                    // A 0 byte therefore becomes 255, KEY_LENGTH_DOUBLE.
                    if (b < KEY_LENGTH_DOUBLE || b == 255)
                    {
                        // * escaped byte needs two positions
                        if (len < 1)
                        {
                            // Example: with one slot left, reading an escapable byte drops len to
                            // 0, so there is no room for the second byte. The byte is un-read and
                            // becomes the first byte of the next segment.
                            _offset--;  // * leave it for the next segment
                            break;
                        }

                        len--;
                        buf.Append((byte)255);
                        buf.Append(b == 255 ? (byte)255 : (byte)(b + KEY_LENGTH_DOUBLE));
                    }
                    else
                    {
                        buf.Append(b);
                    }
                }

                // The segment type sits at index 3, just after "62.". It starts as '1' for the
                // first packet or '2' for later ones and is overwritten when this packet carries
                // the end of the file.
                byte[] rv = buf.ToByteArray();

                // * EOF?
                if (_offset >= Contents.Length)
                    rv[3] = (byte)(first_record ? '3' : '0'); // * set segtype = 0 (last segment) or 3 (last and only)

                return rv;
            }

        }

        /// <summary>
        /// Payment operation that saves or marks device state when a user-input operation nests
        /// inside it, and that watches authorisation replies for new keys.
        /// </summary>
        private class RbaMsrDevicePaymentOperation : MsrDevicePaymentOperation
        {
            public readonly RbaMsrDevice device;

            /// <summary>
            /// True once SaveState has been called for a nested input and RestoreState is still
            /// owed.
            /// </summary>
            private bool _didSaveState;
            /// <summary>
            /// Set when the device reported idle at input start. In that case ending the input
            /// shows the please-wait form instead of restoring state.
            /// </summary>
            private bool _fakeRestoreToIdle;
            private int _invalidPinRetries;

            public int InvalidPinRetries
            {
                get { return _invalidPinRetries; }
                set
                {
                    // Negative counts are rejected. Zero is allowed.
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("value", "value may not be less than 0");

                    _invalidPinRetries = value;
                }
            }

            protected override void BeginNestedOperationCore()
            {
                RbaUserInputOperation input = NestedOperation as RbaUserInputOperation;
                if (input == null)
                    throw new Exception("Unrecognized nested operation type");

                UserInputBegin(input);
            }

            /// <summary>
            /// Runs only in alternate on-demand mode and only if state has not already been saved.
            /// Before _saw3305 it saves the device state. Afterwards it sends "11.01" and records
            /// whether the reply starts "11.99Idle". A null reply is treated as "", which sets
            /// nothing.
            /// </summary>
            public void UserInputBegin(RbaUserInputOperation inputOperation)
            {
                if (_didSaveState) return;
                if (!device.rbacfg_AlternateOnDemandMode) return;

                if (!device._saw3305)
                {
                    device.SaveState();
                    _didSaveState = true;
                    return;
                }

                string reply = device.SendMessageWaitReply("11.01", DefaultTimeout, Is11xResponse) ?? "";
                if (reply.StartsWith("11.99Idle"))
                    _fakeRestoreToIdle = true;
            }

            protected override void EndNestedOperationCore()
            {
                RbaUserInputOperation input = NestedOperation as RbaUserInputOperation;
                if (input != null)
                    UserInputEnd(input);
            }

            public void UserInputEnd(RbaUserInputOperation inputOperation)
            {
                // Nothing is restored when an abort is pending, or when the input operation asks
                // not to restore state.
                if (IsAbortRequested) return;
                if (!inputOperation.RestoreState) return;

                RestoreStateAfterUserInputEnd();
            }

            /// <summary>
            /// The saved-state flag is cleared before RestoreState is called, so a second call does
            /// not restore twice. The please-wait form is shown only when no state was saved and
            /// the idle mark is set.
            /// </summary>
            public void RestoreStateAfterUserInputEnd()
            {
                if (_didSaveState)
                {
                    _didSaveState = false;
                    device.RestoreState();
                    return;
                }

                if (_fakeRestoreToIdle)
                    device.DisplayMsgForm(RbaPrompt_PleaseWaitForCashier);
            }

            public RbaMsrDevicePaymentOperation(PaymentOptions mpp, RbaMsrDevice device)
                : base(mpp, device)
            {
                this.device = device;
            }

            protected override void ProcessAuthResponse(HostResponseData hrd)
            {
                // If the host reply carries any MAC, PIN or field key, a reversal is flagged and
                // NewKeysPending is set before the base class processes the reply.
                if (hrd.MacKey != null || hrd.PinKey != null || hrd.FieldKey != null)
                {
                    SetReversalNeeded("error");
                    device.LogMessage(MsrLogLevel.Information, "NewKeysPending set during ProcessAuthResponse");
                    _paymentState.NewKeysPending = true;
                }

                base.ProcessAuthResponse(hrd);
            }

            public override void PostAsyncEvent(MsrOperationEventFields f)
            {
                // Nesting is turned on when authorisation starts, before the event goes out, so
                // user-input operations can nest in the payment from then on.
                if (f.EventType == MsrEventType.Authorize)
                    SetNestingEnabled(true);

                base.PostAsyncEvent(f);
            }

            public override void CancelSignaturePrompt()
            {
                // Once teardown has begun, the cancel request is not scheduled.
                if (!IsTeardownStarted)
                    device.ScheduleApc("CancelSignaturePrompt", new WaitCallback(device.CancelTransactionSignature));
            }

            public override void UpdateDisplay(UpdateDisplayOptions update)
            {
                device.UpdateFormDisplay(update);
            }

            /// <summary>
            /// Under eventSyncRoot: a completed operation ignores the call. Before Begin, the
            /// card-read event is simply disabled and the device is marked, and passing updated
            /// options throws. After Begin with card-read events off, the call does nothing, and
            /// updated options throw. In every other case the request goes to the device outside
            /// the lock.
            /// </summary>
            public override void SkipCardReadEvent(PaymentOptions updatedOptions)
            {
                lock (eventSyncRoot)
                {
                    if (AsyncCompleted) return;

                    if (!Begun)
                    {
                        if (updatedOptions != null)
                            throw new NotSupportedException("Cannot SkipCardReadEvent with updated options before Begin is called");

                        mpp.EnableCardReadEvent = false;
                        device._cre_skip_called = true;
                        return;
                    }

                    if (!mpp.EnableCardReadEvent)
                    {
                        if (updatedOptions != null)
                            throw new InvalidOperationException("Cannot SkipCardReadEvent with updated options unless operation started with EnableCardRead=true");

                        return;
                    }
                }

                device.SkipCardReadEvent(updatedOptions);
            }
        }

        /// <summary>
        /// Display-only form operation. The form request is built once in the constructor and sent
        /// when the operation begins.
        /// </summary>
        private class RbaDisplayOperation : MsrDeviceDisplayOperation, IMsrUpdateDisplay
        {
            private readonly RbaMsrDevice _owner;
            private readonly string _request;
            private bool _isRunning;
            /// <summary>
            /// Set when a payment operation has taken over the device, so an abort need not wait
            /// for a device reply.
            /// </summary>
            private bool _deviceIdle;
            private const bool RestoreState = false;
            private bool _didSaveState;

            public RbaDisplayOperation(RbaMsrDevice owner, DisplayOptions options)
                : base(owner, options)
            {
                _owner = owner;
                // The request is built from the options at construction time, so later option
                // changes do not reach the device.
                _request = _owner.BuildFormRequest(options);
            }

            public void KilledByPaymentOperation()
            {
                _deviceIdle = true;
                RequestAbort("Killed by payment operation");
            }

            /// <summary>
            /// An explicit LineDisplayMode decides. When it is Unspecified, appending lines means
            /// scrolling, so AppendDisplayLines=true with no mode selects scrolling.
            /// </summary>
            private static bool UseScrollingDisplay(FormDisplayOptions opt)
            {
                if (opt.LineDisplayMode != LineDisplayMode.Unspecified)
                    return opt.LineDisplayMode == LineDisplayMode.Scrolling;

                return opt.AppendDisplayLines;
            }

            /// <summary>
            /// Line display comes first: the lines are cleared unless appending, then written
            /// scrolling or fixed. The form request is sent after that. A failed send goes to
            /// ThrowLastError.
            /// </summary>
            protected override bool BeginOperationCore()
            {
                SetNestingEnabled(true);

                if (_options.DisplayLines != null)
                {
                    if (!_options.AppendDisplayLines)
                        _owner.SoftReset(SoftResetType.ClearLineDisplay);

                    if (UseScrollingDisplay(_options))
                        _owner.DisplayScrollingLines(_options.DisplayLines, _owner.RequiresSetVariableResponse);
                    else
                        _owner.DisplayLines(_options.DisplayLines, _owner.RequiresSetVariableResponse);
                }

                if (_owner.SendMessage(_request))
                    return true;

                _owner.ThrowLastError("SendMessage(request)");
                return false;
            }

            private bool OperationCompletesImmediately
            {
                get { return !_owner.rbacfg_AlternateOnDemandMode; }
            }

            protected override void AbortOperationCore(string message)
            {
                // The abort completes the operation at once outside alternate on-demand mode, or
                // when a payment operation has already idled the device. Otherwise the device is
                // told to stop the action and return to idle, and completion comes later.
                bool complete = OperationCompletesImmediately || _deviceIdle;
                FailOperation(MsrOperationResult.Aborted, complete, message);

                if (!complete)
                {
                    _owner.SoftReset(SoftResetType.StopAction);
                    _owner.GotoIdleState();
                }
            }

            protected override void UpdateDisplayCore(UpdateDisplayOptions update)
            {
                _owner.UpdateFormDisplay(update);
            }

            protected override void BeginNestedOperationCore()
            {
                RbaUserInputOperation input = NestedOperation as RbaUserInputOperation;
                if (input == null)
                    throw new Exception("Unrecognized nested operation type");

                UserInputBegin(input);
            }

            /// <summary>
            /// Saves device state once per nested input, and only in alternate on-demand mode.
            /// </summary>
            public void UserInputBegin(RbaUserInputOperation inputOperation)
            {
                if (_didSaveState) return;

                if (_owner.rbacfg_AlternateOnDemandMode)
                {
                    _owner.SaveState();
                    _didSaveState = true;
                }
            }

            protected override void EndNestedOperationCore()
            {
                RbaUserInputOperation input = NestedOperation as RbaUserInputOperation;
                if (input != null)
                    UserInputEnd(input);
            }

            /// <summary>
            /// Restores state only when the input asks for it and this operation actually saved it.
            /// The flag is cleared first so the restore happens once.
            /// </summary>
            public void UserInputEnd(RbaUserInputOperation inputOperation)
            {
                if (!inputOperation.RestoreState) return;

                if (_didSaveState)
                {
                    _didSaveState = false;
                    _owner.RestoreState();
                }
            }
        }

        /// <summary>
        /// Connects the base SessionKeyManager to this device's key loading, MAC calculation and
        /// read abort.
        /// </summary>
        private class RbaSessionKeyManager : SessionKeyManager
        {
            private readonly RbaMsrDevice _dev;

            public RbaSessionKeyManager(RbaMsrDevice dev)
            {
                _dev = dev;
            }

            protected override IMsrDeviceDriver Device
            {
                get { return _dev; }
            }

            protected override void LoadWorkingKey(SessionKeyType keyType, string keyData)
            {
                // Only PIN and MAC working keys are loaded. Any other key type is ignored.
                switch (keyType)
                {
                    case SessionKeyType.PinKey:
                        _dev.LoadPinKey(keyData);
                        break;

                    case SessionKeyType.MacKey:
                        _dev.LoadMacKey(keyData);
                        break;
                }
            }

            /// <summary>
            /// Returns null on a match and "mismatch" otherwise. The supplied MAC only needs to
            /// begin with the calculated one, ignoring case, so a calculated "1A2B" accepts
            /// "1a2b3c4d".
            /// </summary>
            protected override string VerifyMac(byte[] data, string mac)
            {
                string calculated = _dev.CalculateMac(data);
                if (mac.StartsWith(calculated, StringComparison.OrdinalIgnoreCase))
                    return null;

                return "mismatch";
            }

            protected override string CalculateMac(byte[] data)
            {
                return _dev.CalculateMac(data);
            }

            protected override void TerminatePayment(MsrOperationEventFields eventData)
            {
                _dev.AbortRead(eventData);
            }
        }

        /// <summary>
        /// Signature capture operation driven by a "20." request carrying the prompt text.
        /// </summary>
        private class RbaSigCapOperation : MsrDeviceOperationBase, IMsrSigCapOperation
        {
            private readonly RbaMsrDevice device;
            private readonly SigCapOptions _requestData;

            public RbaSigCapOperation(RbaMsrDevice device, SigCapOptions requestData)
                : base(device)
            {
                if (requestData == null)
                    throw new ArgumentNullException("requestData");

                this.device = device;
                _requestData = requestData;
            }

            public override MsrOperationType OperationType
            {
                get { return MsrOperationType.SigCap; }
            }

            protected override bool BeginOperationCore()
            {
                StringBuilder request = new StringBuilder();
                request.Append("20.").Append(_requestData.Prompt);

                // On a failed send the operation is failed as complete, yet Begin still returns
                // true with the failure already recorded.
                if (!device.SendMessage(request.ToString()))
                {
                    FailOperation(MsrOperationResult.DriverError, true, device.LastErrorMessage);
                    return true;
                }

                // Set only after the request was sent. Line display follows and always clears
                // existing lines first.
                device._hardResetAction = HardResetAction.GoToAdvertising;

                if (_requestData.DisplayLines != null)
                {
                    device.SoftReset(SoftResetType.ClearLineDisplay);
                    device.DisplayLines(_requestData.DisplayLines, device.RequiresSetVariableResponse);
                }

                return true;
            }

            public override void PostAsyncEvent(MsrOperationEventFields f)
            {
                // Events posted without an operation type are marked as SigCap so listeners can
                // tell where they came from.
                if (f.OperationType == MsrOperationType.Unknown)
                    f.OperationType = MsrOperationType.SigCap;

                base.PostAsyncEvent(f);
            }

            protected override void AbortOperationCore(string message)
            {
                // The failure is posted as not yet complete, and the device is sent back to idle.
                FailOperation(MsrOperationResult.Aborted, false, message);
                device.GotoIdleState();
            }
        }

        /// <summary>
        /// User-input, form and terms-and-conditions operation. Initialize must run before Begin,
        /// because BeginOperationCore sends the _request that Initialize builds.
        /// </summary>
        private class RbaUserInputOperation : MsrDeviceUserInputOperationBase
        {
            private readonly RbaMsrDevice _owner;
            private readonly UserInputOptions _options;
            private string _request;

            public RbaUserInputOperation(RbaMsrDevice owner, UserInputOptions options)
                : base(owner, options)
            {
                _owner = owner;
                _options = options;
            }

            private bool IsNested
            {
                get { return ParentOperation != null; }
            }

            private static bool UseScrollingDisplay(FormDisplayOptions opt)
            {
                if (opt.LineDisplayMode != LineDisplayMode.Unspecified)
                    return opt.LineDisplayMode == LineDisplayMode.Scrolling;

                return opt.AppendDisplayLines;
            }

            /// <summary>
            /// T&amp;C modes push custom form parameters and skip line display. Other modes show
            /// DisplayLines the same way as the display operation. The prebuilt request is sent
            /// last.
            /// </summary>
            protected override bool BeginOperationCore()
            {
                if (_options.Mode == UserInputMode.TermsAndConditions ||
                    _options.Mode == UserInputMode.SignedTermsAndConditions)
                {
                    if (_options.CustomFormParameters != null)
                        _owner.UpdateFormElements(GetParameters(_options.CustomFormParameters));
                }
                else if (_options.DisplayLines != null)
                {
                    if (!_options.AppendDisplayLines)
                        _owner.SoftReset(SoftResetType.ClearLineDisplay);

                    if (UseScrollingDisplay(_options))
                        _owner.DisplayScrollingLines(_options.DisplayLines, _owner.RequiresSetVariableResponse);
                    else
                        _owner.DisplayLines(_options.DisplayLines, _owner.RequiresSetVariableResponse);
                }

                if (_owner.SendMessage(_request))
                    return true;

                _owner.ThrowLastError("SendMessage(request)");
                return false;
            }

            /// <summary>
            /// For T&amp;C modes without a custom form, turns the display lines into a T&amp;C
            /// file, writes it through the owner and uses the result as CustomPrompt. opt is the
            /// same object as _options, so BuildRequest in Initialize sees the new prompt and the
            /// cleared lines.
            /// </summary>
            private void AutoGenTCXMLIfNeeded()
            {
                UserInputOptions opt = _options;

                if (opt.Mode != UserInputMode.SignedTermsAndConditions && opt.Mode != UserInputMode.TermsAndConditions)
                    return;

                // * build a T&C form from the display lines when no custom form was supplied
                if (opt.CustomForm == null && opt.DisplayLines != null && opt.DisplayLines.Length != 0)
                {
                    byte[] tcFile = MakeTCFile(opt.DisplayLines);
                    opt.DisplayLines = null;
                    opt.CustomPrompt = _owner.WriteTCXML(tcFile);
                }
            }

            public void Initialize()
            {
                AutoGenTCXMLIfNeeded();
                _request = BuildRequest(_options);
            }

            private string BuildRequest(UserInputOptions options)
            {
                return _owner.BuildUserInputRequest(options);
            }

            /// <summary>
            /// Passes true together with the restore choice to the owner's idle routine.
            /// </summary>
            private void GotoIdleState(bool restoreState)
            {
                _owner.GotoIdleState(true, restoreState);
            }

            private bool OperationCompletesImmediately
            {
                // Nested operations and operations outside alternate on-demand mode finish with
                // their result event. Otherwise the device must still be returned to idle.
                get { return IsNested || !_owner.rbacfg_AlternateOnDemandMode; }
            }

            protected override void AbortOperationCore(string message)
            {
                // The device is told to stop first. The aborted result is then posted one-way,
                // restoring state only when nested.
                _owner.SoftReset(SoftResetType.StopAction);

                var f = new MsrOperationEventFields();
                f.EventType = MsrEventType.OperationFailed;
                f.Result = MsrOperationResult.Aborted;
                f.ErrorMessage = message;
                f.NotificationType = MsrEventNotificationType.OneWay;

                PostResultEvent(f, IsNested);
            }

            private void PostResultEvent(MsrOperationEventFields f)
            {
                PostResultEvent(f, IsNested);
            }

            /// <summary>
            /// The event is marked complete if it already says so or if this operation completes
            /// immediately. After posting, an incomplete operation sends the device back to idle
            /// with the given restore choice.
            /// </summary>
            private void PostResultEvent(MsrOperationEventFields f, bool restoreState)
            {
                bool complete = f.OperationComplete || OperationCompletesImmediately;
                f.OperationComplete = complete;
                PostAsyncEvent(f);

                if (!complete)
                    GotoIdleState(restoreState);
            }

            /// <summary>
            /// The status character is at index 3 and the key at index 4. The key is read only when
            /// the status is '0', so a four-character reply with status '1' maps to InvalidForm
            /// without reading index 4. 'B' is cancel. '@' is accept, which also collects signature
            /// data in signed mode. Any other case is a driver error, and an unknown key is logged.
            /// </summary>
            public void ProcessTcResponse(string message)
            {
                var f = new MsrOperationEventFields();
                f.NotificationType = MsrEventNotificationType.OneWay;

                char status = message[3];

                if (status == '0' && message[4] == 'B')
                {
                    f.Result = MsrOperationResult.UserCancel;
                    f.EventType = MsrEventType.KeyPressed;
                    f.Key = MsrDeviceKeys.Cancel;
                }
                else if (status == '0' && message[4] == '@' && _options.Mode == UserInputMode.SignedTermsAndConditions)
                {
                    f.SigCapData = _owner.GetSigCapData();
                    f.EventType = MsrEventType.SignatureData;
                    f.Result = MsrOperationResult.Success;
                }
                else if (status == '0' && message[4] == '@')
                {
                    f.EventType = MsrEventType.KeyPressed;
                    f.Result = MsrOperationResult.Success;
                }
                else if (status == '1')
                {
                    f.EventType = MsrEventType.OperationFailed;
                    f.Result = MsrOperationResult.InvalidForm;
                }
                else
                {
                    if (status == '0')
                        LogMessage(MsrLogLevel.Warning, "Unknown button press on T&C screen: " + message[4].ToString());

                    f.EventType = MsrEventType.OperationFailed;
                    f.Result = MsrOperationResult.DriverError;
                }

                PostResultEvent(f);
            }

            public void ProcessFormResponse(string message)
            {
                if (_options.ClearDisplayLinesAfterInput)
                    _owner.SoftReset(SoftResetType.ClearLineDisplay);

                MsrOperationEventFields f = GetFormResponseEvent(message);
                PostResultEvent(f, _restoreState);
            }

            /// <summary>
            /// Any status other than '0' becomes OperationFailed: '1' is InvalidForm, '9' is
            /// DeviceBusy, and anything else is UnknownError with the status in the message. On
            /// '0', the key character becomes InputData. Escape, carriage return and backspace map
            /// to Cancel, Enter and Clear, and any other key is reported as a form button.
            /// </summary>
            private MsrOperationEventFields GetFormResponseEvent(string message)
            {
                var f = new MsrOperationEventFields();
                f.NotificationType = MsrEventNotificationType.OneWay;

                char status = message[3];
                if (status != '0')
                {
                    f.EventType = MsrEventType.OperationFailed;

                    switch (status)
                    {
                        case '1':
                            f.Result = MsrOperationResult.InvalidForm;
                            break;
                        case '9':
                            f.Result = MsrOperationResult.DeviceBusy;
                            break;
                        default:
                            f.Result = MsrOperationResult.UnknownError;
                            f.ErrorMessage = "Unknown status " + status.ToString();
                            break;
                    }

                    return f;
                }

                char key = message[4];
                f.InputData = new SecuredString(key.ToString(), SecurityMode.None);
                f.Result = MsrOperationResult.Success;
                f.MultipleInputData = ParseMultipleUserInput(message);

                if (key == '\x1B')
                {
                    f.Result = MsrOperationResult.UserCancel;
                    f.EventType = MsrEventType.KeyPressed;
                    f.Key = MsrDeviceKeys.Cancel;
                }
                else if (key == '\r')
                {
                    f.EventType = MsrEventType.KeyPressed;
                    f.Key = MsrDeviceKeys.Enter;
                }
                else if (key == '\b')
                {
                    f.EventType = MsrEventType.KeyPressed;
                    f.Key = MsrDeviceKeys.Clear;
                }
                else
                {
                    f.EventType = MsrEventType.FormButton;
                }

                return f;
            }

            /// <summary>
            /// Reads characters from index 5 as two-character pairs. A 9-character message gives
            /// pairs at 5–6 and 7–8. An 8-character message (odd remainder), or one with no pairs
            /// at all such as length 5, gives null. Each pair yields its ButtonId and ButtonState
            /// as strings.
            /// </summary>
            private static KeyValuePair<string, SecuredString>[] ParseMultipleUserInput(string message)
            {
                // * button id / state pairs follow the key byte
                if (message.Length < 5 || (message.Length - 5) % 2 != 0)
                    return null;

                var buttons = new List<FormEntryResponse.ButtonData>();
                for (int i = 5; i < message.Length; i += 2)
                    buttons.Add(new FormEntryResponse.ButtonData(message[i], message[i + 1]));

                if (!buttons.Any())
                    return null;

                var rv = new KeyValuePair<string, SecuredString>[buttons.Count];
                int n = 0;
                foreach (FormEntryResponse.ButtonData button in buttons)
                {
                    rv[n++] = new KeyValuePair<string, SecuredString>(
                        button.ButtonId.ToString(),
                        new SecuredString(button.ButtonState.ToString(), SecurityMode.None));
                }

                return rv;
            }

            /// <summary>
            /// Maps a non-zero status at index 3 to a failure result. On status '0' the input is
            /// everything from index 4 on, so a 10-character reply yields 6 characters of input.
            /// </summary>
            public void ProcessInputResponse(string message)
            {
                if (_options.ClearDisplayLinesAfterInput)
                    _owner.SoftReset(SoftResetType.ClearLineDisplay);

                var f = new MsrOperationEventFields();
                f.NotificationType = MsrEventNotificationType.OneWay;

                char status = message[3];
                if (status != '0')
                {
                    f.EventType = MsrEventType.OperationFailed;

                    switch (status)
                    {
                        case '1':
                            f.Result = MsrOperationResult.UserCancel;
                            break;
                        case '4':
                            f.Result = MsrOperationResult.InvalidForm;
                            break;
                        case '5':
                            f.Result = MsrOperationResult.InvalidFormat;
                            break;
                        case '6':
                            f.Result = MsrOperationResult.InvalidPrompt;
                            break;
                        case '9':
                            f.Result = MsrOperationResult.DeviceBusy;
                            break;
                        default:
                            f.Result = MsrOperationResult.UnknownError;
                            f.ErrorMessage = "Unknown status " + status.ToString();
                            break;
                    }

                    PostResultEvent(f);
                    return;
                }

                f.EventType = MsrEventType.UserInput;
                f.Result = MsrOperationResult.Success;
                f.InputData = new SecuredString(message.Substring(4), SecurityMode.None);
                PostResultEvent(f);
            }

            /// <summary>
            /// Display updates go straight to the owner's form display, even while input is in
            /// progress.
            /// </summary>
            public override void UpdateDisplay(UpdateDisplayOptions update)
            {
                _owner.UpdateFormDisplay(update);
            }
        }

        //
        // * EMV contact transaction helpers
        //
        #region EMV contact transaction helpers

        private enum CardRemovalAction
        {
            Ignore = 0,
            EndTransaction = 1,
            StartFallback = 2,
            WaitForSignature = 3,
            RestartTransaction = 4,
            ContinueQuickChip = 5,
            ContinueEmvReferral = 6,
        }

        private enum EmvCardType
        {
            Default = 0,
            Debit = 1,
            Interac = 3,
        }

        private enum FakeTransCardReadErrorClass
        {
            BadSwipe = 0,
            BadContactless = 1,
            BadChip = 2,
        }

        private enum HardResetAction
        {
            Ignore = 0,
            TransactionEnd_Complete = 1,
            TransactionEnd_UserCancel = 2,
            GoToAdvertising = 3,
            ResendAmount = 4,
            StartFallback = 5,
            TransactionEnd_BadRead = 6,
        }

        #endregion

        //
        // * RBA internal event handling
        //
        #region RBA internal event handlers (digested)

        private enum Emv3310Reason { Unknown, Handle3302, Handle3303 }

        #endregion

        //
        // * Query/control
        //
        #region Query/control methods

        [FlagsAttribute]
        private enum CompatFlags
        {
            /// <summary>
            /// Each member is a distinct bit, so several can be set at once. DoSendFile tests
            /// MustUseSlowFileWrite through IsCompatFlagActive.
            /// </summary>
            None = 0,
            Suppress1401 = 1,
            OnlineWithoutResponse = 2,
            RBA20STB = 4,
            ContactlessTrack2MayHave9F6E = 8,
            ClessEmvMissingEncryptionIndicator = 16,
            CannotResetContactlessWithCustomFormActive = 0x20,
            MustUseSlowFileWrite = 0x40,
            DoesNotSupportFileRead = 0x80,
            RequiresSetVariableResponse = 0x100,
        }

        #endregion

        #region config helper methods

        /// <summary>
        /// Matches replies to a write-configuration request. owner, paramId and value are used only
        /// for the log text.
        /// </summary>
        private sealed class WriteConfigReplyMatcher
        {
            public RbaMsrDevice owner;
            public RbaConfigParam paramId;
            public string value;

            /// <summary>
            /// Claims any "60." reply. The digit at index 3 becomes the numeric WriteConfigResult,
            /// so '3' gives (WriteConfigResult)3.
            /// </summary>
            internal bool TryParseReply(string message, out WriteConfigResult result)
            {
                if (!message.StartsWith("60."))
                {
                    result = WriteConfigResult.Unspecified;
                    return false;
                }

                char statusDigit = message[3];
                owner.log.LogMessage(MsrLogLevel.Debug3,
                                   "Write Configuration request for {0} = '{1}' returned status {2}",
                                   paramId.ToString(), value, statusDigit);

                result = (WriteConfigResult)(statusDigit - '0');
                return true;
            }
        }

        private sealed class GetConfigReplyMatcher
        {
            public RbaMsrDevice owner;
            public RbaConfigParam paramId;

            /// <summary>
            /// Claims any "61." reply. Only status '2' yields a value: the text after index 4 is
            /// split on GS_array and the third field is returned, so "a", "b", "c" gives "c". Other
            /// statuses are logged, and the reply is still claimed with a null result.
            /// </summary>
            internal bool TryParseReply(string message, out string result)
            {
                if (!message.StartsWith("61."))
                {
                    result = null;
                    return false;
                }

                string[] row = message.Substring(4).Split(GS_array);
                char c = message[3];
                if (c != '2')
                {
                    owner.log.LogMessage(MsrLogLevel.Debug3,
                                       "Get Configuration request for {0} returned status {1}",
                                       paramId.ToString(), c);
                }

                if (c != '2')
                {
                    result = null;
                    return true;
                }

                result = row[2];
                return true;
            }
        }

        private sealed class GetVariableReplyMatcher
        {
            public string varId;
            public RbaMsrDevice owner;

            internal bool TryParseReply(string message, out string result)
            {
                // A reply matches only if it starts "29." and the six characters from index 5
                // equal varId, so replies for other variables are left for other matchers.
                if (!message.StartsWith("29.") || message.Substring(5, 6) != varId)
                {
                    result = null;
                    return false;
                }

                char status = message[3];
                owner.log.LogMessage(MsrLogLevel.Debug3,
                                   "Get Variable request for var {0} returned status {1}",
                                   varId, status);

                if (status == '2')
                {
                    // On status '2' the value starts at index UNIT_DATA_BATTERY_LEVEL.
                    result = message.Substring(UNIT_DATA_BATTERY_LEVEL);
                    return true;
                }

                // * status 6: variable exists but is empty
                result = status == '6' ? string.Empty : null;
                return true;
            }
        }
        #endregion
    }
}
