/*
 * Registers the handlers for each UppStateId on the device's StateMachine. Every state is given an
 * entry callback, an incoming-message callback and a host-response callback, in that argument
 * order. Most states come in pairs: an action state whose entry handler does the work while
 * messages go to DefaultOnMessageReceived, followed by a waiting state with no entry handler whose
 * own message handler interprets the reply. Host responses go to DefaultOnHostResponseReceived
 * except in a set of authorization, referral and card-removal waiting states that name their own.
 * The method makes no transitions itself, and several handlers are bound to more than one state.
 */
namespace RbaLib.Upp
{
    using global::RbaLib.Upp;
    using global::RbaLib.Upp.Enums;
    using global::RbaLib.Upp.Messages;
    using MsrLib;
    using System;

    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        /// <summary>
        /// Initialize local state machine for this device
        /// </summary>
        private void InitializeStateMachine()
        {
            // State Add(Type, OnEntry, OnMessage, OnHostResponse)

            // IDLE Waiting for transaction to start.
            StateMachine.AddState(UppStateId.Idle,
                                  OnEnterStateIdle,
                                  OnMessageReceivedIdle,
                                  DefaultOnHostResponseReceived);

            // Entry-driven state that opens the card-read flow. Its entry handler carries the
            // work, and any message that arrives while it is current goes to the shared default
            // handler rather than being interpreted here. It pairs with the waiting state
            // registered next.
            this.StateMachine.AddState(UppStateId.CardReadStartCardRead,
                                       this.OnEnterStateCardReadStartCardRead,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Passing null as the entry callback means entering this state runs nothing of its
            // own. The state exists only to route the next incoming message to
            // OnMessageReceivedWaitingForCardReadResponse. That handler is also bound to
            // PaymentWaitForCardReadResponse, so a change to it affects both flows.
            this.StateMachine.AddState(UppStateId.CardReadWaitForCardReadResponse,
                                       null,
                                       this.OnMessageReceivedWaitingForCardReadResponse,
                                       this.DefaultOnHostResponseReceived);

            // Barcode counterpart of the card-read start state: its own entry handler, the default
            // message handler, and a following wait state for the scan reply.
            this.StateMachine.AddState(UppStateId.CardReadStartBarcodeScan,
                                       this.OnEnterStateCardReadStartBarcodeRead,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Waiting state for the barcode reply in the card-read flow. Its message handler
            // differs from the one bound to PaymentWaitForBarcodeScanResponse, so the two barcode
            // flows interpret replies separately even though their state shapes match.
            this.StateMachine.AddState(UppStateId.CardReadWaitForBarcodeScanResponse,
                                       null,
                                       this.OnMessageReceivedWaitingForCardReadBarcodeResponse,
                                       this.DefaultOnHostResponseReceived);

            // The payment flow opens its card read with its own entry handler rather than reusing
            // OnEnterStateCardReadStartCardRead. The two flows can therefore prepare the read
            // differently while sharing the wait-state message handler.
            this.StateMachine.AddState(UppStateId.PaymentStartCardRead,
                                       this.OnEnterStatePaymentStartCardRead,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Reuses OnMessageReceivedWaitingForCardReadResponse, the handler already bound to
            // CardReadWaitForCardReadResponse. Nothing passed in this registration tells the two
            // cases apart, so that handler has to work for both states.
            this.StateMachine.AddState(UppStateId.PaymentWaitForCardReadResponse,
                                       null,
                                       this.OnMessageReceivedWaitingForCardReadResponse,
                                       this.DefaultOnHostResponseReceived);

            // Language prompt: an entry-driven state whose reply is consumed by the null-entry
            // waiting state registered next.
            this.StateMachine.AddState(UppStateId.SelectLanguage,
                                       this.OnEnterStateSelectLanguage,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Waiting state for the language choice. Only its message handler is specific, and
            // host responses fall back to the default.
            this.StateMachine.AddState(UppStateId.WaitForLanguageSelectionResponse,
                                       null,
                                       this.OnMessagReceivedWaitingForLanguageSelectionResponse,
                                       this.DefaultOnHostResponseReceived);

            // First of the EMV contact waiting states. With no entry handler, it only reacts to
            // messages routed to OnMessageReceivedWaitForEmvContactStartTransactionResponse.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactStartTransactionResponse,
                                       null,
                                       this.OnMessageReceivedWaitForEmvContactStartTransactionResponse,
                                       this.DefaultOnHostResponseReceived);

            // Waits for the AID selection notification, using the same null-entry, message-only
            // shape as the other EMV waiting states.
            this.StateMachine.AddState(UppStateId.WaitForEmvAidSelectionNotification,
                                       null,
                                       this.OnMessageReceivedWaitForEmvAidSelectionNotification,
                                       this.DefaultOnHostResponseReceived);

            // Waiting state for suspend step V. Steps G and H further down are registered with
            // entry handlers as well, but this one has none.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactSuspendStepV,
                                       null,
                                       this.OnMessageReceivedWaitForEmvContactSuspendStepV,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven debit-or-credit prompt. Messages arriving while it is current go to
            // DefaultOnMessageReceived, like the other action states.
            this.StateMachine.AddState(UppStateId.EmvSelectDebitOrCredit,
                                       this.OnEnterStateEmvSelectDebitOrCredit,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Unlike the split action/wait pairs, this state has both an entry handler and a
            // dedicated message handler. It does work on arrival and also interprets the reply
            // itself.
            this.StateMachine.AddState(UppStateId.WaitForEmvAidSelectionResponse,
                                       this.OnEnterStateWaitForEmvAidSelectionResponse,
                                       this.OnMessageReceivedWaitForEmvAidSelectionResponse,
                                       this.DefaultOnHostResponseReceived);

            // Same combined shape as the AID selection response state: an entry handler plus a
            // specific message handler for suspend step G.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactSuspendStepG,
                                       this.OnEnterStateWaitForEmvContactSuspendStepG,
                                       this.OnMessageReceivedWaitForEmvContactSuspendStepG,
                                       this.DefaultOnHostResponseReceived);

            // Message-only waiting state for the track 2 equivalent data.
            this.StateMachine.AddState(UppStateId.WaitForEmvTrack2Equivalent,
                                       null,
                                       this.OnMessageReceivedWaitForEmvTrack2Equivalent,
                                       this.DefaultOnHostResponseReceived);

            // A single message handler serves this state, so every kind of reply it may receive
            // has to be sorted out inside
            // OnMessageReceivedWaitForQuickChipAuthOrTrack2EquivalentOrStatus.
            this.StateMachine.AddState(UppStateId.WaitForQuickChipAuthOrTrack2EquivalentOrStatus,
                                       null,
                                       this.OnMessageReceivedWaitForQuickChipAuthOrTrack2EquivalentOrStatus,
                                       this.DefaultOnHostResponseReceived);

            // Quick chip cashback starts here. It is one of four cashback sequences (quick chip,
            // contactless, EMV contact and the generic one), and each pairs a selection step with
            // separate waits for a selected amount and an entered amount.
            this.StateMachine.AddState(UppStateId.QuickChipSelectCashbackAmount,
                                       this.OnEnterStateQuickChipSelectCashbackAmount,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Receives the reply to the cashback selection prompt in the quick chip flow.
            this.StateMachine.AddState(UppStateId.WaitForQuickChipSelectCashbackAmountResponse,
                                       null,
                                       this.OnMessageReceivedWaitForQuickChipSelectCashbackAmountResponse,
                                       this.DefaultOnHostResponseReceived);

            // A separate waiting state for a typed cashback amount. The selection reply and the
            // entered amount therefore reach different message handlers.
            this.StateMachine.AddState(UppStateId.WaitForQuickChipEnterCashBackAmountResponse,
                                       null,
                                       this.OnMessageReceivedWaitForQuickChipEnterCashBackAmountResponse,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven state that continues the quick chip sequence once the cashback step is
            // done.
            this.StateMachine.AddState(UppStateId.QuickChipResumeAfterCashbackSuspendStep,
                                       this.OnEnterStateQuickChipResumeAfterCashbackSuspendStep,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Contactless cashback selection, with the same three-state shape as the quick chip
            // sequence above.
            this.StateMachine.AddState(UppStateId.ContactlessSelectCashbackAmount,
                                       this.OnEnterStateContactlessSelectCashbackAmount,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Contactless counterpart of the cashback selection reply state.
            this.StateMachine.AddState(UppStateId.WaitForContactlessSelectCashbackAmountResponse,
                                       null,
                                       this.OnMessageReceivedWaitForContactlessSelectCashbackAmountResponse,
                                       this.DefaultOnHostResponseReceived);

            // Contactless counterpart of the entered cashback amount state.
            this.StateMachine.AddState(UppStateId.WaitForContactlessEnterCashBackAmountResponse,
                                       null,
                                       this.OnMessageReceivedWaitForContactlessEnterCashBackAmountResponse,
                                       this.DefaultOnHostResponseReceived);

            // EMV contact cashback selection. The entry handler is named
            // OnEnterStateEmvSelectCashbackAmount, without "Contact", but it is bound to this
            // state ID.
            this.StateMachine.AddState(UppStateId.EmvContactSelectCashbackAmount,
                                       this.OnEnterStateEmvSelectCashbackAmount,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Receives the cashback selection reply in the EMV contact flow.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactSelectCashbackAmountResponse,
                                       null,
                                       this.OnMessageReceivedWaitForEmvContactSelectCashbackAmountResponse,
                                       this.DefaultOnHostResponseReceived);

            // Receives a typed cashback amount in the EMV contact flow.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactEnterCashBackAmountResponse,
                                       null,
                                       this.OnMessageReceivedWaitForEmvContactEnterCashBackAmountResponse,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven continuation of the EMV flow after the cashback step.
            this.StateMachine.AddState(UppStateId.EmvResumeAfterCashback,
                                       this.OnEnterStateEmvResumeAfterCashback,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven validation step for EMV cashback options. It has no waiting state of
            // its own.
            this.StateMachine.AddState(UppStateId.ValidateEmvCashbackPaymentOptions,
                                       this.OnEnterStateValidateEmvCashbackPaymentOptions,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Suspend step H has both an entry handler and a dedicated message handler, matching
            // step G above.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactSuspendStepH,
                                       this.OnEnterStateWaitForEmvContactSuspendStepH,
                                       this.OnMessageReceivedWaitForEmvContactSuspendStepH,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven state for the DCC tags and resume step. Messages received while it is
            // current go to the default handler.
            this.StateMachine.AddState(UppStateId.EmvContactSendDccTagsAndResume,
                                       this.OnEnterStateEmvContactSendDccTagsAndResume,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // EMV card-read event state with its own message handler. The non-EMV, barcode and
            // payment-token card-read event states instead share
            // OnMessageReceivedDuringMessageDisplay.
            this.StateMachine.AddState(UppStateId.EmvSendCardReadEvent,
                                       this.OnEnterStateEmvSendCardReadEvent,
                                       this.OnMessageReceivedEmvSendCardReadEvent,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven completion of the EMV card-read event.
            this.StateMachine.AddState(UppStateId.EmvCompleteCardReadEvent,
                                       this.OnEnterStateEmvCompleteCardReadEvent,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven state for the EMV authorization request trigger, followed by
            // message-only waits for the request itself.
            this.StateMachine.AddState(UppStateId.EmvTriggerAuthorizationRequest,
                                       this.OnEnterStateEmvTriggerAuthorizationRequest,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Another combined state: the cashback suspend step has both an entry handler and a
            // specific message handler.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactCashbackSuspendStep,
                                       this.OnEnterStateWaitForEmvContactCashbackSuspendStep,
                                       this.OnMessageReceivedWaitForEmvContactCashbackSuspendStep,
                                       this.DefaultOnHostResponseReceived);

            // Message-only wait for the authorization request. The handler name reads
            // OnMessageReceive..., and it must be referenced exactly as declared.
            this.StateMachine.AddState(UppStateId.WaitForEmvAuthorizationRequest,
                                       null,
                                       this.OnMessageReceiveWaitForEmvAuthorizationRequest,
                                       this.DefaultOnHostResponseReceived);

            // Message-only wait used for the refund authorization message.
            this.StateMachine.AddState(UppStateId.WaitForEmvRefundAuthorizationMessage,
                                       null,
                                       this.OnMessageReceivedWaitForEmvRefundAuthorizationMessage,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven state for sending the host authorization request. Its host-response
            // slot is still the default; the dedicated host handler belongs to the next state.
            this.StateMachine.AddState(UppStateId.EmvSendHostAuthorizationRequest,
                                       this.OnEnterStateEmvSendHostAuthorizationRequest,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // The first state here that handles host responses specifically. Both terminal
            // messages and host replies have dedicated handlers while authorization is pending.
            this.StateMachine.AddState(UppStateId.WaitForEmvHostAuthorizationResponse,
                                       null,
                                       this.OnMessageReceivedWaitForEmvHostAuthorizationResponse,
                                       this.OnHostResponseWaitForEmvHostAuthorizationResponse);

            // Message-only wait for online PIN entry during EMV processing.
            this.StateMachine.AddState(UppStateId.WaitForEmvOnlinePinEntryResponse,
                                       null,
                                       this.OnMessageReceivedWaitingForEmvOnlinePinEntry,
                                       this.DefaultOnHostResponseReceived);

            // Reuses the message handler of WaitForEmvHostAuthorizationResponse, so terminal
            // messages during a referral are treated as they are while waiting for authorization.
            // Host replies go to the referral handler instead.
            this.StateMachine.AddState(UppStateId.WaitForEmvHostReferralResult,
                                       null,
                                       this.OnMessageReceivedWaitForEmvHostAuthorizationResponse,
                                       this.OnHostResponseWaitingForEmvHostReferralResult);

            // The contact variant of the referral wait adds an entry handler and uses the default
            // message handler. It shares OnHostResponseWaitingForEmvHostReferralResult with the
            // state above.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactHostReferralResult,
                                       this.OnEnterStateWaitForEmvContactHostReferralResult,
                                       this.DefaultOnMessageReceived,
                                       this.OnHostResponseWaitingForEmvHostReferralResult);

            // Host replies here go to OnHostResponseReceivedWaitingForHostReferralResult, a
            // different method from the EMV referral handler above. That method is also bound to
            // WaitForEmvCardRemoval, and it is passed without "this.", which means the same for an
            // instance method.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactAuthorizationResponse,
                                       null,
                                       this.OnMessageReceivedWaitForEmvAuthorizationResponse,
                                       OnHostResponseReceivedWaitingForHostReferralResult);

            // Message-only wait for the contactless authorization confirmation.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactlessAuthorizationConfirmation,
                                       null,
                                       this.OnMessageReceivedWaitForEmvContactlessAuthorizationConfirmation,
                                       this.DefaultOnHostResponseReceived);

            // Message-only wait for the contactless completion step.
            this.StateMachine.AddState(UppStateId.WaitForEmvContactlessCompletionStep,
                                       null,
                                       this.OnMessageReceivedWaitForEmvContactlessCompletionStep,
                                       this.DefaultOnHostResponseReceived);

            // All three callbacks are specific here. The host-response handler is shared with
            // WaitForEmvContactAuthorizationResponse, so a host reply arriving during card removal
            // is handled by that shared method.
            this.StateMachine.AddState(UppStateId.WaitForEmvCardRemoval,
                                       this.OnEnterStateWaitForEmvCardRemoval,
                                       this.OnMessageReceivedWaitForEmvCardRemoval,
                                       this.OnHostResponseReceivedWaitingForHostReferralResult);

            // Combined state with both an entry handler and a dedicated message handler for the
            // credit restart case.
            this.StateMachine.AddState(UppStateId.EmvRestartCreditRequired,
                                       this.OnEnterStateEmvRestartCreditRequired,
                                       this.OnMessageReceivedEmvRestartCreditRequired,
                                       this.DefaultOnHostResponseReceived);

            // Non-EMV card-read event. Its messages go to OnMessageReceivedDuringMessageDisplay,
            // which is shared by the barcode, payment-token and display-operation states, so
            // changes to it reach all of them.
            this.StateMachine.AddState(UppStateId.NonEmvSendCardReadEvent,
                                       this.OnEnterStateNonEmvSendCardReadEvent,
                                       this.OnMessageReceivedDuringMessageDisplay,
                                       this.DefaultOnHostResponseReceived);

            // Entry-driven card type prompt.
            this.StateMachine.AddState(UppStateId.SelectCardType,
                                        this.OnEnterStateSelectCardType,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Reply state for the non-EMV card type choice. A separate state with its own handler
            // exists for the EMV card type reply.
            this.StateMachine.AddState(UppStateId.WaitForCardTypeSelectionResponse,
                                        null,
                                        this.OnMessageReceivedWaitingForCardSelection,
                                        this.DefaultOnHostResponseReceived);

            // EMV card type selection reply. It has no entry handler and is registered apart from
            // the non-EMV reply state above.
            this.StateMachine.AddState(UppStateId.WaitForEmvCardTypeSelectionResponse,
                                        null,
                                        this.OnMessageReceivedWaitingForEmvCardSelection,
                                        this.DefaultOnHostResponseReceived);

            // Generic cashback prompt, using OnEnterStateCashback as its entry handler.
            this.StateMachine.AddState(UppStateId.SelectCashBackAmount,
                                       this.OnEnterStateCashback,
                                       this.DefaultOnMessageReceived,
                                       this.DefaultOnHostResponseReceived);

            // Receives the generic cashback selection reply.
            this.StateMachine.AddState(UppStateId.WaitForSelectCashbackAmountResponse,
                                        null,
                                        this.OnMessageReceivedWaitingForSelectCashbackAmountResponse,
                                        this.DefaultOnHostResponseReceived);

            // Receives a typed cashback amount in the generic flow. The handler name reads
            // ...WaitingEnterCashBackAmountResponse and is referenced as declared.
            this.StateMachine.AddState(UppStateId.WaitForEnterCashBackAmountResponse,
                                        null,
                                        this.OnMessageReceivedWaitingEnterCashBackAmountResponse,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven amount confirmation prompt for the card flow. The barcode and
            // payment-token flows register their own confirmation states.
            this.StateMachine.AddState(UppStateId.ConfirmAmount,
                                        this.OnEnterStateConfirmAmount,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the amount confirmation reply.
            this.StateMachine.AddState(UppStateId.WaitForConfirmAmountResponse,
                                        null,
                                        this.OnMessageReceivedWaitingForAmountConfirmation,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven PIN request, paired with the waiting state registered next.
            this.StateMachine.AddState(UppStateId.RequestPin,
                                        this.OnEnterStateRequestPin,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the PIN entry reply. This is separate from the EMV online PIN waiting state
            // registered earlier.
            this.StateMachine.AddState(UppStateId.WaitForPinEntryResponse,
                                        null,
                                        this.OnMessageReceivedWaitingForPinEntry,
                                        this.DefaultOnHostResponseReceived);

            // Message-only state used while waiting for the card to be removed after a bad read.
            this.StateMachine.AddState(UppStateId.WaitForEmvCardRemovalOnBadCardRead,
                                        null,
                                        this.OnMessageReceivedEmvWaitingForCardRemovalOnBadCardRead,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven non-EMV authorization step that leads into the host-response waits
            // below.
            this.StateMachine.AddState(UppStateId.AuthorizeNonEmvPayment,
                                        this.OnEnterStateAuthorizeNonEmvPayment,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Terminal messages go to the display handler while host replies go to
            // OnHostResponseWaitingForNonEmvAuthorizationResponse. This is one of the states with
            // a non-default host handler.
            this.StateMachine.AddState(UppStateId.WaitForNonEmvHostAuthorizationResponse,
                                        null,
                                        this.OnMessageReceivedDuringMessageDisplay,
                                        this.OnHostResponseWaitingForNonEmvAuthorizationResponse);

            // Non-EMV referral wait: display message handler, plus its own referral host handler.
            this.StateMachine.AddState(UppStateId.WaitForNonEmvHostReferralResult,
                                       null,
                                       this.OnMessageReceivedDuringMessageDisplay,
                                       this.OnHostResponseWaitForNonEmvHostReferralResult);

            // Barcode payment flow begins here, separate from the card-read barcode states
            // earlier.
            this.StateMachine.AddState(UppStateId.PaymentStartBarcodeScan,
                                        this.OnEnterStatePaymentStartBarcodeScan,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the barcode scan reply in the payment flow.
            this.StateMachine.AddState(UppStateId.PaymentWaitForBarcodeScanResponse,
                                        null,
                                        this.OnMessageReceivedWaitingForPaymentBarcodeResponse,
                                        this.DefaultOnHostResponseReceived);

            // Barcode card-read event, sharing the display message handler with the other
            // card-read event states.
            this.StateMachine.AddState(UppStateId.PaymentBarcodeSendCardReadEvent,
                                        this.OnEnterStatePaymentBarcodeSendCardReadEvent,
                                        this.OnMessageReceivedDuringMessageDisplay,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven amount confirmation for barcode payments.
            this.StateMachine.AddState(UppStateId.PaymentBarcodeConfirmAmount,
                                        this.OnEnterStatePaymentBarcodeConfirmAmount,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the barcode amount confirmation reply.
            this.StateMachine.AddState(UppStateId.PaymentBarcodeWaitForConfirmAmountResponse,
                                        null,
                                        this.OnMessageReceivedWaitingForBarcodeAmountConfirmation,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven barcode authorization step.
            this.StateMachine.AddState(UppStateId.PaymentBarcodeAuthorizePayment,
                                        this.OnEnterStatePaymentBarcodeAuthorizePayment,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Barcode authorization wait: display message handler, with host replies routed to
            // OnHostResponseWaitingForBarcodeAuthorizationResponse.
            this.StateMachine.AddState(UppStateId.PaymentBarcodeWaitForHostAuthorizationResponse,
                                        null,
                                        this.OnMessageReceivedDuringMessageDisplay,
                                        this.OnHostResponseWaitingForBarcodeAuthorizationResponse);

            // Barcode referral wait, following the same split as the non-EMV referral state.
            this.StateMachine.AddState(UppStateId.PaymentBarcodeWaitForHostReferralResult,
                                        null,
                                        this.OnMessageReceivedDuringMessageDisplay,
                                        this.OnHostResponseWaitForBarcodeHostReferralResult);

            // Message-only state for the keycard abort. Its handler is specific, while host
            // responses use the default.
            this.StateMachine.AddState(UppStateId.KeycardInitiateAbort,
                                        null,
                                        this.OnMessageReceivedKeycardInitiateAbort,
                                        this.DefaultOnHostResponseReceived);

            // The payment-token flow has two consecutive entry-driven read steps, a header and a
            // token, before its single card-read wait state.
            this.StateMachine.AddState(UppStateId.PaymentTokenReadHeader,
                                        this.OnEnterStatePaymentTokenReadHeader,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Second entry-driven read step in the payment-token flow.
            this.StateMachine.AddState(UppStateId.PaymentTokenReadToken,
                                        this.OnEnterStatePaymentTokenReadToken,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the card-read reply for the payment-token flow. This handler is separate
            // from the one shared by the card-read and payment waits.
            this.StateMachine.AddState(UppStateId.PaymentTokenWaitForCardReadResponse,
                                        null,
                                        this.OnMessageReceivedPaymentTokenWaitForCardReadResponse,
                                        this.DefaultOnHostResponseReceived);

            // Payment-token card-read event, sharing the display message handler.
            this.StateMachine.AddState(UppStateId.PaymentTokenSendCardReadEvent,
                                        this.OnEnterStatePaymentTokenSendCardReadEvent,
                                        this.OnMessageReceivedDuringMessageDisplay,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven amount confirmation for payment tokens.
            this.StateMachine.AddState(UppStateId.PaymentTokenConfirmAmount,
                                        this.OnEnterStatePaymentTokenConfirmAmount,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the payment-token amount confirmation reply.
            this.StateMachine.AddState(UppStateId.PaymentTokenWaitForConfirmAmountResponse,
                                        null,
                                        this.OnMessageReceivedPaymentTokenWaitForConfirmAmountResponse,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven payment-token authorization step.
            this.StateMachine.AddState(UppStateId.PaymentTokenAuthorizePayment,
                                        this.OnEnterStatePaymentTokenAuthorizePayment,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Payment-token authorization wait: display message handler, with a dedicated
            // host-response handler.
            this.StateMachine.AddState(UppStateId.PaymentTokenWaitForHostAuthorizationResponse,
                                        null,
                                        this.OnMessageReceivedDuringMessageDisplay,
                                        this.OnHostResponsePaymentTokenWaitForHostAuthorizationResponse);

            // Unlike the non-EMV and barcode referral states, this referral wait routes terminal
            // messages to DefaultOnMessageReceived rather than to the display handler.
            this.StateMachine.AddState(UppStateId.PaymentTokenWaitForHostReferralResult,
                                        null,
                                        this.DefaultOnMessageReceived,
                                        this.OnHostResponsePaymentTokenWaitForHostReferralResult);

            // Result display state with both an entry handler and its own message handler.
            this.StateMachine.AddState(UppStateId.DisplayPaymentResult,
                                        this.OnEnterStateDisplayPaymentResult,
                                        this.OnMessageReceivedDisplayPaymentResult,
                                        this.DefaultOnHostResponseReceived);

            // Signature capture within a payment. The entry handler is passed without "this.",
            // which is equivalent. It is followed by two waits, one for the response and one for
            // the signature blocks.
            this.StateMachine.AddState(UppStateId.PaymentSignature,
                                        OnEnterStatePaymentSignature,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the signature response. The signature blocks are received in the next
            // state.
            this.StateMachine.AddState(UppStateId.WaitForPaymentSignatureResponse,
                                        null,
                                        this.OnMessageReceivedWaitingForPaymentSignatureResponse,
                                        this.DefaultOnHostResponseReceived);

            // Receives the payment signature blocks after the response state.
            this.StateMachine.AddState(UppStateId.WaitForPaymentSignatureBlocks,
                                        null,
                                        this.OnMessageReceivedWaitForPaymentSignatureBlocks,
                                        this.DefaultOnHostResponseReceived);

            // Standalone signature-capture operation, with the same start, response and blocks
            // shape as the payment signature states. OnEnterStateSigCapStart is passed without
            // "this.".
            this.StateMachine.AddState(UppStateId.SigCapOpStart,
                                        OnEnterStateSigCapStart,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the signature response for the standalone operation.
            this.StateMachine.AddState(UppStateId.SigCapOpWaitForSignatureResponse,
                                        null,
                                        this.OnMessageReceivedSigCapOpWaitForSignatureResponse,
                                        this.DefaultOnHostResponseReceived);

            // Receives the signature blocks for the standalone operation.
            this.StateMachine.AddState(UppStateId.SigCapOpWaitForSignatureBlocks,
                                        null,
                                        this.OnMessageReceivedSigCapOpWaitForSignatureBlocks,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven start of a user input operation.
            this.StateMachine.AddState(UppStateId.BeginUserInputOperation,
                                        this.OnEnterStateBeginUserInputOperation,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Receives the user input reply.
            this.StateMachine.AddState(UppStateId.WaitForUserInputResponse,
                                        null,
                                        this.OnMessageReceivedWaitForUserInputResponse,
                                        this.DefaultOnHostResponseReceived);

            // Receives signature blocks within a user input operation, mirroring the two signature
            // sequences above.
            this.StateMachine.AddState(UppStateId.WaitForUserInputSignatureBlocks,
                                        null,
                                        this.OnMessageReceivedWaitForUserInputSignatureBlocks,
                                        this.DefaultOnHostResponseReceived);

            // The display operation runs its entry handler, OnEnterStateBeginUserDisplayOperation,
            // and routes messages to the shared display handler.
            this.StateMachine.AddState(UppStateId.RunDisplayOperation,
                                        this.OnEnterStateBeginUserDisplayOperation,
                                        this.OnMessageReceivedDuringMessageDisplay,
                                        this.DefaultOnHostResponseReceived);

            // Entry-driven abort state. Messages arriving while it is current go to the default
            // handler.
            this.StateMachine.AddState(UppStateId.Abort,
                                        this.OnEnterStateAbort,
                                        this.DefaultOnMessageReceived,
                                        this.DefaultOnHostResponseReceived);

            // Final registration: a message-only wait for card removal after an abort. Host
            // responses here use the default handler, not the one bound to WaitForEmvCardRemoval.
            this.StateMachine.AddState(UppStateId.AbortWaitForCardRemoval,
                                        null,
                                        this.OnMessageReceivedAbortWaitForCardRemoval,
                                        this.DefaultOnHostResponseReceived);
        }
    }
}
