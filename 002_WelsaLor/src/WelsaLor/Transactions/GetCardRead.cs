using System;
using MsrLib;
using MsrLib.Logging;

namespace WelsaLor.Transactions
{
    /// <summary>
    /// Reads one card on the lane's device and returns its track data in a TransactionResponse:
    /// Approval with the tracks, Error on a lane timeout or cancel, Failure when the device
    /// reports no card.
    /// </summary>
    internal static class GetCardRead
    {
        internal static TransactionResponse GetTrackData(TransactionRequest request, SynolixLane lane, bool clearLines)
        {
            var dev = lane.FindDevice(true);
            if (dev == null)
            {
                return lane.GetDeviceDetachedResponse();
            }

            var readOpt = new CardReadOptions
            {
                ForcedEntryMode = request.EntryMode
            };
            // Four blank lines wipe the display when the hybrid request did not already handle it.
            if (clearLines)
                readOpt.DisplayLines = new[] { "", "", "", "" };

            MsrOperationEventArgs cardRead = null;
            using (var op = dev.OpenCardReadOperation(readOpt))
            {
                op.Event += (sender, e) =>
                {
                    if (e.EventType == MsrEventType.CardRead)
                        cardRead = e;
                };
                op.Begin();

                MsrOperationRunResult runResult;
                using (request.CancellationToken.Register(MsrLibHelper.AbortOperation, op))
                {
                    runResult = op.Run(null, lane.Config.GetIntSetting("laneTimeout", 90) * 1000, true);
                }

                if (cardRead == null && (runResult == MsrOperationRunResult.Canceled || runResult == MsrOperationRunResult.Timeout))
                {
                    lane.UpdateUIDeviceState(DeviceState.LaneTimeout);
                    lane.UpdateUIDeviceState(DeviceState.Closed);
                    op.RequestAbort(ResourceStrings.ResourceStrings.Lane_Timeout);
                    return new TransactionResponse
                    {
                        Decision = TransactionDecision.Error.ToShortString(),
                        Message = ResourceStrings.ResourceStrings.Lane_Timeout,
                        ErrorCode = "3030",
                        LaneId = request.LaneId
                    };
                }
            }

            if (cardRead == null || (cardRead.Result.HasValue && cardRead.Result.Value != MsrOperationResult.Success))
            {
                lane.Logger.LogMessage(MsrLogLevel.Warning, "Card read ended without track data ({0})", cardRead?.Result);
                return new TransactionResponse
                {
                    Decision = TransactionDecision.Failure.ToShortString(),
                    LaneId = request.LaneId
                };
            }

            // Expiry comes from the card as YYMM and is returned as MMYY, as the token path does.
            string expiry = cardRead.GetCardExpiration();
            if (expiry != null && expiry.Length >= 4)
                expiry = expiry.Substring(2, 2) + expiry.Substring(0, 2);

            lane.UpdateUIDeviceState(DeviceState.Processing);
            return new TransactionResponse
            {
                Decision = TransactionDecision.Approval.ToShortString(),
                LaneId = request.LaneId,
                EntryMode = cardRead.GetEntryModeString(),
                EncMode = cardRead.GetEncryptionModeString(),
                MsrType = cardRead.MsrType,
                MaskedCardNumber = cardRead.GetMaskedPan(6, 4, 'X'),
                NameOnCard = cardRead.NameOnCard,
                ExpiryDate = expiry,
                Track1 = cardRead.GetTrack1String(),
                Track1e = cardRead.Track1Encrypted,
                Track1m = cardRead.Track1Masked,
                Track1len = cardRead.GetTrack1PlaintextLengthString(),
                Track2 = cardRead.GetTrack2String(),
                Track2e = cardRead.Track2Encrypted,
                Track2m = cardRead.Track2Masked,
                Track2len = cardRead.GetTrack2PlaintextLengthString(),
                Tracke = cardRead.TrackBothEncrypted,
                TrackKsn = cardRead.TrackKsn
            };
        }
    }
}
