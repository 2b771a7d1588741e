/*
 * Turns a device progress report into a UI device state for the lane. Both arguments are required.
 * The switch picks one DeviceState for each listed step, and UpdateUIDeviceState is called once
 * with it. Steps without a mapping return early, so the UI keeps whatever state it last showed.
 */
using System;
using PellaRen.AssetManagement;
using MsrLib;

namespace WelsaLor.Transactions.PaymentFlow
{
    /// <summary>
    /// Class containing the MsrOperationEvent handler for a ProgressReportEvent
    /// </summary>
    internal static class ProgressReportEventHandler
    {
        internal static void OnPaymentEvent(SynolixLane lane, MsrOperationEventArgs e)
        {
            if (lane == null) { throw new ArgumentNullException("lane"); }
            if (e == null) { throw new ArgumentNullException("e"); }

            DeviceState newState;
            switch (e.Progress)
            {
                // Cashback progress steps reuse the card entry states, so CashbackSwiped shows
                // CardSwiped and CashbackTapped shows CardTapped.
                case MsrProgressReportStep.CashbackKeyedIn:
                    newState = DeviceState.CardKeyed;
                    break;
                case MsrProgressReportStep.CashbackSwiped:
                    newState = DeviceState.CardSwiped;
                    break;
                case MsrProgressReportStep.CashbackInserted:
                    newState = DeviceState.CardInserted;
                    break;
                case MsrProgressReportStep.CashbackRemoved:
                    newState = DeviceState.CardRemoved;
                    break;
                case MsrProgressReportStep.CashbackTapped:
                    newState = DeviceState.CardTapped;
                    break;
                case MsrProgressReportStep.WaitingForCardTypeSelection:
                    newState = DeviceState.SelectCardTypePrompt;
                    break;
                case MsrProgressReportStep.WaitingForLanguageSelection:
                    newState = DeviceState.LanguagePrompt;
                    break;
                case MsrProgressReportStep.WaitingForCashBackSelection:
                    newState = DeviceState.CashbackPrompt;
                    break;
                case MsrProgressReportStep.WaitingForPinEntry:
                    newState = DeviceState.PinEntryPrompt;
                    break;
                case MsrProgressReportStep.WaitingForSignatureData:
                    newState = DeviceState.AwaitingSignature;
                    break;
                case MsrProgressReportStep.ReadyForSwipe:
                    newState = DeviceState.CardSwipePrompt;
                    break;
                case MsrProgressReportStep.ReadyForInsert:
                    newState = DeviceState.CardInsertPrompt;
                    break;
                // Swipe, insert and tap errors, and UnableToProcess further down, all collapse
                // into the single BadRead state, so the UI cannot tell them apart.
                case MsrProgressReportStep.SwipeError:
                    newState = DeviceState.BadRead;
                    break;
                case MsrProgressReportStep.InsertError:
                    newState = DeviceState.BadRead;
                    break;
                case MsrProgressReportStep.TapError:
                    newState = DeviceState.BadRead;
                    break;
                case MsrProgressReportStep.WaitingForCardRemoval:
                    newState = DeviceState.CardRemovePrompt;
                    break;
                case MsrProgressReportStep.CardRemoved:
                    newState = DeviceState.RemoveCard;
                    break;
                case MsrProgressReportStep.UnableToProcess:
                    newState = DeviceState.BadRead;
                    break;
                case MsrProgressReportStep.ProcessingRequest:
                    newState = DeviceState.Processing;
                    break;
                case MsrProgressReportStep.ReadyForTap:
                    newState = DeviceState.CardTapPrompt;
                    break;
                // The selection-needed steps show the prompt for the entry methods they name.
                // TransactionSelectionNeeded shows the insert prompt, the same state as
                // ReadyForInsert.
                case MsrProgressReportStep.TransactionSelectionNeeded:
                    newState = DeviceState.CardInsertPrompt;
                    break;
                case MsrProgressReportStep.MagSwipeSelectionNeeded:
                    newState = DeviceState.CardSwipePrompt;
                    break;
                case MsrProgressReportStep.TapSwipeSelectionNeeded:
                    newState = DeviceState.CardTapOrSwipePrompt;
                    break;
                case MsrProgressReportStep.InsertSwipeSelectionNeeded:
                    newState = DeviceState.CardSwipeOrInsertPrompt;
                    break;
                case MsrProgressReportStep.TapInsertSelectionNeeded:
                    newState = DeviceState.CardTapOrInsertPrompt;
                    break;
                case MsrProgressReportStep.InsertTapSwipeSelectionNeeded:
                    newState = DeviceState.CardInsertTapOrSwipePrompt;
                    break;
                case MsrProgressReportStep.UnknownAid:
                    newState = DeviceState.UnknownAID;
                    break;
                case MsrProgressReportStep.CardBlocked:
                    newState = DeviceState.CardBlocked;
                    break;
                case MsrProgressReportStep.DeviceBusy:
                    newState = DeviceState.DeviceBusy;
                    break;
                // Aborting shows WaitingForDevice, not a cancelled state. TransactionCancelled is
                // shown only for the Cancelled step.
                case MsrProgressReportStep.Aborting:
                    newState = DeviceState.WaitingForDevice;
                    break;
                case MsrProgressReportStep.Cancelled:
                    newState = DeviceState.TransactionCancelled;
                    break;
                case MsrProgressReportStep.TransactionVoid:
                    newState = DeviceState.TransactionVoided;
                    break;
                case MsrProgressReportStep.Complete:
                    newState = DeviceState.Completed;
                    break;
                // These two steps are listed only to be ignored, the same as any unlisted step. No
                // UI update is made for them.
                case MsrProgressReportStep.MsrAppFamilyDebitError:
                case MsrProgressReportStep.AppFamilyRetryTransaction:
                default:
                    return;
            }
            // Reached only after a listed case has set newState, so each handled event causes
            // exactly one UI state update.
            lane.UpdateUIDeviceState(newState);
        }
    }
}
