/*
 * Supplies the RAM-device specifics to the shared MsrLib flow. It turns DisplayData into scrolling
 * line-display options for opening or updating a display, and records the ids of any placeholders
 * it sees. It also ends the running display operation before a sync operation and builds the RAM
 * payment flow engine.
 */
using System.Collections.Generic;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.PoiDrivers;

namespace WelsaLor.TransFlow
{
    /// <summary>
    /// Transaction Flow Manager for RAM devices
    /// </summary>
    public class RamTransactionFlowManager : MsrLibTransactionFlowManager
    {
        /// <summary>
        /// Collects every placeholder id passed through either options builder; the set keeps one
        /// copy of a repeated id, and nothing here clears it.
        /// </summary>
        private readonly HashSet<string> _usedPlaceholders = new HashSet<string>();

        public RamTransactionFlowManager(bool isOnline, SynolixLane lane) : base(isOnline, lane)
        {
        }

        /// <summary>
        /// A clear request without lines becomes an empty line array. Lines are appended only when
        /// ClearDisplay is explicitly false, so null data or a null flag replaces them. Example:
        /// ClearDisplay true with no lines gives an empty array and AppendDisplayLines false.
        /// </summary>
        protected override DisplayOptions GetDisplayOptions(DisplayData updateData)
        {
            var updateLines = updateData?.scrollingLines;

            if (updateLines == null && updateData?.ClearDisplay == true)
            {
                updateLines = new string[] { };
            }

            if (updateData?.placeholders != null)
            {
                foreach (var placeholder in updateData.placeholders)
                {
                    _usedPlaceholders.Add(placeholder.id);
                }
            }
            var displayOptions = new DisplayOptions
            {
                AppendDisplayLines = updateData != null ? updateData.ClearDisplay == false : false,
                LineDisplayMode = MsrLib.LineDisplayMode.Scrolling,
                DisplayLines = updateLines
            };
            return displayOptions;
        }

        protected override UpdateDisplayOptions GetUpdateDisplayOptions(DisplayData updateData)
        {
            if (updateData?.placeholders != null)
            {
                foreach (var placeholder in updateData.placeholders)
                {
                    _usedPlaceholders.Add(placeholder.id);
                }
            }
            // An unset ClearDisplay does not clear the display.
            return new UpdateDisplayOptions
            {
                ClearLineDisplay = updateData?.ClearDisplay ?? false,
                LineDisplayMode = MsrLib.LineDisplayMode.Scrolling,
                DisplayLines = updateData?.scrollingLines
            };
        }

        protected override EndTransResponse EndTransImpl(EndTransRequest request)
        {
            return base.EndTransImpl(request);
        }

        /// <summary>
        /// Called under the state lock by StartSyncOperation, so ending the display operation can
        /// hold that lock for up to ten seconds.
        /// </summary>
        protected override void SaveDeviceStateBeforeSyncOperation()
        {
            if (_linedisp != null)
            {
                LogMessage(MsrLogLevel.Trace, "SaveDeviceStateBeforeSyncOperation: End current display operation");
                EndCurrentDisplayOperation();
            }
        }

        /// <summary>
        /// The RAM engine gets a null gateway, so its driver starts with
        /// NullPaymentProcessor.Instance.
        /// </summary>
        protected override MsrLibPaymentFlowEngine CreateMsrLibPaymentFlowEngine(int seqnumStart, IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            return new RamMsrLibPaymentFlowEngine(CurrentEventSeqnum, device, null);
        }
    }
}
