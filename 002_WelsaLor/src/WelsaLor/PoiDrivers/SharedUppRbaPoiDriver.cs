/*
 * Base driver for MsrLib RBA payment terminals that turns transaction, DCC, form-entry, terms and
 * tip requests into MsrLib `UserInputOptions`, display lines and form overrides. Payment screens
 * go one of two ways. Label-based forms get (label key, value) pairs spread over numbered
 * TILABEL/TIVALUE slots. Other forms get plain text display lines. Four display flags are read
 * from app settings once, in the static constructor, and every instance shares them. Subclasses
 * supply the DCC prompt options, the image override objects and a file check; the base
 * `MsrLibPoiDriver` runs the operations.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using MsrLib;
using MsrLib.Rba;
using WelsaLor.Extensions;
using WelsaLor.ReceiptData;
using WelsaLor.ResourceStrings;
using WelsaLor.TransFlow;
using WelsaLor.Util;

namespace WelsaLor.PoiDrivers
{
	/// <summary>
	/// Subclasses must implement `GetDccPromptOptions`, `GetImageSourceOverride` and `FileExists`.
	/// The DCC, form-entry and terms capabilities are fixed to true for every subclass.
	/// </summary>
	internal abstract class SharedUppRbaPoiDriver : MsrLibPoiDriver
	{
		public override bool CanDccPrompt
		{
			get { return true; }
		}

		public override bool SupportsFormEntry
		{
			get { return true; }
		}

		public override bool SupportsTermsAndConditions
		{
			get { return true; }
		}

		/// <summary>
		/// These are shared static flags, so one settings value applies to all driver instances.
		/// They are fixed for the life of the process once the type initializes.
		/// </summary>
		protected static bool DisplayRoomRate { get; }
		protected static bool DisplayLodgingTransactionAmount { get; }
		protected static bool DisplayDuration { get; }
		protected static bool DisplayCheckoutDate { get; }

		/// <summary>
		/// Each flag defaults to true when its app setting is absent.
		/// </summary>
		static SharedUppRbaPoiDriver()
		{
			var configHelper = new ConfigHelper(new AppSettingsConfigProvider());

			DisplayRoomRate = configHelper.GetBoolSetting("poi.DisplayRoomRate", true);
			DisplayLodgingTransactionAmount = configHelper.GetBoolSetting("poi.DisplayLodgingTransactionAmount", true);
			DisplayDuration = configHelper.GetBoolSetting("poi.DisplayDuration", true);
			DisplayCheckoutDate = configHelper.GetBoolSetting("poi.DisplayCheckoutDate", true);
		}

		#region Constructor

		public SharedUppRbaPoiDriver(IMsrDeviceInstance dev)
			: base(dev)
		{
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Exactly one of `CustomFormParameters` or `DisplayLines` is set on `payopt`, chosen by
		/// the base class's `HasLabelBasedForms`.
		/// </summary>
		public override void SetupPaymentDisplayParameters(TransactionRequest req, PaymentOptions payopt, SynolixLane lane)
		{
			if (HasLabelBasedForms)
			{
				var pfp = GetPaymentPlaceholders(req, lane);

				payopt.CustomFormParameters = pfp.ToArray();
			}
			else
			{
				payopt.DisplayLines = GetPaymentDisplayLines(req, lane);
			}
		}

		/// <summary>
		/// Waits for one terminal event and disposes the input operation afterwards. The result
		/// starts as `Error`, so a null event result, a timeout or an unknown event all report
		/// `Error`.
		/// </summary>
		public override DccElectionStatus DccPrompt(DccPromptRequest req)
		{
			DccElectionStatus result = DccElectionStatus.Error;
			UserInputOptions uio = GetDccPromptOptions(req);
			using (IMsrUserInputOperation ui = _dev.OpenUserInputOperation(uio))
			{
				SingleEventOperationResult eventResult = MsrLibHelper.RunSingleEventOperation(ui, req.CancellationToken,
					req.Timeout, Logger);
				if (eventResult != null && eventResult.Event != null)
				{
					switch (eventResult.Event.EventType)
					{
						case MsrEventType.UserInput:
						case MsrEventType.FormButton:
							// When `InputData` is null or the input string is empty, `result`
							// keeps its initial `Error`. Input C or L means declined, N or F means
							// accepted, and any other text means error.
							var input = eventResult.Event.InputData?.GetSecuredString();
							if (!string.IsNullOrEmpty(input))
							{
								if (input.Equals("C") || input.Equals("L"))
									result = DccElectionStatus.Declined;
								else if (input.Equals("N") || input.Equals("F"))
									result = DccElectionStatus.Accepted;
								else
									result = DccElectionStatus.Error;
							}
							break;

						case MsrEventType.TimedOut:
							result = DccElectionStatus.Error; //timeout
							break;

						// Among key presses, only the Cancel key maps to `Canceled`; any other key
						// falls to the default `Error` case.
						case MsrEventType.KeyPressed when eventResult.Event.Key == MsrDeviceKeys.Cancel:
						case MsrEventType.Cancel:
							result = DccElectionStatus.Canceled;
							break;

						default:
							result = DccElectionStatus.Error;
							break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// The security code uses the same numeric entry path as any other number, with no extra
		/// handling.
		/// </summary>
		public override FormEntryResponse GetCardSecurityCode(string promptId, int minLength, int maxLength, int timeout,
			CancellationToken cancelToken)
		{
			return GetNumericInput(promptId, minLength, maxLength, timeout, cancelToken);
		}

		/// <summary>
		/// formId "numeric" makes `GetInputMode` pick `UserInputMode.Numeric`, so
		/// `CreateUserInputOptions` applies the prompt and length limits instead of a custom form.
		/// The `as` cast yields null if `FormEntry` returns another response type.
		/// </summary>
		public override FormEntryResponse GetNumericInput(string promptId, int minLength, int maxLength, int timeout,
			CancellationToken cancelToken)
		{
			FormEntryRequest req = new FormEntryRequest()
			{
				formId = "numeric",
				timeout = timeout,
				minLength = minLength,
				maxLength = maxLength,
				promptId = promptId,
				promptType = FormPromptType.custom,
				CancellationToken = cancelToken
			};

			return FormEntry(req) as FormEntryResponse;
		}

		/// <summary>
		/// Builds a custom-form DCC screen that offers local and foreign currency side by side,
		/// filling text and image placeholders on the named form.
		/// </summary>
		protected UserInputOptions GetDccPromptOptionsWithLabels(DccPromptRequest req, string formName)
		{
			UserInputOptions uio = new UserInputOptions
			{
				CustomForm = formName,
				Mode = UserInputMode.CustomForm
			};

			var pfp = new List<FormParameter>();
			// With no merchant currency given, the alpha code falls back to USD and the numeric
			// code to 840, the ISO 4217 pair for US dollars.
			string merchantCurrency =
				string.IsNullOrEmpty(req.MerchantLocalCurrencyAlpha)
					? "USD"
					: req.MerchantLocalCurrencyAlpha;

			string merchantCurrencyNumber =
				string.IsNullOrEmpty(req.MerchantLocalCurrency)
					? "840"
					: req.MerchantLocalCurrency;

			// Missing paragraph settings become empty strings, so the DCCPG overrides never
			// receive null.
			var p1 = ConfigurationManager.AppSettings["dcc.Paragraph1"] ?? string.Empty;
			var p2 = ConfigurationManager.AppSettings["dcc.Paragraph2"] ?? string.Empty;

			string line1, line2, line3;
			// `FormatDccInfo` fills three text lines from the rate response. Only `line1` is
			// null-guarded below.
			WelsaLor.ReceiptData.ReceiptUtil.FormatDccInfo(req.RateResponseData.foreignAmount,
				req.RateResponseData.foreignCurrencyAlpha, req.RateResponseData.foreignCurrencyScale,
				req.RateResponseData.rate, req.RateResponseData.margin,
				out line1, out line2, out line3);

			pfp.Add(new FormTextOverride("LOCAL",
				(ResourceStrings.ResourceStrings.Pay_In + " " + merchantCurrency)));

			pfp.Add(new FormTextOverride("FOREIGN",
				(ResourceStrings.ResourceStrings.Pay_In + " " + req.RateResponseData.foreignCurrencyAlpha)));

			// Flag image names are built from the numeric currency code, for example 840 gives
			// "F840.PNG".
			pfp.Add(GetImageSourceOverride("FLAGLOCAL", "F" + merchantCurrencyNumber + ".PNG"));
			pfp.Add(GetImageSourceOverride("FLAGFOREIGN", "F" + req.RateResponseData.foreignCurrency + ".PNG"));


			// The decimal count comes from the current culture's currency digits, and this
			// `ToString` also uses the current culture's separators. With en-US settings, 12.5
			// becomes "12.50 USD".
			pfp.Add(new FormTextOverride("LOCALRATE", (req.TransactionAmount.ToString(
				string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits)) + " " +
			                                           merchantCurrency)));

			pfp.Add(new FormTextOverride("FOREIGNRATE1", line1 ?? ""));
			// Produces text such as "1 USD= " followed by the second formatted rate line.
			pfp.Add(new FormTextOverride("FOREIGNRATE2", ("1 " + merchantCurrency + "= " + line2)));
			pfp.Add(new FormTextOverride("FOREIGNRATE3", line3));

			pfp.Add(new FormTextOverride("DCCPG1", p1));
			pfp.Add(new FormTextOverride("DCCPG2", p2));

			uio.CustomFormParameters = pfp.ToArray();
			return uio;
		}

		/// <summary>
		/// Pair n fills TILABELn with its integer key and TIVALUEn with its value, counting from 1.
		/// Unused slots up to 5 get a single space so the form's own text is overwritten. For
		/// example, two pairs fill slots 1–2, blank slots 3–5, and return 10 parameters. A null
		/// list blanks all five, and more than five pairs are all added with no blanking.
		/// </summary>
		protected List<FormParameter> PopulateFormPlaceHolder(List<KeyValuePair<int, string>> placeHolderPair)
		{
			List<FormParameter> pfp = new List<FormParameter>();

			var maxItems = 5;
			string PlaceHolderLabelText = "TILABEL";
			string PlaceHolderValueText = "TIVALUE";

			int cnt = 1;

			placeHolderPair?.ForEach(delegate(KeyValuePair<int, string> item)
			{
				pfp.Add(new FormTextOverride(PlaceHolderLabelText + cnt, item.Key));
				pfp.Add(new FormTextOverride(PlaceHolderValueText + cnt, item.Value));
				cnt++;
			});

			for (int i = cnt; i <= maxItems; ++i)
			{
				pfp.Add(new FormTextOverride(PlaceHolderLabelText + i, " "));
				pfp.Add(new FormTextOverride(PlaceHolderValueText + i, " "));
			}

			return pfp;
		}

		#endregion

		#region MsrLibPoiDirver overrides

		/// <summary>
		/// The request's prompt, format and security values are cast straight to MsrLib enums,
		/// which relies on matching underlying values. Only the first character of `maskChar` is
		/// used.
		/// </summary>
		protected override UserInputOptions CreateUserInputOptions(FormEntryRequest req)
		{
			UserInputOptions options = new UserInputOptions();
			options.Mode = GetInputMode(req);
			if (options.Mode == UserInputMode.CustomForm)
			{
				options.CustomForm = req.formId;
			}
			else
			{
				options.Prompt = (UserInputPrompt)req.promptType;
				options.MinInputLength = req.minLength;
				options.MaxInputLength = req.maxLength;
				options.CustomPrompt = req.promptId;
				options.Format = (UserInputFormat)req.formatType;
				options.SecurityMode = (SecurityMode)req.securityMode;
				if (!string.IsNullOrEmpty(req.maskChar))
				{
					options.MaskCharacter = req.maskChar[0];
				}
			}

			options.CustomFormat = req.formatId;
			options.LineDisplayMode = MsrLib.LineDisplayMode.Flow;
			options.CustomFormParameters = GetCustomFormParameters(req);
			options.DisplayLines = req.GetDisplayData().scrollingLines;
			// `AppendDisplayLines` is true unless the display data asks to clear. A missing
			// `ClearDisplay` counts as false, so lines append.
			options.AppendDisplayLines = !(req.GetDisplayData()?.ClearDisplay).GetValueOrDefault();

			// Chained requests turn off `RestoreState`; otherwise it keeps the `UserInputOptions`
			// default.
			if (req.chain)
			{
				options.RestoreState = false;
			}

			return options;
		}

		/// <summary>
		/// Any other formId, including null, is treated as a custom form name. The method is
		/// virtual, so subclasses can add more ids.
		/// </summary>
		protected virtual UserInputMode GetInputMode(FormEntryRequest req)
		{
			switch (req.formId)
			{
				case "numeric":
					return UserInputMode.Numeric;
				case "alpha":
					return UserInputMode.Alphanumeric;
				default:
					return UserInputMode.CustomForm;
			}
		}

		/// <summary>
		/// `signatureConfirmation` selects the signed terms mode, and an empty formId is passed as
		/// null.
		/// </summary>
		protected override UserInputOptions CreateUserInputOptions(ShowTermsRequest req)
		{
			UserInputOptions options = new UserInputOptions
			{
				Mode = req.signatureConfirmation ? UserInputMode.SignedTermsAndConditions : UserInputMode.TermsAndConditions
			};
			options.CustomForm = string.IsNullOrEmpty(req.formId) ? null : req.formId;
			options.DisplayLines = GetDisplayLinesForTerms(req);
			options.CustomFormParameters = GetCustomFormParameters(req);
			return options;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// These integers are passed as override values for buttons btn4 and btn5 on the tip form.
		/// </summary>
		private const int BUTTON_NO_TIP = 54;
		private const int BUTTON_OTHER = 115;

		protected List<FormParameter> GetPaymentPlaceholders(TransactionRequest req, SynolixLane lane)
		{
			var storeData = GetPaymentPlaceHolderKeyValue(req, lane);
			var placesWithData = PopulateFormPlaceHolder(storeData);

			return placesWithData;
		}

		/// <summary>
		/// The hotel branch is chosen by a case-insensitive match on "hotel". Each item in it is
		/// gated by one of the static display flags, and Return uses a different amount label key
		/// from other transaction types.
		/// </summary>
		protected List<KeyValuePair<int, string>> GetPaymentPlaceHolderKeyValue(TransactionRequest req, SynolixLane
			lane)
		{
			List<KeyValuePair<int, string>> PlaceHolderPair = new List<KeyValuePair<int, string>>();

			// Display for Hotel
			if (req.IndustryDataType != null && req.IndustryDataType.ToLower().Equals("hotel"))
			{
				if (DisplayLodgingTransactionAmount)
				{
					PlaceHolderPair.Add(new KeyValuePair<int, string>(
						req.TransactionType == TransactionType.Return? 221 : 212,
						ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.TransactionAmount))));
				}

				if (DisplayRoomRate)
				{
					// `RoomRate` is converted with the invariant culture, so "." is the decimal
					// separator whatever the machine culture.
					PlaceHolderPair.Add(new KeyValuePair<int, string>(200,
						ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.RoomRate, CultureInfo.InvariantCulture))));
				}

				if (DisplayDuration)
				{
					string stayLength = req.ExpectedDuration;
					if (stayLength != null)
					{
						PlaceHolderPair.Add(new KeyValuePair<int, string>(201, stayLength));
					}
				}

				if (DisplayCheckoutDate)
				{
					// use today's date as a default if checkout date is null - without this INGENICO will display
					// strange date of 01/01/0001 to user
					DateTime checkoutDate = new DateTime(DateTime.Today.Ticks);
					// A present checkout date is parsed with the current culture and throws
					// `FormatException` if unparseable. The default is today's date at midnight,
					// and `{0:d}` prints the culture's short date.
					if (req.CheckoutDate != null)
					{
						checkoutDate = DateTime.Parse(req.CheckoutDate);
					}

					PlaceHolderPair.Add(new KeyValuePair<int, string>(202, String.Format("{0:d}", checkoutDate)));
				}
			}
			else
			{
				// When the lane's firmware code contains any of the three listed substrings, no
				// pairs are added. `PopulateFormPlaceHolder` then blanks all five slots.
				string firmwareCode = null;
				if (lane != null)
				{
					firmwareCode = lane.GetCurrentDevice().Properties.FirmwareTypeCode;
				}

				if (!(firmwareCode != null
				      && (firmwareCode.ToLower().Contains("iup250") || firmwareCode.ToLower().Contains("iur250") || firmwareCode.ToLower().Contains("iuc250"))))
				{
					// A tip row is added only for a positive tip amount.
					if (req.TipAmount > 0)
					{
						PlaceHolderPair.Add(new KeyValuePair<int, string>(215,
							ReceiptUtil.FormatCurrency(
								Convert.ToDecimal(req.TipAmount)) ?? ""));
					}

					// A zero amount adds no amount row. Cashout, Deactivate, Payment and Inquiry
					// add their label with an empty value; only Return and the default case carry
					// the formatted amount.
					if (req.TransactionAmount != 0)
					{
						int label;
						string value = string.Empty;
						switch (req.TransactionType)
						{
							case TransactionType.Cashout:
								label = 199;
								break;
							case TransactionType.Deactivate:
								label = 194;
								break;
							case TransactionType.Payment:
								label = 173;
								break;
							case TransactionType.Inquiry:
								label = 311;
								break;
							case TransactionType.Return:
								label = 221;
								value = ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.TransactionAmount)) ?? "";
								break;
							default:
								label = 212;
								value = ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.TransactionAmount)) ?? "";
								break;
						}

						PlaceHolderPair.Add(new KeyValuePair<int, string>(label, value));
					}
				}
				
			}

			return PlaceHolderPair;
		}

		/// <summary>
		/// This is the plain-text counterpart of the placeholder pairs. In the hotel case, only
		/// room rate is flag-gated here: amount, stay length and checkout date are always shown.
		/// </summary>
		private string[] GetPaymentDisplayLines(TransactionRequest req,
			SynolixLane lane)
		{
			List<string> lines = new List<string>();

			// Display for Hotel
			if (req.IndustryDataType != null && req.IndustryDataType.ToLower().Equals("hotel"))
			{
				// NOTE: To override the values of the lower three lines without having the display scroll a
				// third line must be included in the lines to MsrLib lest it add a blank third line.

				if (req.TransactionType == TransactionType.Return)
				{
					lines.Add("Refund Amount: " + WelsaLor.ReceiptData.ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.TransactionAmount)));
				}
				else
				{
					lines.Add("Amount Due: " + WelsaLor.ReceiptData.ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.TransactionAmount)));
				}

				if (DisplayRoomRate)
				{
					lines.Add("Room Rate: " + WelsaLor.ReceiptData.ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.RoomRate, CultureInfo.InvariantCulture)));
				}

				string stayLength = req.ExpectedDuration;
				if (stayLength != null)
				{
					// "1" gives "1 Night" and any other value gives, for example, "3 Nights".
					lines.Add("Length of Stay: " + stayLength + (stayLength.Equals("1") ? " Night" : " Nights"));
				}

                // use today's date as a default if checkout date is null - without this INGENICO will display
                // strange date of 01/01/0001 to user            
                DateTime checkoutDate = new DateTime(DateTime.Today.Ticks);
                if (req.CheckoutDate != null)
				{
					checkoutDate = DateTime.Parse(req.CheckoutDate);
				}
				lines.Add("Checkout Date: " + String.Format("{0:d}", checkoutDate));
			}
			else
			{
				string firmwareCode = null;
				if (lane != null)
				{
					firmwareCode = lane.GetCurrentDevice().Properties.FirmwareTypeCode;
				}

				if (firmwareCode != null
				    && (firmwareCode.ToLower().Contains("iup250") || firmwareCode.ToLower().Contains("iur250") ||
				        firmwareCode.ToLower().Contains("iuc250")))
				{
					// The listed firmware codes get a single empty line instead of any amount
					// text.
					lines.Add("");
				}
				else
				{
					string amountPrompt;
					switch (req.TransactionType)
					{
						case TransactionType.Cashout:
							amountPrompt = "Cashout";
							break;
						case TransactionType.Deactivate:
							amountPrompt = "Deactivate";
							break;
						case TransactionType.Payment:
							amountPrompt = "Payment";
							break;
						case TransactionType.Inquiry:
							amountPrompt = "Please Swipe Card";
							break;
						case TransactionType.Return:
							amountPrompt = "Refund Amount: " + ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.TransactionAmount));
							break;
						default:
							amountPrompt = "Amount Due: " + ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.TransactionAmount));
							break;
					}

					// The gratuity line is added before the amount prompt, so it appears above
					// "Amount Due: …".
					if (req.TipAmount > 0)
					{
						lines.Add("Gratuity:   " + ReceiptUtil.FormatCurrency(Convert.ToDecimal(req.TipAmount)));
					}

					lines.Add(amountPrompt);
				}
			} // end of Hotel

			return lines.ToArray();
		}

		/// <summary>
		/// Returns null when there are no placeholders. Otherwise each placeholder's one or two
		/// parameters are flattened into one array, which is returned as `object` to match
		/// `CustomFormParameters`.
		/// </summary>
		private object GetCustomFormParameters<T>(FormEntryCommon<T> req)
			where T : ResponseBase, new()
		{
			if (req.GetPlaceholders() == null || req.GetPlaceholders().Length == 0)
			{
				return null;
			}

			return (from ph in req.GetPlaceholders() 
					   select GetFormParameter(ph)).SelectMany(x => x).ToArray();

		}

		/// <summary>
		/// With no button state, the placeholder becomes plain text; with `nochange`, text with
		/// both flags set. Any other state is parsed by name, case-insensitively, into
		/// `FormButtonState`, which throws if no such name exists, and a text override is added
		/// only when a value is present.
		/// </summary>
		private FormParameter[] GetFormParameter(FormPlaceholder placeHolder)
		{
			if (!placeHolder.buttonStateSpecified)
			{
				return new[] {new FormTextOverride(placeHolder.id, placeHolder.value)};
			}

			if (placeHolder.buttonState == ButtonState.nochange)
			{
				return new[] {new FormTextOverride(placeHolder.id, placeHolder.value, true, true)};
			}

			FormParameter[] parameters = new FormParameter[string.IsNullOrEmpty(placeHolder.value) ? 1 : 2];
			parameters[0] = new FormButtonOverride(placeHolder.id, (FormButtonState)Enum.Parse(typeof(FormButtonState), placeHolder.buttonState.ToString(), true));
			if (!string.IsNullOrEmpty(placeHolder.value))
			{
				parameters[1] = new FormTextOverride(placeHolder.id, placeHolder.value, true, true);
			}

			return parameters;
		}

		/// <summary>
		/// The main terms text comes first, followed by any alternate texts. A null `termsText`
		/// returns null even if alternates exist.
		/// </summary>
		private string[] GetDisplayLinesForTerms(ShowTermsRequest req)
		{
			if (req.termsText == null)
			{
				return null;
			}

			List<string> displayList = new List<string> {req.termsText};
			if (req.AlternateTermsText != null)
			{
				displayList.AddRange(req.AlternateTermsText.ToList());
			}

			return displayList.ToArray();
		}

		private string NormalizeCustomFormId(string formId)
		{
			if (string.IsNullOrEmpty(formId)) return null;
			formId = formId.ToUpperInvariant();
			if (formId.IndexOf('.') < 0)
				formId += ".K3Z";
			return formId;
		}

		#endregion

		/// <summary>
		/// The digit count comes from the current culture but the separator is invariant. With 2
		/// digits, 25 becomes "Subtotal: 25.00".
		/// </summary>
		protected override string[] GetTipDisplayLines(PromptForTipRequest tipreq)
		{
			return new string[]
			{
				"Subtotal: " + tipreq.BaseAmount.ToString(
					string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits),
					CultureInfo.InvariantCulture),
				"",
				"Red Button = No Tip"
			};
		}

		protected override string TipPromptCustomForm { get { return "TIPPRMPT.K3Z"; } }

		protected override string TipOtherAmountPrompt { get { return "19"; } }

		/// <summary>
		/// The three preset tip texts go to PROMPTLINE2–4, each with a leading space, and the two
		/// button constants go to btn4 and btn5.
		/// </summary>
		protected override object GetTipButtonFormParameters(PromptForTipRequest tipreq)
		{
			return new FormParameter[]
			{
				new FormTextOverride("PROMPTLINE2", " " + tipreq.Value1.Text),
				new FormTextOverride("PROMPTLINE3", " " + tipreq.Value2.Text),
				new FormTextOverride("PROMPTLINE4", " " + tipreq.Value3.Text),
				new FormTextOverride("btn4", BUTTON_OTHER, true),
				new FormTextOverride("btn5", BUTTON_NO_TIP, true),
			};
		}

		/// <summary>
		/// Two pairs fill slots 1–2, with the second value empty, and slots 3–5 are blanked. The
		/// five button parameters are then appended, giving 15 parameters; the capacity of 5 is
		/// only the list's starting size.
		/// </summary>
		protected override object GetTipPlaceHolders(PromptForTipRequest tipreq)
		{
			var PlaceHolderPair = new List<KeyValuePair<int, string>>(2);

			PlaceHolderPair.Add(new KeyValuePair<int, string>(214,
				tipreq.BaseAmount.ToString(
					string.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits),
					CultureInfo.InvariantCulture)));
			PlaceHolderPair.Add(new KeyValuePair<int, string>(203, string.Empty));

			var Parameters = new List<FormParameter>(5);
			Parameters.AddRange(PopulateFormPlaceHolder(PlaceHolderPair));
			Parameters.AddRange(GetTipButtonFormParameters(tipreq) as FormParameter[]);
			return Parameters.ToArray();
		}

		/// <summary>
		/// Any other input, including null, maps to `Cancel`.
		/// </summary>
		protected override TipPrompt MapTipInputToTipPrompt(string input)
		{
			//MSRLIB sends the char of the value of the button on the IPP teminal
			switch (input)
			{
				case "1": return TipPrompt.Value1;
				case "2": return TipPrompt.Value2;
				case "3": return TipPrompt.Value3;
				case "D": return TipPrompt.Other;
				case "E": return TipPrompt.Cancel;
			}

			return TipPrompt.Cancel;
		}

		abstract protected bool FileExists(string fileName);

		#region Protected 

		/// <summary>
		/// `DccPrompt` calls this to get the options for its input operation.
		/// </summary>
		abstract protected MsrLib.UserInputOptions GetDccPromptOptions(DccPromptRequest req);

		/// <summary>
		/// `GetDccPromptOptionsWithLabels` calls this for both currency flag images.
		/// </summary>
		abstract protected MsrLib.Rba.FormParameter GetImageSourceOverride(string imageId, string imageFileName);

		#endregion
	}
}
