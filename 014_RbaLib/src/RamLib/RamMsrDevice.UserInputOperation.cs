/*
 * Runs one cardholder input request on the PIN pad, such as a key press, a typed number or amount,
 * a menu pick or a DCC choose/confirm screen, and reports the answer as an asynchronous operation
 * event. Initialize turns the caller's UserInputOptions into an optional display command and one
 * input command; ConfigureFormOptions runs first because it may load a form file and rewrite the
 * options' mode, form name and display lines. BeginOperationCore sends those commands under the
 * owner's dispatch lock and chooses one of the response handlers. The handlers turn the device
 * reply into key, input, cancel or failure events. AbortOperationCore stores the abort message
 * that the handlers later report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using MsrLib;
using MsrLib.Logging;
using RbaLib;
using RbaLib.Ram;
using RbaLib.RamMsrDevice.Command;
using RbaLib.RamMsrDevice.Command.Ecr;
using RbaLib.RamMsrDevice.Command.UI;
using LorroTra;

namespace RamLib
{
	internal partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
	{
		private partial class RamUserInputOperation : MsrDeviceDriverBase.MsrDeviceUserInputOperationBase
		{
			private readonly RamMsrDevice _owner;
			private readonly UserInputOptions _options;
			private readonly string _defaultLanguage;
			/// <summary>
			/// Caches form file lines by the exact name requested, language prefix included, using
			/// the default case-sensitive comparer, while the file read upper-cases the name.
			/// Callers may get the cached array itself back, so it must not be changed in place.
			/// </summary>
			private readonly Dictionary<string, string[]> _formCache = new Dictionary<string, string[]>();
			/// <summary>
			/// Left at None when the custom form name matches no case in ConfigureFormOptions.
			/// BuildUserInputCommand then falls back to a single-key request.
			/// </summary>
			private RamMsrDevice.RamFormTypes _ramFormType;
			/// <summary>
			/// Stays null unless Initialize decides that text must be shown before the input is
			/// read.
			/// </summary>
			private IRamCommand _displayCommand;
			private IRamCommand _userInputCommand;
			/// <summary>
			/// Set by AbortOperationCore before the cancel command is sent, and reported when a
			/// canceled status comes back. It is null if the device cancels without an abort call.
			/// </summary>
			private string _abortMessage;

			/// <summary>
			/// Builds no commands. Initialize must be called before the operation begins, or
			/// BeginOperationCore fails with "No input command specified".
			/// </summary>
			public RamUserInputOperation(RamMsrDevice owner, UserInputOptions options, string defaultLanguage)
				: base(owner, options)
			{
				this._owner = owner;
				this._options = options;
				this._defaultLanguage = defaultLanguage;
			}

			/// <summary>
			/// Builds the commands before the operation begins: the form options, the lines shown
			/// ahead of a single-key input, and the input command itself.
			/// </summary>
			public void Initialize()
			{
				// Must run first, because it can change Mode, DisplayLines and _ramFormType, and
				// the two checks below read all three.
				this.ConfigureFormOptions();
				if ((this._options.Mode == UserInputMode.SingleKey || this._ramFormType == RamMsrDevice.RamFormTypes.SplitInputAndDisplayCommands)
					&& this._options.DisplayLines != null && this._options.DisplayLines.Length > 0)
				{
					// The display lines are joined with "\n" into one formatted-text command. An
					// empty or null line array means no display command is built.
					this._displayCommand = StandardRamCommands.DisplayFormattedText(this._owner.CompatibilityMode.CanDisplayEcrPrompts, string.Join("\n", this._options.DisplayLines));
				}
				this._userInputCommand = this.BuildUserInputCommand();
			}

			private void ConfigureFormOptions()
			{
				if (this._options.CustomForm == null)
				{
					return;
				}
				// Names ending in .txt or .ECR (in any case) are form files on the device. Any
				// other name is matched straight against the switch below.
				if (this._options.CustomForm.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || this._options.CustomForm.EndsWith(".ECR", StringComparison.OrdinalIgnoreCase))
				{
					// The language-prefixed file is tried first. For example, form "menu.txt" with
					// language "X" tries "Xmenu.txt" and then "menu.txt". The first miss is logged
					// at Verbose level because the fallback is expected, and the second at
					// Warning.
					string customForm = this._owner.GetCurrentCardholderLanguage() + this._options.CustomForm;
					string[] form = this.GetForm(customForm, MsrLogLevel.Verbose);
					if (form == null || form.Length == 0)
					{
						customForm = this._options.CustomForm;
						form = this.GetForm(customForm, MsrLogLevel.Warning);
						if (form == null || form.Length == 0)
						{
							throw new MsrFailureException(string.Format("Unable to read form '{0}' and no default data exists", this._options.CustomForm));
						}
					}
					// A first line that begins with "<" once any "<ESC>" is removed, and ends with
					// ">", names the form type. For example "<MenuSelection>" gives form
					// "MenuSelection", and the remaining lines become the display lines.
					if (form[0].Replace("<ESC>", "").StartsWith("<") && form[0].EndsWith(">"))
					{
						List<string> displayLines = new List<string>(form.Length - 1);
						for (int i = 1; i < form.Length; i++)
						{
							displayLines.Add(form[i]);
						}
						this._options.DisplayLines = displayLines.ToArray();
						this._options.CustomForm = form[0].TrimStart(new char[]
						{
							'<'
						}).TrimEnd(new char[]
						{
							'>'
						});
						// These assignments change the caller's options object itself, not a copy.
						this._options.Mode = UserInputMode.CustomForm;
					}
					else
					{
						// A form file with no type line is treated as plain text. It is shown by a
						// separate display command and followed by a single key read.
						this._options.CustomForm = "SplitInputAndDisplayCommands";
						this._options.DisplayLines = form;
						this._options.Mode = UserInputMode.SingleKey;
					}
				}
				switch (this._options.CustomForm)
				{
				case "SplitInputAndDisplayCommands":
					this._ramFormType = RamMsrDevice.RamFormTypes.SplitInputAndDisplayCommands;
					return;
				case "MenuSelection":
					this._ramFormType = RamMsrDevice.RamFormTypes.MenuSelection;
					return;
				case "MenuSelectionEnhanced":
					// Both "Enhanced" forms need ECR prompt support in the compatibility mode, and
					// they throw before _ramFormType is set if it is missing.
					if (!this._owner.CompatibilityMode.CanDisplayEcrPrompts)
					{
						throw new MsrFailureException(string.Format("ECR form {0} not compatible with this version of RAM.", this._options.CustomForm));
					}
					this._ramFormType = RamMsrDevice.RamFormTypes.MenuSelectionEnhanced;
					return;
				case "PromptForKeypress":
					this._ramFormType = RamMsrDevice.RamFormTypes.PromptForKeypress;
					return;
				case "PromptForKeypressEnhanced":
					if (!this._owner.CompatibilityMode.CanDisplayEcrPrompts)
					{
						throw new MsrFailureException(string.Format("ECR form {0} not compatible with this version of RAM.", this._options.CustomForm));
					}
					this._ramFormType = RamMsrDevice.RamFormTypes.PromptForKeypressEnhanced;
					return;
				case "DccChoose":
					this._ramFormType = RamMsrDevice.RamFormTypes.DccChoose;
					return;
				case "DccChooseV2":
					this._ramFormType = RamMsrDevice.RamFormTypes.DccChooseV2;
					return;
				case "DccConfirm":
					this._ramFormType = RamMsrDevice.RamFormTypes.DccConfirm;
					return;
				}
			}

			private IRamCommand BuildUserInputCommand()
			{
				if (this._options == null)
				{
					throw new ArgumentNullException("_options");
				}
				if (this._options.Mode == UserInputMode.Unspecified)
				{
					throw new ArgumentException("Mode is not set", "UserInputOptions.Mode");
				}
				// SingleKey and CustomForm with an unmatched form type both build the same single
				// key request. Numeric mode picks the monetary or the plain numeric keypad request
				// by format. Any other mode throws.
				switch (this._options.Mode)
				{
				case UserInputMode.SingleKey:
					return this.BuildSingleKeyRequest();
				case UserInputMode.CustomForm:
					switch (this._ramFormType)
					{
					case RamMsrDevice.RamFormTypes.PromptForKeypress:
						return StandardRamCommands.ReadKeypress(!this._owner.CompatibilityMode.CanSendNonNumericTextPrompts, this._options.DisplayLines, default(ushort?), this._owner.GetCurrentCardholderLanguage(), this._defaultLanguage, (IDictionary<string, string>)this._options.CustomFormParameters, this._owner);
					case RamMsrDevice.RamFormTypes.MenuSelection:
						return StandardRamCommands.MenuSelectionCommand.GetMenuSelectionCommand(this._options.CustomPrompt, this._options.DisplayLines, this._owner.GetCurrentCardholderLanguage(), this._defaultLanguage, (IDictionary<string, string>)this._options.CustomFormParameters, this._owner);
					case RamMsrDevice.RamFormTypes.MenuSelectionEnhanced:
						return ConfirmationPromptEcrScreen.BuildConfirmationPromptEcrScreen(this._options.CustomPrompt, this._options.DisplayLines, this._owner.GetCurrentCardholderLanguage(), this._defaultLanguage, (IDictionary<string, string>)this._options.CustomFormParameters, default(ushort?), this._owner, Array.Empty<Button>());
					case RamMsrDevice.RamFormTypes.PromptForKeypressEnhanced:
						return ConfirmationPromptEcrScreen.BuildConfirmationPromptEcrScreen(this._options.CustomPrompt, this._options.DisplayLines, this._owner.GetCurrentCardholderLanguage(), this._defaultLanguage, (IDictionary<string, string>)this._options.CustomFormParameters, default(ushort?), this._owner, Array.Empty<Button>());
					case RamMsrDevice.RamFormTypes.DccChoose:
						return this.BuildDccChoiceForm(this._owner.GetCurrentCardholderLanguage(), UIScreen.DccScreenType.DCCFirstPinpadDCCSelection);
					case RamMsrDevice.RamFormTypes.DccChooseV2:
						return this.BuildDccChoiceForm(this._owner.GetCurrentCardholderLanguage(), UIScreen.DccScreenType.DCCFirstPinpadDCCSelectionV2);
					case RamMsrDevice.RamFormTypes.DccConfirm:
						return this.BuildDccConfirmForm(this._owner.GetCurrentCardholderLanguage());
					default:
						return this.BuildSingleKeyRequest();
					}
				case UserInputMode.Numeric:
					if (this._options.Format == UserInputFormat.Currency)
					{
						return this.BuildMultiKeyMonetaryRequest(this._options);
					}
					return this.BuildMultiKeyNumericRequest(this._options);
				default:
					throw new NotSupportedException("Unsupported mode: " + this._options.Mode.ToString());
				}
			}

			private DccConfirmation BuildDccChoiceForm(string language, UIScreen.DccScreenType screenType)
			{
				// Every key except PaymentMode is read with the indexer, so a missing key is never
				// given a default value. Amounts are parsed with the invariant culture, so "." is
				// the decimal separator.
				IDictionary<string, string> customFormParameters = (IDictionary<string, string>)this._options.CustomFormParameters;
				string sourceCurrencyCode = customFormParameters["FromNumericIsoCode"];
				decimal sourceAmount = decimal.Parse(customFormParameters["FromTotalAmount"], CultureInfo.InvariantCulture);
				string targetCurrencyCode = customFormParameters["ToNumericIsoCode"];
				decimal targetAmount = decimal.Parse(customFormParameters["ToTotalAmount"], CultureInfo.InvariantCulture);
				decimal denominator = decimal.Parse(customFormParameters["Denominator"], CultureInfo.InvariantCulture);
				decimal margin = decimal.Parse(customFormParameters["Margin"], CultureInfo.InvariantCulture);
				string paymentMode = customFormParameters.ContainsKey("PaymentMode") ? customFormParameters["PaymentMode"] : string.Empty;
				// PaymentMode is compared case-insensitively. "Refund" or "REFUND" gives the
				// refund title, and a missing or other value gives the sale title.
				Title title = paymentMode.ToLower().Equals("refund") ? Title.Refund : Title.Sale;
				DccMarkupType markupDisplayType = this.GetMarkupDisplayType(customFormParameters);
				// Each amount is sent with the number of decimals it was written with. For
				// example, "12.50" parses to 12.50m and gives exponent 2.
				return DccConfirmation.GetChoiceScreen(title, language, targetAmount, targetCurrencyCode, this.GetExponent(targetAmount), sourceAmount, sourceCurrencyCode, this.GetExponent(sourceAmount), true, denominator, this.GetExponent(denominator), true, margin, this.GetExponent(margin), markupDisplayType, screenType, this._owner.CompatibilityMode);
			}

			private DccConfirmation BuildDccConfirmForm(string language)
			{
				IDictionary<string, string> customFormParameters = (IDictionary<string, string>)this._options.CustomFormParameters;
				string targetCurrencyCode = customFormParameters["ToNumericIsoCode"];
				decimal targetAmount = decimal.Parse(customFormParameters["ToTotalAmount"], CultureInfo.InvariantCulture);
				decimal denominator = decimal.Parse(customFormParameters["Denominator"], CultureInfo.InvariantCulture);
				decimal margin = decimal.Parse(customFormParameters["Margin"], CultureInfo.InvariantCulture);
				string paymentMode = customFormParameters.ContainsKey("PaymentMode") ? customFormParameters["PaymentMode"] : string.Empty;
				Title operationType = paymentMode.ToLower().Equals("refund") ? Title.Refund : Title.Sale;
				DccMarkupType markupDisplayType = this.GetMarkupDisplayType(customFormParameters);
				return DccConfirmation.GetConfirmScreen(operationType, language, targetAmount, targetCurrencyCode, this.GetExponent(targetAmount), true, denominator, this.GetExponent(denominator), true, margin, this.GetExponent(margin), markupDisplayType, this._owner.CompatibilityMode);
			}

			/// <summary>
			/// Counts the digits after the point in the invariant text. Decimal keeps trailing
			/// zeros: 12.50m gives "12.50", with the point at index 2 and length 5, so 5-2-1=2.
			/// Whole numbers such as 100 have no point and give 0.
			/// </summary>
			public ushort GetExponent(decimal dNumber)
			{
				string invariantText = dNumber.ToString(CultureInfo.InvariantCulture);
				int pointIndex = invariantText.IndexOf(".");
				if (pointIndex > 0)
				{
					return (ushort)(invariantText.Length - pointIndex - 1);
				}
				return 0;
			}

			/// <summary>
			/// The markup type is used only when the parameter exists and the compatibility mode
			/// supports it, and Unsupported is returned otherwise. Text that does not parse as a
			/// ushort, such as "abc", gives Markup. Any parsed number is cast unchecked, even one
			/// the enum does not define.
			/// </summary>
			public DccMarkupType GetMarkupDisplayType(IDictionary<string, string> formParams)
			{
				ushort type = 0;
				if (formParams.ContainsKey("MarkupType") && this._owner.CompatibilityMode.SupportsMarkupType)
				{
					if (!ushort.TryParse(formParams["MarkupType"], out type))
					{
						return DccMarkupType.Markup;
					}
					return (DccMarkupType)type;
				}
				else
				{
					return DccMarkupType.Unsupported;
				}
			}

			private IRamCommand BuildSingleKeyRequest()
			{
				// The timeout is packed as the RamUtil high byte followed by the low byte, forming
				// the two-byte value of a keypad read of kind 0.
				ushort timeout = this._owner.InfiniteTimeout;
				byte[] valueBytes = new byte[]
				{
					RamUtil.GetHighByte(timeout),
					RamUtil.GetLowByte(timeout)
				};
				return new StandardRamCommands.ReadKeypadCommand(0, valueBytes);
			}

			private IRamCommand BuildMultiKeyNumericRequest(UserInputOptions options)
			{
				// Kind 1 is used for plain numeric entry. The monetary request below uses kind 2
				// with the same prompt bytes.
				return new StandardRamCommands.ReadKeypadCommand(1, this.BuildPromptsForReadKeypadCommand(options));
			}

			private IRamCommand BuildMultiKeyMonetaryRequest(UserInputOptions options)
			{
				return new StandardRamCommands.ReadKeypadCommand(2, this.BuildPromptsForReadKeypadCommand(options));
			}

			private byte[] BuildPromptsForReadKeypadCommand(UserInputOptions options)
			{
				// Backticks around the prompt are removed before the prompt text is parsed for the
				// cardholder and default languages.
				options.CustomPrompt = options.CustomPrompt.Trim(new char[]
				{
					'`'
				});
				options.CustomPrompt = RamForm.ParsePrompt(options.CustomPrompt, this._owner.GetCurrentCardholderLanguage(), this._defaultLanguage, this._owner);
				if (options.Prompt == UserInputPrompt.Custom && !string.IsNullOrEmpty(options.CustomPrompt))
				{
					for (int i = options.CustomPrompt.IndexOf("<ESC>"); i >= 0; i = options.CustomPrompt.IndexOf("<ESC>"))
					{
						string value = char.ConvertFromUtf32(Convert.ToInt32(options.CustomPrompt.Substring(i + "<ESC>".Length, 2), 16));
						options.CustomPrompt = options.CustomPrompt.Substring(0, i) + "\u001b" + value + options.CustomPrompt.Substring(i + "<ESC>".Length + 2);
					}
					// A custom prompt replaces all display lines with one line. With any other
					// prompt type, the existing DisplayLines are used unchanged.
					options.DisplayLines = new string[]
					{
						options.CustomPrompt
					};
				}
				// The display lines are passed twice, and the count passed is one more than the
				// number of lines. For example, one custom prompt line gives 2.
				return StandardRamCommands.BuildPromptsForReadKeypadCommand(options.DisplayLines, options.DisplayLines, options.DisplayLines.Length + 1, this._owner.InfiniteTimeout);
			}

			private string[] GetForm(string formName, MsrLogLevel level)
			{
				if (this._formCache.ContainsKey(formName))
				{
					return this._formCache[formName];
				}
				byte[] formBytes = this._owner.ReadFile(HOST_FOLDER + formName.ToUpperInvariant(), level);
				// A missing file is not cached, so a later call tries the device again.
				if (formBytes == null)
				{
					return null;
				}
				// The bytes are decoded as UTF-8 and split on any standard line ending. The final
				// line has no trailing empty entry.
				StringReader stringReader = new StringReader(Encoding.UTF8.GetString(formBytes));
				List<string> formLines = new List<string>();
				string line;
				while ((line = stringReader.ReadLine()) != null)
				{
					formLines.Add(line);
				}
				this._formCache.Add(formName, formLines.ToArray());
				return formLines.ToArray();
			}

			protected override bool BeginOperationCore()
			{
				// The dispatch lock keeps other device traffic from interleaving with the clear,
				// display and input commands below. Disposing it releases the lock on every return
				// path.
				using (EventQueue.Lock @lock = this._owner.SeizeDispatchThread())
				{
					if (!@lock.IsLockAcquired)
					{
						this.LogMessage(MsrLogLevel.Error, "RamUserInputOperation: Device is busy?!");
						this.FailOperation(MsrOperationResult.DeviceBusy, true, "Driver error, device busy");
						// Returns true here because the busy failure has already been reported
						// through FailOperation.
						return true;
					}
					// Marks the owner's screen as changed by this operation.
					this._owner._redisplayRequired = true;
					if (this._displayCommand != null)
					{
						// The reply of each ClearDisplay call is not checked. Only a failed
						// display command stops the operation here.
						this._owner.SendMessageWaitReply(StandardRamCommands.ClearDisplay());
						if (!this._owner.SendMessageWaitReply(this._displayCommand).IsSuccess)
						{
							this.LogMessage(MsrLogLevel.Error, "RamUserInputOperation:Display command failed");
							return false;
						}
					}
					// The display is cleared again before the input command is sent, whether or
					// not a display command ran.
					this._owner.SendMessageWaitReply(StandardRamCommands.ClearDisplay());
					if (this._userInputCommand == null)
					{
						this.LogMessage(MsrLogLevel.Error, "RamUserInputOperation:No input command specified");
						this.FailOperation(MsrOperationResult.DeviceError, true, "No input command specified");
						return false;
					}
					bool sent;
					// Keypress, single-key and split forms, plus any other custom form such as the
					// DCC screens, share the single-key handler. Menus get the hex-formatting
					// handler, enhanced menus get their own handler, and numeric or currency entry
					// falls to the UTF-8 text handler.
					if (this._ramFormType == RamMsrDevice.RamFormTypes.PromptForKeypress || this._options.Mode == UserInputMode.SingleKey)
					{
						sent = this._owner.SendAsyncSimpleCommand(this._userInputCommand, new ResponseHandler(this.HandleSingleKeyInputResponse));
					}
					else if (this._ramFormType == RamMsrDevice.RamFormTypes.PromptForKeypressEnhanced)
					{
						sent = this._owner.SendAsyncSimpleCommand(this._userInputCommand, new ResponseHandler(this.HandleSingleKeyInputResponse));
					}
					else if (this._ramFormType == RamMsrDevice.RamFormTypes.MenuSelection)
					{
						sent = this._owner.SendAsyncSimpleCommand(this._userInputCommand, new ResponseHandler(this.HandleMenuInputResponse));
					}
					else if (this._ramFormType == RamMsrDevice.RamFormTypes.MenuSelectionEnhanced)
					{
						sent = this._owner.SendAsyncSimpleCommand(this._userInputCommand, new ResponseHandler(this.HandleEnhancedMenuInputResponse));
					}
					else if (this._ramFormType == RamMsrDevice.RamFormTypes.SplitInputAndDisplayCommands || this._options.Mode == UserInputMode.CustomForm)
					{
						sent = this._owner.SendAsyncSimpleCommand(this._userInputCommand, new ResponseHandler(this.HandleSingleKeyInputResponse));
					}
					else
					{
						sent = this._owner.SendAsyncSimpleCommand(this._userInputCommand, new ResponseHandler(this.HandleOtherInputResponse));
					}
					if (sent)
					{
						return true;
					}
					// A failed send returns false without calling FailOperation, unlike the
					// earlier failure paths.
					this.LogMessage(MsrLogLevel.Error, "RamUserInputOperation:Read single key command failed");
					return false;
				}
			}

			/// <summary>
			/// Every path returns true. A null payload, wrong length or unknown code ends the
			/// operation as failed, and a canceled status reports the stored abort message.
			/// </summary>
			private bool HandleSingleKeyInputResponse(IRamResponse resp)
			{
				if (resp.Data == null)
				{
					this.LogMessage(MsrLogLevel.Error, "RamUserInputOperation:UserInputKeyResponse Data is null");
					this.FailOperation(MsrOperationResult.DeviceError, true, "Invalid response from device");
					return true;
				}
				if (resp.ResponseCode == RAM_STATUS_CANCELED)
				{
					this.FailOperation(MsrOperationResult.Aborted, true, this._abortMessage);
					return true;
				}
				if (resp.Data.Length != 1)
				{
					// A multi-byte reply with code 65535 is reported as a user cancel rather than
					// a device error.
					if (resp.ResponseCode == 65535)
					{
						return this.HandleCancelResponse();
					}
					this.LogMessage(MsrLogLevel.Error, string.Format("RamUserInputOperation:UserInputKeyResponse Data is {0} bytes", resp.Data.Length));
					this.FailOperation(MsrOperationResult.DeviceError, true, "Invalid response from device");
					return true;
				}
				else
				{
					// On both DCC choose forms, byte 49 is reported as the Clear key and byte 50
					// as the Enter key. All other bytes go through the normal key mapping.
					if ((this._ramFormType == RamMsrDevice.RamFormTypes.DccChooseV2 || this._ramFormType == RamMsrDevice.RamFormTypes.DccChoose) && resp.Data[0] == 49)
					{
						this.LogMessage(MsrLogLevel.Information, string.Format("RamUserInputOperation:UserInputKeyResponse({0}) remapped to {1} for DCC Forms.", resp.Data[0], RamMsrDevice.RamInputType.CorrectKey));
						return this.HandleKeyResponse(RamMsrDevice.RamInputType.CorrectKey);
					}
					if ((this._ramFormType == RamMsrDevice.RamFormTypes.DccChooseV2 || this._ramFormType == RamMsrDevice.RamFormTypes.DccChoose) && resp.Data[0] == 50)
					{
						this.LogMessage(MsrLogLevel.Information, string.Format("RamUserInputOperation:UserInputKeyResponse({0}) remapped to {1} for DCC Forms.", resp.Data[0], RamMsrDevice.RamInputType.EnterKey));
						return this.HandleKeyResponse(RamMsrDevice.RamInputType.EnterKey);
					}
					return this.HandleKeyResponse((RamMsrDevice.RamInputType)resp.Data[0]);
				}
			}

			private bool HandleOtherInputResponse(IRamResponse resp)
			{
				return this.HandleGenericInputResponse(resp, new Func<byte[], string>(Encoding.UTF8.GetString));
			}

			private bool HandleMenuInputResponse(IRamResponse resp)
			{
				// The menu choice is reported as hyphen-separated hex byte pairs. For example,
				// bytes {0x01, 0x0A} give "01-0A".
				return this.HandleGenericInputResponse(resp, new Func<byte[], string>(BitConverter.ToString));
			}

			private bool HandleEnhancedMenuInputResponse(IRamResponse resp)
			{
				if (resp.Data == null)
				{
					this.LogMessage(MsrLogLevel.Error, "RamUserInputOperation:UserInputKeyResponse Data is null");
					this.FailOperation(MsrOperationResult.DeviceError, true, "Invalid response from device");
					return true;
				}
				// Codes 65535 and 36362 on an unsuccessful reply count as a user cancel, and any
				// other failure is a device error. The canceled-status check below is reached only
				// on a successful reply.
				if (!resp.IsSuccess)
				{
					if (resp.ResponseCode == 65535 || resp.ResponseCode == 36362)
					{
						return this.HandleCancelResponse();
					}
					this.LogMessage(MsrLogLevel.Error, string.Format("RamUserInputOperation:GenericInputResponse is: Code: {0} Description: {1}", resp.ResponseCode, resp.ResponseDescription));
					this.FailOperation(MsrOperationResult.DeviceError, true, "Invalid response from device");
					return true;
				}
				else
				{
					if (resp.ResponseCode == RAM_STATUS_CANCELED)
					{
						this.FailOperation(MsrOperationResult.Aborted, true, this._abortMessage);
						return true;
					}
					// A first byte of 13 (the EnterKey value) means an item was chosen. Its
					// zero-based index in the second byte is reported one-based as two hex digits:
					// index 0 gives "01" and index 9 gives "0A". Index 255 wraps to "00" through
					// the byte cast. Any other first byte counts as a cancel.
					if (resp.Data[0] == 13)
					{
						return this.HandleInputResponse(BitConverter.ToString(new byte[]
						{
							(byte)(resp.Data[1] + 1)
						}));
					}
					return this.HandleCancelResponse();
				}
			}

			/// <summary>
			/// Shared by the menu and numeric handlers. The formatter decides how the raw reply
			/// bytes become the reported input text.
			/// </summary>
			private bool HandleGenericInputResponse(IRamResponse resp, Func<byte[], string> responseDataFormatter)
			{
				if (resp.Data == null)
				{
					this.LogMessage(MsrLogLevel.Error, "RamUserInputOperation:UserInputKeyResponse Data is null");
					this.FailOperation(MsrOperationResult.DeviceError, true, "Invalid response from device");
					return true;
				}
				if (!resp.IsSuccess)
				{
					if (resp.ResponseCode == 65535 || resp.ResponseCode == 36362)
					{
						return this.HandleCancelResponse();
					}
					this.LogMessage(MsrLogLevel.Error, string.Format("RamUserInputOperation:GenericInputResponse is: Code: {0} Description: {1}", resp.ResponseCode, resp.ResponseDescription));
					this.FailOperation(MsrOperationResult.DeviceError, true, "Invalid response from device");
					return true;
				}
				else
				{
					if (resp.ResponseCode == RAM_STATUS_CANCELED)
					{
						this.FailOperation(MsrOperationResult.Aborted, true, this._abortMessage);
						return true;
					}
					return this.HandleInputResponse(responseDataFormatter(resp.Data));
				}
			}

			private bool HandleInputResponse(string inputData)
			{
				MsrOperationEventFields operationEventFields = new MsrOperationEventFields();
				operationEventFields.OperationType = base.OperationType;
				operationEventFields.NotificationType = MsrEventNotificationType.OneWay;
				operationEventFields.OperationComplete = true;
				operationEventFields.EventType = MsrEventType.UserInput;
				// The input is wrapped with SecurityMode.None, so it is posted without protection
				// as a one-way event that completes the operation.
				operationEventFields.InputData = new SecuredString(inputData, SecurityMode.None);
				operationEventFields.Result = MsrOperationResult.Success;
				base.PostAsyncEvent(operationEventFields);
				return true;
			}

			private bool HandleCancelResponse()
			{
				MsrOperationEventFields operationEventFields = new MsrOperationEventFields();
				operationEventFields.OperationType = base.OperationType;
				operationEventFields.NotificationType = MsrEventNotificationType.OneWay;
				operationEventFields.OperationComplete = true;
				operationEventFields.EventType = MsrEventType.UserInput;
				// A cancel is posted as a completed UserInput event with no input data, which is
				// distinct from the Aborted result used after AbortOperationCore.
				operationEventFields.Result = MsrOperationResult.UserCancel;
				base.PostAsyncEvent(operationEventFields);
				return true;
			}

			private bool HandleKeyResponse(RamMsrDevice.RamInputType type)
			{
				MsrOperationEventFields operationEventFields = new MsrOperationEventFields();
				operationEventFields.OperationType = base.OperationType;
				operationEventFields.NotificationType = MsrEventNotificationType.OneWay;
				operationEventFields.OperationComplete = true;
				operationEventFields.EventType = MsrEventType.KeyPressed;
				operationEventFields.Result = MsrOperationResult.Success;
				switch (type)
				{
				// Cancel, dot and M keys are all reported as Cancel. The correction key is
				// reported as Clear.
				case RamMsrDevice.RamInputType.CancelKey:
				case RamMsrDevice.RamInputType.DotKey:
				case RamMsrDevice.RamInputType.MKey:
					operationEventFields.Key = MsrDeviceKeys.Cancel;
					break;
				case RamMsrDevice.RamInputType.CorrectKey:
					operationEventFields.Key = MsrDeviceKeys.Clear;
					break;
				case RamMsrDevice.RamInputType.EnterKey:
					operationEventFields.Key = MsrDeviceKeys.Enter;
					break;
				case RamMsrDevice.RamInputType.F1Key:
					operationEventFields.Key = MsrDeviceKeys.F1;
					break;
				case RamMsrDevice.RamInputType.F2Key:
					operationEventFields.Key = MsrDeviceKeys.F2;
					break;
				case RamMsrDevice.RamInputType.F3Key:
					operationEventFields.Key = MsrDeviceKeys.F3;
					break;
				case RamMsrDevice.RamInputType.F4Key:
					operationEventFields.Key = MsrDeviceKeys.F4;
					break;
				// A timeout code and any unmapped byte end the operation as failed instead of
				// reporting a key. For an unmapped byte, the error message is the enum name, or
				// the number itself for an undefined value, so byte 5 gives "5".
				case RamMsrDevice.RamInputType.Timeout:
					operationEventFields.EventType = MsrEventType.OperationFailed;
					operationEventFields.Result = MsrOperationResult.UserTimeout;
					break;
				default:
					operationEventFields.EventType = MsrEventType.OperationFailed;
					operationEventFields.Result = MsrOperationResult.UnknownError;
					operationEventFields.ErrorMessage = type.ToString();
					break;
				}
				base.PostAsyncEvent(operationEventFields);
				return true;
			}

			protected override void AbortOperationCore(string message)
			{
				// The message is stored before the cancel is sent, so a handler that sees the
				// canceled status can report it.
				this._abortMessage = message;
				this._owner.SendCancelCommand();
			}
		}

		private enum OperationAbortMode
		{
			AbortImmediately,
			StopEmv,
			AbandonAllHope,
			SendCancelCommand,
			NoAbort
		}

		/// <summary>
		/// These are the byte codes compared with the single byte of a key reply. F2Key and F3Key
		/// take 130 and 131 implicitly between F1Key and F4Key.
		/// </summary>
		private enum RamInputType
		{
			Undefined,
			CancelKey = 27,
			CorrectKey = 127,
			EnterKey = 13,
			F1Key = 129,
			F2Key,
			F3Key,
			F4Key = 132,
			Timeout = 142,
			MKey = 77,
			DotKey = 35
		}

		/// <summary>
		/// Values after an explicit number count up from it: AmountOK is 2 through Complete at 10,
		/// and Checking is 69 through Debit at 72.
		/// </summary>
		internal enum RamPrompt
		{
			ConfirmPaymentType = 1,
			AmountOK,
			Approved,
			Decline,
			CheckSignature,
			PleaseWait,
			PromptForManual,
			PinError,
			LaneClosed,
			Complete,
			SwipeCard = 44,
			SelectAccount = 68,
			Checking,
			Savings,
			Credit,
			Debit
		}

		private delegate void FollowOnCall();

		private enum CardRemovalNextStep
		{
			EndTransaction,
			RestartTransaction,
			RaiseSignatureVerification
		}

		/// <summary>Basic command class for use in the IRamDevice send loop.</summary>
		public interface IRamCommand
		{
			byte[] ToBytes();

			IRamResponse ParseResponse(byte[] data);
		}

		/// <summary>
		/// The callback passed to SendAsyncSimpleCommand for the reply to an input command. Every
		/// handler in RamUserInputOperation returns true.
		/// </summary>
		private delegate bool ResponseHandler(IRamResponse resp);

		/// <summary>Basic response interface for us in the IRamDevice send loop.</summary>
		public interface IRamResponse
		{
			bool IsSuccess { get; }

			ushort ResponseCode { get; }

			byte[] Data { get; }

			string ResponseDescription { get; }
		}

		private enum MacVerificationResult
		{
			MacGenerationError,
			MacMismatchError,
			Success
		}

		public enum MessageSubsystem
		{
			Generic,
			EMVL1,
			EMVL2,
			DataFileSystem,
			ConfigFileSystem
		}

		private enum RamFormFontSize
		{
			Small,
			Medium,
			Large
		}

		private enum RamFormRowStyle
		{
			None,
			Center,
			Table
		}

		/// <summary>
		/// None is the default that ConfigureFormOptions leaves when the form name matches no known
		/// type.
		/// </summary>
		private enum RamFormTypes
		{
			None,
			SplitInputAndDisplayCommands,
			MenuSelection,
			PromptForKeypress,
			MenuSelectionEnhanced,
			PromptForKeypressEnhanced,
			DccChoose,
			DccChooseV2,
			DccConfirm
		}

		private enum Track
		{
			/// <summary>
			/// Track2 and Track3 take the values 2 and 3 implicitly.
			/// </summary>
			Track1 = 1,
			Track2,
			Track3
		}
	}
}
