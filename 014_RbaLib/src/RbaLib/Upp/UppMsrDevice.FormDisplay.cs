/*
 * Drives what the payment terminal shows and plays during card operations: forms, prompt messages,
 * numbered and scrolling display lines, audio cues, plus language mapping, PIN key index choice,
 * reactions to configuration changes and EMV AID selection notifications. Requests are serialized
 * with ConfigurationManager.DeviceEncoding and sent through CommManager. Most form and element
 * overrides are first recorded in ModifiedTextElements so that ResetModifiedTextElements can later
 * send resets and clear the record. UpdateFormDisplay hands its work to MessageQueue, while the
 * AID selection handler advances the StateMachine after answering the device.
 */
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using RbaLib.Upp.Barcode;
using RbaLib.Upp.Configuration;
using RbaLib.Upp.Configuration.Audio;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
namespace RbaLib.Upp
{
  internal partial class UppMsrDevice : MsrDeviceDriverBase
  {
    /// <summary>
    /// Picks the PIN encryption key index in priority order: an AID-specific index from the EMV AID
    /// configuration, then the configured PinEncryptionKeyIndex when Amex direct is off, then a
    /// choice by BIN map card type. Example: a chip card whose DF name matches an AID entry with
    /// index '3' returns '3'; an entry holding '*' falls through to the later rules.
    /// </summary>
    private char GetPinEncryptionKeyIndex(UppTransactionContext transactionContext)
    {
      EmvAidConfiguration aidConfiguration;
      ChipDataElement chipDataElement;
      // The conditions short-circuit left to right, so the DF name tag is only read when EMV tags
      // exist. The AID dictionary lookup uses the tag's StringValue unchanged; only the log line
      // upper-cases it.
      if (transactionContext.CardData.EmvTags.Any && transactionContext.CardData.EmvTags.TryGetElement(ChipTags.DedicatedFileDFName, out chipDataElement) && this.ConfigurationManager.EmvAidConfigurations.TryGetValue(chipDataElement.StringValue, out aidConfiguration) && aidConfiguration.OnlinePinKeyIndex != '*')
      {
        this.LogMessage(MsrLogLevel.Debug1, "Using PIN key index {0} for AID {1}", aidConfiguration.OnlinePinKeyIndex, chipDataElement.StringValue.ToUpperInvariant());
        return aidConfiguration.OnlinePinKeyIndex;
      }
      // Without Amex direct, any card not matched by AID gets the global PinEncryptionKeyIndex.
      if (!this.ConfigurationManager.AmexDirectPinSettings.IsAmexDirectEnabled)
        return this.ConfigurationManager.PinEncryptionKeyIndex;
      bool isPrepaid;
      // Only a BIN map card type of 'H' selects AmexDirectPinKeyId; any other result returns
      // DefaultPinKeyId.
      if (this.ConfigurationManager.BinMap.GetCardType(transactionContext.CardData.AccountNumberFirst6, "000", ' ', false, out isPrepaid) == 'H')
      {
        this.LogMessage(MsrLogLevel.Verbose, "Use AMEX Direct PIN keys");
        return this.ConfigurationManager.AmexDirectPinSettings.AmexDirectPinKeyId;
      }
      return this.ConfigurationManager.AmexDirectPinSettings.DefaultPinKeyId;
    }

    /// <summary>
    /// Configuration property-change handler. Each branch keys on the property name string, and any
    /// name not matched returns without action.
    /// </summary>
    private void OnConfigurationChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "BarcodeDeviceType")
      {
        // Switching the barcode type to None skips the reset. Any other type resets the scanner
        // through MessageQueue.Invoke instead of on the thread that raised the event.
        if (this.ConfigurationManager.BarcodeDeviceType == BarcodeDeviceType.None)
          return;
        this.MessageQueue.Invoke((Action) (() => this._barcodeScanner.Reset()));
      }
      else if (e.PropertyName == "EmvAidConfigurations")
      {
        // The brand map is rebuilt from scratch on each change, so entries for AIDs removed from
        // configuration do not linger.
        this._emvAidBrandMap.Clear();
        foreach (EmvAidConfiguration emvAidConfiguration in (IEnumerable<EmvAidConfiguration>) this.ConfigurationManager.EmvAidConfigurations.Values)
          this._emvAidBrandMap.AddAidBrandEntry(emvAidConfiguration.AID, emvAidConfiguration.CardBrand);
      }
      else if (e.PropertyName == "IsInteracEnabled" || e.PropertyName == "HostSupportModule")
        this.SetupInteracSupport();
      else
      {
        // Only DeviceEncoding reaches this branch. CommManager is given the new encoding, which
        // matches the encoding every Serialize call here reads from configuration.
        if (!(e.PropertyName == "DeviceEncoding"))
          return;
        this.CommManager.UpdateEncoding(this.ConfigurationManager.DeviceEncoding);
      }
    }

    /// <summary>
    /// Plays the audio file configured for a cue, looked up by cue id, the terminal's current
    /// language and defaultFileName. When audio cues are disabled globally it returns before any
    /// device traffic.
    /// </summary>
    private void PlayAudioCue(string cueId, string defaultFileName)
    {
      if (!this.ConfigurationManager.AudioCuesEnabled)
        return;
      // Queries the device for CURRENT_LANGUAGE so the cue file can differ per language. This is a
      // blocking round trip on every cue.
      GetVariableResponse currentLanguage = this.CommManager.SendAndReceive<GetVariableResponse>(GetVariableRequest.Serialize(this.ConfigurationManager.DeviceEncoding, UppVariableId.CURRENT_LANGUAGE), new Predicate<byte[]>(GetVariableResponse.Filter), new Func<Encoding, byte[], IMsrLogger, GetVariableResponse>(GetVariableResponse.Parse));
      AudioCue audioFileForCue = this.ConfigurationManager.GetAudioFileForCue(cueId, currentLanguage.Value, defaultFileName);
      if (audioFileForCue.Enabled)
      {
        this.LogMessage(MsrLogLevel.Verbose, "Waiting for previous audio cue to complete");
        // The cancel request waits for its response before the new play request is sent, so a new
        // cue replaces one that is still playing.
        this.CancelAudioCue();
        this.LogMessage(MsrLogLevel.Debug4, "Audio cue [{0}] is enabled, attempting to play file [{1}]", cueId, audioFileForCue.File);
        // Play is sent with SendMessage, and no response is awaited here.
        this.CommManager.SendMessage(AudioPlayRequest.Serialize(this.ConfigurationManager.DeviceEncoding, audioFileForCue.File));
      }
      else
        this.LogMessage(MsrLogLevel.Verbose, "Audio cue [{0}] is disabled", cueId);
    }

    private void CancelAudioCue()
    {
      this.CommManager.SendAndReceive<AudioPlayResponse>(AudioPlayRequest.SerializeCancelPlayback(this.ConfigurationManager.DeviceEncoding), new Predicate<byte[]>(AudioPlayResponse.Filter), new Func<Encoding, byte[], IMsrLogger, AudioPlayResponse>(AudioPlayResponse.Parse));
    }

    /// <summary>
    /// Reads CURRENT_LANGUAGE from the device and maps it to a language id. The result is null when
    /// the device reports any index other than "1", "2" or "3".
    /// </summary>
    private string GetLanguageIdFromVar()
    {
      GetVariableResponse currentLanguage = this.CommManager.SendAndReceive<GetVariableResponse>(GetVariableRequest.Serialize(this.ConfigurationManager.DeviceEncoding, UppVariableId.CURRENT_LANGUAGE), new Predicate<byte[]>(GetVariableResponse.Filter), new Func<Encoding, byte[], IMsrLogger, GetVariableResponse>(GetVariableResponse.Parse));
      return this.GetLanguageIdFromIndex(currentLanguage.Value);
    }

    /// <summary>
    /// Maps a device language index to a two-letter id: "1" to "en", "2" to "es", "3" to "fr". Any
    /// other value, including null, logs a warning and returns null, so callers must handle null.
    /// </summary>
    private string GetLanguageIdFromIndex(string languageIndex)
    {
      switch (languageIndex)
      {
        case "1":
          return "en";
        case "2":
          return "es";
        case "3":
          return "fr";
        default:
          this.LogMessage(MsrLogLevel.Warning, "Unknown language index: {0}", languageIndex ?? "[null]");
          return null;
      }
    }

    /// <summary>
    /// Inverse of GetLanguageIdFromIndex for "en", "es" and "fr". An unknown or null id falls back
    /// to the DEFAULT_LANGUAGE variable when that read succeeds, otherwise to "1". Example: "de"
    /// with a successful default read of "2" returns "2". The match is case-sensitive, so "EN"
    /// takes the fallback path.
    /// </summary>
    private string GetLanguageIndexFromId(string id)
    {
      switch (id)
      {
        case "en":
          return "1";
        case "es":
          return "2";
        case "fr":
          return "3";
        default:
          this.LogMessage(MsrLogLevel.Warning, "Unknown language ID: {0}", id ?? "[null]");
          GetVariableResponse variable = this.ConfigurationManager.GetVariable(UppVariableId.DEFAULT_LANGUAGE);
          if (variable.Status == GetVariableResponse.ResponseStatus.Success)
            return variable.Value;
          return "1";
      }
    }

    /// <summary>
    /// Copies the cardholder language from chip data into the payment state. Outside a payment,
    /// when PaymentState is null, it only logs a warning.
    /// </summary>
    private void UpdatePaymentLanguageFromTagData(UppTransactionContext transactionContext)
    {
      if (transactionContext.PaymentState == null)
      {
        this.LogMessage(MsrLogLevel.Warning, "Warning: Attempt to change the payment language outside of a payment operation");
      }
      else
      {
        ChipDataElement chipDataElement;
        // SelectedTransactionLanguage is preferred. LanguagePreference is checked only if the
        // first is missing or shorter than two characters. If neither gives two characters, the
        // method returns. Both lookups write chipDataElement, so the value used below comes from
        // whichever check succeeded.
        if (!(transactionContext.CardData.EmvTags.TryGetElement(UppNonEmvTag.SelectedTransactionLanguage, out chipDataElement) && chipDataElement.StringValue.Length >= 2 || transactionContext.CardData.EmvTags.TryGetElement(ChipTags.LanguagePreference, out chipDataElement) && chipDataElement.StringValue.Length >= 2))
          return;
        // Only the first two characters are kept, lower-cased. Example: a StringValue of "FREN"
        // becomes "fr".
        string language = chipDataElement.StringValue.Substring(0, 2).ToLowerInvariant();
        // Skips the log and the assignment when the language is unchanged.
        if (transactionContext.PaymentState.Language == language)
          return;
        this.LogMessage(MsrLogLevel.Debug1, "Updating the payment state language to: {0}", language);
        transactionContext.PaymentState.Language = language;
      }
    }

    /// <summary>
    /// Sends the transaction amount with cashback split out. A non-zero forcedCashback overrides
    /// cashback and is subtracted from amount. Example: amount 50.00 with forcedCashback 10.00
    /// sends 40.00 and cashback 10.00; a null or zero forcedCashback sends amount and cashback as
    /// given. The second argument is zero on both paths.
    /// </summary>
    private void SendCashbackAdjustedTransactionAmount(decimal amount, decimal cashback, decimal? forcedCashback, int currencyExponent)
    {
      // GetValueOrDefault treats null as zero, so .Value is read only when a value is present.
      if (forcedCashback.GetValueOrDefault() != 0M)
      {
        decimal nativeAmount = amount - forcedCashback.Value;
        this.SendTransactionAmount(nativeAmount, 0M, forcedCashback.Value, currencyExponent);
      }
      else
        this.SendTransactionAmount(amount, 0M, cashback, currencyExponent);
    }

    /// <summary>
    /// Opens a named form with optional element overrides. Overrides are recorded in
    /// ModifiedTextElements before sending so they can be reset later. A null or empty array sends
    /// the form without recording anything.
    /// </summary>
    public void DisplayForm(string formName, params FormParameter[] formOverrides)
    {
      if (formName == null)
        throw new ArgumentNullException(nameof (formName));
      if (formOverrides != null && formOverrides.Length != 0)
        this.ModifiedTextElements.Update(formOverrides);
      this.CommManager.SendMessage(FormEntryRequest.Serialize(this.ConfigurationManager.DeviceEncoding, formName, formOverrides));
    }

    /// <summary>
    /// Same as the params overload, except that any non-null enumerable is recorded, even an empty
    /// one.
    /// </summary>
    public void DisplayForm(string formName, IEnumerable<FormParameter> formOverrides)
    {
      if (formName == null)
        throw new ArgumentNullException("formId");
      if (formOverrides != null)
        this.ModifiedTextElements.Update(formOverrides);
      this.CommManager.SendMessage(FormEntryRequest.Serialize(this.ConfigurationManager.DeviceEncoding, formName, formOverrides));
    }

    /// <summary>
    /// Undoes the overrides recorded by the display methods and then clears the record. When
    /// nothing is recorded it returns after the first log line, with no device traffic.
    /// </summary>
    public void ResetModifiedTextElements()
    {
      this.LogMessage(MsrLogLevel.Debug4, "Resetting display");
      if (!this.ModifiedTextElements.Any)
        return;
      FormParameter[] parameters = this.ModifiedTextElements.GetResetFormParameters();
      // GetResetFormParameters may return an empty array. The record is cleared either way, so
      // stale entries are not reset on a later call.
      if (parameters.Length != 0)
      {
        this.LogMessage(MsrLogLevel.Debug4, "Resetting {0} form text elements", parameters.Length);
        this.CommManager.SendMessage(UpdateFormElementRequest.Serialize(this.ConfigurationManager.DeviceEncoding, parameters));
        this.LogMessage(MsrLogLevel.Verbose, "Form text elements reset");
      }
      this.ModifiedTextElements.Clear();
    }

    /// <summary>
    /// Sends a soft reset of type ClearLineItem. DisplayCardReadElements and
    /// UpdateFormDisplayInDispatch call it before writing new lines.
    /// </summary>
    public void ClearLineDisplay() => this.CommManager.SendMessage(SoftResetRequest.Serialize(this.ConfigurationManager.DeviceEncoding, SoftResetRequest.SoftResetType.ClearLineItem));

    /// <summary>
    /// Sets buttons on the card-read screen. "btnl" is shown only when more than one language is
    /// configured. "btns" is shown for laser or imager barcode devices, or hidden when an entry
    /// mode is forced. Example: one language and no barcode device leave the list empty, so nothing
    /// is sent. These changes are not recorded in ModifiedTextElements.
    /// </summary>
    private void DisplayCardReadButtons(string forcedEntryMode)
    {
      List<FormParameter> formParameterList = new List<FormParameter>();
      if (this.ConfigurationManager.LanguageSupport.Count > 1)
        formParameterList.Add(new FormButtonOverride("btnl", FormButtonState.Show));
      if (this.ConfigurationManager.BarcodeDeviceType == BarcodeDeviceType.Laser || this.ConfigurationManager.BarcodeDeviceType == BarcodeDeviceType.Imager)
      {
        if (string.IsNullOrEmpty(forcedEntryMode))
          formParameterList.Add(new FormButtonOverride("btns", FormButtonState.Show));
        else
          formParameterList.Add(new FormButtonOverride("btns", FormButtonState.Hide));
      }
      if (formParameterList.Count <= 0)
        return;
      this.CommManager.SendMessage(UpdateFormElementRequest.Serialize(this.ConfigurationManager.DeviceEncoding, formParameterList.ToArray()));
    }

    /// <summary>
    /// Applies caller customisation to the card-read screen. Custom form parameters come from
    /// PaymentOptions when it has any, otherwise from CardReadOptions, never from both. Lines come
    /// from PaymentOptions with its own mode, or from CardReadOptions in fixed mode.
    /// </summary>
    private void DisplayCardReadElements(UppTransactionContext transactionContext)
    {
      if (transactionContext.PaymentOptions != null && transactionContext.PaymentOptions.CustomFormParameters != null)
      {
        FormParameter[] formParameters = UppMsrDevice.GetFormParameters(transactionContext.PaymentOptions.CustomFormParameters);
        if (formParameters != null && formParameters.Length != 0)
        {
          this.ModifiedTextElements.Update(formParameters);
          this.CommManager.SendMessage(UpdateFormElementRequest.Serialize(this.ConfigurationManager.DeviceEncoding, formParameters));
        }
      }
      else if (transactionContext.CardReadOptions != null && transactionContext.CardReadOptions.CustomFormParameters != null)
      {
        FormParameter[] formParameters = UppMsrDevice.GetFormParameters(transactionContext.CardReadOptions.CustomFormParameters);
        if (formParameters != null && formParameters.Length != 0)
        {
          this.ModifiedTextElements.Update(formParameters);
          this.CommManager.SendMessage(UpdateFormElementRequest.Serialize(this.ConfigurationManager.DeviceEncoding, formParameters));
        }
      }
      if (transactionContext.PaymentOptions != null)
      {
        // A null ClearLinesOnStart counts as false.
        bool? clearLinesOnStart = transactionContext.PaymentOptions.ClearLinesOnStart;
        if (clearLinesOnStart.GetValueOrDefault())
          this.ClearLineDisplay();
      }
      string[] displayLines;
      LineDisplayMode lineDisplayMode;
      if (transactionContext.PaymentOptions != null)
      {
        displayLines = transactionContext.PaymentOptions.DisplayLines;
        lineDisplayMode = transactionContext.PaymentOptions.LineDisplayMode;
      }
      else
      {
        // With neither options object there is nothing more to show.
        if (transactionContext.CardReadOptions == null)
          return;
        displayLines = transactionContext.CardReadOptions.DisplayLines;
        lineDisplayMode = LineDisplayMode.Fixed;
      }
      // Null or empty lines send nothing. Scrolling mode appends lines through the scrolling
      // variable; any other mode writes numbered line variables.
      if (displayLines == null || displayLines.Length == 0)
        return;
      if (lineDisplayMode == LineDisplayMode.Scrolling)
        this.DisplayScrollingLines(displayLines);
      else
        this.DisplayLines(displayLines);
    }

    /// <summary>
    /// Ignores a null update. Otherwise it posts the work through MessageQueue.Invoke, so the
    /// device messages are sent by UpdateFormDisplayInDispatch within the queue.
    /// </summary>
    private void UpdateFormDisplay(UpdateDisplayOptions update)
    {
      if (update == null)
        return;
      this.MessageQueue.Invoke((Action) (() => this.UpdateFormDisplayInDispatch(update)));
    }

    /// <summary>
    /// Clears first when asked, then writes lines, so the clear cannot wipe the new text. Any mode
    /// other than Fixed is treated as scrolling here, whereas DisplayCardReadElements treats any
    /// mode other than Scrolling as fixed. Null DisplayLines is fine because both display methods
    /// return on null. Custom parameters are applied last and recorded for reset.
    /// </summary>
    private void UpdateFormDisplayInDispatch(UpdateDisplayOptions update)
    {
      if (update == null)
        return;
      if (update.ClearLineDisplay)
        this.ClearLineDisplay();
      if (update.LineDisplayMode == LineDisplayMode.Fixed)
        this.DisplayLines(update.DisplayLines);
      else
        this.DisplayScrollingLines(update.DisplayLines);
      if (update.CustomFormParameters == null)
        return;
      FormParameter[] formParameters = UppMsrDevice.GetFormParameters(update.CustomFormParameters);
      if (formParameters == null || formParameters.Length == 0)
        return;
      this.ModifiedTextElements.Update(formParameters);
      this.CommManager.SendMessage(UpdateFormElementRequest.Serialize(this.ConfigurationManager.DeviceEncoding, formParameters));
    }

    /// <summary>
    /// Records and sends element changes with caller-chosen send options. Null or empty input is
    /// logged and not sent.
    /// </summary>
    private void UpdateFormElements(SendMessageOptions sendOptions, params FormParameter[] newParameters)
    {
      if (newParameters == null || newParameters.Length == 0)
      {
        this.LogMessage(MsrLogLevel.Debug1, "UpdateFormElements() called with empty parameters, not sending");
      }
      else
      {
        this.ModifiedTextElements.Update(newParameters);
        this.CommManager.SendMessage(UpdateFormElementRequest.Serialize(this.ConfigurationManager.DeviceEncoding, newParameters), sendOptions);
      }
    }

    /// <summary>
    /// Sends each line as its own set of SCROLLING_LINE_DISPLAY, in array order.
    /// </summary>
    private void DisplayScrollingLines(string[] lines)
    {
      if (lines == null || lines.Length == 0)
        return;
      foreach (string line in lines)
        this.CommManager.SendMessage(SetVariableRequest.Serialize(this.ConfigurationManager.DeviceEncoding, UppVariableId.SCROLLING_LINE_DISPLAY, line, false));
    }

    private void DisplayLines(string[] lines) => this.DisplayLines(lines, 0);

    private void DisplayLines(string[] lines, int lineOffset) => this.DisplayLines(lines, lineOffset, SendMessageOptions.None);

    /// <summary>
    /// Writes lines to consecutive variable ids starting at 111 plus lineOffset and stopping after
    /// 119, so at most nine lines fit and any extra lines are dropped. Example: offset 7 with four
    /// lines sets 118 and 119 from lines[0] and lines[1] only. An offset of 9 or more sends
    /// nothing.
    /// </summary>
    private void DisplayLines(string[] lines, int lineOffset, SendMessageOptions sendOptions)
    {
      if (lines == null || lines.Length == 0)
        return;
      int firstLineId = 111;
      int lastLineId = 119;
      int index = 0;
      for (int lineID = firstLineId + lineOffset; index < lines.Length && lineID <= lastLineId; ++index)
      {
        // The id is taken before the increment, so the first line uses the starting id.
        UppVariableId lineVariableId = (UppVariableId) lineID;
        ++lineID;
        this.CommManager.SendMessage(SetVariableRequest.Serialize(this.ConfigurationManager.DeviceEncoding, lineVariableId, lines[index], false), sendOptions);
      }
    }

    /// <summary>
    /// Yields an empty sequence, not null, when the options carry no custom parameters.
    /// </summary>
    private static IEnumerable<FormParameter> BuildFormControls(FormDisplayOptions options) => options.CustomFormParameters != null ? UppMsrDevice.GetFormParameters(options.CustomFormParameters) : (IEnumerable<FormParameter>) new FormParameter[0];

    /// <summary>
    /// Accepts custom parameters as an untyped object. A FormParameter array is returned as the
    /// same instance, and a ScriptFormParameter array is converted element by element. Null or any
    /// other type yields an empty array, so callers always get a non-null array and unsupported
    /// types are dropped silently.
    /// </summary>
    private static FormParameter[] GetFormParameters(object custparams)
    {
      if (custparams == null)
        return new FormParameter[0];
      if (custparams is FormParameter[] formParameterArray)
        return formParameterArray;
      return custparams is ScriptFormParameter[] parameters ? UppMsrDevice.ConvertScriptFormParameters(parameters) : new FormParameter[0];
    }

    /// <summary>
    /// Array.ConvertAll returns a new array of the same length, with each entry converted by
    /// ScriptFormParameter.ToFormParameter.
    /// </summary>
    private static FormParameter[] ConvertScriptFormParameters(params ScriptFormParameter[] overrides)
    {
      if (overrides == null)
        return new FormParameter[0];
      return Array.ConvertAll<ScriptFormParameter, FormParameter>(overrides, new Converter<ScriptFormParameter, FormParameter>(ScriptFormParameter.ToFormParameter));
    }

    /// <summary>
    /// Shows a numbered message on "MSGTHICK.K3Z" by setting PROMPTLINE1. Caller overrides go
    /// first, and the prompt override is appended last.
    /// </summary>
    private void DisplayMessage(int message, params FormParameter[] formOverrides)
    {
      FormPromptTextOverride promptTextOverride = new FormPromptTextOverride("PROMPTLINE1", message);
      if (formOverrides.Length != 0)
      {
        // Capacity covers the overrides plus the prompt.
        List<FormParameter> parameters = new List<FormParameter>(formOverrides.Length + 1);
        parameters.AddRange(formOverrides);
        parameters.Add(promptTextOverride);
        this.DisplayForm("MSGTHICK.K3Z", (IEnumerable<FormParameter>) parameters);
      }
      else
        this.DisplayForm("MSGTHICK.K3Z", promptTextOverride);
    }

    private void DisplayMessage(
      int message,
      string debugDescription,
      params FormParameter[] formOverrides)
    {
      this.LogMessage(MsrLogLevel.Debug4, "Displaying {0} message", debugDescription);
      this.DisplayMessage(message, formOverrides);
    }

    /// <summary>
    /// Uses MessageDisplayDelayTime as the hold time.
    /// </summary>
    private void DisplayMessageWithDelay(int message, params FormParameter[] formOverrides) => this.DisplayMessageWithDelay(message, MessageDisplayDelayTime, formOverrides);

    /// <summary>
    /// Sends the message, then blocks the calling thread for displayTimeMs so the message stays on
    /// screen before whatever the caller shows next.
    /// </summary>
    private void DisplayMessageWithDelay(
      int message,
      int displayTimeMs,
      params FormParameter[] formOverrides)
    {
      this.DisplayMessage(message, formOverrides);
      Thread.Sleep(displayTimeMs);
    }

    private void DisplayMessageWithDelay(
      int message,
      string debugDescription,
      params FormParameter[] formOverrides)
    {
      this.DisplayMessageWithDelay(message, MessageDisplayDelayTime, debugDescription, formOverrides);
    }

    private void DisplayMessageWithDelay(
      int message,
      int displayTimeMs,
      string debugDescription,
      params FormParameter[] formOverrides)
    {
      // Integer division logs whole seconds, so 2500 ms is reported as 2.
      this.LogMessage(MsrLogLevel.Debug4, "Displaying {0} message for {1} seconds", debugDescription, displayTimeMs / 1000);
      this.DisplayMessageWithDelay(message, displayTimeMs, formOverrides);
    }

    /// <summary>
    /// Builds the debit or credit choice on "EACCOUNT.K3Z": the prompt, labels on btn4 (debit) and
    /// btn6 (credit), and both buttons shown, with custom parameters appended after these defaults.
    /// PaymentOptions is read without a null check, so a payment context is required.
    /// </summary>
    private void DisplaySelectCardTypeForm(UppTransactionContext transactionContext)
    {
      List<FormParameter> parameters = new List<FormParameter>();
      parameters.Add(new FormTextOverride("PROMPTLINE1", UppFormPrompts.SELECT_PAYMENT));
      parameters.Add(new FormTextOverride("btn4", UppFormPrompts.BUTTON_DEBIT, true));
      parameters.Add(new FormTextOverride("btn6", UppFormPrompts.BUTTON_CREDIT, true));
      parameters.Add(new FormButtonOverride("btn4", FormButtonState.Show));
      parameters.Add(new FormButtonOverride("btn6", FormButtonState.Show));
      if (transactionContext.PaymentOptions.CustomFormParameters != null)
        parameters.AddRange(UppMsrDevice.GetFormParameters(transactionContext.PaymentOptions.CustomFormParameters));
      this.ModifiedTextElements.Update((IEnumerable<FormParameter>) parameters);
      this.CommManager.SendMessage(FormEntryRequest.Serialize(this.ConfigurationManager.DeviceEncoding, "EACCOUNT.K3Z", (IEnumerable<FormParameter>) parameters));
    }

    /// <summary>
    /// Confirms the amount on "ECONFIRM.K3Z" with yes on btn4 and no on btn6. The prompt is message
    /// 41 when CashbackAmount is above zero, otherwise 10. Like the card-type form, it requires
    /// non-null PaymentOptions.
    /// </summary>
    private void DisplayConfirmAmountForm(UppTransactionContext transactionContext)
    {
      int message;
      if (transactionContext.CashbackAmount > 0M)
        message = 41;
      else
        message = 10;
      List<FormParameter> parameters = new List<FormParameter>();
      parameters.Add(new FormTextOverride("PROMPTLINE1", message));
      parameters.Add(new FormTextOverride("btn4", UppFormPrompts.BUTTON_YES, true));
      parameters.Add(new FormTextOverride("btn6", UppFormPrompts.BUTTON_NO, true));
      parameters.Add(new FormButtonOverride("btn4", FormButtonState.Show));
      parameters.Add(new FormButtonOverride("btn6", FormButtonState.Show));
      if (transactionContext.PaymentOptions.CustomFormParameters != null)
        parameters.AddRange(UppMsrDevice.GetFormParameters(transactionContext.PaymentOptions.CustomFormParameters));
      this.ModifiedTextElements.Update((IEnumerable<FormParameter>) parameters);
      this.CommManager.SendMessage(FormEntryRequest.Serialize(this.ConfigurationManager.DeviceEncoding, "ECONFIRM.K3Z", (IEnumerable<FormParameter>) parameters));
    }

    /// <summary>
    /// Opens "CASHBA.K3Z" with only the caller's custom parameters, or an empty array when none are
    /// set.
    /// </summary>
    private void DisplayCashbackForm(UppTransactionContext transactionContext)
    {
      FormParameter[] formParameters = UppMsrDevice.GetFormParameters(transactionContext.PaymentOptions.CustomFormParameters);
      this.ModifiedTextElements.Update(formParameters);
      this.CommManager.SendMessage(FormEntryRequest.Serialize(this.ConfigurationManager.DeviceEncoding, "CASHBA.K3Z", formParameters));
    }

    /// <summary>
    /// Requests numeric cashback entry with a minimum length of zero. With HideCents it uses the
    /// default format and up to six characters; otherwise it uses custom format "3" and up to
    /// eight.
    /// </summary>
    private void DisplayCashbackEnterAmountForm()
    {
      UserInputOptions inputOptions = new UserInputOptions();
      inputOptions.Prompt = UserInputPrompt.Cashback;
      inputOptions.MinInputLength = 0;
      if (this.ConfigurationManager.CashBackOptions.HideCents)
      {
        inputOptions.Format = UserInputFormat.Default;
        inputOptions.MaxInputLength = 6;
      }
      else
      {
        inputOptions.Format = UserInputFormat.Custom;
        inputOptions.CustomFormat = "3";
        inputOptions.MaxInputLength = 8;
      }
      this.CommManager.SendMessage(NumericAlphaInputRequest.SerializeNumericInput(this.ConfigurationManager.DeviceEncoding, inputOptions));
    }

    /// <summary>
    /// Language selection on "ELANG.K3Z". btn1 and btn2 are always shown, and btn3 only when
    /// exactly three languages are configured. Custom parameters come from PaymentOptions,
    /// otherwise from CardReadOptions, as in DisplayCardReadElements.
    /// </summary>
    private void DisplaySelectLanguageForm(UppTransactionContext transactionContext)
    {
      List<FormParameter> parameters = new List<FormParameter>();
      parameters.Add(new FormButtonOverride("btn1", FormButtonState.Show));
      parameters.Add(new FormButtonOverride("btn2", FormButtonState.Show));
      if (this.ConfigurationManager.LanguageSupport.Count == 3)
        parameters.Add(new FormButtonOverride("btn3", FormButtonState.Show));
      else
        parameters.Add(new FormButtonOverride("btn3", FormButtonState.Hide));
      if (transactionContext.PaymentOptions != null && transactionContext.PaymentOptions.CustomFormParameters != null)
        parameters.AddRange(UppMsrDevice.GetFormParameters(transactionContext.PaymentOptions.CustomFormParameters));
      else if (transactionContext.CardReadOptions != null && transactionContext.CardReadOptions.CustomFormParameters != null)
        parameters.AddRange(UppMsrDevice.GetFormParameters(transactionContext.CardReadOptions.CustomFormParameters));
      this.ModifiedTextElements.Update((IEnumerable<FormParameter>) parameters);
      this.CommManager.SendMessage(FormEntryRequest.Serialize(this.ConfigurationManager.DeviceEncoding, "ELANG.K3Z", (IEnumerable<FormParameter>) parameters));
    }

    /// <summary>
    /// Runs only for an imager barcode device; other types return without sending. An empty form
    /// name falls back to "CAMERAB.K3Z", and empty text falls back to the SCAN_BARCODE prompt.
    /// </summary>
    private void DisplayBarcodeScanForm(string form = "", string text = "")
    {
      if (this.ConfigurationManager.BarcodeDeviceType != BarcodeDeviceType.Imager)
        return;
      string formName = string.IsNullOrEmpty(form) ? "CAMERAB.K3Z" : form;
      if (string.IsNullOrEmpty(text))
        this.DisplayForm(formName, (FormParameter) new FormTextOverride("PROMPTLINE1", UppFormPrompts.SCAN_BARCODE));
      else
        this.DisplayForm(formName, (FormParameter) new FormTextOverride("PROMPTLINE1", text));
    }

    /// <summary>
    /// Returns null after disposal instead of delegating. Otherwise it returns whatever the base
    /// implementation creates.
    /// </summary>
    public override IMsrDisplayOperation OpenDisplayOperation(DisplayOptions options)
    {
      if (this._isDisposed)
      {
        this.LogMessage(MsrLogLevel.Warning, "UppMsrDevice.OpenDisplayOperation() called after disposal");
        return null;
      }
      this.LogMessage(MsrLogLevel.Debug4, "OpenDisplayOperation() called");
      IMsrDisplayOperation displayOperation = base.OpenDisplayOperation(options);
      this.LogMessage(MsrLogLevel.Debug4, "Starting display operation");
      return displayOperation;
    }

    /// <summary>
    /// Factory override that binds a UppDisplayOperation to this device. It also returns null after
    /// disposal.
    /// </summary>
    protected override MsrDeviceDriverBase.MsrDeviceDisplayOperation CreateDisplayOperation(
      DisplayOptions options)
    {
      if (!this._isDisposed)
        return new UppMsrDevice.UppDisplayOperation(this, options);
      this.LogMessage(MsrLogLevel.Warning, "UppMsrDevice.CreateDisplayOperation() called after disposal");
      return null;
    }

    /// <summary>
    /// Answers the device's AID selection notification with a selection request and then waits in
    /// WaitForEmvAidSelectionResponse, except on the suspend and debit/credit paths. A non-success
    /// status aborts with DeviceError. With credit/debit selection on, contact cards suspend or
    /// pick the first non-debit AID, and other sources go to EmvSelectDebitOrCredit. With it off,
    /// ExternalAidSelector chooses.
    /// </summary>
    private void ProcessEmvAidSelectionNotification(
      UppTransactionContext transactionContext,
      EmvExternalAidSelectionNotification request)
    {
      if (request.Status != EmvHeader.EmvStatus.Success)
      {
        this.LogMessage(MsrLogLevel.Error, "Error in EMV AID selection notification: {0}", request.Status);
        this.AbortOperationInDispatch(OperationEventUtils.CreateFailureResult(MsrOperationResult.DeviceError, "Error in EMV AID selection notification: {0}", request.Status));
      }
      else if (this.ConfigurationManager.IsEmvCreditDebitSelectionOn)
      {
        // A null AID list is stored as an empty read-only list, so later steps can read CardAids
        // without a null check.
        transactionContext.CardAids = request.CardAids ?? new List<ChipDataElement>().AsReadOnly();
        if (transactionContext.CardData.CardSource == UppCardSource.EmvContact || transactionContext.CardData.CardSource == UppCardSource.EmvContactQuickChip)
        {
          // When SendOnDemandForms is a suspend step, no request is sent here; the state machine
          // moves to the suspend state instead.
          if (transactionContext.EmvSuspendSteps.Contains(UppEmvTransactionStep.SendOnDemandForms))
          {
            this.StateMachine.SetStateInDispatch(UppStateId.WaitForEmvContactSuspendStepV);
          }
          else
          {
            // A request without an AID leaves the choice to the device.
            if (request.CardAids == null || request.CardAids.Count == 0)
            {
              this.CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(this.ConfigurationManager.DeviceEncoding));
              this.StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
              return;
            }
            // Sends the first AID that IsDebitAid rejects. If every AID is debit, the request is
            // sent without an AID. Example: [debit, credit, credit] sends the second entry.
            foreach (ChipDataElement emv9FTag in request.CardAids)
            {
              if (!IsDebitAid(emv9FTag))
              {
                this.CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(this.ConfigurationManager.DeviceEncoding, emv9FTag));
                this.StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
                return;
              }
            }
            this.CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(this.ConfigurationManager.DeviceEncoding));
            this.StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
          }
        }
        else
          this.StateMachine.SetStateInDispatch(UppStateId.EmvSelectDebitOrCredit);
      }
      else if (request.CardAids == null || request.CardAids.Count == 0)
      {
        this.LogMessage(MsrLogLevel.Information, "33.11 message does not have any AID options");
        this.CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(this.ConfigurationManager.DeviceEncoding));
        this.StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
      }
      else
      {
        // SelectAid returning null means no offered AID matched the configured list, and the
        // request is then sent without an AID. Both paths end in WaitForEmvAidSelectionResponse.
        ChipDataElement emv9FTag = this.ConfigurationManager.ExternalAidSelector.SelectAid(request.CardAids);
        if (emv9FTag != null)
        {
          this.LogMessage(MsrLogLevel.Information, "AID {0} selected, sending to POI", emv9FTag.StringValue);
          this.CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(this.ConfigurationManager.DeviceEncoding, emv9FTag));
        }
        else
        {
          this.LogMessage(MsrLogLevel.Information, "None of the AIDs in the 33.11 message are in the configured list");
          this.CommManager.SendMessage(EmvExternalAidSelectionRequest.Serialize(this.ConfigurationManager.DeviceEncoding));
        }
        this.StateMachine.SetStateInDispatch(UppStateId.WaitForEmvAidSelectionResponse);
      }
    }
  }
}
