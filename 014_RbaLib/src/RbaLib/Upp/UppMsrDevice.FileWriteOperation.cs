/*
 * Drives several device workflows on the payment terminal through one shared pattern: the code
 * sends a serialized request through CommManager, then either moves StateMachine to the state that
 * handles the reply or ends the operation with AbortOperationInDispatch. Reply handlers interpret
 * non-EMV amount confirmation and host authorization results, then fetch signature blocks one by
 * one, feeding each reply back into the request for the next block. Opening user-input, signature
 * and display operations checks disposal and whether nesting is allowed before the new operation
 * becomes the current one. EmvContactlessLogic turns certain contactless host declines into a
 * second attempt, and FileWriteOperation streams a file to the device in blocks while reporting
 * throttled progress.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using MsrLib;
using MsrLib.Events;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using FindFileRequest = RbaLib.Upp.Messages.FindFileRequest;
using RbaLib.Utilities;
using MsrLib.EmvUtilities;
using MsrLib.Enums;
using Messages = RbaLib.Upp.Messages;

namespace RbaLib.Upp
{
	internal partial class UppMsrDevice : MsrDeviceDriverBase
	{
		private static readonly int[] RequiredEmvTags =
		{
			0x5F36,
			ChipTags.CardholderName,
			0x9F0B,
			0x9F07,
			0x9F1E,
			0x4F,
			0x5F30
		};

		/// <summary>
		/// Only a Success exit status counts. Then key '4' or carriage return confirms: DEBIT goes
		/// to requestPinState (RequestPin unless the caller overrides it), and any other payment
		/// type goes straight to authorizePaymentState. Escape (0x1B) and every other key end the
		/// payment as UserCancel, while a failed form exit ends it as DriverError.
		/// </summary>
		private void ProcessNonEmvConfirmAmountResponse(UppTransactionContext transactionContext, Messages.FormEntryResponse formMsg, UppStateId authorizePaymentState, UppStateId requestPinState = UppStateId.RequestPin)
		{
			if (formMsg.Status != Messages.FormEntryResponse.ExitType.Success)
			{
				LogMessage(MsrLogLevel.Error, "Error: Failure on amount confirmation: {0}", formMsg.Status);
				AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError,
					transactionContext.CardData, "Amount confirmation failed"));
				return;
			}

			if (formMsg.KeyId == '4' || formMsg.KeyId == '\r')
			{
				if (transactionContext.PaymentType == UppPaymentType.DEBIT)
				{
					StateMachine.SetStateInDispatch(requestPinState);
					return;
				}

				StateMachine.SetStateInDispatch(authorizePaymentState);
				return;
			}

			if (formMsg.KeyId == 0x1B) //Red X cancel key
			{
				LogMessage(MsrLogLevel.Debug1, "Customer declined the payment amount");
				AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.UserCancel,
					transactionContext.CardData, "Payment canceled"));
				return;
			}

			//Received other keypress for confirm amount form, just cancelling payment
			LogMessage(MsrLogLevel.Debug1, "Unexpected key press received from amount confirmation form, canceling payment: [{0}]", formMsg.KeyId);
			AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.UserCancel,
				transactionContext.CardData, "Payment canceled"));
		}

		/// <summary>
		/// Stores the mapped authorization result on the context before branching, so later states
		/// see it. On success a payment-complete event is raised here only when the signature will
		/// not be captured on the device. When it will be captured, no event is sent from this
		/// method. Any non-success result raises a one-way OperationFailed event carrying the same
		/// card-type value.
		/// </summary>
		private void ProcessNonEmvHostAuthorizationResponse(UppTransactionContext transactionContext, HostResponseData result)
		{
			transactionContext.OperationResult = result.AuthorizationResult.GetOperationResult();
			if (transactionContext.OperationResult == MsrOperationResult.Success)
			{
				bool signatureRequired = IsSignatureRequired(transactionContext);

				transactionContext.CaptureSignatureOnDevice = ShouldCaptureSignatureOnDevice(result, signatureRequired);
				if (!transactionContext.CaptureSignatureOnDevice)
				{
					var payment = OperationEventUtils.BuildSwipePaymentCompleteEvent(
						GetCardTypeValue(transactionContext.PaymentType, transactionContext.CardData.PinData.IsValidPinData(), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags),
						transactionContext.PaymentOptions,
						transactionContext.CashbackAmount,
						transactionContext.FallbackMode,
						transactionContext.CardData,
						signatureRequired: signatureRequired,
						sigCapData: null,
						formFactor: transactionContext.FormFactor);
					OnOperationEvent(payment);
				}
			}
			else
			{
				var opEvent = OperationEventUtils.BuildSwipeEventFields(MsrOperationType.Payment,
					MsrEventType.OperationFailed, MsrEventNotificationType.OneWay, transactionContext.OperationResult,
					GetCardTypeValue(transactionContext.PaymentType, transactionContext.CardData.PinData.IsValidPinData(), transactionContext.CardData.CardSource, transactionContext.CardData.EmvTags), transactionContext.PaymentOptions,
					transactionContext.CashbackAmount, transactionContext.FallbackMode, transactionContext.CardData,
					transactionContext.FormFactor);
				OnOperationEvent(opEvent);
			}
		}

		/// <summary>
		/// After disposal it logs and returns null instead of throwing. Otherwise the new signature
		/// operation replaces the current operation.
		/// </summary>
		public override IMsrSigCapOperation OpenSigCapOperation(SigCapOptions scrd)
		{
			if (_isDisposed)
			{
				LogMessage(MsrLogLevel.Warning, "UppMsrDevice.OpenSigCapOperation() called after disposal");
				return null;
			}

			var sigCap = new UppSigCapOperation(this, StateMachine, scrd);
			SetCurrentOperation(sigCap);
			return sigCap;
		}

		private void OnSignatureCaptureMessage(UppTransactionContext transactionContext, SignatureResponse message, UppStateId nextStateId, UppStateId restartStateId)
		{
			// Enter starts block retrieval, Escape restarts the payment at restartStateId, and
			// every other status or key aborts with a result code that matches the status.
			switch (message.Status)
			{
				case SignatureResponse.SignatureStatus.EnterKeyPressed:
					int blocks = message.BlockCount;
					// A zero count is raised to one so that at least one block is requested. A
					// negative count becomes zero.
					if (blocks == 0)
					{
						LogMessage(MsrLogLevel.Warning, "Warning: Signature response with 0 blocks");
						blocks = 1;
					}
					else if (blocks < 0)
					{
						blocks = 0;
						LogMessage(MsrLogLevel.Error, "Error: Signature block count is less than 0: {0}", blocks);
					}

					// "Approved" is shown only inside a payment flow, meaning when both
					// PaymentOptions and PaymentState are set; a standalone signature capture
					// skips it.
					if (transactionContext.PaymentOptions != null && transactionContext.PaymentState != null)
					{
						DisplayMessage(UppFormPrompts.APPROVED, "Approved");
					}
					transactionContext.SignatureData = new UppSignatureData(blocks);

					// The request for the first block goes out before the state change, so the
					// next state receives the GetVariableResponse for SIGNATURE_BLOCK1.
					CommManager.SendMessage(GetVariableRequest.Serialize(ConfigurationManager.DeviceEncoding, UppVariableId.SIGNATURE_BLOCK1)); //requests the first signature block
					StateMachine.SetStateInDispatch(nextStateId);
					break;
				case SignatureResponse.SignatureStatus.OtherKeyPressed:
					if (message.Data == 0x1B /*Escape*/)
					{
						StateMachine.SetStateInDispatch(restartStateId); //Signature canceled, restarting payment
						break;
					}

					AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Unexpected keypress on signature form: {0}", message.Data));
					break;

				case SignatureResponse.SignatureStatus.InvalidForm:
					AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.InvalidForm, "Invalid form for signature (20.x)"));
					break;
				case SignatureResponse.SignatureStatus.InvalidPrompt:
					AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.InvalidPrompt, "Invalid prompt for signature (20.x)"));
					break;
				case SignatureResponse.SignatureStatus.StateSaveError:
					AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unexpected error received in response to signature message"));
					break;
				default:
					AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Unsupported/undocumented error received in response to signature message"));
					break;
			}
		}

		/// <summary>
		/// Returns false after aborting the operation, so the caller must stop handling the
		/// message. A true result means the block was stored, and either the next block was
		/// requested or the signature is complete.
		/// </summary>
		private bool OnSignatureCaptureBlockMessage(UppSignatureData signatureData, GetVariableResponse message)
		{
			if (message.Status != GetVariableResponse.ResponseStatus.Success)
			{
				LogMessage(MsrLogLevel.Error, "Error retrieving signature block: {0}", message.Status);
				AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Error retrieving signature"));
				return false;
			}

			// Only the ten consecutive variable ids from SIGNATURE_BLOCK1 to SIGNATURE_BLOCK1 + 9
			// are accepted as signature blocks.
			if (message.VariableId < UppVariableId.SIGNATURE_BLOCK1 || message.VariableId > UppVariableId.SIGNATURE_BLOCK1 + 9)
			{
				LogMessage(MsrLogLevel.Error, "Error retrieving signature blocks. Variable ID {0} is not one of the signature block variables", message.VariableId);
				AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DriverError, "Error retrieving signature"));
				return false;
			}

			signatureData.AddBlock(message.Value);
			LogMessage(MsrLogLevel.Debug1, "Received signature block {0} of {1}", signatureData.CurBlock, signatureData.TotalBlocks);

			if (!signatureData.IsComplete)
			{
				// The next id is SIGNATURE_BLOCK1 offset by CurBlock; with CurBlock 2 the request
				// is for SIGNATURE_BLOCK1 + 2. Each reply then re-enters this method until
				// IsComplete holds.
				CommManager.SendMessage(GetVariableRequest.Serialize(ConfigurationManager.DeviceEncoding, (UppVariableId)((int)UppVariableId.SIGNATURE_BLOCK1 + signatureData.CurBlock)));
			}
			else
			{
				LogMessage(MsrLogLevel.Debug1, "Signature data: {0}", signatureData.ToString());
			}

			return true;
		}

		/// <summary>
		/// A null current operation passes through the cast as null, while a user input operation
		/// of another type makes the cast throw.
		/// </summary>
		private UppUserInputOperation CurrentUppUserInputOperation => (UppUserInputOperation)CurrentUserInputOperation;

		/// <summary>
		/// Disposal returns null, but a busy device throws MsrDeviceBusyException, so callers must
		/// handle both outcomes.
		/// </summary>
		public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
		{
			if (_isDisposed)
			{
				LogMessage(MsrLogLevel.Warning, "UppMsrDevice.OpenUserInputOperation() called after disposal");
				return null;
			}

			LogMessage(MsrLogLevel.Debug4, "OpenUserInputOperation() called");

			if (!CanRunInputOperation())
			{
				throw new MsrDeviceBusyException();
			}

			var curOp = CurrentOperation;
			var uio = new UppUserInputOperation(this, options);
			//If there is an MSR operation running, make it the parent of this user input operation so that
			//this operation can cancel the outer operation.
			curOp?.AttachNestedOperation(uio);

			SetCurrentOperation(uio);
			LogMessage(MsrLogLevel.Debug4, "Starting user input operation");
			return uio;
		}

		/// <summary>
		/// Allows at most one UPP user input operation at a time. Beyond that, it allows one when
		/// nothing is running or when the running operation reports CanNest.
		/// </summary>
		private bool CanRunInputOperation()
		{
			if (CurrentUppUserInputOperation != null)
			{
				return false;
			}

			var curOp = CurrentOperation;
			if (curOp == null)
			{
				//ok to start new operation
				return true;
			}

			if (curOp.CanNest)
			{
				//ok to start nested operation
				return true;
			}

			return false;
		}

		private class UppDisplayOperation : MsrDeviceDisplayOperation
		{
			private readonly UppMsrDevice _device;

			public UppDisplayOperation(UppMsrDevice owner, DisplayOptions options) : base(owner, options)
			{
				_device = owner;
			}

			public void KilledByPaymentOperation()
			{
				RequestAbort("Killed by payment operation");
			}

			/// <summary>
			/// Line text is written before the form request is sent. ModifiedTextElements is
			/// updated with the same controls before the form request is sent.
			/// </summary>
			public void BeginOperation()
			{
				if (_options.DisplayLines != null)
				{
					if(!_options.AppendDisplayLines)
					{
						//If we clear the line display, we have to reset the touched variables so they get written
						//when we get to the form display
						_device.ClearLineDisplay();
					}

					if(UseScrollingDisplay(_options))
					{
						_device.DisplayScrollingLines(_options.DisplayLines);
					}
					else
					{
						_device.DisplayLines(_options.DisplayLines);
					}
				}

				var formControls = BuildFormControls(_options);

				_device.ModifiedTextElements.Update(formControls);
				_device.CommManager.SendMessage(FormEntryRequest.Serialize(_device.ConfigurationManager.DeviceEncoding, _options.CustomForm, formControls));
			}

			/// <summary>
			/// The device-side cancel goes out first; then the Aborted failure event is posted, and
			/// finally the state machine returns to Idle.
			/// </summary>
			protected override void AbortOperationCore(string message)
			{
				//Cancel the transaction on the device with a soft reset
				_device.CommManager.SendMessage(SoftResetRequest.Serialize(_device.ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.CancelTransaction));
				var opEvent = new MsrOperationEventFields
				{
					EventType = MsrEventType.OperationFailed,
					Result = MsrOperationResult.Aborted,
					ErrorMessage = message,
					NotificationType = MsrEventNotificationType.OneWay
				};
				PostAsyncEvent(opEvent);
				_device.StateMachine.SetStateInDispatch(UppStateId.Idle);
			}

			/// <summary>
			/// Fails without touching the state machine when no custom form is named. Otherwise
			/// nesting is enabled before RunDisplayOperation starts, and the start predicate
			/// accepts unconditionally.
			/// </summary>
			protected override bool BeginOperationCore()
			{
				if (string.IsNullOrEmpty(_options.CustomForm))
				{
					LogMessage(MsrLogLevel.Error, "Error: No custom form set for display operation");
					return false;
				}

				SetNestingEnabled(true);

				_device.StateMachine.StartOperationInDispatch(UppStateId.RunDisplayOperation, (_) => true);
				return true;
			}

			protected override void UpdateDisplayCore(UpdateDisplayOptions update)
			{
				_device.UpdateFormDisplay(update);
			}

			/// <summary>
			/// An explicit LineDisplayMode wins. When the mode is Unspecified, appending lines
			/// implies scrolling, so AppendDisplayLines true with Unspecified gives scrolling and
			/// false gives plain lines.
			/// </summary>
			private static bool UseScrollingDisplay(FormDisplayOptions opt)
			{
				if(opt.LineDisplayMode != LineDisplayMode.Unspecified)
				{
					return opt.LineDisplayMode == LineDisplayMode.Scrolling;
				}

				return opt.AppendDisplayLines;
			}
		}


		private static class EmvContactlessLogic
		{
			/// <summary>
			/// Returns true only when it has already moved the state machine to a retry path. Only
			/// contactless payments whose result lacks the Approved flag, and whose status is
			/// OnlineDeclineTryContact or OnlineDeclineTryElevateCVM, qualify. Within this class
			/// ScaUpgradeRequested is set only on the online PIN path. The insert and retap paths
			/// leave it unchanged here, relying on ResetForSca for that flag.
			/// </summary>
			public static bool TrySecureCardholderAuthentication(UppMsrDevice device, UppTransactionContext transactionContext, PaymentAuthorizeResponseData responseData)
			{
				if (transactionContext.CardData.CardSource != UppCardSource.EmvContactless ||
					(responseData.HostResponseData.AuthorizationResult & AuthorizationStatus.Approved) != 0)
				{
					//This logic deals with contactless but not approved payments only. Nothing else to do in this case.
					return false;
				}

				var result = responseData.HostResponseData.AuthorizationResult;
				if (result != AuthorizationStatus.OnlineDeclineTryContact && result != AuthorizationStatus.OnlineDeclineTryElevateCVM)
				{
					//This doesn't look like an SCA case
					return false;
				}

				if (transactionContext.ScaUpgradeRequested)
				{
					device.LogMessage(MsrLogLevel.Warning, "SCA already attempted for this transaction, declining");
					return false;
				}

				bool scaStarted;
				switch (result)
				{
					case AuthorizationStatus.OnlineDeclineTryContact:
						{
							scaStarted = ScaOnlineDeclineTryContact(device, transactionContext, responseData);
							break;
						}

					case AuthorizationStatus.OnlineDeclineTryElevateCVM:
						{
							scaStarted = ScaOnlineDeclineTryElevateCVM(device, transactionContext, responseData);
							break;
						}

					default:
						{
							scaStarted = false;
							break;
						}
				}
				return scaStarted;
			}

			/// <summary>
			/// Inserting the chip is preferred over a retap. A retap is tried only for a consumer
			/// device that supports its own cardholder verification, and anything else declines.
			/// </summary>
			private static bool ScaOnlineDeclineTryContact(UppMsrDevice device, UppTransactionContext transactionContext, PaymentAuthorizeResponseData responseData)
			{
				var formFactor = ChipDataHelper.GetFormFactor(new ChipData(transactionContext.CardData.EmvTags), transactionContext.CardBrand, false);
				if (formFactor.SupportsInsert)
				{
					//Restart payment as chip, inform card to re-tap and user to insert and re-tap
					device.LogMessage(MsrLogLevel.Debug4, "Authorization status {0} for cless payment. Falling forward to insert and restarting the payment.", responseData.HostResponseData.AuthorizationResult);
					return ScaFallForwardToInsert(device, transactionContext);
				}

				if (formFactor.IsConsumerDevice && formFactor.SupportsConsumerDeviceCVM)
				{
					//Card supports CDCVM, reset AID to zero dollar limit tap again
					device.LogMessage(MsrLogLevel.Debug4, "Authorization status {0} for cless payment. Attempting retap.", responseData.HostResponseData.AuthorizationResult);
					return ScaRetap(device, transactionContext);
				}

				device.LogMessage(MsrLogLevel.Debug4, "SCA not available due to form factor information");
				return false;
			}

			/// <summary>
			/// Tries the three routes in order: online PIN, then insert, then consumer-device
			/// retap. Only the online PIN route marks the transaction as having used its single
			/// upgrade attempt.
			/// </summary>
			private static bool ScaOnlineDeclineTryElevateCVM(UppMsrDevice device, UppTransactionContext transactionContext, PaymentAuthorizeResponseData responseData)
			{
				if (ScaCanPromptForOnlinePin(device, transactionContext, out var pinKeyIndex))
				{
					//Host is asking for online PIN to be entered
					device.LogMessage(MsrLogLevel.Debug4, "Online PIN requested for contactless payment");
					transactionContext.ScaUpgradeRequested = true; //We're done retrying
					device.PlayAudioCue("PinNumber.Enter", "ENS021.OGG");
					device.OnProgressReport(MsrProgressReportStep.PinEntryPrompt);
					// The request names the key index chosen by ScaCanPromptForOnlinePin and the
					// form PIN.K3Z. The following state waits for the PIN entry reply.
					device.CommManager.SendMessage(PinEntryRequest.Serialize(device.ConfigurationManager.DeviceEncoding,
						PinEntryRequest.KeyType.Default, pinKeyIndex, "31", string.Empty, "PIN.K3Z"));
					device.StateMachine.SetStateInDispatch(UppStateId.WaitForEmvOnlinePinEntryResponse);
					return true;
				}

				var formFactor = ChipDataHelper.GetFormFactor(new ChipData(transactionContext.CardData.EmvTags), transactionContext.CardBrand, false);
				if (formFactor.SupportsInsert)
				{
					//Restart payment as chip, inform card to re-tap and user to insert and re-tap
					device.LogMessage(MsrLogLevel.Debug4, "Authorization status {0} for cless payment. There is no online PIN, so falling forward to insert and restarting the payment.", responseData.HostResponseData.AuthorizationResult);
					return ScaFallForwardToInsert(device, transactionContext);
				}

				if (formFactor.IsConsumerDevice && formFactor.SupportsConsumerDeviceCVM)
				{
					//Card supports CDCVM, reset AID to zero dollar limit tap again
					device.LogMessage(MsrLogLevel.Debug4, "Authorization status {0} for cless payment. Attempting retap.", responseData.HostResponseData.AuthorizationResult);
					return ScaRetap(device, transactionContext);
				}


				device.LogMessage(MsrLogLevel.Debug4, "Authorization status {0} for cless payment. There is no online PIN key, and the card doesn't support insert. Declining.", responseData.HostResponseData.AuthorizationResult);
				return false;
			}

			private static bool ScaFallForwardToInsert(UppMsrDevice device, UppTransactionContext transactionContext)
			{
				// Contactless is disabled on reset, so the restarted card read at
				// PaymentStartCardRead has to use another entry method.
				transactionContext.ResetForSca(disableContactless: true);
				device.StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
				return true;
			}

			/// <summary>
			/// Needs a configured zero CVM limit contactless file, and the file swap must succeed.
			/// Only then is the context reset and marked with RetapRequired and
			/// EmvContactlessConfigSwapped before the card read restarts.
			/// </summary>
			private static bool ScaRetap(UppMsrDevice device, UppTransactionContext transactionContext)
			{
				if (string.IsNullOrEmpty(device.ConfigurationManager.EmvContactlessZeroCvmLimitConfigFile))
				{
					//Can't retap if we don't know what the files are
					device.LogMessage(MsrLogLevel.Error, "The EMV Contactless file for Zero CVM was not set, retap is not possible. Declining");
					return false;
				}

				if (device.ConfigurationManager.ChangeEmvContactlessFile(device.ConfigurationManager.EmvContactlessZeroCvmLimitConfigFile))
				{
					transactionContext.ResetForSca();
					transactionContext.RetapRequired = true;
					transactionContext.EmvContactlessConfigSwapped = true;
					device.StateMachine.SetStateInDispatch(UppStateId.PaymentStartCardRead);
					return true;
				}

				device.LogMessage(MsrLogLevel.Error, "Could not reset EMV Contactless file for Zero CVM, declining");
				return false;
			}

			/// <summary>
			/// pinKeyIndex is always assigned, even when the method returns false. The key must
			/// exist in KeyTable. MasterCard then skips the capability check, while other brands
			/// need the Terminal Capabilities tag with OnlineEncipheredPin set; a missing tag
			/// returns false.
			/// </summary>
			private static bool ScaCanPromptForOnlinePin(UppMsrDevice device, UppTransactionContext transactionContext, out Char pinKeyIndex)
			{
				pinKeyIndex = device.GetPinEncryptionKeyIndex(transactionContext);
				if (!device.ConfigurationManager.KeyTable.ContainsKey(pinKeyIndex))
				{
					//The online pin key is missing, can't encrypt it
					return false;
				}

				if (transactionContext.CardBrand == CardBrand.MasterCard)
				{
					//The 82 is too old to understand the value mastercard gets back in 9F66
					//However, the host response says it should prompt for an online pin
					//Assume it's set to prompt for an online pin
					return true;
				}

				if (transactionContext.CardData.EmvTags.TryGetElement(ChipTags.TerminalCapabilities, out var terminalCapabilitiesTag))
				{
					//Terminal must support OnlineEncipheredPin to do this
					var terminalCapabilities = TerminalCapabilities.Parse(terminalCapabilitiesTag);
					return terminalCapabilities.OnlineEncipheredPin;
				}

				//No terminal capabilities tag
				device.LogMessage(MsrLogLevel.Warning, "Warning: Terminal Capabilities tag (9F33) is missing");
				return false;
			}
		}


		private partial class FileWriteOperation
		{
			private const RbaLib.Upp.Messages.FileWriteRequest.DownloadSpeed DefaultDownloadSpeed = RbaLib.Upp.Messages.FileWriteRequest.DownloadSpeed.Fast;
			/// <summary>
			/// Minimum milliseconds between progress updates, measured against
			/// Environment.TickCount.
			/// </summary>
			private const int UpdateFrameTime = 1000;
			private const RbaLib.Upp.Messages.FileWriteRequest.EncodingFormat DefaultEncodingFormat = RbaLib.Upp.Messages.FileWriteRequest.EncodingFormat.EightBit;

			private const int UploadTimeoutUnpack = 600000; //default timeout for unpacking uploads
			private const int UploadTimeoutNoUnpack = 180000; //default timeout for non-unpacking uploads

			private readonly UppMsrDevice _device;
			private readonly string _fileName;
			private readonly byte[] _fileContents;
			private readonly RbaLib.Upp.Messages.FileWriteRequest.UnpackFlag _unpackFlag;
			private readonly int _timeout;
			private readonly FileWriteOsd _osdForm;
			private readonly IRbaFileWriteEvents _events;
			/// <summary>
			/// Tick of the last progress report. OnDownloadStart seeds it, so the first report
			/// comes at least UpdateFrameTime after the download begins.
			/// </summary>
			private int _lastUpdateTick;

			public FileWriteOperation(UppMsrDevice device, string fileName, byte[] contents, bool unpack, int timeout, bool useDisplay, IRbaFileWriteEvents events)
			{
				_device = device;
				_fileName = fileName;
				_fileContents = contents;
				_unpackFlag = unpack ? RbaLib.Upp.Messages.FileWriteRequest.UnpackFlag.UnpackOnDownload : RbaLib.Upp.Messages.FileWriteRequest.UnpackFlag.StageOnDevice;
				//Consider the maximum timeout between the manual or calculated timeout.
				//Calculated timeouts are safe because we want to give the device enough time to write contents to memory.
				if (unpack)
				{
					// The caller's timeout can only raise the default. For example, a timeout of
					// 30000 with unpack gives 600000, while 900000 stays 900000.
					_timeout = Math.Max(timeout, UploadTimeoutUnpack);
				}
				else
				{
					_timeout = Math.Max(timeout, UploadTimeoutNoUnpack);
				}

				if (useDisplay)
				{
					// When useDisplay is false, _osdForm stays null, and each later display call
					// checks for that.
					_osdForm = CreateOsdForm(_device, _fileName, _fileContents.Length);
				}
				_events = events;
			}
			/// <summary>
			/// Returns 0 on success. Start runs first and the file is sent; finishing is reported
			/// only when sending returned 0, and in unpack mode InstallFile's result then replaces
			/// that 0.
			/// </summary>
			public int SendFile()
			{
				OnDownloadStart();
				var result = SendFileToDevice();
				if (result == 0)
				{
					OnDownloadFinished();
					if (_unpackFlag == RbaLib.Upp.Messages.FileWriteRequest.UnpackFlag.UnpackOnDownload)
					{
						result = InstallFile();
					}
				}

				return result;
			}

			private static FileWriteOsd CreateOsdForm(UppMsrDevice device, string fileName, int fileSize)
			{
				// Chooses the progress form by whether FILEOSD.K3Z is found on the device. A null
				// reply or a not-found result falls back to the message-based form.
				var searchResult = device.CommManager.SendAndReceive<FindFileResponse>(FindFileRequest.Serialize(device.ConfigurationManager.DeviceEncoding, "FILEOSD.K3Z", "HOST", FindFileRequest.HashAlgorithm.None),
					FindFileResponse.Filter, FindFileResponse.Parse, 15000);
				if (searchResult != null && searchResult.Found)
				{
					return new FileWriteOsdFileOsdForm(device, fileName, fileSize);
				}

				return new FileWriteOsdMsgForm(device, fileName, fileSize);
			}

			private void OnDownloadStart()
			{
				_lastUpdateTick = Environment.TickCount;
				try
				{
					_osdForm?.Start();
				}
				// ReSharper disable once EmptyGeneralCatchClause
				catch
				{
					//Ignore any fails while doing UI cleanup
				}
			}

			/// <summary>
			/// A true result means the caller should stop sending. Calls within UpdateFrameTime of
			/// the last report do nothing. The int subtraction of tick counts still gives the right
			/// elapsed time after TickCount wraps. On cancel the tick is not refreshed.
			/// </summary>
			private bool OnDownloadUpdate(int bytesWritten)
			{
				if (Environment.TickCount - _lastUpdateTick < UpdateFrameTime)
				{
					//Don't update too often
					return false;
				}

				UpdateDisplay(bytesWritten);

				if (_events != null)
				{
					var data = new RbaFileWriteStatusEventArgs(bytesWritten, _fileContents.Length);
					// The status event is raised with a null sender. Setting Cancel on the event
					// args is the only way for a listener to stop the transfer.
					_events.FileWriteStatus(null, data);
					if (data.Cancel)
					{
						_device.LogMessage(MsrLogLevel.Information, "File download canceled");
						return true;
					}
				}

				_lastUpdateTick = Environment.TickCount;
				return false;
			}

			private void UpdateDisplay(int bytesWritten)
			{
				if (_osdForm == null)
				{
					return;
				}

				try
				{
					_osdForm.UpdateProgress(bytesWritten);
				}
				// ReSharper disable once EmptyGeneralCatchClause
				catch
				{
					//Ignore any fails while doing UI update
				}
			}

			private void OnDownloadFinished()
			{
				if (_events != null)
				{
					// The final report always shows the full length as written, for example 5000
					// of 5000, even if the last throttled update was skipped.
					var data = new RbaFileWriteStatusEventArgs(_fileContents.Length, _fileContents.Length);
					_events.FileWriteStatus(null, data);
				}

				try
				{
					_osdForm?.Finished();
				}
				// ReSharper disable once EmptyGeneralCatchClause
				catch
				{
					//Ignore UI errors here
				}
			}

			private int SendFileToDevice()
			{
				// An empty file returns -1 without any device traffic, so SendFile skips both the
				// finished report and the install.
				if (_fileContents.Length == 0)
				{
					return -1;
				}

				var time = DateTime.Now;
				var encoder = new UppFileEncoder(_fileContents, DefaultEncodingFormat);
				// With the Fast default the fast sender is used; the Standard path is reached only
				// for other speeds.
				var response = SendEncodedFileToDevice(encoder, DefaultDownloadSpeed);
				if (response.Status == RbaLib.Upp.Messages.FileWriteResponse.FileStatus.Success)
				{
					_device.LogMessage(MsrLogLevel.Information, "Successfully sent file {0} to pinpad in {1:0.###} seconds",
						_fileName, DateTime.Now.Subtract(time).TotalSeconds);
					// A size mismatch is only logged; the result still follows the reported
					// status.
					if (response.FileLength == _fileContents.Length)
					{
						_device.LogMessage(MsrLogLevel.Debug1, "File size reported by device for {0} matches the expected size ({1})",
							_fileName, response.FileLength);
					}
					else
					{
						_device.LogMessage(MsrLogLevel.Error, "Decoded file size on device {0} for {1} does not match the expected size {2} - probable file encoding error",
							response.FileLength, _fileName, _fileContents.Length);
					}
				}
				else
				{
					_device.LogMessage(MsrLogLevel.Error, "Failed to load file {0}", _fileName);
				}

				// After any failure, including a listener's cancel, an abort request is sent. Its
				// outcome is only logged and does not change the returned value.
				if (response.Status != RbaLib.Upp.Messages.FileWriteResponse.FileStatus.Success)
				{
					var abortResult = _device.CommManager.SendAndReceive<RbaLib.Upp.Messages.FileWriteResponse>(RbaLib.Upp.Messages.FileWriteRequest.SerializeAbort(_device.ConfigurationManager.DeviceEncoding),
						RbaLib.Upp.Messages.FileWriteResponse.Filter, RbaLib.Upp.Messages.FileWriteResponse.Parse);
					if (abortResult == null)
					{
						_device.LogMessage(MsrLogLevel.Error, "Call to abort file write request timed out");
					}
					else if (abortResult.Status != RbaLib.Upp.Messages.FileWriteResponse.FileStatus.Success)
					{
						_device.LogMessage(MsrLogLevel.Error, "Call to abort file write request failed: {0}", abortResult.Status);
					}
				}

				// Subtracting 0x30, the character '0', turns a status stored as a digit character
				// into its number, so a status of '0' gives 0, which SendFile treats as success.
				return (int)response.Status - 0x30;
			}

			private RbaLib.Upp.Messages.FileWriteResponse SendEncodedFileToDevice(UppFileEncoder encoder, RbaLib.Upp.Messages.FileWriteRequest.DownloadSpeed downloadSpeed)
			{
				if (downloadSpeed == RbaLib.Upp.Messages.FileWriteRequest.DownloadSpeed.Fast)
				{
					return SendEncodedFileToDeviceFast(encoder);
				}
				return SendEncodedFileToDeviceStandard(encoder);
			}

			private RbaLib.Upp.Messages.FileWriteResponse SendEncodedFileToDeviceStandard(UppFileEncoder encoder)
			{
				var index = 0;
				byte[] buffer = null;
				// Starts as Unknown with length 0, which is what is returned when the encoder has
				// nothing left to send.
				var lastResult = new RbaLib.Upp.Messages.FileWriteResponse(RbaLib.Upp.Messages.FileWriteResponse.FileStatus.Unknown, 0);
				while (encoder.Offset < encoder.Length)
				{
					// The buffer is passed by ref and reassigned, so one buffer can be reused from
					// block to block. index numbers the block, and every block in this path is
					// sent with StageOnDevice and Standard speed whatever _unpackFlag is.
					buffer = RbaLib.Upp.Messages.FileWriteRequest.Serialize(_device.ConfigurationManager.DeviceEncoding, _fileName, encoder, ref buffer, index, RbaLib.Upp.Messages.FileWriteRequest.UnpackFlag.StageOnDevice, RbaLib.Upp.Messages.FileWriteRequest.DownloadSpeed.Standard);

					// Each block waits up to _timeout for its reply, and NoTrace is passed for
					// every block message.
					lastResult = _device.CommManager.SendAndReceive<RbaLib.Upp.Messages.FileWriteResponse>(buffer, RbaLib.Upp.Messages.FileWriteResponse.Filter, RbaLib.Upp.Messages.FileWriteResponse.Parse, _timeout, SendMessageOptions.NoTrace);
					if (lastResult.Status != RbaLib.Upp.Messages.FileWriteResponse.FileStatus.Success)
					{
						_device.LogMessage(MsrLogLevel.Warning, "Failed to write block {0} with status: {1}", index, lastResult.Status);
						return lastResult;
					}

					// Progress is checked only after a block succeeds. A cancel is reported as
					// AbortCurrentFile, which makes SendFileToDevice send the abort request.
					if (OnDownloadUpdate(encoder.Offset))
					{
						return new RbaLib.Upp.Messages.FileWriteResponse(RbaLib.Upp.Messages.FileWriteResponse.FileStatus.AbortCurrentFile, 0);
					}

					index++;
				}

				// The final result is the reply to the last block written.
				_device.LogMessage(MsrLogLevel.Debug1, "Wrote {0}: {1} blocks", _fileName, index);
				return lastResult;
			}
		}
	}
}
