using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WelsaLor.TransFlow
{
    public class RbaTransactionFlowManager : MsrLibTransactionFlowManager
    {
        public RbaTransactionFlowManager(bool isOnline, SynolixLane lane) : base(isOnline, lane)
        {
        }

        protected override DisplayOptions GetDisplayOptions(DisplayData updateData)
        {
            string[] displayLines = updateData == null ? null : updateData.scrollingLines;
            // An empty array, unlike null, is passed on when the caller asks only to clear the
            // display.
            if (displayLines == null && (updateData?.ClearDisplay??false))
                displayLines = new string[0];
            return new DisplayOptions()
            {
                LineDisplayMode = MsrLib.LineDisplayMode.ProtectedLines,
                CustomFormParameters = GetCustomFormParameters(updateData),
                DisplayLines = displayLines,
                CustomForm = "LNDISP.K3Z",
                AppendDisplayLines = updateData?.ClearDisplay == false
            };
        }

        protected override UpdateDisplayOptions GetUpdateDisplayOptions(DisplayData updateData)
        {
            return new UpdateDisplayOptions()
            {
                ClearLineDisplay = updateData?.ClearDisplay ?? false,
                LineDisplayMode = MsrLib.LineDisplayMode.ProtectedLines,
                CustomFormParameters = GetCustomFormParameters(updateData),
                DisplayLines = updateData?.scrollingLines
            };
        }

        private object GetCustomFormParameters(DisplayData updateData)
        {
            if (updateData == null)
                return null;
            var placeholders = updateData.placeholders;
            if (placeholders == null)
                return null;

            // Each placeholder becomes one form text override, in the same order; no placeholders
            // means no form parameters.
            return placeholders.Select(ph => new FormTextOverride(ph.id, ph.value)).ToArray();
        }

        protected override EndTransResponse EndTransImpl(EndTransRequest request)
        {
            return base.EndTransImpl(request);
        }

        protected override void SaveDeviceStateBeforeSyncOperation()
        {
            if (this._linedisp != null)
            {
                LogMessage(MsrLogLevel.INFO, "SaveDeviceStateBeforeSyncOperation: End current display operation");
                // If the display persists while the user performs a sync-only operation, the display protection form will interfere with the sync operation.
                // End the current display operation as a way to save all relevant device state, and close the overlaid display protection form.
                EndCurrentDisplayOperation();
            }
        }

        protected override MsrLibPaymentFlowEngine CreateMsrLibPaymentFlowEngine(int seqnumStart, IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            // Takes this manager's current event sequence number instead of seqnumStart, and
            // passes no gateway.
            return new RbaMsrLibPaymentFlowEngine(this.CurrentEventSeqnum, device, null);
        }
    }
}
