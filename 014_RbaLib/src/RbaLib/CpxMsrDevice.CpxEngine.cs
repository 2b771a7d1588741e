/*
 * Runs device command scripts on a dedicated engine thread and converts device input into
 * operation events. RunNewScript stores a pending script and signals the thread. EngineThreadProc
 * then takes the device lock, cancels the current command and steps through the commands, waiting
 * after each one for its duration or a script timer. While it waits, it handles device messages
 * that the comm-manager callbacks queue through PostMessage. Each message goes first to the
 * current subroutine's handler and then up the saved call stack, and the handler's result can
 * push, replace or pop subroutines. The user-input and payment operation classes build those
 * scripts and convert legacy input events.
 */
using System;
using System.Collections.Generic;
using Globalization = System.Globalization;
using InvalidOperationException = System.InvalidOperationException;
using MsrLogLevel = MsrLib.Logging.MsrLogLevel;
using Thread = System.Threading.Thread;
using Timeout = System.Threading.Timeout;
using ThreadPriority = System.Threading.ThreadPriority;
using WaitHandle = System.Threading.WaitHandle;
using IDisposable = System.IDisposable;
using TypeInitializationException = System.TypeInitializationException;
using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
using StringBuilder = System.Text.StringBuilder;
using Math = System.Math;
using System.Collections.Concurrent;
using System.Threading;
using MsrLib;

namespace RbaLib
{
    #region CPX Device
    internal partial class CpxMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IArgvBuilderVariableProvider
    {
        private sealed partial class CpxEngine : IDisposable, IMessageHandlerApi, IScriptCommandApi
        {
            /// <summary>
            /// Filled by PostMessage from the comm callbacks and from the engine thread, and
            /// drained by GetNextInputEvent. Access is guarded by _messageQueueSyncRoot.
            /// </summary>
            private Queue<CpxMessage> _messageQueue = new Queue<CpxMessage>();
            /// <summary>
            /// ProcessInputEvent appends a message here when its handler returns DeferProcessing.
            /// </summary>
            private List<CpxMessage> _deferredQueue = new List<CpxMessage>();

            /// <summary>
            /// Wires the three device callbacks to this engine, so device messages start reaching
            /// the queue as soon as construction finishes. The shutdown signal and device lock are
            /// shared with the owner and are waited on by EngineThreadProc.
            /// </summary>
            public CpxEngine(CpxMsrDevice owner, ManualResetEvent shutdownSignal, Mutex deviceLock)
            {
                this._owner = owner;
                this._shutdownSignal = shutdownSignal;
                this._deviceLock = deviceLock;
                _bgResetSignal = new AutoResetEvent(false);

                // Plain assignment replaces any handler previously attached to these callbacks.
                _owner.dev.MessageReceived = this.OnStandardMessageReceived;
                _owner.dev.EmvSyncResponseReceived = this.OnEmvSyncMessageReceived;
                _owner.dev.EmvAsyncMessageReceived = this.OnEmvAsyncMessageReceived;
            }

            /// <summary>
            /// Setting the reset signal before closing it wakes an engine thread blocked in WaitAny
            /// on mainwaits, which sees index 1.
            /// </summary>
            public void Dispose()
            {
                _bgResetSignal.Set();
                _bgResetSignal.Close();
            }

            #region Public members

            /// <summary>
            /// A null script is accepted. After the signal, the engine finds no pending script, so
            /// null stops a running script: the wait loop sees index 1, ends the run, releases the
            /// device and then finds _newScript null.
            /// </summary>
            public void RunNewScript(CpxEngineScript newScript)
            {
                // A non-null script must carry a Commands array because EngineThreadProc reads
                // Commands.Length without a check.
                if (newScript != null && newScript.Commands == null)
                {
                    throw new Exception("Someone tried to run a script with no commands!");
                }
                // Written on the caller's thread and read by the engine thread. The engine never
                // clears it, so the script is run again whenever the reset signal is set.
                _newScript = newScript;
                _bgResetSignal.Set();
            }

            public CpxMsrDevice Owner => _owner;

            /// <summary>
            /// Stores an absolute deadline in Environment.TickCount milliseconds through
            /// _timerExpiration, which lives in the current subroutine's state. Pushing that state
            /// onto the call stack therefore saves the deadline with it. Example: timeoutMs 5000 at
            /// TickCount 1000 gives expiration 6000.
            /// </summary>
            public void SetTimer(int timeoutMs)
            {
                if (timeoutMs < 0)
                {
                    throw new ArgumentOutOfRangeException("timeoutMs", timeoutMs, "Timeout may not be negative.");
                }
                _timerSet = true;
                // GetTimerLeft subtracts TickCount from this value, so in the default unchecked
                // arithmetic the remaining time stays correct when TickCount wraps.
                _timerExpiration = Environment.TickCount + timeoutMs;
            }

            public void ClearTimer()
            {
                // Only the flag is cleared. The stored expiration stays behind, but GetTimerLeft
                // ignores it while the flag is false.
                _timerSet = false;
            }

            #endregion

            #region IScriptCommandApi interface

            // Schedule a subroutine to run after the current command completes or the
            // script is interrupted. If multiple calls are made, only the last one
            // will have any effect (like a Tail-Call Optimization in Scheme).
            void IScriptCommandApi.CallSubroutine(CpxEngineScript subroutine)
            {
                // EngineThreadProc sets _newSubroutine to null before each command and reads it
                // only when the command succeeds. A call made outside ExecuteScriptCommand, or
                // during a failed command, is therefore discarded.
                _newSubroutine = subroutine;
            }

            #endregion

            #region Current script execution state

            /// <summary>
            /// A value type, so pushing _currentSub copies it. Later changes to _currentSub do not
            /// touch the saved caller, and a pop restores the caller's PC, timer deadline and wait
            /// mode exactly as they were.
            /// </summary>
            struct SubroutineState
            {
                public readonly CpxEngineScript Script;
                /// <summary>
                /// Index of the next command. It is advanced before a command runs, so while a
                /// command executes, PC already points past it.
                /// </summary>
                public int PC;
                public bool TimerSet;
                public int TimerExpiration;
                /// <summary>
                /// Decides how long the wait loop stays after the last command before running the
                /// next one.
                /// </summary>
                public CommandDelayType PreviousCmdWaitType;
                /// <summary>
                /// Absolute TickCount at which a NonzeroDelay wait ends.
                /// </summary>
                public int PreviousCmdStopTime;

                /// <summary>
                /// A null script creates the sentinel pushed at the bottom of the call stack.
                /// Popping to it means the whole script has finished.
                /// </summary>
                public SubroutineState(CpxEngineScript script)
                {
                    this.Script = script;
                    this.PC = 0;
                    this.TimerSet = false;
                    this.TimerExpiration = 0;
                    this.PreviousCmdWaitType = CommandDelayType.ZeroDelay;
                    this.PreviousCmdStopTime = 0;
                }

                /// <summary>
                /// Throws on the sentinel because Script is null there, so callers check Script
                /// before reading Commands.
                /// </summary>
                public CpxScriptCommand[] Commands => Script.Commands;

                /// <summary>
                /// When there is no script or no handler, result is left as passed in, so an
                /// Unhandled result stays Unhandled.
                /// </summary>
                public void HandleMessage(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
                {
                    if (Script != null && Script.MessageHandler != null)
                    {
                        Script.MessageHandler(engine, message, ref result);
                    }
                }
            }

            int _timerExpiration
            {
                get { return _currentSub.TimerExpiration; }
                set { _currentSub.TimerExpiration = value; }
            }

            /// <summary>
            /// ZeroDelay moves to the next command after one pass of the message pump. NonzeroDelay
            /// waits until PreviousCmdStopTime. Infinite waits until a handler resumes the script
            /// or changes the call stack.
            /// </summary>
            enum CommandDelayType
            {
                ZeroDelay = 0, NonzeroDelay = 1, Infinite = 2,
            }
            #endregion

            #region Interface for incoming messages

            private object _messageQueueSyncRoot = new object();
            /// <summary>
            /// Manual-reset so it stays signaled while several messages are queued.
            /// GetNextInputEvent resets it only when the queue becomes empty.
            /// </summary>
            private ManualResetEvent _messageAvailable = new ManualResetEvent(false);

            /// <summary>
            /// Called from the comm threads and from the engine thread itself for ScriptError.
            /// Setting the event inside the lock keeps it from racing the Reset in
            /// GetNextInputEvent, which would otherwise lose a signal for a queued message.
            /// </summary>
            void PostMessage(CpxMessage message)
            {
                lock (_messageQueueSyncRoot)
                {
                    _messageQueue.Enqueue(message);
                    _messageAvailable.Set();
                }
            }

            /// <summary>
            /// The owner's filter runs on the comm manager's thread. If it marks the message
            /// Handled, the message is never queued and no script sees it.
            /// </summary>
            void OnStandardMessageReceived(CpxCommManager sender, byte[] message)
            {
                var msgfilter = Owner._msgfilter;
                if (msgfilter != null)
                {
                    var newMessage = new MessageInfo(message);
                    msgfilter(newMessage);

                    if (newMessage.Handled)
                    {
                        return;
                    }
                }
                PostMessage(CpxMessage.CreateStandard(message));
            }

            void OnEmvSyncMessageReceived(CpxEmvCommManager sender, CpxEmvSyncMessage message)
            {
                PostMessage(CpxMessage.CreateEmvSync(message));
            }

            /// <summary>
            /// Reports Success at the moment the message is queued, before any script handler has
            /// processed it.
            /// </summary>
            AsyncMessageResult OnEmvAsyncMessageReceived(CpxEmvCommManager sender, CpxEmvAsyncMessage message)
            {
                PostMessage(CpxMessage.CreateEmvAsync(message));
                return AsyncMessageResult.Success;
            }
            #endregion

            #region Execution of scripts -- Standard Messages

            /// <summary>
            /// Stops the currently-running idle devcon script. This is used when any new devcon script is about
            /// to start running.
            /// </summary>
            private void StopIdleScript()
            {
                _owner.StopIdleScript();
            }

            /// <summary>
            /// Cancels the "currently executing command" script without running any other scripts.
            /// </summary>
            private void CancelCurrentCommand()
            {
                _owner.CancelCurrentCommand();
            }

            /// <summary>
            /// Proxies the owner's field. The engine sets it to BackgroundScript once the device
            /// lock wait returns.
            /// </summary>
            private DeviceOwner _lastOwner
            {
                get { return _owner._lastOwner; }
                set { _owner._lastOwner = value; }
            }

            /// <summary>
            /// PC has already moved past the GOTO when this runs. Example with GOTO at index 5 (PC
            /// 6): "+2" gives PC 8 and skips two commands; "-2" gives 6 + (-3) = 3, two before the
            /// GOTO; "7" jumps to index 7. A PC at or beyond Commands.Length ends the subroutine.
            /// Bad text makes int.Parse throw, and the engine logs that as a failed command.
            /// </summary>
            private bool ScriptCmd_Goto(string goto_arg)
            {
                bool relative = false;
                // Only the first character is tested. NumberStyles.Integer also lets int.Parse
                // accept the leading sign.
                if (goto_arg[0] == '+' || goto_arg[0] == '-')
                {
                    relative = true;
                }
                int arg = int.Parse(goto_arg, Globalization.NumberStyles.Integer, Globalization.CultureInfo.InvariantCulture);
                if (relative)
                {
                    if (arg >= 0)
                    {
                        _currentSub.PC += arg;
                    }
                    else
                    {
                        // Subtracting one more cancels the increment already applied to PC, so
                        // negative offsets count from the GOTO itself.
                        _currentSub.PC += arg - 1;
                    }
                }
                else
                {
                    _currentSub.PC = arg;
                }
                return true;
            }

            private bool ScriptCmd_ClearTimer()
            {
                ClearTimer();
                return true;
            }

            /// <summary>
            /// Example: "TIMEOUT.3000" sets a 3000 ms timer. A negative value returns false, which
            /// the engine logs before posting ScriptError.
            /// </summary>
            private bool ScriptCmd_SetTimer(string timer_arg)
            {
                int timeout = int.Parse(timer_arg, Globalization.NumberStyles.Integer, Globalization.CultureInfo.InvariantCulture);
                if (timeout < 0)
                {
                    return false;
                }
                SetTimer(timeout);
                return true;
            }

            /// <summary>
            /// Handles the engine-level commands locally and passes every other command to the
            /// owner. GOTO. and TIMEOUT. are matched by prefix on the full command text, while NOP,
            /// NOOP and NOTIMEOUT are matched on the command type. A false return is reported by
            /// the engine thread as a script error.
            /// </summary>
            private bool ExecuteScriptCommand(CpxScriptCommand cmd)
            {
                string command = cmd.Command;
                string command_type = GetCommandType(command);

                if (command_type == "NOP" || command_type == "NOOP")
                {
                    return true;
                }
                else if (command.StartsWith("GOTO."))
                {
                    return ScriptCmd_Goto(command.Substring(5));
                }

                else if (command.StartsWith("TIMEOUT."))
                {
                    return ScriptCmd_SetTimer(command.Substring(8));
                }
                else if (command_type == "NOTIMEOUT")
                {
                    return ScriptCmd_ClearTimer();
                }
                else
                {
                    return _owner.ExecuteScriptCommand(this, cmd);
                }
            }
            #endregion

            #region Execution of scripts -- Message Handling

            /// <summary>
            /// Returns null only when the queue is empty. Resetting the event once the last message
            /// is taken stops WaitAny from waking on an empty queue.
            /// </summary>
            private CpxMessage GetNextInputEvent()
            {
                CpxMessage message;
                lock (_messageQueueSyncRoot)
                {
                    if (_messageQueue.Count > 0)
                    {
                        message = _messageQueue.Dequeue();
                    }
                    else
                    {
                        // Should not be reachable
                        message = null;
                        _owner.log.LogMessage(MsrLogLevel.Critical,
                            "Sanity check failed: GetNextInputEvent() was called, but the input queue was empty!");
                    }
                    if (_messageQueue.Count == 0)
                    {
                        _messageAvailable.Reset();
                    }
                }
                return message;
            }

            /// <summary>
            /// Uses the WaitAny convention: -1 means no timer and therefore an infinite wait, 0
            /// means expired, and any other value is the milliseconds left. Example: expiration
            /// 6000 at TickCount 5200 returns 800.
            /// </summary>
            private int GetTimerLeft()
            {
                if (!_timerSet)
                {
                    return -1;
                }
                int delta = _timerExpiration - Environment.TickCount;
                if (delta < 0)
                {
                    return 0;
                }
                else
                {
                    return delta;
                }
            }

            /// <summary>
            /// Same convention as GetTimerLeft. 0 means the next command may run now and -1 means
            /// wait with no limit. A NonzeroDelay deadline that has already passed is clamped to 0.
            /// </summary>
            private int GetNextCommandDelay()
            {
                switch (_currentSub.PreviousCmdWaitType)
                {
                    case CommandDelayType.ZeroDelay:
                        return 0;
                    case CommandDelayType.Infinite:
                        return -1;
                    case CommandDelayType.NonzeroDelay:
                        int delay = _currentSub.PreviousCmdStopTime - Environment.TickCount;
                        if (delay < 0)
                        {
                            delay = 0;
                        }
                        return delay;
                    default:
                        return 0;
                }

            }

            // return true: dequeued an event
            // false: no event (or script response)
            private bool ProcessNextInputEvent()
            {
                var message = GetNextInputEvent();

                if (message == null)
                {
                    return false;
                }

                return ProcessInputEvent(message);
            }

            // return true: dequeued an event
            // false: no event (or script response)
            private bool ProcessInputEvent(CpxMessage message)
            {
                CpxMessageResult result;
                // Receives 0 when the current subroutine handled the message, n when the handler
                // sat n levels down the saved stack, and -1 when no handler took it.
                int dispatched = DispatchInputEvent(message, out result);
                if (result.Action == CpxMessageResultAction.Unhandled)
                {
                    _owner.log.LogMessage(MsrLogLevel.Warning, "Received a '{0}' message that was not handled by any of the currently running scripts!", message.DescribeMessage());
                    return false;
                }
                else if (result.Action > CpxMessageResultAction.Unhandled)
                {
                    if (result.Action == CpxMessageResultAction.DeferProcessing)
                    {
                        _deferredQueue.Add(message);
                    }
                    // Switching to ZeroDelay makes GetNextCommandDelay return 0, which lets the
                    // wait loop in EngineThreadProc move on to the next command.
                    if (result.Action == CpxMessageResultAction.ResumeScript)
                    {
                        _currentSub.PreviousCmdWaitType = CommandDelayType.ZeroDelay;
                    }
                    return false;
                }
                else if (result.Action == CpxMessageResultAction.AbortScript)
                {
                    _owner.log.LogMessage(MsrLogLevel.Warning, "Handler for '{0}' message is aborting the script!", message.DescribeMessage());
                }

                // Cancel every subroutine that lies above the handler on the call stack.
                while (dispatched > 0)
                {
                    // Each cancel gets a fresh Unhandled result, and whatever a cancelled
                    // subroutine returns is ignored.
                    var unhandledResult = CpxMessageResult.Unhandled;
                    _currentSub.HandleMessage(this, CpxMessage.SubroutineCancel, ref unhandledResult);
                    _currentSub = _callStack.Pop();
                    --dispatched;
                }

                if (result.Action == CpxMessageResultAction.TailCall)
                {
                    // Tail call
                    _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: Tail-call subroutine '{0}'", result.Subroutine.ScriptName);
                    // The handler's own state is dropped rather than saved, so when the new
                    // subroutine ends, control returns to the handler's caller.
                    _currentSub = new SubroutineState(result.Subroutine);
                }
                else if (result.Action == CpxMessageResultAction.CallSubroutine)
                {
                    _callStack.Push(_currentSub);
                    _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: Calling subroutine '{0}'", result.Subroutine.ScriptName);
                    _currentSub = new SubroutineState(result.Subroutine);
                }
                else
                {
                    // Pops the handler itself. If its caller is the sentinel, the script ends on
                    // the next check in EngineThreadProc.
                    _currentSub = _callStack.Pop();
                    _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: After {0}, new call stack depth = {1}", result.Action, _callStack.Count);
                }

                return true;
            }

            /// <summary>
            /// Asks the current subroutine first, logging any exception it throws and keeping
            /// whatever result it had set by then. TimerExpired goes only to the current
            /// subroutine, which owns the timer. Other messages then walk _callStack from the most
            /// recent caller down to the sentinel, and the sentinel never handles anything.
            /// </summary>
            private int DispatchInputEvent(CpxMessage message, out CpxMessageResult result)
            {
                result = new CpxMessageResult(CpxMessageResultAction.Unhandled);
                try
                {
                    _currentSub.HandleMessage(this, message, ref result);
                }
                catch (Exception ex)
                {
                    _owner.log.LogMessage(MsrLogLevel.Error, "Unhandled exception processing {0} event: {1}", message.DescribeMessage(), ex);
                }
                if (result.Action != CpxMessageResultAction.Unhandled)
                {
                    return 0;
                }
                if (message.MessageType == CpxMessageType.TimerExpired)
                {
                    return 0;
                }
                var dispatched = 0;
                foreach (var script in _callStack)
                {
                    dispatched++;
                    script.HandleMessage(this, message, ref result);

                    if (result.Action != CpxMessageResultAction.Unhandled)
                    {
                        return dispatched;
                    }
                }
                // Reached only when every level left the result Unhandled, so ProcessInputEvent
                // returns before it uses this value.
                return -1;
            }
            #endregion
            #region Thread 3: CpxEngine

            public void EngineThreadProc()
            {
                // After entry, always make sure _deviceLock is taken if the device is busy.
                var lockwaits = new WaitHandle[] { _shutdownSignal, _deviceLock };
                // Index 0 is shutdown, 1 is a new script or reset and 2 is a queued message.
                // WaitAny reports the lowest signaled index, so shutdown wins over the others.
                var mainwaits = new WaitHandle[] { _shutdownSignal, _bgResetSignal, _messageAvailable };
                while (true)
                {
                    // When nothing is running, don't need any locks.
                    int whichevent = WaitHandle.WaitAny(mainwaits);
                    if (whichevent == 0)
                        break;

                    // Messages that arrive while no script is running are discarded.
                    if (whichevent == 2)
                    {
                        GetNextInputEvent();
                        continue;
                    }
                    // Get next script to run. Do nothing if no script is pending.
                    for (; ; )
                    {
                        // Reads the latest request on every pass, so a script requested while
                        // another was running starts as soon as the earlier run unwinds.
                        var curScript = _newScript;
                        if (curScript == null)
                            break;

                        _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: Executing script '{0}'", curScript.ScriptName);

                        _currentSub = new SubroutineState(curScript);
                        _callStack = new Stack<SubroutineState>();
                        // The sentinel at the bottom makes popping off the top-level script yield
                        // Script == null, which ends the run.
                        _callStack.Push(new SubroutineState(null));

                        StopIdleScript();

                        // Wait for lock to be released by previous script to actually run this one.
                        whichevent = WaitHandle.WaitAny(lockwaits);
                        _lastOwner = DeviceOwner.BackgroundScript;
                        if (whichevent == 0)
                            break;  // Shutdown requested
                        // Index 1 here only means the lock was taken, not that a new script was requested.
                        whichevent = WaitHandle.WaitTimeout;

                        // Cancel the existing command before running the new command. This will cause this script to be blocked until
                        // the device is actually available, but the engine thread will still be able to process device messages during
                        // this time.
                        try
                        {
                            CancelCurrentCommand();
                        }
                        catch (Exception ex)
                        {
                            _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: CancelCurrentCommand() failed: {0}", ex);
                        }

                        _currentSub.PC = 0;

                        CpxEngineScript callsub = null;
                        bool resetEngine = false;

                        /////////////////////////////////////////////////////////////////////////
                        // Send continuous command list to device until done
                        ////////////////////////////////////////////////////////////////////////
                        while (_currentSub.PC < _currentSub.Commands.Length)
                        {
                            // Send next command to dev
                            var prevpc = _currentSub.PC++;
                            var cmd = _currentSub.Commands[prevpc];
                            var success = false;
                            callsub = null;
                            try
                            {
                                // Cleared so that only a CallSubroutine made by this command is
                                // picked up below.
                                _newSubroutine = null;
                                if (!ExecuteScriptCommand(cmd))
                                {
                                    _owner.log.LogMessage(MsrLogLevel.Error, "Script: error sending command at index {0} ('{1}')", prevpc, cmd.Command);
                                }
                                else
                                {
                                    callsub = _newSubroutine;
                                    success = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                _owner.log.LogMessage(MsrLogLevel.Error, "Script: cmd at index {0} ('{1}') failed: {2}", prevpc, cmd.Command, ex);
                            }
                            if (!success)
                            {
                                // The error goes through the normal queue, so the wait loop below
                                // offers it to the script handlers. If none takes it, only a
                                // warning is logged.
                                PostMessage(new CpxMessage(CpxMessageType.ScriptError, null, null, null));
                            }


                            // Determine whether to wait and for how long
                            var ms = cmd.Duration;
                            // Timeout.Infinite is -1, so it must be tested before the <= 0 branch
                            // would treat it as no delay. Example: Duration 2000 at TickCount
                            // 10000 sets a stop time of 12000.
                            if (ms == Timeout.Infinite)
                            {
                                _currentSub.PreviousCmdWaitType = CommandDelayType.Infinite;
                            }
                            else if (ms <= 0)
                            {
                                _currentSub.PreviousCmdWaitType = CommandDelayType.ZeroDelay;
                            }
                            else
                            {
                                _currentSub.PreviousCmdWaitType = CommandDelayType.NonzeroDelay;
                                _currentSub.PreviousCmdStopTime = Environment.TickCount + ms;
                            }

                            // The subroutine call must happen after the command's delay has been determined.
                            // This allows subroutine calls to use the previous command's delay behavior.
                            if (callsub != null)
                            {
                                _owner.log.LogMessage(MsrLogLevel.Verbose, "Engine: Calling subroutine '{0}'", callsub.ScriptName);
                                // The pushed caller state already holds this command's wait mode.
                                // After the subroutine returns, the caller still waits as its
                                // command required, while the new subroutine starts with ZeroDelay
                                // and runs its first command right away.
                                _callStack.Push(_currentSub);
                                _currentSub = new SubroutineState(callsub);
                            }

                            // Once a command has completed, prepare to wait for asynchronous events.
                            // These are found below.
                            for (; ; )
                            {
                                // Check for timeouts
                                var timerLeft = GetTimerLeft();

                                // Calculate sleep time for each loop
                                var delayLeft = GetNextCommandDelay();
                                int sleeptime;
                                // -1 means no limit, so the smaller non-negative value wins.
                                // Example: timer 800 and delay 300 sleep for 300. When both are -1
                                // the wait is infinite.
                                if (timerLeft >= 0 && delayLeft >= 0)
                                {
                                    sleeptime = Math.Min(timerLeft, delayLeft);
                                }
                                else if (timerLeft >= 0)
                                {
                                    sleeptime = timerLeft;
                                }
                                else
                                {
                                    sleeptime = delayLeft;
                                }

                                // Runs at least once even with a zero delay, so a queued message
                                // is processed before the next command starts.
                                whichevent = WaitHandle.WaitAny(mainwaits, sleeptime, false);
                                // Shutdown or a new script request abandons the current run.
                                // whichevent keeps its value for the checks after the command
                                // loop.
                                if (whichevent == 0 || whichevent == 1)
                                {
                                    resetEngine = true;
                                    break;
                                }
                                else if (whichevent == WaitHandle.WaitTimeout)
                                {
                                    // Event timed out -- why?
                                    if (timerLeft >= 0 && GetTimerLeft() == 0)
                                    {
                                        // Event timed out because of the scheduled timeout.
                                        ClearTimer();

                                        ProcessInputEvent(CpxMessage.TimerExpired);
                                    }
                                    else
                                    {
                                        // Event timed out because of a pending delay.
                                        // (Nothing needs to be done.)
                                    }
                                }
                                else if (whichevent == 2)
                                {
                                    // New event from the device
                                    ProcessNextInputEvent();
                                }
                                else
                                {
                                    _owner.log.LogMessage(MsrLogLevel.Critical, "CpxEngine: Sanity check failed: Message pump WaitAny returned unexpected value {0}", whichevent);
                                    resetEngine = true;
                                    break;
                                }

                                // With Infinite the delay is -1, so the loop keeps pumping until a
                                // handler sets ResumeScript or installs a subroutine that starts
                                // with ZeroDelay.
                                if (GetNextCommandDelay() == 0)
                                {
                                    // As long as this is not the top-level command whose textual fall-through ends the script,
                                    // check whether this was the last command executed in the current subroutine, and pop the
                                    // call stack if we fell off the end of the subroutine.
                                    if (_currentSub.Script != null && _currentSub.PC >= _currentSub.Commands.Length)
                                    {
                                        _owner.log.LogMessage(MsrLogLevel.Verbose, "CpxEngine: Fell off the end of script/subroutine '{0}'", _currentSub.Script.ScriptName);
                                        // Returns to the caller with its saved PC and wait mode.
                                        // continue goes on waiting under the caller's delay before
                                        // its next command runs.
                                        _currentSub = _callStack.Pop();
                                        _owner.log.LogMessage(MsrLogLevel.Verbose, "CpxEngine: new call stack depth = {0} has script? {1}", _callStack.Count, _currentSub.Script != null);
                                        if (_currentSub.Script == null)
                                        {
                                            // Exit again to pop fall through of top-level command sequence.
                                            break;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // The current subroutine still has commands, so the outer
                                        // loop runs the one at PC.
                                        break;
                                    }
                                }
                            }

                            if (resetEngine)
                            {
                                break;
                            }

                            // If the call stack went empty, the script is done
                            if (_currentSub.Script == null)
                            {
                                _owner.log.LogMessage(MsrLogLevel.Verbose, "CpxEngine: All subroutines terminated");
                                break;
                            }
                        }

                        // Called after every run that got past the lock wait, however the run
                        // ended.
                        _owner.ReleaseDevice();

                        if (whichevent == 0)
                            break;

                        // Only a newly requested script is started right away; otherwise wait for the next event.
                        if (whichevent != 1)
                            break;
                    }

                    // Carries a shutdown seen inside the script loop out of the outer loop.
                    if (whichevent == 0)
                        break;
                }
            }
            #endregion
        }
    }
    #endregion


    #region Script Engine Helpers
    partial class CpxMsrDevice
    {
        /// <summary>
        /// Forwards to the owning device. The amount properties read and write the owner's fields,
        /// so every helper shares one set of payment amounts with the device.
        /// </summary>
        private abstract class ScriptEngineHelperBase
        {
            protected readonly CpxMsrDevice _owner;

            public ScriptEngineHelperBase(CpxMsrDevice owner)
            {
                _owner = owner;
            }

            protected string GetCpxText(ZalroNo.Message.PINPadMessageID message)
            {
                return _owner.GetCpxText(message);
            }

            protected DeviceConfiguration _configuration => _owner._configuration;

            protected MsrInputEventFields CreateCancelResult(PaymentCancelReason reason, string message)
            {
                return _owner.CreateCancelResult(reason, message);
            }

            protected MsrInputEventFields CreateFailureResult(OldMsrEventType eventType, string message)
            {
                return _owner.CreateFailureResult(eventType, message);
            }

            protected void TerminatePayment(MsrInputEventFields f)
            {
                _owner.TerminatePayment(f);
            }

            protected decimal _origPaymentAmount
            {
                get { return _owner._origPaymentAmount; }
                set { _owner._origPaymentAmount = value; }
            }

            protected decimal? _cashbackAmount
            {
                get { return _owner._cashbackAmount; }
                set { _owner._cashbackAmount = value; }
            }

            protected decimal? _tipAmount
            {
                get { return _owner._tipAmount; }
                set { _owner._tipAmount = value; }
            }

            protected decimal _finalPaymentAmount
            {
                get { return _owner._finalPaymentAmount; }
                set { _owner._finalPaymentAmount = value; }
            }

            protected string GetCpxTransactionDesc()
            {
                return _owner.GetCpxTransactionDesc();
            }

            protected string GetYesNoLine(bool enable_correct)
            {
                return _owner.GetYesNoLine(enable_correct);
            }
        }
    }
    #endregion
    
    #region User Input Support
    partial class CpxMsrDevice
    {
        /// <summary>
        /// Runs a single-key prompt as an engine script and reports the key as an operation event.
        /// Initialize builds the script that BeginOperationCore later hands to RunEngineScript, and
        /// until it is called _request stays null.
        /// </summary>
        private class CpxUserInputOperation : MsrDeviceDriverBase.MsrDeviceUserInputOperationBase
        {
            private readonly CpxMsrDevice _owner;
            private readonly UserInputOptions _options;
            private bool _isRunning;

            public CpxUserInputOperation(CpxMsrDevice owner, UserInputOptions options)
                : base(owner, options)
            {
                _owner = owner;
                _options = options;
            }

            protected override bool BeginOperationCore()
            {
                _isRunning = true;
                _owner.RunEngineScript(_request);
                return true;
            }

            CpxEngineScript _request;

            public void Initialize()
            {
                _request = BuildRequest(_options);
            }

            /// <summary>
            /// Only SingleKey builds a script. Unspecified throws ArgumentException and every other
            /// mode throws NotSupportedException.
            /// </summary>
            private CpxEngineScript BuildRequest(UserInputOptions options)
            {
                if (options.Mode == UserInputMode.Unspecified)
                {
                    throw new ArgumentException("Mode is not set", "UserInputOptions.Mode");
                }
                if (options.Mode == UserInputMode.SingleKey)
                {
                    return BuildSingleKeyRequest(options);
                }
                throw new NotSupportedException("Unsupported mode: " + options.Mode);
            }

            /// <summary>
            /// Reports the result as a completed one-way event. CorrectKey and CorrEmpty both map
            /// to Clear, F2F3Key maps to F2 and F4Key to F3. Timeout becomes a UserTimeout failure,
            /// and any other type becomes UnknownError carrying the type name as its message.
            /// </summary>
            private void OnInputReceived(CpxInputType type)
            {
                var f = new MsrOperationEventFields();
                f.OperationType = OperationType;
                f.NotificationType = MsrEventNotificationType.OneWay;
                f.OperationComplete = true;
                f.EventType = MsrEventType.KeyPressed;

                switch (type)
                {
                    case CpxInputType.CancelKey: f.Key = MsrDeviceKeys.Cancel; break;
                    case CpxInputType.CorrectKey: f.Key = MsrDeviceKeys.Clear; break;
                    case CpxInputType.CorrEmpty: f.Key = MsrDeviceKeys.Clear; break;
                    case CpxInputType.EnterKey: f.Key = MsrDeviceKeys.Enter; break;
                    case CpxInputType.F1Key: f.Key = MsrDeviceKeys.F1; break;
                    case CpxInputType.F2F3Key: f.Key = MsrDeviceKeys.F2; break;
                    case CpxInputType.F4Key: f.Key = MsrDeviceKeys.F3; break;
                    case CpxInputType.Timeout:
                        f.EventType = MsrEventType.OperationFailed;
                        f.Result = MsrOperationResult.UserTimeout;
                        break;
                    default:
                        f.EventType = MsrEventType.OperationFailed;
                        f.Result = MsrOperationResult.UnknownError;
                        f.ErrorMessage = type.ToString();
                        break;
                }

                PostAsyncEvent(f);
            }

            /// <summary>
            /// Both branches tail-call the idle script, replacing this subroutine so control does
            /// not return to the prompt. On timer expiry the pending device command is cancelled
            /// before the timeout is reported. Any other message leaves result Unhandled, so the
            /// engine offers it to the callers on the stack.
            /// </summary>
            private void UserInputMessageHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
            {
                if (message.MessageType == CpxMessageType.TimerExpired)
                {
                    _owner.CancelCurrentCommand();
                    OnInputReceived(CpxInputType.Timeout);
                    result = new CpxMessageResult(CpxMessageResultAction.TailCall, CpxMsrDevice._gotoIdleScript);
                }
                else if (message.MessageType == CpxMessageType.StandardMessage && Is58Response(message.Data))
                {
                    CpxInputType type = ParseCpx58Mode1Response(message.Data);
                    OnInputReceived(type);
                    result = new CpxMessageResult(CpxMessageResultAction.TailCall, CpxMsrDevice._gotoIdleScript);
                }
            }

            /// <summary>
            /// Example: with two display lines, indexes 2 and 3 return null.
            /// </summary>
            private static T GetItemOrNull<T>(T[] array, int index)
                where T : class
            {
                if (index >= array.Length)
                {
                    return null;
                }
                else
                {
                    return array[index];
                }
            }

            private CpxEngineScript BuildSingleKeyRequest(UserInputOptions options)
            {
                // A null DisplayLines is treated as empty, so all four lines are null.
                var lines = options.DisplayLines ?? new string[0];
                var line0 = GetItemOrNull(lines, 0);
                var line1 = GetItemOrNull(lines, 1);
                var line2 = GetItemOrNull(lines, 2);
                var line3 = GetItemOrNull(lines, 3);
                var request = BuildCpx58Mode01(line0, line1, line2, line3, /*clear_screen*/ true);

                // The single command has an infinite duration, so the engine keeps pumping
                // messages until UserInputMessageHandler tail-calls away.
                return new CpxEngineScript(
                    "UserInput",
                    new CpxEngineMessageHandler(UserInputMessageHandler),
                    new CpxScriptCommand[] { new CpxScriptCommand(request, Timeout.Infinite) });
            }

            /// <summary>
            /// Acts only while this is the running current operation. Clearing _isRunning first
            /// means a second abort posts nothing. The Aborted event is sent with OperationComplete
            /// false, and then the idle script is started.
            /// </summary>
            protected override void AbortOperationCore(string message)
            {
                if (!_isRunning)
                {
                    // Already aborted or completed
                    return;
                }
                if (_owner.CurrentOperation != this)
                {
                    // Abort called on stale object (should never happen)
                    return;
                }
                _isRunning = false;
                MsrOperationEventFields e = new MsrOperationEventFields();
                e.EventType = MsrEventType.OperationFailed;
                e.Result = MsrOperationResult.Aborted;
                e.ErrorMessage = message;
                e.OperationComplete = false;
                e.NotificationType = MsrEventNotificationType.OneWay;
                PostAsyncEvent(e);
                _owner.RunIdleScript();
            }
        }
    }
    #endregion

    #region Payment and Key Exchange Operations

    partial class CpxMsrDevice
    {
        /// <summary>
        /// Converts legacy input events into the newer operation event fields and posts them to the
        /// operation's listeners.
        /// </summary>
        private class CpxPaymentOperation : MsrDeviceDriverBase.MsrDevicePaymentOperation, IPostInputEvent
        {
            CpxMsrDevice device;
            public CpxPaymentOperation(PaymentOptions mpp, CpxMsrDevice device)
                : base(mpp, device)
            {
                // The body runs after the base constructor, so the base sees DeferKeyExchange with
                // the caller's original value.
                mpp.DeferKeyExchange = false;
                this.device = device;
            }

            [Obsolete]
            public void PostInputEvent(MsrInputEventArgs e)
            {
                // Events that arrive after the operation has completed are dropped.
                if (this.AsyncCompleted)
                {
                    // Can happen occasionally with Telium payments that have
                    // started but then failed.
                    return;
                }

                // Keeps the last non-null state, which later events and BeforeKeyExchange use.
                if (e.State != null)
                {
                    _paymentState = e.State;
                }

                // A null conversion means the event is discarded, so nothing is posted.
                var convert = ConvertPaymentInputEvent(e);
                if (convert != null)
                {
                    // Key exchange events go through host support first, which may change the
                    // event before it is posted.
                    if (convert.EventType == MsrEventType.KeyExchange)
                    {
                        // Note: In some cases, BeforeKeyExchange() will abort and/or
                        // replace the event with an error.
                        device.HostSupport.BeforeKeyExchange(_paymentState, convert);
                    }
                    PostAsyncEvent(convert);
                }
            }

            [Obsolete]
            private MsrOperationEventFields ConvertPaymentInputEvent(MsrInputEventArgs e)
            {
#pragma warning disable CS0612 // Type or member is obsolete
                // Copies the card, PIN, amount and host fields one to one. The notification type
                // set here may be overridden below according to the event type.
                MsrOperationEventFields convert = new MsrOperationEventFields();
                if (e.IsInformational)
                {
                    convert.NotificationType = MsrEventNotificationType.Informational;
                }
                else
                {
                    convert.NotificationType = MsrEventNotificationType.OneWay;
                }
                convert.EventCallbacks = e.EventCallbacks;
                convert.OperationType = MsrOperationType.Payment;
                convert.AccountType = e.AccountType;
                convert.AvsStreet = e.AvsStreet;
                convert.MagicCookie = e.MagicCookie;
                convert.Track1 = e.Track1;
                convert.Track2 = e.Track2;
                convert.Track3 = e.Track3;
                convert.Track1Masked = e.Track1Masked;
                convert.Track2Masked = e.Track2Masked;
                convert.Encrypted = e.Encrypted;
                convert.EncryptionMode = e.EncryptionMode;
                convert.Track1PlaintextLength = e.Track1PlaintextLength;
                convert.Track2PlaintextLength = e.Track2PlaintextLength;
                convert.Track1Encrypted = e.Track1Encrypted;
                convert.Track2Encrypted = e.Track2Encrypted;
                convert.TrackBothEncrypted = e.TrackBothEncrypted;
                convert.TrackKsn = e.Ksn;

                {
                    convert.MsrType = e.MsrType;

                    convert.EntryMode = e.EntryMode;
                    convert.AvsZip = e.AvsZip;
                    convert.AvsStreet = e.AvsStreet;
                    convert.PinKsn = e.PinKsn;
                    convert.PinBlock = e.PinBlock;
                    convert.TransactionAmount = e.TransactionAmount;
                    convert.ChipData = e.ChipData;
                    convert.CardType = e.CardType;
                    convert.SigCapData = e.SigCapData;
                    convert.CashBackAmount = e.CashBackAmount;
                    convert.MsrDeviceId = e.MsrDeviceId;
                    convert.ChipMode = e.ChipMode;
                    convert.ErrorMessage = e.ErrorMessage;
                    convert.TipAmount = e.TipAmount;
                    convert.FallbackReason = e.FallbackReason;
                    convert.Mac = e.Mac;
                    convert.PosSeqNum = e.PosSeqNum;
                    convert.AccountType = e.AccountType;
                    convert.IssuerScriptResults = e.IssuerScriptResults;
                    convert.FollowupRequired = e.FollowupRequired;
                    convert.HostControlData = e.HostControlData;

                    // The casts to string fail if the stored values are of another type.
                    convert.TerminalId = (string)e.ExtraData["TerminalId"];
                    convert.MerchantId = (string)e.ExtraData["MerchantId"];
                }
                // KeysRequired returns at once and skips ApplyPaymentStateLogic. Heartbeat,
                // device-removed and chip-begin events are dropped. An unexpected event that is
                // not informational logs a critical message and requests an abort, while an
                // informational one is dropped silently.
                switch (e.EventType)
                {
                    case OldMsrEventType.KeysRequired:
                        convert.EventType = MsrEventType.KeyExchange;
                        convert.NotificationType = MsrEventNotificationType.ResponseRequired;
                        return convert;
                    case OldMsrEventType.Authorize:
                        convert.EventType = MsrEventType.Authorize;
                        convert.NotificationType = MsrEventNotificationType.ResponseRequired;

                        break;
                    case OldMsrEventType.PaymentCancel:
                        MsrEventUtil.FillPaymentCancelEventFields(_logShim, e.State, convert, e.PaymentCancelReason);
                        break;
                    case OldMsrEventType.PaymentComplete:
                        MsrEventUtil.FillPaymentCompleteEventFields(_logShim, e.State, convert);
                        break;
                    case OldMsrEventType.ReadBad:
                        convert.EventType = MsrEventType.OperationFailed;
                        convert.Result = MsrOperationResult.ReadError;
                        break;

                    case OldMsrEventType.HeartbeatNeeded:
                    case OldMsrEventType.DeviceRemoved:
                    case OldMsrEventType.ChipBegin:
                        return null; // Discarded async message

                    case OldMsrEventType.InternalError:
                        // An internal error was reported. This may or may not be a problem depending on the
                        // timing: if the transaction is in progress and EMV is used, then this error could be important.
                        convert.EventType = MsrEventType.OperationFailed;
                        convert.Result = MsrOperationResult.DriverError;
                        break;

                    default:
                        // Unexpected non-informational events are reported as errors.
                        if (!e.IsInformational)
                        {
                            device.LogMessage(MsrLogLevel.Critical, "Driver generated an unexpected v1.0 event {0}", e.EventType);
                            RequestAbort("MsrLib internal software error");
                        }
                        return null;
                }
                // Applied to every event that reaches this point: authorize, cancel, complete,
                // read-error and internal-error events.
                ApplyPaymentStateLogic(convert);

                return convert;
#pragma warning restore CS0612 // Type or member is obsolete
            }

            /// <summary>
            /// Any MAC, PIN or field key in the host response marks the payment as needing a
            /// reversal and sets NewKeysPending before the base processing runs.
            /// </summary>
            protected override void ProcessAuthResponse(HostResponseData hrd)
            {
                if (hrd.MacKey != null || hrd.PinKey != null || hrd.FieldKey != null)
                {
                    // Note we need to force rollback because these automatic
                    // key exchanges don't set transaction-number parameters
                    this.SetReversalNeeded("error");
                    device.LogMessage(MsrLogLevel.Information, "NewKeysPending set during ProcessAuthResponse");
                    this._paymentState.NewKeysPending = true;
                }
                base.ProcessAuthResponse(hrd);
            }
        }

        private partial class CpxKeyExchangeOperation : MsrDeviceDriverBase.MsrDeviceKeyExchangeOperation, IPostInputEvent
        {
            /// <summary>
            /// Holds the device as CpxMsrDevice, the concrete type this operation works with.
            /// </summary>
            CpxMsrDevice device;
            public CpxKeyExchangeOperation(CpxMsrDevice device)
                : base(device)
            {
                this.device = device;
            }
        }
    }
    #endregion
}
