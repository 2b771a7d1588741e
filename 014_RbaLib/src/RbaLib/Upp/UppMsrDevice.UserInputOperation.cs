/*
 * Runs one user-input operation on the payment device: numeric or alphanumeric entry, a custom
 * form, a menu, or terms and conditions with or without a signature. The operation starts in
 * BeginOperationCore, which puts the state machine into BeginUserInputOperation. BeginOperation
 * then sends the request and moves to WaitForUserInputResponse. OnMessageReceived turns the
 * device's reply into one event, and CompleteOperation posts that event and returns the state
 * machine to Idle or to the parent operation. For signed terms, a second waiting state pulls the
 * signature blocks one at a time before completing. When a security mode is set, response filters
 * are added at the start, and every completion or abort removes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MsrLib.Rba;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using MsrLib;
using MsrLib.Logging;
using RbaLib.Upp.Enums;
using SecurityMode = MsrLib.SecurityMode;
using MsrState = RbaLib.Upp.Enums.UppStateId;
using System.Text;
using System.Collections;

namespace RbaLib.Upp
{
    internal partial class UppMsrDevice : MsrDeviceDriverBase
    {
        private partial class UppUserInputOperation : MsrDeviceUserInputOperationBase
        {
            /// <summary>
            /// Static, so every operation shares one cache of terms-and-conditions files. A file
            /// already sent by an earlier operation is found by hash and is not sent again.
            /// </summary>
            private static FileCache _tcCache = new FileCache(TcFileNumberBase);
            /// <summary>
            /// One static instance per response type, so the same objects passed to
            /// AddResponseMessageFilter here can later be passed to RemoveResponseMessageFilter.
            /// </summary>
            private static readonly StandardMessageFilter _numericResponseFilter = new StandardMessageFilter(NumericInputResponse.Prefix);
            private static readonly StandardMessageFilter _formEntryResponseFilter = new StandardMessageFilter(FormEntryResponse.Prefix);
            private static readonly StandardMessageFilter _termsAndConditionsResponseFilter = new StandardMessageFilter(TermsAndConditionsResponse.Prefix);
            private static readonly StandardMessageFilter _alphaResponseFilter = new StandardMessageFilter(AlphaInputResponse.Prefix);
            private static readonly StandardMessageFilter _menuResponseFilter = new StandardMessageFilter(MenuResponse.Prefix);

            /// <summary>
            /// Reached after BeginOperationCore has entered BeginUserInputOperation. It builds and
            /// sends the request for the selected mode and then waits for the reply. Invalid menu
            /// input and unknown modes abort the operation and return without changing state.
            /// </summary>
            public void BeginOperation(UppTransactionContext transactionContext)
            {
                // add response filters to make sure next deserialize routine checks security mode before accepting message
                if (_options.SecurityMode != SecurityMode.None)
                {
                    _device.CommManager.AddResponseMessageFilter(_numericResponseFilter);
                    _device.CommManager.AddResponseMessageFilter(_formEntryResponseFilter);
                    _device.CommManager.AddResponseMessageFilter(_termsAndConditionsResponseFilter);
                    _device.CommManager.AddResponseMessageFilter(_alphaResponseFilter);
                    _device.CommManager.AddResponseMessageFilter(_menuResponseFilter);
                }

                // Any exception from here on removes the filters added above, so a failed start
                // does not leave them attached to the comm manager.
                try
                {
                    // if requested, generate XML for terms and conditions (if there is no CustomForm specified)
                    AutoGenTermsAndConditionsXmlIfNeeded();

                    // For terms and conditions, the auto-generation step above has already moved
                    // DisplayLines into a device file and set them to null. Those lines therefore
                    // do not also appear on the line display.
                    if (_options.DisplayLines != null)
                    {
                        // Without append, the old lines are cleared first, so only the new lines
                        // are shown.
                        if (!_options.AppendDisplayLines)
                            _device.ClearLineDisplay();

                        // for backwards compatibility, if AppendDisplayLines=true, scrolling line mode is used
                        if (UseScrollingDisplay(_options))
                            _device.DisplayScrollingLines(_options.DisplayLines);
                        else
                            _device.DisplayLines(_options.DisplayLines);
                    }

                    switch (_options.Mode)
                    {
                        case UserInputMode.Numeric:
                            _device.CommManager.SendMessage(NumericAlphaInputRequest.SerializeNumericInput(_device.ConfigurationManager.DeviceEncoding, _options));
                            break;
                        case UserInputMode.Alphanumeric:
                            _device.CommManager.SendMessage(NumericAlphaInputRequest.SerializeAlphaInput(_device.ConfigurationManager.DeviceEncoding, _options));
                            break;
                        case UserInputMode.CustomForm:
                            // The form parameters are recorded in ModifiedTextElements before the
                            // form request is sent. This keeps that record in step with what the
                            // device is asked to show.
                            IEnumerable<FormParameter> formControls = BuildFormControls(_options);
                            _device.ModifiedTextElements.Update(formControls);
                            _device.CommManager.SendMessage(
                                FormEntryRequest.Serialize(_device.ConfigurationManager.DeviceEncoding, _options.CustomForm, formControls));
                            break;
                        case UserInputMode.TermsAndConditions:
                        case UserInputMode.SignedTermsAndConditions:
                            // Both terms modes share one path. The signed flag is taken from Mode
                            // inside the called method.
                            StartTermsAndConditionsOperation();
                            break;
                        case UserInputMode.Menu:
                            // Menu requests are checked here, before anything is sent. A null or
                            // empty item list or prompt ends the operation with a specific result
                            // instead of a device round trip.
                            if (_options.MenuItems == null || _options.MenuItems.Length == 0)
                            {
                                _device.AbortOperationInDispatch(this,
                                    OperationEventUtils.CreateFailureResult(MsrOperationResult.InvalidMenuItemList,
                                        "Null or empty menu item collection."));
                                return;
                            }

                            if (_options.CustomPrompt == null || _options.CustomPrompt.Length == 0)
                            {
                                _device.AbortOperationInDispatch(this,
                                    OperationEventUtils.CreateFailureResult(MsrOperationResult.InvalidPrompt, "Null or empty custom prompt."));
                                return;
                            }

                            // A null CustomForm is sent as an empty string. The menu opens with
                            // the first item preselected (selectedIndex 1).
                            _device.CommManager.SendMessage(
                                MenuRequest.Serialize(_device.ConfigurationManager.DeviceEncoding, _options.CustomForm ?? string.Empty,
                                    _options.CustomPrompt, selectedIndex: 1, menuItems: _options.MenuItems));
                            break;
                        default:
                            _device.AbortOperationInDispatch(this,
                            OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError,
                                "Unsupported mode: " + _options.Mode));
                            return;
                    }

                    // Only reached when a request was sent. The device's reply is then routed to
                    // OnMessageReceived.
                    _device.StateMachine.SetStateInDispatch(UppStateId.WaitForUserInputResponse);
                }
                catch
                {
                    ClearMessageFilters();
                    throw;
                }
            }

            /// <summary>
            /// Passes display updates made during the operation straight to the device's form
            /// display handling.
            /// </summary>
            public override void UpdateDisplay(UpdateDisplayOptions update)
            {
                _device.UpdateFormDisplay(update);
            }

            /// <summary>
            /// Handles the reply while in WaitForUserInputResponse. A reply is accepted only if its
            /// message id matches the request for the current mode. For example, a menu reply
            /// during a numeric operation falls to the final branch and aborts with DeviceError.
            /// </summary>
            public void OnMessageReceived(UppTransactionContext transactionContext, UppMessage message)
            {
                if (message.MessageId == UppMessageId.AlphaInputRequest && _options.Mode == UserInputMode.Alphanumeric)
                    OnAlphaNumericInput((AlphaInputResponse)message);
                else if (message.MessageId == UppMessageId.NumericInputRequest && _options.Mode == UserInputMode.Numeric)
                    OnAlphaNumericInput((NumericInputResponse)message);
                else if (message.MessageId == UppMessageId.FormEntryRequest && _options.Mode == UserInputMode.CustomForm)
                    OnFormEntry((FormEntryResponse)message);
                else if (message.MessageId == UppMessageId.TermsAndConditionsRequest &&
                         (_options.Mode == UserInputMode.SignedTermsAndConditions || _options.Mode == UserInputMode.TermsAndConditions))
                    OnTermsConditions((TermsAndConditionsResponse)message);
                else if (message.MessageId == UppMessageId.Menu && _options.Mode == UserInputMode.Menu)
                    OnMenu((MenuResponse)message);
                else
                    _device.AbortOperationInDispatch(this,
                        OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected message: {0}", message.MessageId));
            }

            /// <summary>
            /// Handles replies while in WaitForUserInputSignatureBlocks. Only get-variable replies
            /// carry signature blocks, so any other message aborts the operation.
            /// </summary>
            public void OnMessageReceivedWaitingForSignatureBlock(UppTransactionContext transactionContext, UppMessage message)
            {
                if (message.MessageId == UppMessageId.GetVariableRequest)
                    OnSignatureBlockReceived(transactionContext, (GetVariableResponse)message);
                else
                    _device.AbortOperationInDispatch(this,
                        OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected message: {0}", message.MessageId));
            }

            /// <summary>
            /// Filters are removed before the abort event is dispatched. OperationComplete is true
            /// only for a nested operation, which tells the parent that this child has ended.
            /// </summary>
            protected override void AbortOperationCore(string message)
            {
                ClearMessageFilters();

                MsrOperationEventFields eventData = new MsrOperationEventFields
                {
                    EventType = MsrEventType.OperationFailed,
                    Result = MsrOperationResult.Aborted,
                    ErrorMessage = message,
                    NotificationType = MsrEventNotificationType.OneWay,
                    OperationComplete = ParentOperation != null
                };
                _device.AbortOperationInDispatch(this, eventData);
            }

            /// <summary>
            /// A nested operation is started through the state machine's nested call so that the
            /// parent can resume afterwards. Both paths enter BeginUserInputOperation and report
            /// success.
            /// </summary>
            protected override bool BeginOperationCore()
            {
                if (ParentOperation != null)
                    _device.StateMachine.StartNestedOperationInDispatch(UppStateId.BeginUserInputOperation, _ => true);
                else
                    _device.StateMachine.StartOperationInDispatch(UppStateId.BeginUserInputOperation, _ => true);
                return true;
            }

            /// <summary>
            /// An explicit LineDisplayMode wins over AppendDisplayLines. For example, Unspecified
            /// with AppendDisplayLines true gives scrolling, and Static with AppendDisplayLines
            /// true does not.
            /// </summary>
            private static bool UseScrollingDisplay(FormDisplayOptions opt)
            {
                if (opt.LineDisplayMode == LineDisplayMode.Unspecified)
                    return opt.AppendDisplayLines;
                return opt.LineDisplayMode == LineDisplayMode.Scrolling;
            }

            /// <summary>
            /// The single exit point for normal completion. Filters are removed first. A nested
            /// operation marks its event complete, posts it and hands control back to the parent. A
            /// top-level operation posts its event and sets the state machine to Idle.
            /// </summary>
            private void CompleteOperation(MsrOperationEventFields eventData)
            {
                ClearMessageFilters();
                if (ParentOperation != null)
                {
                    eventData.OperationComplete = true;
                    PostAsyncEvent(eventData);
                    _device.StateMachine.CompleteNestedOperationInDispatch();
                }
                else
                {
                    PostAsyncEvent(eventData);
                    _device.StateMachine.SetStateInDispatch(UppStateId.Idle);
                }
            }

            /// <summary>
            /// Called from BeginOperation for both terms modes. If custom form parameters exist and
            /// are not empty, they are recorded and sent as an element update before the terms
            /// request.
            /// </summary>
            private void StartTermsAndConditionsOperation()
            {
                // Has no effect when already run by BeginOperation, because that first run set
                // DisplayLines to null and the condition no longer holds.
                AutoGenTermsAndConditionsXmlIfNeeded();

                bool hasModifications = false;
                if (_options.CustomFormParameters != null)
                {
                    // GetFormParameters may return null or an empty array. In either case
                    // hasModifications stays false and nothing is sent.
                    var parameters = UppMsrDevice.GetFormParameters(_options.CustomFormParameters);
                    if (parameters != null && parameters.Length > 0)
                    {
                        hasModifications = true;
                        _device.ModifiedTextElements.Update(parameters);
                        _device.CommManager.SendMessage(UpdateFormElementRequest.Serialize(_device.ConfigurationManager.DeviceEncoding,
                            UppMsrDevice.GetFormParameters(_options.CustomFormParameters)));
                    }
                }

                // If we have custom parameters, but SignatureOnAcceptType.5 is selected, SigCapFieldData doesn't get populated.
                // When working with DUET, KeyId is Unknown if we select SignatureOnAcceptType.5.
                if (_options.Mode == UserInputMode.SignedTermsAndConditions && !hasModifications)
                    _device.CommManager.SendMessage(
                        TermsAndConditionsRequest.Serialize(_device.ConfigurationManager.DeviceEncoding,
                            _options.Mode == UserInputMode.SignedTermsAndConditions, _options.CustomPrompt,
                            _options.CustomForm, 165.ToString()));
                else
                    _device.CommManager.SendMessage(
                        TermsAndConditionsRequest.Serialize(_device.ConfigurationManager.DeviceEncoding,
                            _options.Mode == UserInputMode.SignedTermsAndConditions, _options.CustomPrompt, _options.CustomForm));
            }

            /// <summary>
            /// Turns DisplayLines into a terms-and-conditions XML file on the device and stores the
            /// returned file number in CustomPrompt. After this, the request refers to the stored
            /// file instead of the raw text.
            /// </summary>
            private void AutoGenTermsAndConditionsXmlIfNeeded()
            {
                // if terms and conditions and CustomForm is not supplied but DisplayLines are, automatically generate the
                // terms and conditions XML using DisplayLines as the content.
                if ((_options.Mode == UserInputMode.SignedTermsAndConditions || _options.Mode == UserInputMode.TermsAndConditions) &&
                     _options.CustomForm == null && _options.DisplayLines != null && _options.DisplayLines.Length > 0)
                {
                    // The XML is encoded and written, or a cached file with the same hash is
                    // reused, and the resulting file number becomes the prompt.
                    _options.CustomPrompt =
                        WriteTermsAndConditionsXml(GenerateTermsAndConditionsData(_device.ConfigurationManager.DeviceEncoding,
                            _options.DisplayLines));
                    // DisplayLines is cleared so that the same text is not shown again on the line
                    // display.
                    _options.DisplayLines = null;
                }
            }

            /// <summary>
            /// Builds a TC1 document with one Lang element per content string. The XML header names
            /// the device encoding's body name, so the declared encoding matches the bytes that are
            /// sent.
            /// </summary>
            private static string GenerateTermsAndConditionsData(Encoding encoding, params string[] contents)
            {
                StringBuilder data = new StringBuilder("<?xml version=\"1.0\" encoding=\"" + encoding.BodyName + "\"?>");
                data.AppendFormat("<TC1>");
                // Only the first three strings are used. For example, five display lines give
                // Lang1 to Lang3, and the rest are dropped.
                for (int i = 0; i < contents.Length && i < 3; ++i)
                {
                    data.AppendFormat("<Lang{0}>", i + 1);
                    // The ampersand must be escaped first. Otherwise the ampersands added by the
                    // later replacements would be escaped again, so "<" would end up as
                    // "&amp;lt;".
                    data.AppendFormat("<TCtext text=\"{0}\"/>", contents[i]
                        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"));
                    data.AppendFormat("</Lang{0}>", i + 1);
                }
                data.AppendFormat("</TC1>");
                return data.ToString();
            }

            /// <summary>
            /// Returns the file number to use as the prompt. The encoded bytes are hashed and
            /// looked up in the shared cache. On a miss, a slot is allocated and the file is sent.
            /// </summary>
            private string WriteTermsAndConditionsXml(string termsAndConditionsLines)
            {
                var bytes = _device.ConfigurationManager.DeviceEncoding.GetBytes(termsAndConditionsLines);
                var hash = _tcCache.ComputeHash(bytes);
                bool doTransfer = false;
                // A negative index means no cached file has this hash.
                int fileIndex = _tcCache.Find(hash);
                if (fileIndex < 0)
                {
                    doTransfer = true;
                    fileIndex = _tcCache.Allocate();
                }
                const int fileNumberBase = TcFileNumberBase;
                // The cache index is offset by TcFileNumberBase, so index 2 is written as TC
                // followed by the base plus 2, then .XML.
                int fileNumber = fileIndex + fileNumberBase;
                string fileName = string.Format("TC{0}.XML", fileNumber);
                // The slot is confirmed with the hash only when the transfer returns 0. On any
                // other return the number is still given back, but a later identical text will not
                // be found in the cache.
                if (doTransfer &&
                    _device.SendFileToDevice(fileName, bytes, false, 0, false) == 0)
                {
                    _tcCache.Confirm(fileIndex, hash);
                }
                return fileNumber.ToString();
            }

            /// <summary>
            /// Checks the signature status first, then the exit key. A non-Ok status aborts with a
            /// result matched to the status. Decline completes as a user cancel. Accept either
            /// completes or, in signed mode, starts fetching the signature blocks.
            /// </summary>
            private void OnTermsConditions(TermsAndConditionsResponse message)
            {
                if (message.SignatureStatus != TermsAndConditionsResponse.SignatureOnAcceptStatus.Ok)
                {
                    if (message.SignatureStatus == TermsAndConditionsResponse.SignatureOnAcceptStatus.FormNotFound)
                        _device.AbortOperationInDispatch(this,
                            OperationEventUtils.CreateFailureResult(MsrOperationResult.InvalidForm));
                    else if (message.SignatureStatus == TermsAndConditionsResponse.SignatureOnAcceptStatus.TextNotFound)
                        _device.AbortOperationInDispatch(this,
                            OperationEventUtils.CreateFailureResult(MsrOperationResult.InvalidPrompt));
                    else if (message.SignatureStatus == TermsAndConditionsResponse.SignatureOnAcceptStatus.InvalidFormat)
                        _device.AbortOperationInDispatch(this,
                            OperationEventUtils.CreateFailureResult(MsrOperationResult.InvalidFormat));
                    else
                        _device.AbortOperationInDispatch(this,
                            OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError));
                    return;
                }

                // Decline is reported as a Cancel key press with a UserCancel result. It still
                // goes through CompleteOperation, not the abort path.
                if (message.KeyId == TermsAndConditionsResponse.ExitKeyId.Decline)
                {
                    LogMessage(MsrLogLevel.Debug1, "User declined the terms & conditions");
                    var eventData = new MsrOperationEventFields
                    {
                        NotificationType = MsrEventNotificationType.OneWay,
                        Result = MsrOperationResult.UserCancel,
                        EventType = MsrEventType.KeyPressed,
                        Key = MsrDeviceKeys.Cancel
                    };
                    CompleteOperation(eventData);
                }
                else if (message.KeyId == TermsAndConditionsResponse.ExitKeyId.Accept)
                {
                    if (_options.Mode == UserInputMode.SignedTermsAndConditions)
                    {
                        // retrieve signature block count
                        var countResponse = _device.ConfigurationManager.GetVariable(UppVariableId.SIGNATURE_BLOCK_SIZE);
                        if (countResponse.Status != GetVariableResponse.ResponseStatus.Success)
                        {
                            LogMessage(MsrLogLevel.Error, "Error: Could not retrieve signature block count: {0}",
                                countResponse.Status);
                            _device.AbortOperationInDispatch(this,
                                OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError,
                                    "Could not retrieve signature block size"));
                            return;
                        }
                        int count;
                        // A count that does not parse as an integer aborts with DriverError, which
                        // reports the raw value.
                        if (!int.TryParse(countResponse.Value, out count))
                        {
                            _device.AbortOperationInDispatch(this,
                                OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Invalid block count: {0}",
                                    countResponse.Value));
                            return;
                        }
                        _signatureData = new UppSignatureData(count);
                        // Only the first block is requested here. Each later block is requested
                        // from OnSignatureBlockReceived after the previous one arrives.
                        _device.CommManager.SendMessage(
                            GetVariableRequest.Serialize(_device.ConfigurationManager.DeviceEncoding,
                                UppVariableId.SIGNATURE_BLOCK1));
                        _device.StateMachine.SetStateInDispatch(UppStateId.WaitForUserInputSignatureBlocks);
                    }
                    else
                    {
                        var eventData = new MsrOperationEventFields
                        {
                            NotificationType = MsrEventNotificationType.OneWay,
                            EventType = MsrEventType.KeyPressed,
                            Result = MsrOperationResult.Success
                        };
                        CompleteOperation(eventData);
                    }
                }
                else
                {
                    LogMessage(MsrLogLevel.Error, "Unknown key pressed: {0}", message.KeyId);
                    _device.AbortOperationInDispatch(this,
                        OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError));
                }
            }

            /// <summary>
            /// Adds each received block to the signature data. When the data reports itself
            /// complete, the serialized signature is sent as a SignatureData event. Otherwise the
            /// next block is requested.
            /// </summary>
            private void OnSignatureBlockReceived(UppTransactionContext transactionContext, GetVariableResponse message)
            {
                if (message.Status != GetVariableResponse.ResponseStatus.Success)
                {
                    LogMessage(MsrLogLevel.Error, "Error retrieving signature block: {0}", message.Status);
                    _device.AbortOperationInDispatch(this,
                        OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Error retrieving signature"));
                    return;
                }
                // The range check relies on the signature block ids being ordered from
                // SIGNATURE_BLOCK1 to SIGNATURE_BLOCK10.
                if (message.VariableId < UppVariableId.SIGNATURE_BLOCK1 || message.VariableId > UppVariableId.SIGNATURE_BLOCK10)
                {
                    LogMessage(MsrLogLevel.Error,
                        "Error retrieving signature blocks. Variable ID {0} is not one of the signature block variables",
                        message.VariableId);
                    _device.AbortOperationInDispatch(this,
                        OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Error retrieving signature"));
                    return;
                }

                _signatureData.AddBlock(message.Value);
                LogMessage(MsrLogLevel.Debug1, "Received signature block {0} of {1}", _signatureData.CurBlock, _signatureData.TotalBlocks);

                if (_signatureData.IsComplete)
                {
                    var eventData = new MsrOperationEventFields
                    {
                        EventType = MsrEventType.SignatureData,
                        NotificationType = MsrEventNotificationType.OneWay,
                        Result = MsrOperationResult.Success,
                        SigCapData = _signatureData.Serialize()
                    };
                    CompleteOperation(eventData);
                }
                else
                {
                    // The next id is computed as SIGNATURE_BLOCK1 plus CurBlock, which assumes
                    // consecutive block ids. For example, with CurBlock 1 the request is for the
                    // id one past SIGNATURE_BLOCK1.
                    _device.CommManager.SendMessage(
                        GetVariableRequest.Serialize(_device.ConfigurationManager.DeviceEncoding,
                            (UppVariableId)((int)UppVariableId.SIGNATURE_BLOCK1 + (_signatureData.CurBlock))));
                }
            }

            /// <summary>
            /// Maps a form reply to one event. On success, the exit key becomes InputData and any
            /// button states are copied into MultipleInputData. Escape, carriage return and
            /// backspace are reported as Cancel, Enter and Clear key presses. Any other key is
            /// reported as a form button.
            /// </summary>
            private void OnFormEntry(FormEntryResponse message)
            {
                if (_options.ClearDisplayLinesAfterInput)
                    _device.ClearLineDisplay();

                MsrOperationEventFields eventData = new MsrOperationEventFields();
                eventData.NotificationType = MsrEventNotificationType.OneWay;

                if (message.Status == FormEntryResponse.ExitType.Success)
                {
                    eventData.InputData = new SecuredString(message.KeyId.ToString(), _options.SecurityMode);
                    eventData.Result = MsrOperationResult.Success;

                    if (message.ButtonStates.Any())
                    {
                        int i = 0;
                        // The array is sized from ButtonStates.Count and filled in order, keyed by
                        // button id. Each state is wrapped with the operation's security mode.
                        eventData.MultipleInputData = new KeyValuePair<string, SecuredString>[message.ButtonStates.Count];
                        foreach (var button in message.ButtonStates)
                            eventData.MultipleInputData[i++] =
                                new KeyValuePair<string, SecuredString>(button.ButtonId.ToString(),
                                    new SecuredString(button.ButtonState.ToString(), _options.SecurityMode));
                    }

                    // Only escape changes the result, to UserCancel. Enter and Clear keep the
                    // Success result set above.
                    if (message.KeyId == '\u001B')
                    {
                        eventData.Result = MsrOperationResult.UserCancel;
                        eventData.EventType = MsrEventType.KeyPressed;
                        eventData.Key = MsrDeviceKeys.Cancel;
                    }
                    else if (message.KeyId == '\r')
                    {
                        eventData.EventType = MsrEventType.KeyPressed;
                        eventData.Key = MsrDeviceKeys.Enter;
                    }
                    else if (message.KeyId == '\b')
                    {
                        eventData.EventType = MsrEventType.KeyPressed;
                        eventData.Key = MsrDeviceKeys.Clear;
                    }
                    else
                        eventData.EventType = MsrEventType.FormButton;
                }
                else
                {
                    eventData.EventType = MsrEventType.OperationFailed;
                    switch (message.Status)
                    {
                        case FormEntryResponse.ExitType.InvalidForm:
                            eventData.Result = MsrOperationResult.InvalidForm;
                            break;
                        case FormEntryResponse.ExitType.InvalidPrompt:
                            eventData.Result = MsrOperationResult.InvalidPrompt;
                            break;
                        // A declined form is reported as DeviceBusy.
                        case FormEntryResponse.ExitType.Declined:
                            eventData.Result = MsrOperationResult.DeviceBusy;
                            break;
                        default:
                            eventData.Result = MsrOperationResult.UnknownError;
                            eventData.ErrorMessage = "Unknown status " + message.Status;
                            break;
                    }
                }
                CompleteOperation(eventData);
            }

            /// <summary>
            /// Serves both numeric and alphanumeric replies. Enter or a button press counts as
            /// success, and the typed text is wrapped in a SecuredString under the current security
            /// mode. Every other status becomes an OperationFailed event.
            /// </summary>
            private void OnAlphaNumericInput(NumericAlphaInputResponse message)
            {
                if (_options.ClearDisplayLinesAfterInput)
                    _device.ClearLineDisplay();

                // (the set of commands that return alphanumeric data is different than the set of commands that return numeric data.)
                MsrOperationEventFields eventData = new MsrOperationEventFields();
                eventData.NotificationType = MsrEventNotificationType.OneWay;
                if (message.Status == NumericAlphaInputResponse.ExitType.EnterPressed ||
                    message.Status == NumericAlphaInputResponse.ExitType.ButtonPressed)
                {
                    eventData.EventType = MsrEventType.UserInput;
                    eventData.Result = MsrOperationResult.Success;
                    eventData.InputData = new SecuredString(message.InputData, _options.SecurityMode);
                }
                else
                {
                    eventData.EventType = MsrEventType.OperationFailed;
                    switch (message.Status)
                    {
                        case NumericAlphaInputResponse.ExitType.Canceled:
                            eventData.Result = MsrOperationResult.UserCancel;
                            eventData.ErrorMessage = "Canceled";
                            break;
                        case NumericAlphaInputResponse.ExitType.InvalidForm:
                            eventData.Result = MsrOperationResult.InvalidForm;
                            eventData.ErrorMessage = "Invalid form";
                            break;
                        case NumericAlphaInputResponse.ExitType.InvalidFormat:
                            eventData.Result = MsrOperationResult.InvalidFormat;
                            eventData.ErrorMessage = "Invalid format(for instance, request contained non - numeric or negative min / max values)";
                            break;
                        // This is the only failure case that sets no ErrorMessage.
                        case NumericAlphaInputResponse.ExitType.InvalidPrompt:
                            eventData.Result = MsrOperationResult.InvalidPrompt;
                            break;
                        case NumericAlphaInputResponse.ExitType.Declined:
                            eventData.Result = MsrOperationResult.DeviceBusy;
                            eventData.ErrorMessage = "Device declined to display the input form";
                            break;
                        default:
                            eventData.Result = MsrOperationResult.UnknownError;
                            // Unknown statuses keep the status name as the error message, so the
                            // event can still be traced.
                            eventData.ErrorMessage = message.Status.ToString();
                            break;
                    }
                }

                CompleteOperation(eventData);
            }

            /// <summary>
            /// Maps a menu reply to one event. Both an item selection and a key press succeed and
            /// carry the reply data. Cancel is reported as a Cancel key press with UserCancel. The
            /// remaining statuses fail with a matching result.
            /// </summary>
            private void OnMenu(MenuResponse message)
            {
                if (_options.ClearDisplayLinesAfterInput)
                    _device.ClearLineDisplay();

                MsrOperationEventFields eventData = new MsrOperationEventFields {NotificationType = MsrEventNotificationType.OneWay};

                switch (message.Status)
                {
                    case MenuResponse.MenuStatus.ItemSelected:
                        eventData.InputData = new SecuredString(message.Data, _options.SecurityMode);
                        eventData.EventType = MsrEventType.MenuItemSelected;
                        eventData.Result = MsrOperationResult.Success;
                        break;
                    case MenuResponse.MenuStatus.KeyPressed:
                        eventData.InputData = new SecuredString(message.Data, _options.SecurityMode);
                        eventData.EventType = MsrEventType.KeyPressed;
                        eventData.Result = MsrOperationResult.Success;
                        break;
                    case MenuResponse.MenuStatus.Cancel:
                        eventData.Key = MsrDeviceKeys.Cancel;
                        eventData.EventType = MsrEventType.KeyPressed;
                        eventData.Result = MsrOperationResult.UserCancel;
                        break;
                    case MenuResponse.MenuStatus.InvalidForm:
                        eventData.EventType = MsrEventType.OperationFailed;
                        eventData.Result = MsrOperationResult.InvalidForm;
                        eventData.ErrorMessage = "Form not valid";
                        break;
                    case MenuResponse.MenuStatus.InvalidItemList:
                        eventData.EventType = MsrEventType.OperationFailed;
                        eventData.Result = MsrOperationResult.InvalidMenuItemList;
                        eventData.ErrorMessage = "Menu item list not valid";
                        break;
                    case MenuResponse.MenuStatus.InvalidSelectedIndex:
                        eventData.EventType = MsrEventType.OperationFailed;
                        eventData.Result = MsrOperationResult.InvalidSelectedItemIndex;
                        eventData.ErrorMessage = "Selected item index not valid";
                        break;
                    case MenuResponse.MenuStatus.InvalidPrompt:
                        eventData.EventType = MsrEventType.OperationFailed;
                        eventData.Result = MsrOperationResult.InvalidPrompt;
                        eventData.ErrorMessage = "Prompt not valid";
                        break;
                    case MenuResponse.MenuStatus.Declined:
                        eventData.EventType = MsrEventType.OperationFailed;
                        eventData.Result = MsrOperationResult.DeviceBusy;
                        eventData.ErrorMessage = "Device declined to display the menu";
                        break;
                    default:
                        eventData.EventType = MsrEventType.OperationFailed;
                        eventData.Result = MsrOperationResult.UnknownError;
                        // The invariant culture keeps this message the same on every machine.
                        eventData.ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Unknown status {0}", message.Status);
                        break;
                }

                CompleteOperation(eventData);
            }

            /// <summary>
            /// Mirrors the adding step at the start of BeginOperation, under the same security-mode
            /// check, on the same static filter instances.
            /// </summary>
            private void ClearMessageFilters()
            {
                if (_options.SecurityMode != SecurityMode.None)
                {
                    _device.CommManager.RemoveResponseMessageFilter(_numericResponseFilter);
                    _device.CommManager.RemoveResponseMessageFilter(_formEntryResponseFilter);
                    _device.CommManager.RemoveResponseMessageFilter(_termsAndConditionsResponseFilter);
                    _device.CommManager.RemoveResponseMessageFilter(_alphaResponseFilter);
                    _device.CommManager.RemoveResponseMessageFilter(_menuResponseFilter);
                }
            }
        }

        /// <summary>
        /// The members have explicit numbers, so their values stay the same if the members are
        /// reordered.
        /// </summary>
        private enum FormEntryAccountSelectionResults
        {
            Unknown = 0,
            Cancel = 1,
            Debit = 4,
            Credit = 6
        }

        /// <summary>
        /// Takes one untyped argument and returns an untyped result.
        /// </summary>
        private delegate object IoctlFunction(object arg);
    }
}
