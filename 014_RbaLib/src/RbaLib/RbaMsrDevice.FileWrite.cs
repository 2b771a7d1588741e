/*
 * Sends messages to the RBA device and waits for replies, writes files to it while showing
 * progress on its screen, handles signature-capture (20.x) replies, and builds user-input request
 * strings. SendMessageWaitReplyHandler and FileWriteOperation share one rule: each takes the
 * owner's _msgfilterSyncRoot lock, installs its own method as owner._msgfilter, and clears that
 * filter in a finally block. As a result only one of them routes incoming messages at a time. The
 * file-write progress screen goes through a FileWriteOSD subclass, which must get Start, then any
 * number of UpdateProgress calls, then Finished. The static tables hold RBA variable ids and
 * configuration group/index pairs.
 */
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace RbaLib
{
    internal partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice
    {
        /// <summary>
        /// Wraps one incoming item for a message filter: either plain message text, or a
        /// description plus a callback from the second constructor. A filter that consumes the item
        /// sets Handled to true.
        /// </summary>
        private class MessageInfo
        {
            public readonly string Message;
            /// <summary>
            /// Stays null when the item was built from the single-string constructor.
            /// </summary>
            public readonly WaitCallback ApcThunk;
            /// <summary>
            /// Set to true by MessageFilterProc and FileWriteMessageFilter when they accept the
            /// message.
            /// </summary>
            public bool Handled;
            public MessageInfo(string msg)
            {
                this.Message = msg;
            }
            public MessageInfo(string apcDesc, WaitCallback thunk)
            {
                this.Message = apcDesc;
                this.ApcThunk = thunk;
            }
        }
        /// <summary>
        /// One-shot send-and-wait. It installs MessageFilterProc as the owner's filter, sends the
        /// message, then blocks until the predicate accepts an incoming message or timeoutMs
        /// passes. Each instance is meant for a single SendAndWait call, because DestroyEvent nulls
        /// the event afterwards.
        /// </summary>
        private class SendMessageWaitReplyHandler
        {
            private readonly RbaMsrDevice owner;
            private readonly Predicate<string> msghandler;
            private readonly byte[] message;
            private readonly int timeoutMs;
            private readonly SendMessageOptions opts;

            /// <summary>
            /// Created unsignaled. It is set by the first matching reply, then swapped to null and
            /// closed by DestroyEvent.
            /// </summary>
            private ManualResetEvent evt = new ManualResetEvent(false);
            /// <summary>
            /// Starts at 1. Whichever of MessageFilterProc or DestroyEvent swaps it to 0 first owns
            /// the event. If the filter wins, DestroyEvent knows a Set() is coming.
            /// </summary>
            private int alive = 1;

            /// <summary>
            /// String messages are turned into bytes with RbaEncoding here, and the send options
            /// default to None.
            /// </summary>
            public SendMessageWaitReplyHandler(RbaMsrDevice owner, string message, int timeoutMs, Predicate<string> msghandler)
            {
                if (owner == null) { throw new ArgumentNullException("owner"); }
                if (message == null) { throw new ArgumentNullException("message"); }
                if (msghandler == null) { throw new ArgumentNullException("msghandler"); }
                this.owner = owner;
                this.message = RbaMsrDevice.RbaEncoding.GetBytes(message);
                this.timeoutMs = timeoutMs;
                this.msghandler = msghandler;
                this.opts = SendMessageOptions.None;
            }

            /// <summary>
            /// Raw bytes are sent unchanged, with the caller's options.
            /// </summary>
            public SendMessageWaitReplyHandler(RbaMsrDevice owner, byte[] message, int timeoutMs, Predicate<string> msghandler, SendMessageOptions opts)
            {
                if (owner == null) { throw new ArgumentNullException("owner"); }
                if (message == null) { throw new ArgumentNullException("message"); }
                if (msghandler == null) { throw new ArgumentNullException("msghandler"); }
                this.owner = owner;
                this.message = message;
                this.timeoutMs = timeoutMs;
                this.msghandler = msghandler;
                this.opts = opts;
            }

            /// <summary>
            /// Returns false without touching the message when the predicate rejects it, so other
            /// handling can see it. Every message the predicate accepts is marked handled and
            /// consumed, but only the first one can signal the event.
            /// </summary>
            private bool MessageFilterProc(MessageInfo mi)
            {
                if (!msghandler(mi.Message)) { return false; }
                // Only the first matching reply signals the event. Exchanging alive to 0 also
                // tells DestroyEvent that a Set() is on its way, so the event must not be closed
                // under it.
                // The event is read before alive is claimed, because DestroyEvent clears alive
                // before it clears evt.
                ManualResetEvent current_evt = this.evt;
                if (Interlocked.Exchange(ref this.alive, 0) != 0)
                {
                    current_evt.Set();
                }
                mi.Handled = true;
                return true;
            }

            /// <summary>
            /// Returns true on a matched reply and false when sending fails or the wait times out.
            /// Holding the owner's lock keeps a concurrent SendAndWait or SendFile from replacing
            /// the filter mid-exchange.
            /// </summary>
            public bool SendAndWait()
            {
                lock (owner._msgfilterSyncRoot)
                {
                    try
                    {
                        // The filter is installed before the send so that a reply arriving at once
                        // is not missed.
                        owner._msgfilter = MessageFilterProc;
                        if (!owner.SendMessage(message, opts)) { return false; }
                        if (!evt.WaitOne(timeoutMs, false))
                        {
                            // A timeout can race a reply. If the filter already swapped alive to
                            // 0, DestroyEvent waits for its Set() and returns true, so the late
                            // reply still counts as success.
                            if (DestroyEvent())
                            {
                                return true;
                            }
                            else
                            {
                                // Records the timeout error on simobj before reporting failure.
                                owner.simobj.SetLastError(0x0102, "SendMessageWaitReply timed out");
                                return false;
                            }
                        }
                        return true;
                    }
                    finally
                    {
                        // The filter is removed before the event is torn down. On the timeout path
                        // DestroyEvent has already run, so this second call finds evt null and
                        // returns at once.
                        owner._msgfilter = null;
                        DestroyEvent();
                    }
                }
            }

            /// <summary>
            /// Returns true only when alive was already 0, meaning MessageFilterProc claimed the
            /// event. In that case it waits for the pending Set() on the captured event before
            /// closing it. Example: a reply matches just as WaitOne times out; old_alive is 0,
            /// WaitOne returns once Set() lands, and the method returns true.
            /// </summary>
            private bool DestroyEvent()
            {
                // A second call after the event is gone does nothing and reports false.
                if (evt == null) { return false; }
                bool ret = false;
                int old_alive = Interlocked.Exchange(ref this.alive, 0);
                ManualResetEvent current_evt = Interlocked.Exchange(ref evt, null);
                if (current_evt != null)
                {
                    if (old_alive == 0)
                    {
                        ret = current_evt.WaitOne();
                    }
                    current_evt.Close();
                }
                return ret;
            }
        }

        /// <summary>
        /// A configuration parameter id made of a group and an index. ToString() gives
        /// "group_index" unchanged, while format "0" left-pads each part to four digits. Example:
        /// (14, 3) prints "14_3" by default and "0014_0003" with "0".
        /// </summary>
        public struct RbaConfigParam : IFormattable
        {
            public readonly string GroupId;
            public readonly string IndexId;

            public RbaConfigParam(string groupId, string indexId)
            {
                this.GroupId = groupId;
                this.IndexId = indexId;
            }
            public RbaConfigParam(int groupId, int indexId)
                : this(groupId.ToString(), indexId.ToString()) { }

            public override string ToString()
            {
                return this.ToString(null, null);
            }
            public string ToString(string format, IFormatProvider prov)
            {
                string group = this.GroupId;
                string index = this.IndexId;
                // Padding applies only when both parts are non-null. PadLeft never shortens a part
                // that is already four or more characters long.
                if (format == "0" && group != null && index != null)
                {
                    group = group.PadLeft(4, '0');
                    index = index.PadLeft(4, '0');
                }
                return group + "_" + index;
            }
        }

        /// <summary>
        /// Base class for the on-device progress display during a file write. Start records the
        /// file name, size and start tick. UpdateProgress derives the completion ratio and ETA, and
        /// subclasses render the results in OnStart, OnUpdateProgress and OnFinished.
        /// </summary>
        internal abstract class FileWriteOSD
        {
            protected readonly RbaMsrDevice _owner;
            protected string filename;
            protected int fileSize;
            protected int bytesWritten;
            /// <summary>
            /// Fraction of the file written, from 0 to 1. It stays 0 when the file size is 0.
            /// </summary>
            protected double complete_ratio;
            /// <summary>
            /// Null means no ETA is known yet, so GetEtaString returns an empty string.
            /// </summary>
            protected TimeSpan? _time_left;
            /// <summary>
            /// Environment.TickCount in milliseconds at Start. It is the base for the
            /// bytes-per-second estimate.
            /// </summary>
            private int _startTime;
            protected FileWriteOSD(RbaMsrDevice owner)
            {
                _owner = owner;
            }
            protected abstract void OnStart();
            protected abstract void OnFinished();
            protected abstract void OnUpdateProgress();
            public virtual void Start(string filename, int file_size)
            {
                this.filename = filename;
                this.fileSize = file_size;
                this._startTime = Environment.TickCount;
                OnStart();
            }
            public virtual void UpdateProgress(int bytes_written)
            {
                bytesWritten = bytes_written;
                if (fileSize > 0)
                {
                    // Example: 2048 bytes written of 8192 gives 0.25.
                    complete_ratio = ((double)bytesWritten) / fileSize;
                }
                else
                {
                    complete_ratio = 0;
                }
                int bytes_left = fileSize - bytesWritten;
                if (bytesWritten == 0)
                {
                    // don't know how long we're going to have to wait for the card to respond to the file write or
                    // how fast it's going to go, not going to give an ETA
                    _time_left = null;
                }
                else if (bytes_left == 0)
                {
                    _time_left = TimeSpan.Zero;
                }
                else
                {
                    // Example: 4000 ms elapsed after 2000 bytes is 0.002 s per byte; with 6000
                    // bytes left the ETA is 12 seconds. Int subtraction of tick counts keeps the
                    // difference correct across TickCount wraparound.
                    int elapsed = Environment.TickCount - _startTime;
                    double secs_per_byte = 0.001 * elapsed / bytesWritten;
                    // Rounded to whole seconds, so TimeSpan.ToString shows values like 00:00:12.
                    _time_left = TimeSpan.FromSeconds(Math.Round(secs_per_byte * bytes_left, 0));
                }
                OnUpdateProgress();
            }
            public void Finished()
            {
                OnFinished();
            }

            #region Utility methods
            protected string GetBytesString()
            {
                // N0 formatting adds the current culture's group separators with no decimals, e.g.
                // "2,048/8,192" under en-US.
                return String.Format("{0:N0}/{1:N0}", bytesWritten, fileSize);
            }
            protected string GetPercentString()
            {
                if (fileSize > 0)
                {
                    // The P format multiplies by 100 and uses two decimals by default, e.g. 0.25
                    // gives "25.00%" under en-US.
                    return String.Format("{0:P}", complete_ratio);
                }
                else
                {
                    // Shown for a zero-size file, where no ratio can be computed.
                    return "--- %";
                }
            }
            protected string GetEtaString()
            {
                if (_time_left == null)
                {
                    return "";
                }
                else
                {
                    return "ETA " + _time_left.Value.ToString();
                }
            }
            #endregion
        }
        /// <summary>
        /// Progress display that shows the MSG.K3Z form with the file name as its prompt line, then
        /// writes the byte, percent and ETA strings to the line display.
        /// </summary>
        private class FileWriteOSD_MSG : FileWriteOSD
        {
            public FileWriteOSD_MSG(RbaMsrDevice owner) : base(owner) { }

            protected override void OnStart()
            {
                _owner.DisplayForm("MSG.K3Z", new FormTextOverride("PROMPTLINE1", filename));
                // Clears the line display after the form is shown so no earlier lines remain
                // beneath the prompt.
                _owner.SoftReset(SoftResetType.ClearLineDisplay);
            }

            protected override void OnUpdateProgress()
            {
                // Once every byte has been sent, the progress lines are replaced with
                // "Checking...".
                if (bytesWritten < fileSize)
                {
                    _owner.DisplayLines(1, new string[] { this.GetBytesString(), this.GetPercentString(), this.GetEtaString() }, false);
                }
                else
                {
                    _owner.DisplayLines(new string[] { null, "Checking...", "", "" }, false);
                }
            }

            /// <summary>
            /// Clears the line display and returns the device to advertising mode.
            /// </summary>
            protected override void OnFinished()
            {
                _owner.SoftReset(SoftResetType.ClearLineDisplay);
                _owner.EnterAdvertisingMode();
            }
        }
        /// <summary>
        /// Progress display that uses the FILEOSD.K3Z form, whose named fields are updated in place
        /// through UpdateFormElements instead of being redrawn.
        /// </summary>
        private class FileWriteOSD_FILEOSD : FileWriteOSD
        {
            public const string FormName = "FILEOSD.K3Z";
            private const string FilenameField = "PROMPTLINE1";
            private const string BytesField = "BYTES";
            private const string PercentField = "PCT";
            private const string EtaField = "ETA";

            public FileWriteOSD_FILEOSD(RbaMsrDevice owner) : base(owner) { }

            protected override void OnStart()
            {
                // Fills the fields with starting values. The bytes field shows "0/size" without
                // separators, and the percent field uses complete_ratio as it stands before any
                // UpdateProgress call.
                _owner.DisplayForm(FormName, new FormTextOverride(FilenameField, filename),
                                             new FormTextOverride(BytesField, String.Format("0/{0}", fileSize), true),
                                             new FormTextOverride(PercentField, this.GetPercentString(), true),
                                             new FormTextOverride(EtaField, "Calculating ETA"));
            }
            protected override void OnUpdateProgress()
            {
                // The third slot is filled below, depending on whether the write has reached the
                // end of the file.
                FormParameter[] updates = new FormParameter[]
                {
                    new FormTextOverride(BytesField, this.GetBytesString(), true),
                    new FormTextOverride(PercentField, this.GetPercentString(), true),
                    null
                };
                if (bytesWritten < fileSize)
                {
                    updates[2] = new FormTextOverride(EtaField, this.GetEtaString());
                }
                else
                {
                    // After the last byte, the ETA field shows the RbaPrompt_PleaseRemoveCard
                    // prompt instead of a time.
                    updates[2] = new FormTextOverride(EtaField, RbaPrompt_PleaseRemoveCard);
                }
                _owner.UpdateFormElements(updates);
            }

            protected override void OnFinished()
            {
                // Unlike the MSG variant, this does not clear the line display before returning to
                // advertising mode.
                _owner.EnterAdvertisingMode();
            }
        }
        private partial class FileWriteOperation
        {
            /// <summary>
            /// Settings are set through public fields before SendFile is called. SendFile runs the
            /// transfer under the owner's filter lock and reports progress to both the OSD form and
            /// the Events sink.
            /// </summary>
            private readonly RbaMsrDevice _owner;
            public FileWriteOSD OSDForm;
            /// <summary>
            /// Holds the first incoming message starting with "62."; FileWriteMessageFilter fills
            /// it once.
            /// </summary>
            private string _62_response;
            /// <summary>
            /// Signaled by FileWriteMessageFilter when the "62." reply is stored.
            /// </summary>
            private ManualResetEvent _62_response_rcvd;
            /// <summary>
            /// Also selects the default timeout in SendFile: 180000 ms when set, 30000 ms
            /// otherwise.
            /// </summary>
            public bool Unpack;
            public string Filename;
            public byte[] Contents;
            public int Timeout;
            public IRbaFileWriteEvents Events;
            private int _startTime;
            private int _lastProgressTime;
            /// <summary>
            /// Minimum milliseconds between progress reports in ReportProgressThrottled.
            /// </summary>
            public int ProgressDelay = 20;
            public FileWriteOperation(RbaMsrDevice owner)
            {
                _owner = owner;
            }

            private const char RecType_NewFile_OneShot = '0';
            private const char RecType_NewFile_Start = '1';
            private const char RecType_Continuation = '2';
            private const char RecType_Finish = '3';

            /// <summary>
            /// Escapes a byte buffer so that 0xff always begins a two-byte pair. A byte below
            /// KEY_LENGTH_DOUBLE becomes 0xff followed by the byte plus KEY_LENGTH_DOUBLE, 0xff
            /// becomes 0xff 0xff, and any other byte is copied as is. The output is therefore
            /// between one and two times the input length.
            /// </summary>
            private static byte[] Escape8bit(byte[] data)
            {
                MemoryStream outdata = new MemoryStream();
                foreach (byte b in data)
                {
                    if (b < KEY_LENGTH_DOUBLE)
                    {
                        outdata.WriteByte(0xff);
                        outdata.WriteByte((byte)(b + KEY_LENGTH_DOUBLE));
                    }
                    else
                    {
                        if (b == 0xff) { outdata.WriteByte(0xff); }
                        outdata.WriteByte(b);
                    }
                }
                return outdata.ToArray();
            }

            /// <summary>
            /// Accepts only the first "62." message while no response is stored. Later "62."
            /// messages and all other messages return false and are left unhandled.
            /// </summary>
            public bool FileWriteMessageFilter(MessageInfo mi)
            {
                if (mi.Message.StartsWith("62.") && _62_response == null)
                {
                    _62_response = mi.Message;
                    _62_response_rcvd.Set();
                    mi.Handled = true;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Number of bytes of Contents sent so far. It drives both the OSD progress and the
            /// event arguments.
            /// </summary>
            private int _offset;
            /// <summary>
            /// Updates the OSD, then raises FileWriteStatus with a null sender. Returns true only
            /// when a handler set Cancel on the event arguments.
            /// </summary>
            private bool ReportProgress()
            {
                OSD_Progress();
                // Copied to a local so the null check and the call use the same reference even if
                // Events is replaced meanwhile.
                IRbaFileWriteEvents events = this.Events;
                if (events != null)
                {
                    RbaFileWriteStatusEventArgs args = new RbaFileWriteStatusEventArgs(_offset, Contents.Length);
                    events.FileWriteStatus(null, args);
                    if (args.Cancel) { return true; }
                }
                return false;
            }
            private bool ReportProgressThrottled()
            {
                // Don't bother unless we have an OSD form or if we have events to send
                if (OSDForm == null && Events == null) { return false; }
                // Don't report again if the GUI is still sucking down the last progress update
                if (Environment.TickCount - _lastProgressTime < ProgressDelay) { return false; }
                // The time is stamped after the report finishes, so the delay counts from the end
                // of the last report. Example: with ProgressDelay 20 and a report ending at tick
                // 1000, a call at tick 1015 is skipped and a call at tick 1020 runs.
                bool ret = ReportProgress();
                _lastProgressTime = Environment.TickCount;
                return ret;
            }

            /// <summary>
            /// Returns whatever DoSendFile returns. The OSD is started before the filter is
            /// installed, and in the finally block it is finished before the filter is removed,
            /// even when DoSendFile throws.
            /// </summary>
            public string SendFile()
            {
                // A zero or negative Timeout is replaced, and the new value is written back to the
                // field.
                if (Timeout <= 0)
                {
                    if (Unpack)
                        Timeout = 180000;
                    else
                        Timeout = 30000;
                }

                // Shares the lock with SendMessageWaitReplyHandler.SendAndWait, so a file write
                // and a send-and-wait never have their filters installed at the same time.
                lock (_owner._msgfilterSyncRoot)
                {
                    try
                    {
                        OSD_Start();
                        _owner._msgfilter = FileWriteMessageFilter;
                        return DoSendFile();
                    }
                    finally
                    {
                        OSD_Finished();
                        _owner._msgfilter = null;
                    }
                }
            }

            #region OSD
            /// <summary>
            /// Each OSD helper catches every exception, so a failure in the on-device display never
            /// aborts the file transfer itself.
            /// </summary>
            private void OSD_Start()
            {
                try
                {
                    if (OSDForm == null) { return; }
                    OSDForm.Start(Filename, Contents.Length);
                }
                catch { }
            }

            private void OSD_Progress()
            {
                if (OSDForm == null) { return; }
                try
                {
                    OSDForm.UpdateProgress(_offset);
                }
                catch { }
            }

            private void OSD_Finished()
            {
                try
                {
                    if (OSDForm == null) { return; }
                    OSDForm.Finished();
                }
                catch { }
            }
            #endregion

        }

        private static readonly int[] _desired3303Tags = new int[] { 0x5f36, 0x5f20, 0x9f0b, 0x9f07, 0x9f1e };
        private static readonly byte[] interac_aid = new byte[] { 0xa0, 0x00, 0x00, 0x02, 0x77, 0x10, 0x10 };
        private static readonly byte[] amex_aid = new byte[] { 0xa0, 0x00, 0x00, 0x00, 0x25, 0x01 };

    #region RBA Variables
        /// <summary>
        /// Shared encoding used to turn message strings and terms-and-conditions XML into bytes.
        /// </summary>
        internal protected static readonly Encoding RbaEncoding = GetRbaEncoding();

        #region Variables
        #region Misc
        /// <summary>
        /// Device variable ids are held as six-digit strings.
        /// </summary>
        private static readonly string RbaVar_UserVariable25 = "000025";
        #endregion
        #region Display variables
        private static readonly string RbaVar_ScrollingLine = "000104";
        private static readonly string RbaVar_DisplayLine1 = "000111";
        private static readonly string RbaVar_DisplayLine2 = "000112";
        private static readonly string RbaVar_DisplayLine3 = "000113";
        private static readonly string RbaVar_DisplayLine4 = "000114";
        private static readonly string RbaVar_DisplayLine5 = "000115";
        private static readonly string RbaVar_DisplayLine6 = "000116";
        private static readonly string RbaVar_DisplayLine7 = "000117";
        private static readonly string RbaVar_DisplayLine8 = "000118";
        private static readonly string RbaVar_DisplayLine9 = "000119";
        #endregion
        #region Time/Date variables
        private static readonly string RbaVar_LocalTime = "000201";
        private static readonly string RbaVar_LocalDate = "000202";
        #endregion
        #region PIN-Pad
        private static readonly string RbaVar_CurrentLanguage = "000410";
        #endregion
        #region Reader/device information
        private static readonly string RbaVar_OriginalVersionNumber = "000254";
        private static readonly string RbaVar_PaymentType = "000404";
        /// <summary>
        /// Names indexed from 0 to 4; five entries in all.
        /// </summary>
        private static readonly string[] paymentTypeMap = new string[] {
            "debit", "credit", "ebtcash", "ebtfood", "gc"
        };
        #endregion
        #region Card Data
        public static readonly string RbaVar_Track1 = "000406";
        public static readonly string RbaVar_Track2 = "000407";
        private static readonly string RbaVar_Track3 = "000411";
        private static readonly string RbaVar_EncryptionStatus = "000414";
        #endregion
        #region Legacy Card Data
        private static readonly string RbaVar_23xEncryptionStatus = "000395";
        private static readonly string RbaVar_23xCardNumber = "000398";
        private static readonly string RbaVar_23xServiceCode = "000394";
        #endregion
        #region Signature
        private static readonly string RbaVar_SigBlockCount = "000712";
        #endregion
        #region 40.x 
        internal static readonly string RbaVar_SmidStatus = "000810";
        #endregion

        /// <summary>
        /// Given a line number (0-8), returns the RBA 3XX variable for that line.
        /// </summary>
        private static readonly string[] RbaVar_DisplayLineMap = new string[]{
            RbaVar_DisplayLine1,
            RbaVar_DisplayLine2,
            RbaVar_DisplayLine3,
            RbaVar_DisplayLine4,
            RbaVar_DisplayLine5,
            RbaVar_DisplayLine6,
            RbaVar_DisplayLine7,
            RbaVar_DisplayLine8,
            RbaVar_DisplayLine9,
        };
        #region M100
        private static readonly string RbaVar_ContactlessMode = "000412";
        private static readonly string RbaVar_ServiceCode = "000413";
        #endregion

        #endregion

        #region Configuration variables

        /// <summary>
        /// Each configuration id pairs a group with an index. ToString("0") renders one as
        /// "group_index", e.g. "0014_0003" for this entry.
        /// </summary>
        private static readonly RbaConfigParam RbaConfig_EnableKludges = new RbaConfigParam("0014", "0003");
        private static readonly RbaConfigParam RbaConfig_CardTypeMap = new RbaConfigParam("0014", "0004");
        private static readonly RbaConfigParam RbaConfig_EmvOnlinePinAsDebit = new RbaConfigParam("0014", "0005");
        private static readonly RbaConfigParam RbaConfig_EmvDebitAidList = new RbaConfigParam("0014", "0006");
        private static readonly RbaConfigParam RbaConfig_EmvQuickChipAidList = new RbaConfigParam("0014", "0007");
        private static readonly RbaConfigParam RbaConfig_InteracEnabled = new RbaConfigParam("0019", "0007");
        private static readonly RbaConfigParam RbaConfig_HostSupportClass = new RbaConfigParam("0014", "0008");
        private static readonly RbaConfigParam RbaConfig_AllowExternaAidSelection = new RbaConfigParam("0019", "0020");
        private static readonly RbaConfigParam RbaConfig_AidAutoSelectionList = new RbaConfigParam("0014", "0009");
        private static readonly RbaConfigParam RbaConfig_MacKeyIndex = new RbaConfigParam("0016", "0001");
        private static readonly RbaConfigParam RbaConfig_Version23xReply = new RbaConfigParam("0013", "0014");
        private static readonly RbaConfigParam RbaConfig_EncryptionMode = new RbaConfigParam("0091", "0001");
        private static readonly RbaConfigParam RbaConfig_TransArmorKeyId = new RbaConfigParam("0091", "0015");
        private static readonly RbaConfigParam RbaConfig_ProcessingForm = new RbaConfigParam("0030", "0025");
        private static readonly RbaConfigParam RbaConfig_AuthCompleteForm = new RbaConfigParam("0030", "0024");
        private static readonly RbaConfigParam RbaConfig_AuthCompleteFormTimer = new RbaConfigParam("0007", "0022");
        private static readonly RbaConfigParam RbaConfig_AlternateOnDemandMode = new RbaConfigParam("0007", "0015");
        private static readonly RbaConfigParam RbaConfig_SaveStateOn20x = new RbaConfigParam("0009", "0006");
        private static readonly RbaConfigParam RbaConfig_ResetResponse = new RbaConfigParam("0007", "0009");
        private static readonly RbaConfigParam RbaConfig_SpinTheBin = new RbaConfigParam("0005", "0002");
        private static readonly RbaConfigParam RbaConfig_EmvEnabled = new RbaConfigParam("0019", "0001");
        private static readonly RbaConfigParam RbaConfig_TerminalCountry = new RbaConfigParam("0007", "0044");
        private static readonly RbaConfigParam RbaConfig_DefaultLanguage = new RbaConfigParam("0007", "0002");
        private static readonly RbaConfigParam RbaConfig_ContactlessMode = new RbaConfigParam("0008", "0001");
        private static readonly RbaConfigParam RbaConfig_PostTransactionBehavior = new RbaConfigParam("0007", "00023");
        private static readonly RbaConfigParam RbaConfig_MultiSensoryChimeSettings = new RbaConfigParam("0014", "0013");
        #endregion

    #endregion

        /// <summary>
        /// Single-element arrays, so FS or GS can be passed where a char[] is expected;
        /// BuildTCRequest appends FS_array.
        /// </summary>
        internal static readonly char[] FS_array = new char[]{FS};
        internal static readonly char[] GS_array = new char[]{GS};

        /// <summary>
        /// Twenty spaces.
        /// </summary>
        private static readonly string blank_line = new string(' ', 20);

        static readonly string HealthStatus_PenStatus_Unsupported = @"UNSUPPORTED_DEVICE";

        /// <summary>
        /// The parameter is an object cast to string, matching the WaitCallback shape. Builds the
        /// event for a 20.x signature reply. If payment-complete data is pending, it merges the
        /// signature into that data and posts it instead. It then ends the operation according to
        /// the operation type and transaction state.
        /// </summary>
        private void HandleSigCapResponse(object _message)
        {
            string message = (string)_message;
            try
            {
                log.LogMessage(MsrLogLevel.Verbose, "Got Signature RESPONSE (20.x)");
                IMsrOperation sigop = this.CurrentOperation;
                // With no current operation the reply is logged and dropped.
                if (sigop == null)
                {
                    log.LogMessage(MsrLogLevel.Critical, "Unexpected 20.x message (no active operation!)");
                    return;
                }
                // Captured before the event is posted, because later steps may change the current
                // operation.
                bool isSigCapOp = (sigop.OperationType == MsrOperationType.SigCap);

                MsrOperationEventFields efields;
                try
                {
                    efields = GetSigCapEventData(sigop, message);
                    // Pending payment-complete data is consumed exactly once: its SigCapData is
                    // filled, it replaces efields, and the field is cleared.
                    if (_paymentCompleteEventData != null)
                    {
                        _paymentCompleteEventData.SigCapData = efields.SigCapData;
                        efields = _paymentCompleteEventData;
                        _paymentCompleteEventData = null;
                    }
                }
                catch (Exception ex)
                {
                    this.log.LogMessage(MsrLogLevel.Error,"GetSigCapEventData() failed: {0}", ex);
                    // If parsing fails during a payment, the payment data is still posted without
                    // signature data. Otherwise a one-way OperationFailed event with DriverError
                    // is built.
                    if (_paymentCompleteEventData != null)
                    {
                        this.log.LogMessage(MsrLogLevel.Warning, "An error occured while processing sigcap data during payment operation");
                        efields = _paymentCompleteEventData;
                        _paymentCompleteEventData = null;
                    }
                    else
                    {
                        efields = new MsrOperationEventFields();
                        efields.EventType = MsrEventType.OperationFailed;
                        efields.Result = MsrOperationResult.DriverError;
                        efields.NotificationType = MsrEventNotificationType.OneWay;
                        efields.ErrorMessage = "RBA driver error";
                    }
                }

                this.CurrentOperation.PostAsyncEvent(efields);
                if (isSigCapOp)
                {
                    // A signature-capture operation completes here only when SaveStateOn20x is
                    // set; otherwise it stays open after the event is posted.
                    if (rbacfg_SaveStateOn20x)
                    {
                        this.log.LogMessage(MsrLogLevel.Debug3, "SaveStateOn20x is set, immediately reporting idle");
                        this.SetOperationComplete();
                        return;
                    }
                }
                else if (this._paymentState.QuickChipProcessing)
                {
                    if (rbacfg_AlternateOnDemandMode)
                    {
                        this.DisplayApprovedScreen();
                    }
                    this.ExitTransactionState();
                }
                else
                {
                    if (_displayApprovedScreenAfterSignature)
                    {
                        this.DisplayApprovedScreen();
                    }
                    this.DeviceTransactionEnded();
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure fails a signature-capture operation with DriverError, or
                // aborts the read for any other operation.
                this.log.LogMessage(MsrLogLevel.Critical, "Internal error in HandleSigCapResponse() request: {0}", ex);
                if (this.CurrentOperation is RbaSigCapOperation)
                { this.CurrentOperation.FailOperation(MsrOperationResult.DriverError, true, "Internal error"); }
                else
                { this.AbortRead("Internal error"); }
            }
        }

        /// <summary>
        /// Undoes temporary changes in every case, then applies the configured post-transaction
        /// behavior. Returns true when GotoAdvertising or WaitForReset was handled, and false for
        /// Reset or an unknown value.
        /// </summary>
        private bool DeviceTransactionEnded()
        {
            UndoTemporaryChanges();
            switch (this.rbacfg_PostTransactionBehavior)
            {
                case PostTransactionBehavior.GotoAdvertising:
                    this.log.LogMessage(MsrLogLevel.Debug3, "PostTransactionBehavior is {0}, immediately reporting idle", this.rbacfg_PostTransactionBehavior);
                    this.SetOperationComplete();
                    return true;
                case PostTransactionBehavior.WaitForReset:
                    this.log.LogMessage(MsrLogLevel.Debug3, "PostTransactionBehavior is {0}, immediately exiting transaction state", this.rbacfg_PostTransactionBehavior);
                    this.ExitTransactionState();
                    return true;
                case PostTransactionBehavior.Reset:
                    break;
                default:
                    this.log.LogMessage(MsrLogLevel.Critical, "PostTransactionBehavior is {0}, don't know how to handle that!", this.rbacfg_PostTransactionBehavior);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Writes terms-and-conditions XML to the device only when its hash is not already cached,
        /// and returns the number used in the file name. A cache hit reuses the slot without
        /// writing. A miss allocates a slot, writes "TC" plus (slot + AUTO_TC_BASE) plus ".XML",
        /// then confirms the slot.
        /// </summary>
        private string WriteTCXML(byte[] bytes)
        {
            var hash = _tcCache.ComputeHash(bytes);
            bool needwrite = false;
            int cacheindex = _tcCache.Find(hash);
            if (cacheindex < 0)
            {
                needwrite = true;
                cacheindex = _tcCache.Allocate();
            }
            int fileindex = cacheindex + AUTO_TC_BASE;
            // The "D" format with the invariant culture gives plain digits with no padding or
            // separators.
            string file = fileindex.ToString("D", CultureInfo.InvariantCulture);
            if (needwrite)
            {
                Hashtable parameters = new Hashtable();
                parameters["unpack"] = false;
                parameters["filename"] = "TC" + file + ".XML";
                parameters["contents"] = bytes;
                Ioctl(IOCTL_RBA_WRITE_FILE, parameters);
                // The slot is confirmed only after Ioctl returns, so a write that throws leaves
                // the hash unconfirmed.
                _tcCache.Confirm(cacheindex, hash);
            }
            return file;
        }

        private RbaUserInputOperation _currentUserInputOperation
        {
            get
            {
                return (RbaUserInputOperation)this.CurrentUserInputOperation;
            }
        }

        /// <summary>
        /// Only one user-input operation may run at a time. It may start when no operation is
        /// active, or when the current operation allows nesting.
        /// </summary>
        private bool CanRunInputOperation()
        {
            if (this._currentUserInputOperation != null)
            {
                return false;
            }
            if (this.CurrentOperation == null)
            {
                return true;
            }
            if (this.CurrentOperation.CanNest)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Accepts either FormParameter[] or ScriptFormParameter[], the latter converted. A null
        /// value or any other type yields null.
        /// </summary>
        private static FormParameter[] GetParameters(object custparams)
        {
            if (custparams == null)
            { return null; }
            if (custparams is FormParameter[])
            { return (FormParameter[])custparams; }
            if (custparams is ScriptFormParameter[])
            { return ConvertScriptFormParameters((ScriptFormParameter[])custparams); }
            return null;
        }
        /// <summary>
        /// Does nothing for null options. Otherwise it optionally clears the line display, writes
        /// the lines in fixed or scrolling mode, then applies any custom form parameters.
        /// </summary>
        private void UpdateFormDisplay(UpdateDisplayOptions update)
        {
            if (update == null)
            { return; }
            if (update.ClearLineDisplay)
            { this.SoftReset(SoftResetType.ClearLineDisplay); }
            if (update.LineDisplayMode == LineDisplayMode.Fixed)
            { this.DisplayLines(update.DisplayLines, this.RequiresSetVariableResponse); }
            else
            { this.DisplayScrollingLines(update.DisplayLines, this.RequiresSetVariableResponse); }
            this.UpdateFormElements(GetParameters(update.CustomFormParameters));
        }

        /// <summary>
        /// Throws MsrDeviceBusyException when another input operation is active or the current
        /// operation cannot nest. A new operation is attached as a child of the current one before
        /// it becomes current.
        /// </summary>
        public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
        {
            if (!this.CanRunInputOperation())
                throw new MsrDeviceBusyException();
            RbaUserInputOperation newop = new RbaUserInputOperation(this, options);
            newop.Initialize();
            if (CurrentOperation != null)
                CurrentOperation.AttachNestedOperation(newop);
            this.SetCurrentOperation(newop);
            return newop;
        }

        /// <summary>
        /// Chooses the request builder for the input mode. An unspecified mode and any unlisted
        /// mode both throw.
        /// </summary>
        private string BuildUserInputRequest(UserInputOptions options)
        {
            if (options.Mode == UserInputMode.Unspecified)
            { throw new ArgumentException("Mode is not set", "UserInputOptions.Mode"); }
            switch (options.Mode)
            {
                case UserInputMode.Numeric:
                case UserInputMode.Alphanumeric:
                    return BuildNumericOrAlphaRequest(options);
                case UserInputMode.CustomForm:
                    return BuildFormRequest(options);
                case UserInputMode.TermsAndConditions:
                    return BuildTCRequest(options, false);
                case UserInputMode.SignedTermsAndConditions:
                    return BuildTCRequest(options, true);
                default:
                    throw new NotSupportedException("Unsupported mode: " + options.Mode.ToString());
            }
        }

        /// <summary>
        /// Builds the request as "21." for numeric or "27." for alphanumeric input, then the mask
        /// character, two-digit minimum and maximum lengths, the prompt, FS, the format, FS and the
        /// custom form. Example: numeric, mask '*', min 4, max 6, Tip prompt and Default format
        /// give "21.*0406351", FS, "3", FS, then the form name.
        /// </summary>
        private static string BuildNumericOrAlphaRequest(UserInputOptions options)
        {
            if (options.Prompt == UserInputPrompt.Unspecified)
            { throw new ArgumentException("Prompt is not set", "UserInputOptions.Prompt"); }
            StringBuilder cmd = new StringBuilder("2");
            if (options.Mode == UserInputMode.Numeric)
            { cmd.Append('1'); }
            else
            { cmd.Append('7'); }
            cmd.Append('.');
            char maskch = options.MaskCharacter;
            // A zero mask character sends '0'. Because '0' is rejected as a real mask below, a
            // requested '0' mask is sent as '*'.
            if (maskch == (char)0)
            {
                cmd.Append('0');
            }
            else
            {
                // Masks outside 32 to 255 are replaced with '*'.
                if (maskch < (char)32 || maskch > (char)255 || maskch == '0')
                { maskch = '*'; }
                cmd.Append(maskch);
            }
            int minlen;
            // A minimum of 0 or less becomes 0, and a minimum over 40 throws. A maximum of 0 or
            // less, or over 40, is silently set to 40.
            if (options.MinInputLength <= 0)
            {
                minlen = 0;
            }
            else if (options.MinInputLength > 40)
            {
                throw new NotSupportedException("RBA input length is limited to 40 characters");
            }
            else
            {
                minlen = options.MinInputLength;
            }
            cmd.Append(minlen.ToString("00"));
            int maxlen;
            if (options.MaxInputLength <= 0)
            {
                maxlen = 40;
            }
            else if (options.MaxInputLength > 40)
            {
                maxlen = 40;
            }
            else
            {
                maxlen = options.MaxInputLength;
            }
            cmd.Append(maxlen.ToString("00"));
            string english_prompt, prompt, format;
            switch (options.Prompt)
            {
                case UserInputPrompt.Cashback:
                    english_prompt = "3";
                    prompt = "16";
                    break;
                case UserInputPrompt.Tip:
                    english_prompt = "3";
                    prompt = "351";
                    break;
                case UserInputPrompt.Custom:
                    // A custom prompt has no default format, so the Default format yields an empty
                    // string.
                    english_prompt = "";
                    prompt = options.CustomPrompt;
                    break;
                default:
                    throw new NotSupportedException("Unsupported prompt: " + options.Prompt.ToString());
            }
            cmd.Append(prompt);
            format = GetEffectiveFormat(options.Format, options.CustomFormat, english_prompt);
            cmd.Append(FS).Append(format);
            // A null CustomForm appends nothing, leaving the request ending in FS.
            cmd.Append(FS).Append(options.CustomForm);
            return cmd.ToString();
        }
        private string BuildFormRequest(FormDisplayOptions options)
        {
            FormParameter[] parameters = GetParameters(options.CustomFormParameters);
            return BuildDisplayFormCommand(options.CustomForm, parameters);
        }
        /// <summary>
        /// Builds a TCXML document with one LangN element per string, for at most three strings;
        /// further strings are ignored. '&amp;' is escaped first so the entities added for the
        /// other characters are not escaped again.
        /// </summary>
        private static byte[] MakeTCFile(params string[] contents)
        {
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><TCXML>");
            for (int i = 0; i < contents.Length && i < 3; i++)
            {
                sb.AppendFormat("<Lang{0}>", i + 1);
                sb.AppendFormat("<TCtext text=\"{0}\"/>",
                                contents[i].Replace("&", "&amp;").
                                    Replace("<", "&lt;").
                                    Replace(">", "&gt;").
                                    Replace("\"", "&quot;"));
                sb.AppendFormat("</Lang{0}>", i + 1);
            }
            sb.Append("</TCXML>");
            return RbaMsrDevice.RbaEncoding.GetBytes(sb.ToString());
        }
        /// <summary>
        /// Builds "25." followed by '1' to request a signature or '0' otherwise, then the prompt
        /// ("1" when none is given) and FS. A non-empty form adds a second FS and the form name.
        /// Example: signature requested, no prompt, form "TC" gives "25.11", FS, FS, "TC".
        /// </summary>
        private static string BuildTCRequest(UserInputOptions options, bool sigPrompt)
        {
            StringBuilder cmd = new StringBuilder("25.");
            if (sigPrompt)
            { cmd.Append('1'); }
            else
            { cmd.Append('0'); }
            cmd.Append(options.CustomPrompt ?? "1").Append(FS_array);
            if (!string.IsNullOrEmpty(options.CustomForm))
            { cmd.Append(FS_array).Append(options.CustomForm); }
            return cmd.ToString();
        }
        /// <summary>
        /// Currency maps to "3" and Freeform to an empty string. Custom passes the caller's
        /// specifier through, even when null. Default and any other value fall back to the prompt's
        /// default specifier.
        /// </summary>
        private static string GetEffectiveFormat(
            UserInputFormat requestedFormat, 
            string customFormatSpecifier,
            string defaultFormatSpecifier)
        {
            switch (requestedFormat)
            {
                case UserInputFormat.Currency:
                    return "3";
                case UserInputFormat.Freeform:
                    return "";
                case UserInputFormat.Custom:
                    return customFormatSpecifier;
                case UserInputFormat.Default:
                default:
                    return defaultFormatSpecifier;
            }
        }

    }
}
