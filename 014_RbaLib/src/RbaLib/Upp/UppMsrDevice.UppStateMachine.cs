/*
 * Holds the nested helpers of the UPP device driver: a state machine that routes entry,
 * device-message and host-response callbacks, two on-screen progress displays for file downloads,
 * the block-by-block file send and install steps, and the payment and signature operations, plus a
 * decoder that turns the device's signature byte stream into pen points. UppStateMachine keeps a
 * table of StateMachineEntry callbacks keyed by state id, and runs every state change and callback
 * on the message queue's dispatch thread. Raw device messages are parsed on the calling thread and
 * then handed to the dispatch thread through the queue. All handlers share one
 * UppTransactionContext, which operations such as signature capture fill through a start-up
 * function before the machine moves to their first state. FileWriteOsd subclasses are driven by
 * Start, then repeated UpdateProgress calls, then Finished, and draw on the owning device's forms.
 */
using System;
using System.Collections.Generic;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        #region File Write OSD

        /// <summary>
        /// Tracks download progress for one file and derives the percent and remaining time from
        /// it; subclasses render that through the three On… template methods. Callers must call
        /// Start before UpdateProgress, because the time estimate measures elapsed ticks from the
        /// value Start records, and must call Finished last to blank the display.
        /// </summary>
        private abstract class FileWriteOsd
        {
            #region Member Variables

            private readonly UppMsrDevice _owner;
            private readonly string _fileName;
            private readonly int _fileSize;
            private int _bytesWritten;
            /// <summary>
            /// BytesWritten divided by FileSize, e.g. 2,500 of 10,000 gives 0.25; it is 0 when
            /// FileSize is not positive, which avoids a division by zero.
            /// </summary>
            private double _completeRatio;
            /// <summary>
            /// Null until at least one byte has been reported, so the ETA text stays empty at
            /// first.
            /// </summary>
            private TimeSpan? _timeLeft;
            /// <summary>
            /// Environment.TickCount in milliseconds, captured by Start; it is the baseline for the
            /// elapsed time in UpdateProgress.
            /// </summary>
            private int _startTime;

            #endregion

            #region Properties

            protected UppMsrDevice Owner { get { return _owner; } }
            protected string FileName { get { return _fileName; } }
            protected int FileSize { get { return _fileSize; } }

            protected int BytesWritten
            {
                get { return _bytesWritten; }
                private set { _bytesWritten = value; }
            }

            protected double CompleteRatio
            {
                get { return _completeRatio; }
                private set { _completeRatio = value; }
            }

            protected TimeSpan? TimeLeft
            {
                get { return _timeLeft; }
                private set { _timeLeft = value; }
            }

            #endregion

            #region Constructor

            protected FileWriteOsd(UppMsrDevice owner, string fileName, int fileSize)
            {
                _owner = owner;
                _fileName = fileName;
                _fileSize = fileSize;
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Records the start tick before OnStart, so time spent rendering in the subclass
            /// counts toward the elapsed time measured by later updates.
            /// </summary>
            public virtual void Start()
            {
                _startTime = Environment.TickCount;
                OnStart();
            }

            /// <summary>
            /// Takes the cumulative byte count, not a delta. It recomputes the ratio and time left,
            /// then lets the subclass redraw.
            /// </summary>
            public virtual void UpdateProgress(int bytesWritten)
            {
                BytesWritten = bytesWritten;
                CompleteRatio = _fileSize > 0 ? (double)BytesWritten / (double)FileSize : 0;

                var bytesLeft = FileSize - BytesWritten;
                // Three cases: nothing written yet gives no estimate (avoiding a division by zero
                // bytes), exactly complete gives zero, and anything else gives a linear
                // extrapolation from the average rate so far.
                if (BytesWritten == 0)
                {
                    TimeLeft = null;
                }
                else if (bytesLeft == 0)
                {
                    TimeLeft = TimeSpan.Zero;
                }
                else
                {
                    var timePassed = Environment.TickCount - _startTime;
                    // The 0.001 factor turns the tick difference from milliseconds into seconds,
                    // so this is seconds per byte. Example: 10,000 ms elapsed with 2,500 bytes
                    // written gives 0.004; with 7,500 bytes left that is 30 s, rounded to whole
                    // seconds.
                    var msPerByte = 0.001 * timePassed / BytesWritten;
                    _timeLeft = TimeSpan.FromSeconds(Math.Round(msPerByte * bytesLeft, 0));
                }

                OnUpdateProgress();
            }

            /// <summary>
            /// Called once the download is over; it only forwards to the subclass, which blanks its
            /// fields.
            /// </summary>
            public void Finished()
            {
                OnFinished();
            }

            #endregion

            #region Protected Methods

            /// <summary>
            /// Cumulative and total bytes, with group separators from the current culture, e.g.
            /// "2,500/10,000" in en-US.
            /// </summary>
            protected string GetBytesString()
            {
                return string.Format("{0:N0}/{1:N0}", BytesWritten, FileSize);
            }

            /// <summary>
            /// The standard P format multiplies the ratio by 100 and shows two decimals, e.g. 0.25
            /// shows as 25.00%; when there is no positive size, a fixed placeholder is shown
            /// instead.
            /// </summary>
            protected string GetPercentString()
            {
                return _fileSize > 0 ? string.Format("{0:P}", CompleteRatio) : "--- %";
            }

            /// <summary>
            /// Uses TimeSpan's default text, e.g. "ETA 00:00:30"; it is empty while no estimate
            /// exists.
            /// </summary>
            protected string GetEtaString()
            {
                return TimeLeft.HasValue ? "ETA " + TimeLeft.Value : string.Empty;
            }

            #endregion

            #region Template Methods

            protected abstract void OnStart();
            protected abstract void OnFinished();
            protected abstract void OnUpdateProgress();

            #endregion
        }

        /// <summary>
        /// Renders progress into a dedicated download form with separate file name, bytes, percent
        /// and ETA fields, each addressed by its field name constant.
        /// </summary>
        private class FileWriteOsdFileOsdForm : FileWriteOsd
        {
            #region Constants

            public const string FormName = "FILEOSD.K3Z";

            private const string FilenameField = "PROMPTLINE1";
            private const string BytesField = "BYTES";
            private const string PercentField = "PCT";
            private const string EtaField = "ETA";

            #endregion

            #region Constructor

            public FileWriteOsdFileOsdForm(UppMsrDevice owner, string fileName, int fileSize)
                : base(owner, fileName, fileSize)
            {

            }

            #endregion

            #region FileOsd Methods

            /// <summary>
            /// Opens the form with the file name and initial values; the ETA field shows fixed text
            /// until UpdateProgress produces an estimate. The initial byte text uses plain
            /// formatting, whereas later updates use GetBytesString with group separators.
            /// </summary>
            protected override void OnStart()
            {
                var parameters = new List<FormParameter>
                {
                    new FormTextOverride(FilenameField, FileName),
                    new FormTextOverride(BytesField, string.Format("0/{0}", FileSize), true),
                    new FormTextOverride(PercentField, GetPercentString(), true),
                    new FormTextOverride(EtaField, "Calculating ETA")
                };

                Owner.DisplayForm(FormName, parameters);
            }

            /// <summary>
            /// Writes a single space rather than an empty string into every field to blank them,
            /// and sends this with SendMessageOptions.None, unlike the NoTrace progress updates.
            /// </summary>
            protected override void OnFinished()
            {
                Owner.UpdateFormElements(SendMessageOptions.None, new FormTextOverride(FilenameField, " "),
                    new FormTextOverride(BytesField, " "),
                    new FormTextOverride(PercentField, " "), new FormTextOverride(EtaField, " "));
            }

            /// <summary>
            /// Sends all three changing fields in one UpdateFormElements call; the list is sized
            /// for exactly those three.
            /// </summary>
            protected override void OnUpdateProgress()
            {
                var changes = new List<FormParameter>(3) {new FormTextOverride(BytesField, GetBytesString(), true)};
                changes.Add(new FormTextOverride(PercentField, GetPercentString(), true));

                // While bytes remain, the ETA text is shown; once BytesWritten reaches FileSize,
                // the ETA field is set through the integer overload instead of text.
                if (BytesWritten < FileSize)
                {
                    changes.Add(new FormTextOverride(EtaField, GetEtaString()));
                }
                else
                {
                    changes.Add(new FormTextOverride(EtaField, 101));
                }
                // NoTrace is used for these frequent progress messages; the file name field is not
                // resent.
                Owner.UpdateFormElements(SendMessageOptions.NoTrace, changes.ToArray());
            }

            #endregion
        }

        /// <summary>
        /// Alternative renderer that shows the file name on the generic message form and writes
        /// progress as plain display lines instead of named fields.
        /// </summary>
        private class FileWriteOsdMsgForm : FileWriteOsd
        {
            #region Member Variables

            private const string MessageFormName =  "MSG.K3Z";

            #endregion

            #region Constructors

            public FileWriteOsdMsgForm(UppMsrDevice owner, string fileName, int fileSize)
                : base(owner, fileName, fileSize)
            {

            }

            #endregion

            #region FileOsd Methods

            protected override void OnStart()
            {
                // Shows the form, then clears the line display so earlier lines do not mix with
                // the progress lines written by OnUpdateProgress.
                Owner.DisplayForm(MessageFormName, new FormTextOverride("PROMPTLINE1", FileName));
                Owner.ClearLineDisplay();
            }

            protected override void OnUpdateProgress()
            {
                // Mid-download, bytes, percent and ETA go to three lines, passing 1 as the
                // starting line argument and NoTrace as the send option.
                if (BytesWritten < FileSize)
                {
                    var lines = new [] {GetBytesString(), GetPercentString(), GetEtaString()};
                    Owner.DisplayLines(lines, 1, SendMessageOptions.NoTrace);
                }
                else
                {
                    // On completion it shows "Checking..." with a null first element and two empty
                    // strings, using the default send options.
                    Owner.DisplayLines(new[] {null, "Checking...", "", ""});
                }
            }

            /// <summary>
            /// Blanks the file name with a space and clears the lines, undoing what OnStart and
            /// OnUpdateProgress drew.
            /// </summary>
            protected override void OnFinished()
            {
                Owner.UpdateFormElements(SendMessageOptions.None, new FormTextOverride("PROMPTLINE1", " "));
                Owner.ClearLineDisplay();
            }

            #endregion
        }

        #endregion

        #region State

        /// <summary>
        /// Table-driven state machine: each UppStateId maps to a StateMachineEntry of callbacks,
        /// and all transitions and callbacks run on the message queue's dispatch thread. States are
        /// registered with AddState before StartInDispatch; after that the table is fixed and only
        /// read.
        /// </summary>
        private class UppStateMachine
        {
            #region Member Variables

            private readonly IMsrLogger _logger;
            private readonly UppMessageQueue _messageQueue;
            private readonly UppConfigurationManager _configurationManager;

            /// <summary>
            /// Filled only by AddState before start; later lookups by CurrentState assume the id is
            /// present.
            /// </summary>
            private readonly Dictionary<UppStateId, StateMachineEntry> _states =
                new Dictionary<UppStateId, StateMachineEntry>();

            /// <summary>
            /// One context for the machine's lifetime, passed to every callback and start-up
            /// function; it is never replaced, so data written by one state is visible to the next.
            /// </summary>
            private readonly UppTransactionContext _transactionContext = new UppTransactionContext();
            /// <summary>
            /// The state to return to when a nested operation completes. UppStateId.None means no
            /// nested operation is active, which is why only one level is allowed.
            /// </summary>
            private UppStateId _nestedState;
            /// <summary>
            /// Volatile because OnMessageReceived reads it on whichever thread delivers device
            /// bytes, while start and stop change it on the dispatch thread.
            /// </summary>
            private volatile bool _isStarted;

            #endregion

            #region Properties

            /// <summary>
            /// UppStateId.None before start and after stop; otherwise the id whose callbacks
            /// currently receive events.
            /// </summary>
            internal UppStateId CurrentState { get; private set; }

            #endregion
            #region Constructors

            /// <summary>
            /// Rejects null dependencies up front; the machine is created stopped, with an empty
            /// state table.
            /// </summary>
            internal UppStateMachine(IMsrLogger logger, UppMessageQueue messageQueue,
                UppConfigurationManager configurationManager)
            {
                if (logger == null) throw new ArgumentNullException("logger");
                if (messageQueue == null) throw new ArgumentNullException("messageQueue");
                if (configurationManager == null) throw new ArgumentNullException("configurationManager");

                _logger = logger;
                _messageQueue = messageQueue;
                _configurationManager = configurationManager;
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Registers the three callbacks for one state. Only EnterState is null-checked when
            /// invoked, so a state that can receive device messages or host responses needs
            /// non-null handlers for those. A duplicate id is logged and rejected with
            /// ArgumentException rather than overwritten.
            /// </summary>
            internal void AddState(UppStateId stateId, Action<UppTransactionContext> enterStateMethod,
                Action<UppTransactionContext, UppMessage> messageReceivedMethod,
                Action<UppTransactionContext, PaymentAuthorizeResponseData> hostResponseMethod)
            {
                // do not add new states after the Start method has been called
                if (_isStarted)
                {
                    throw new InvalidOperationException("States may not be added once the state machine has been started");
                }

                if (_states.ContainsKey(stateId))
                {
                    _logger.LogMessage(MsrLogLevel.Error, "Error: Entry already created for state ID {0}", stateId);
                    throw new ArgumentException(string.Format("Entry already exists for state {0}", stateId));
                }

                _states.Add(stateId, new StateMachineEntry(enterStateMethod, messageReceivedMethod, hostResponseMethod));
            }

            /// <summary>
            /// Must run on the dispatch thread. A second call only warns and returns, so the start
            /// state's enter callback does not run twice.
            /// </summary>
            internal void StartInDispatch(UppStateId startStateId)
            {
                _messageQueue.VerifyRunningFromDispatchThread();
                if (_isStarted)
                {
                    _logger.LogMessage(MsrLogLevel.Warning, "Warning: State machine has already been started");
                    return;
                }

                if (!_states.ContainsKey(startStateId))
                {
                    _logger.LogMessage(MsrLogLevel.Error,
                        "Error: Requested state {0} is not registered with the state machine", startStateId);
                    throw new ArgumentOutOfRangeException("startStateId");
                }

                // Set before SetStateInDispatch, which throws InvalidOperationException when the
                // machine is not started.
                _isStarted = true;
                SetStateInDispatch(startStateId);
            }

            /// <summary>
            /// Resets only the started flag and CurrentState; _nestedState and the transaction
            /// context keep their values. Calling it twice just logs a warning. Once stopped,
            /// OnMessageReceived drops incoming messages.
            /// </summary>
            internal void StopInDispatch()
            {
                if (!_isStarted)
                {
                    _logger.LogMessage(MsrLogLevel.Warning, "Warning: State machine has already been stopped");
                }

                _isStarted = false;
                CurrentState = UppStateId.None;
            }

            /// <summary>
            /// The registration check comes before the started check, so an unknown id raises
            /// ArgumentOutOfRangeException even when the machine is stopped.
            /// </summary>
            internal void SetStateInDispatch(UppStateId stateId)
            {
                _messageQueue.VerifyRunningFromDispatchThread();
                if (!_states.ContainsKey(stateId))
                {
                    _logger.LogMessage(MsrLogLevel.Error,
                        "Error: Requested state {0} is not registered with the state machine", stateId);
                    throw new ArgumentOutOfRangeException("stateId");
                }

                if (!_isStarted)
                {
                    _logger.LogMessage(MsrLogLevel.Warning, 
                        "Warning: State machine is not started, abandoning attempt to set to state to {0}", stateId);
                    throw new InvalidOperationException("State machine is not started");
                }

                // Re-entering the current state is allowed: the warning is logged, then the enter
                // callback runs again.
                if (stateId == CurrentState)
                {
                    _logger.LogMessage(MsrLogLevel.Warning,
                        "Warning: Next step requested is the same as the current state, nothing will be done");
                }

                // CurrentState is None only for the first transition after StartInDispatch, which
                // selects the log text.
                if (CurrentState != UppStateId.None)
                {
                    _logger.LogMessage(MsrLogLevel.Debug1, "State Change: {0} => {1}", CurrentState, stateId);
                }
                else
                {
                    _logger.LogMessage(MsrLogLevel.Debug1, "Entering first state: {0}", stateId);
                }

                CurrentState = stateId;
                OnEnterState();
            }

            /// <summary>
            /// Starts an operation by letting opstartup prepare the shared context, then switching
            /// to stateId and running its enter callback. If opstartup returns false, the error is
            /// logged and the state is left unchanged, with no exception. Unlike
            /// SetStateInDispatch, stateId is not checked here, so it must already be registered,
            /// because OnEnterState indexes the table with it.
            /// </summary>
            internal void StartOperationInDispatch(UppStateId stateId, Func<UppTransactionContext, bool> opstartup)
            {
                _messageQueue.VerifyRunningFromDispatchThread();
                if (!_isStarted)
                {
                    _logger.LogMessage(MsrLogLevel.Warning,
                        "Warning: State machine is not started, abandoning attempt to set to state to {0}",
                        stateId);
                    throw new InvalidOperationException("State machine is not started");
                }

                // Runs before the state change, so the new state's enter callback sees the
                // prepared context.
                if (!opstartup.Invoke(_transactionContext))
                {
                    _logger.LogMessage(MsrLogLevel.Error, "Operation start up failed.");
                    return;
                }

                _logger.LogMessage(MsrLogLevel.Debug1, "State Change: {0} => {1}", CurrentState, stateId);

                CurrentState = stateId;
                OnEnterState();
            }

            /// <summary>
            /// Works like StartOperationInDispatch but remembers the current state so
            /// CompleteNestedOperationInDispatch can return to it. A second nested start while one
            /// is active throws before opstartup runs.
            /// </summary>
            internal void StartNestedOperationInDispatch(UppStateId stateId, Func<UppTransactionContext, bool> opstartup)
            {
                _messageQueue.VerifyRunningFromDispatchThread();
                if (!_isStarted)
                {
                    _logger.LogMessage(MsrLogLevel.Warning,
                        "Warning: State machine is not started, abandoning attempt to set to state to {0}",
                        stateId);
                    throw new InvalidOperationException("State machine is not started");
                }
                if (_nestedState != UppStateId.None)
                {
                    throw new InvalidOperationException("Only one nested operation is permitted");
                }

                if (!opstartup.Invoke(_transactionContext))
                {
                    _logger.LogMessage(MsrLogLevel.Error, "Nested operation startup failed.");
                    return;
                }

                _logger.LogMessage(MsrLogLevel.Debug1, "State Change: {0} => {1}", CurrentState, stateId);

                // Saved only after opstartup succeeds, so a failed start-up leaves no pending
                // nested state. Example: nesting into B from state A stores A here, and completing
                // restores A.
                _nestedState = CurrentState;
                CurrentState = stateId;
                OnEnterState();
            }

            /// <summary>
            /// Restores the saved state and clears the marker. It does not run the restored state's
            /// enter callback, so that state resumes where it was. With no nested operation active,
            /// it does nothing.
            /// </summary>
            internal void CompleteNestedOperationInDispatch()
            {
                _messageQueue.VerifyRunningFromDispatchThread();
                if (!_isStarted)
                {
                    _logger.LogMessage(MsrLogLevel.Warning,
                        "Warning: State machine is not started, abandoning attempt to complete the nested operation");
                    throw new InvalidOperationException("State machine is not started");
                }

                if (_nestedState != UppStateId.None)
                {
                    _logger.LogMessage(MsrLogLevel.Debug4, "Nested operation completed. Restoring to state {0}", _nestedState);
                    CurrentState = _nestedState;
                    _nestedState = UppStateId.None;
                }
            }

            /// <summary>
            /// Entry point for raw device bytes and not tied to the dispatch thread: parsing and
            /// filtering happen on the calling thread, and only the handler call is queued to the
            /// dispatch thread. Unparseable messages are logged as text in the device encoding and
            /// dropped.
            /// </summary>
            internal void OnMessageReceived(byte[] message)
            {
                var parsedMessage = UppMessageParser.ParseMessage(_configurationManager.DeviceEncoding, message, _logger);
                if (parsedMessage == null)
                {
                    _logger.LogMessage(MsrLogLevel.Error, "Error: COULD NOT PARSE MESSAGE! {0}",
                        _configurationManager.DeviceEncoding.GetString(message));
                    return;
                }

                if (_isStarted)
                {
                    // A form entry message whose status is VideoPlaybackComplete is swallowed
                    // here, so no state handler ever sees it. The cast relies on messages with
                    // this id being parsed as FormEntryResponse.
                    if ((parsedMessage.MessageId == UppMessageId.FormEntryRequest) &&
                        ((FormEntryResponse) parsedMessage).Status == FormEntryResponse.ExitType.VideoPlaybackComplete)
                    {
                        _logger.LogMessage(MsrLogLevel.Information,
                            "Received 'Video Playback Complete' from a Form request. Ignoring this response.");
                        return;
                    }

                    // The lambda captures the parsed message. The target state is looked up when
                    // the queued call runs, not when the message arrived, so a state change in
                    // between routes the message to the new state.
                    _messageQueue.Invoke(() => OnMessageReceivedInDispatch(parsedMessage));
                }
                else
                {
                    _logger.LogMessage(MsrLogLevel.Warning, "Warning: Message received while state machine is stopped, dropping message: {0}", _configurationManager.DeviceEncoding.GetString(message));
                }
            }

            /// <summary>
            /// Routes a host authorization response to the current state's handler; when the
            /// machine is stopped, the response is only logged and dropped.
            /// </summary>
            internal void OnHostResponseReceivedInDispatch(PaymentAuthorizeResponseData responseData)
            {
                _messageQueue.VerifyRunningFromDispatchThread();
                if (_isStarted)
                {
                    _states[CurrentState].HostResponseReceived(_transactionContext, responseData);
                }
                else
                {
                    _logger.LogMessage(MsrLogLevel.Warning, "Host response received while state machine is stopped");
                }
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// Looks up the entry for CurrentState, and an id missing from the table throws
            /// KeyNotFoundException. A null EnterState is allowed and simply skipped.
            /// </summary>
            private void OnEnterState()
            {
                _messageQueue.VerifyRunningFromDispatchThread();
                _logger.LogMessage(MsrLogLevel.Debug1, "Entered state {0}", CurrentState);
                _states[CurrentState].EnterState?.Invoke(_transactionContext);
            }

            /// <summary>
            /// Runs on the dispatch thread through the delegate queued by OnMessageReceived, and
            /// passes the shared context along with the message.
            /// </summary>
            private void OnMessageReceivedInDispatch(UppMessage message)
            {
                _messageQueue.VerifyRunningFromDispatchThread();
                _states[CurrentState].MessageReceived(_transactionContext, message);
            }

            #endregion
        }

        /// <summary>
        /// Immutable bundle of the three callbacks for one state, built once by AddState.
        /// </summary>
        private class StateMachineEntry
        {
            #region Properties

            public Action<UppTransactionContext> EnterState { get; }

            public Action<UppTransactionContext, UppMessage> MessageReceived { get; }

            internal Action<UppTransactionContext, PaymentAuthorizeResponseData> HostResponseReceived { get; }

            #endregion

            #region Constructors

            public StateMachineEntry(Action<UppTransactionContext> enterStateMethod,
                Action<UppTransactionContext, UppMessage> messageReceivedMethod,
                Action<UppTransactionContext, PaymentAuthorizeResponseData> hostResponseMethod)
            {
                EnterState = enterStateMethod;
                MessageReceived = messageReceivedMethod;
                HostResponseReceived = hostResponseMethod;
            }

            #endregion
        }

        #endregion

        #region Operations

        #region File Write

        private partial class FileWriteOperation
        {
            #region Private Methods

            /// <summary>
            /// Streams the encoded file as numbered blocks in fast staging mode. Only blocks whose
            /// serialized byte at index 3 matches one of two values are sent with SendAndReceive
            /// and wait for a FileWriteResponse; all others are sent without waiting. Returns the
            /// last response received, an Unknown status with 0 if none was received, or
            /// AbortCurrentFile when the progress callback asks to stop.
            /// </summary>
            private FileWriteResponse SendEncodedFileToDeviceFast(UppFileEncoder encoder)
            {
                var block = 0;
                byte[] req = null;
                FileWriteResponse response = new FileWriteResponse(FileWriteResponse.FileStatus.Unknown, 0);

                // Ends only when encoder.Offset reaches encoder.Length, so each Serialize call
                // must advance the encoder.
                while (encoder.Offset < encoder.Length)
                {
                    // req is passed by ref and also returned, letting Serialize reuse the previous
                    // buffer. block is post-incremented, so the first block is 0.
                    req = FileWriteRequest.Serialize(_device.ConfigurationManager.DeviceEncoding, _fileName, encoder, ref req, block++, FileWriteRequest.UnpackFlag.StageOnDevice, FileWriteRequest.DownloadSpeed.Fast);

                    if (req[3] == 48 || req[3] == 51)
                    {
                        response = _device.CommManager.SendAndReceive<FileWriteResponse>(
                            req, FileWriteResponse.Filter, FileWriteResponse.Parse, _timeout,
                            SendMessageOptions.NoTrace);
                        // block has already been incremented, so this logs the count of blocks
                        // sent so far.
                        _device.LogMessage(MsrLogLevel.Debug1, "Wrote {0}: {1} blocks", _fileName, block);
                    }
                    else
                    {
                        _device.CommManager.SendMessage(req, SendMessageOptions.NoTrace);
                    }

                    // Progress is reported with the encoder's offset after each block. A true
                    // return abandons the file at once, even if some blocks were never
                    // acknowledged.
                    if (OnDownloadUpdate(encoder.Offset))
                    {
                        //Give up on the current file
                        return new FileWriteResponse(FileWriteResponse.FileStatus.AbortCurrentFile, 0);
                    }
                }

                return response;
            }

            /// <summary>
            /// Asks the device to unpack and install the staged file and waits up to
            /// UploadTimeoutUnpack. Returns 0 on success or when there is no reply, and -1 after
            /// deleting the file when the device reports any other status.
            /// </summary>
            private int InstallFile()
            {
                _device.LogMessage(MsrLogLevel.Information, "Sending install request for file {0}", _fileName);
                var installRequest =
                    FileWriteRequest.SerializeUnpackAndInstallRequest(_device.ConfigurationManager.DeviceEncoding,
                        _fileName);
                var unpackResponse =
                    _device.CommManager.SendAndReceive<FileWriteResponse>(installRequest, FileWriteResponse.Filter, FileWriteResponse.Parse, UploadTimeoutUnpack);

                if (unpackResponse == null)
                {
                    // It's possible that the device rebooted due to the unpack and install we are waiting for...
                    // Treat this as a success
                    _device.LogMessage(MsrLogLevel.Debug1,
                        "Timeout waiting for install to complete - device may have rebooted");
                    return 0;
                }
                if (unpackResponse.Status == FileWriteResponse.FileStatus.Success)
                {
                    _device.LogMessage(MsrLogLevel.Information, "Successfully sent unpack request for file={0}, status={1}",
                        _fileName, unpackResponse.Status);
                    return 0;
                }

                _device.LogMessage(MsrLogLevel.Error, "Failure attempting to unpack file={0}, status={1}",
                    _fileName, unpackResponse.Status);
                // On a non-success status, the staged file is deleted before -1 is returned.
                _device.DeleteFile(_fileName,"HOST");
                return -1;
            }

            #endregion
        }

        #endregion

        #region Payment

        /// <summary>
        /// Payment operation that sends display updates through the device's form display and adds
        /// handling for key updates in the authorization response.
        /// </summary>
        private class UppPaymentOperation : MsrDevicePaymentOperation
        {
            #region Member Variables

            private readonly UppMsrDevice _device;

            #endregion

            #region Constructor

            public UppPaymentOperation(PaymentOptions mpp, UppMsrDevice device)
                : base(mpp, device)
            {
                _device = device;
            }

            #endregion

            #region MsrDevicePaymentOperation Overrides

            public override void UpdateDisplay(UpdateDisplayOptions update)
            {
                _device.UpdateFormDisplay(update);
            }

            #endregion

            #region Modified Logic for Key Rotation

            /// <summary>
            /// When the host response carries any of the MAC, PIN or field key, a reversal is
            /// marked with reason "error" and NewKeysPending is set before the standard processing
            /// runs. With all three null, it goes straight to the base logic.
            /// </summary>
            protected override void ProcessAuthResponse(HostResponseData hrd)
            {
                if (hrd.MacKey != null || hrd.PinKey != null || hrd.FieldKey != null)
                {
                    SetReversalNeeded("error");

                    _device.LogMessage(MsrLogLevel.Information,
                        "NewKeysPending set during ProcessAuthResponse");

                    _paymentState.NewKeysPending = true;
                }

                base.ProcessAuthResponse(hrd);
            }

            #endregion
        }

        #endregion

        #region Signature Capture

        /// <summary>
        /// Decodes the device's compressed signature text into pen events. Each character is
        /// treated as a byte: segment-start bytes give a coarse absolute origin, and groups of
        /// three coordinate bytes give a 9-bit x and y step that is added to it.
        /// </summary>
        internal static class UppSigCapDecoder
        {
            [Serializable]
            internal struct PointS : IEquatable<PointS>
            {
                public static readonly PointS Empty = new PointS();

                public short X;
                public short Y;

                /// <summary>
                /// The narrowing is checked, so a coordinate outside the short range throws
                /// OverflowException instead of wrapping.
                /// </summary>
                public PointS(int x, int y)
                {
                    X = checked((short)x);
                    Y = checked((short)y);
                }

                public PointS(short x, short y)
                {
                    X = x;
                    Y = y;
                }

                public override bool Equals(Object obj)
                {
                    return (obj is PointS) && Equals((PointS)obj);
                }

                public bool Equals(PointS b)
                {
                    return (X == b.X) && (Y == b.Y);
                }

                /// <summary>
                /// X fills the upper 16 bits and Y, reinterpreted as unsigned, fills the lower 16,
                /// e.g. (1, -1) gives 0x0001FFFF. Distinct points therefore give distinct hashes.
                /// </summary>
                public override int GetHashCode()
                {
                    return (X << 16) | ((ushort)Y);
                }

                public static bool operator ==(PointS a, PointS b)
                {
                    return a.Equals(b);
                }

                public static bool operator !=(PointS a, PointS b)
                {
                    return !a.Equals(b);
                }

                public override string ToString()
                {
                    return string.Format("({0}, {1})", X, Y);
                }
            }

            /// <summary>
            /// The order within a stroke: Up until the first point, GoingDown on the first point,
            /// Down from the second, and EOF on the final node.
            /// </summary>
            internal enum PenState : byte
            {
                Down,
                GoingDown,
                Up,
                EOF
            }

            /// <summary>
            /// One decoder output. It is a struct, so each yield returns a copy, and later changes
            /// inside ParseData do not alter nodes already handed out.
            /// </summary>
            [Serializable]
            internal struct SigCapDecodeNode
            {
                /// <summary>
                /// Set whenever the byte stream breaks the expected order. ParseData never clears
                /// it, so once set it stays true on every later node.
                /// </summary>
                public Boolean Suspect;
                public PenState PenState;
                public PointS Position;
            }

            private enum InputType
            {
                PenUp,
                SegStart,
                Coordinate,
                Unknown
            }

            /// <summary>
            /// Where the parser is within a segment: waiting for a segment start, or for the first,
            /// second or third byte of a coordinate triple. WaitCoordDataOnly marks the first
            /// triple after a segment start, whose steps are unsigned; WaitCoordData marks any
            /// later triple, whose steps are signed.
            /// </summary>
            private enum InputState
            {
                WaitSegStart,
                WaitCoordDataOnly,
                WaitCoordData,
                WaitCoordData2,
                WaitCoordData3,
                EOF
            }

            /// <summary>
            /// Classifies a byte: 0x60–0x6F is a segment start, 0x70 is pen up, 0x20–0x5F is a
            /// coordinate, and anything below 0x20 or above 0x70 is unknown.
            /// </summary>
            static InputType GetInputType(byte b)
            {
                if (b >= 0x60)
                {
                    if (b < 0x70)
                        return InputType.SegStart;

                    if (b == 0x70)
                        return InputType.PenUp;

                    return InputType.Unknown;
                }
                else
                {
                    if (b < 0x20)
                        return InputType.Unknown; //< Command, function code

                    return InputType.Coordinate;
                }
            }

            /// <summary>
            /// This is an iterator, so even the null check runs only when enumeration begins, not
            /// at the call. It always ends with one EOF node, so an empty string yields exactly one
            /// node.
            /// </summary>
            internal static IEnumerable<SigCapDecodeNode> ParseData(string input)
            {
                if (input == null) throw new ArgumentNullException("input");

                SigCapDecodeNode ret = new SigCapDecodeNode();

                InputState state = InputState.WaitSegStart;
                ret.PenState = PenState.Up;
                // False for the first triple after a segment start, whose steps are plain offsets;
                // true after that, so bit 0x20 of the first and second byte becomes a sign bit.
                bool signed_dydx = false;
                int dx = 0, dy = 0;
                // Running absolute position; each triple's steps are added to it.
                int lastx = 0, lasty = 0;

                for (int offs = 0; offs < input.Length; ++offs)
                {
                    char b = input[offs];
                    InputType type;
                    byte ib;
                    // Characters above 0xFF cannot be a device byte and are treated as unknown
                    // input.
                    if (b > 0xFF)
                    {
                        ib = 0;
                        type = InputType.Unknown;
                    }
                    else
                    {
                        ib = (byte)b;
                        type = GetInputType(ib);
                    }

                    switch (type)
                    {
                        case InputType.PenUp:
                            // A well-formed pen up comes right after a complete triple with the
                            // pen fully down. A pen up after a single point (GoingDown) or
                            // mid-triple is marked suspect.
                            if (state != InputState.WaitCoordData || ret.PenState != PenState.Down)
                                ret.Suspect = true;

                            // A pen up is reported only if the pen was not already up, so repeated
                            // pen-up bytes produce one node.
                            bool needReport = ret.PenState != PenState.Up;
                            ret.PenState = PenState.Up;
                            state = InputState.WaitSegStart;

                            if (needReport)
                                yield return ret;

                            break;

                        // A segment start is expected when idle or between triples. Arriving
                        // anywhere else, including straight after another segment start or
                        // mid-triple, marks the stream suspect and discards the partial triple.
                        case InputType.SegStart:
                            switch (state)
                            {
                                case InputState.WaitSegStart:
                                    break;
                                case InputState.WaitCoordData:
                                    break;
                                default:
                                    ret.Suspect = true;
                                    break;
                            }

                            // Bits 2–3 of the byte give x and bits 0–1 give y, each in steps of
                            // 512. Example: 0x6D has x bits 11 and y bits 01, so the origin is
                            // (1536, 512).
                            lastx = ((ib & 0x0C) << 7);
                            lasty = ((ib & 0x03) << 9);
                            dy = dx = 0;
                            signed_dydx = false;
                            state = InputState.WaitCoordDataOnly;
                            break;

                        case InputType.Coordinate:
                            if (state == InputState.WaitSegStart)
                                ret.Suspect = true;

                            // Removes the 0x20 offset, leaving a 6-bit value of 0–63 in ib.
                            ib -= 0x20;

                            // The third byte supplies the low three bits of dx (from bits 3–5) and
                            // dy (from bits 0–2). Example after origin (1536, 512): bytes 0x21,
                            // 0x22, 0x2B give dx 8|1 = 9 and dy 16|3 = 19, so the point is (1545,
                            // 531).
                            if (state == InputState.WaitCoordData3)
                            {
                                dx |= ((ib & 0x38) >> 3);
                                dy |= (ib & 0x07);

                                lastx += dx;
                                lasty += dy;
                                ret.Position = new PointS(lastx, lasty);

                                // The pen state moves from Up to GoingDown on the first point of a
                                // stroke and from GoingDown to Down on the second; further points
                                // stay Down.
                                if (ret.PenState == PenState.Up)
                                    ret.PenState = PenState.GoingDown;
                                else if (ret.PenState == PenState.GoingDown)
                                    ret.PenState = PenState.Down;

                                yield return ret;
                                dy = dx = 0;
                                signed_dydx = true;
                                state = InputState.WaitCoordData;
                            }
                            else if (state == InputState.WaitCoordData2)
                            {
                                // In signed mode, bit 0x20 is a sign bit. Subtracting 512 here
                                // while the shifted value still adds 256 nets −256, which makes dy
                                // a 9-bit two's-complement step from −256 to 255.
                                if (signed_dydx && ((ib & 0x20) != 0))
                                    lasty -= 512;

                                dy = ((ib & 0x3F) << 3);
                                state = InputState.WaitCoordData3;
                            }
                            else
                            {
                                // Same sign rule for x. Example: a first byte of 0x5F gives ib
                                // 0x3F, so lastx drops by 512 and dx becomes 504; if the third
                                // byte adds 7, the net x step is 511 − 512 = −1.
                                if (signed_dydx && ((ib & 0x20) != 0))
                                    lastx -= 512;

                                dx = ((ib & 0x3F) << 3);
                                state = InputState.WaitCoordData2;
                            }

                            break;

                        // An unknown byte marks the stream suspect and makes the parser wait for a
                        // new segment start, but the pen state is left unchanged.
                        default:
                            ret.Suspect = true;
                            state = InputState.WaitSegStart;
                            break;
                    }

                }

                // The final node keeps the last position and Suspect flag, with the pen state set
                // to EOF.
                ret.PenState = PenState.EOF;
                yield return ret;
            }
        }

        /// <summary>
        /// Signature capture operation that hands its options to the state machine and lets the
        /// SigCapOpStart state drive the device.
        /// </summary>
        private class UppSigCapOperation : MsrDeviceOperationBase, IMsrSigCapOperation
        {
            #region Member Variables

            private readonly UppMsrDevice _device;
            private readonly UppStateMachine _stateMachine;
            private readonly SigCapOptions _requestData;

            #endregion

            #region Properties

            public override MsrOperationType OperationType
            {
                get { return MsrOperationType.SigCap; }
            }

            #endregion

            #region Public Methods

            public UppSigCapOperation(UppMsrDevice device, UppStateMachine stateMachine, SigCapOptions requestData)
                : base(device)
            {
                if (requestData == null) throw new ArgumentNullException("requestData");

                _device = device;
                _stateMachine = stateMachine;
                _requestData = requestData;
            }

            /// <summary>
            /// Fills in SigCap only when the event's type is still Unknown; a type already set by
            /// the caller is kept.
            /// </summary>
            public override void PostAsyncEvent(MsrOperationEventFields f)
            {
                // Add some info to make this consistent with other sigcap result types
                if (f.OperationType == MsrOperationType.Unknown)
                {
                    f.OperationType = MsrOperationType.SigCap;
                }

                base.PostAsyncEvent(f);
            }

            #endregion

            #region MsrDeviceOperationBase Overrides

            /// <summary>
            /// Returns true in both branches: when signatures are unsupported, the operation is
            /// failed here rather than by returning false. Otherwise the state machine stores the
            /// options in the shared context and enters SigCapOpStart.
            /// </summary>
            protected override bool BeginOperationCore()
            {
                if (!_device.ConfigurationManager.IsSigCapSupported)
                {
                    FailOperation(MsrOperationResult.NotSupported, true, "Signature not supported");
                    return true;
                }

                _stateMachine.StartOperationInDispatch(UppStateId.SigCapOpStart,
                    (transactionContext) => StartCapture(transactionContext, _requestData));
                return true;
            }

            /// <summary>
            /// Fails the operation first, then asks the device to cancel the payment flow, passing
            /// this operation.
            /// </summary>
            protected override void AbortOperationCore(string message)
            {
                FailOperation(MsrOperationResult.Aborted, false, message);
                _device.InvokeCancelPayment(this);
            }

            #endregion
            #region MsrDeviceStateMachine Implementations

            /// <summary>
            /// Always returns true, so StartOperationInDispatch always proceeds to SigCapOpStart;
            /// that state's handlers read the options back from the context.
            /// </summary>
            private bool StartCapture(UppTransactionContext transactionContext, SigCapOptions requestData)
            {
                transactionContext.SigCapRequestData = requestData;
                return true;
            }

            #endregion

        }

        #endregion

        #region User Input

        private partial class UppUserInputOperation : MsrDeviceUserInputOperationBase
        {
            #region Constants

            private const int TcFileNumberBase = 50;

            #endregion

            private readonly UppMsrDevice _device;
            private readonly UserInputOptions _options;
            private UppSignatureData _signatureData;

            #region Constructor

            /// <summary>
            /// Stores the owner as UppMsrDevice, along with the options, so members of this class
            /// can use them directly.
            /// </summary>
            public UppUserInputOperation(UppMsrDevice owner, UserInputOptions options) : base(owner, options)
            {
                _device = owner;
                _options = options;
            }

            #endregion
        }

        #endregion

        #endregion
    }
}
