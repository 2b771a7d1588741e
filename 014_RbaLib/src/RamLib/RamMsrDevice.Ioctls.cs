/*
 * Drives the terminal for the driver base class. It answers attribute queries, opens and closes
 * the lane, reads swiped cards and cancels payments, keeps a local screen-saver flag, and runs
 * Ioctl commands for files, configuration, printing, raw commands and language.
 * GetDeviceAttributes, OnLaneOpenChanged and each Ioctl handler first take the dispatch-thread
 * lock and refuse to run when it is held. Cancellation and card reads are queued onto that thread
 * with ScheduleApc. Commands go out through SendMessageWaitReply, and their replies are checked
 * with IsSuccess. Several methods read and change the shared fields _ramConfig,
 * _transactionContext, _screenSaverOn and _sendMessageOptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Util;
using static RamLib.RamUtil;
using RbaLib;
using RbaLib.Ram;
using RbaLib.Ram.Encoding;

namespace RamLib
{
  internal partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, RbaLib.Ram.IRamConfigurationManager
  {
    /// <summary>
    ///   Retrieve information about the device version of this platform
    /// </summary>
    /// <param name="formatProvider">The NumberFormatter to use</param>
    /// <param name="diagnosticLevel">Level of details required. 0 returns basic information, >0 all available</param>
    /// <returns>An array of MsrDeviceAttributes</returns>
    /// <exception cref="MsrDeviceBusyException">Cannot access device data while an operation is in progress</exception>
    /// <exception cref="MsrFailureException">Unable to retrieve device data</exception>
    public override MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider, int diagnosticLevel)
    {
      // The lock keeps this query from sending commands while another exchange is using the
      // terminal.
      using (EventQueue.Lock acquire = SeizeDispatchThread())
      {
        // A held lock means an operation is running, so the caller gets a busy exception rather
        // than waiting.
        if (!acquire.IsLockAcquired)
        {
          throw new MsrDeviceBusyException("Cannot retrieve device attributes while an operation is executing");
        }

        List<MsrDeviceAttribute> results = new List<MsrDeviceAttribute>();

        // Each query below adds its attributes only when its own reply succeeds, so a failed query
        // leaves those entries out without stopping the rest.
        StandardRamCommands.ReadVersionResponse versionResp = GetVersionData(false);
        if (versionResp.Success)
        {
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.OsVersion, versionResp.RetailApplicationVersion));
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.AppName, versionResp.RetailPinPadPackageRelease));
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.AppVersion, versionResp.VerifyLibraryVersion));
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.ProductId, versionResp.FullHardwareIdentifier));
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.SecurityModuleVersion, versionResp.SecurityComponentVersion));
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.ManufacturerName, "INGENICO"));
        }

        StandardRamCommands.ReadCapabilitiesResponse capabResp = GetCapabilitiesData(false);
        if (capabResp.Success)
        {
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.SerialNumber, capabResp.SerialNumber));
        }

        // Unlike the other queries, the battery status is requested with true.
        StandardRamCommands.BatteryResponse batteryResp = GetBatteryStatus(true);
        if (batteryResp.Success)
        {
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.BatteryLevel, batteryResp.RemainingCapacityPercent));
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.BatteryStatus, batteryResp.ChargingStatus.ToString()));
        }

        StandardRamCommands.DfsStatusResponse fileSystemResp = GetFileSystemStatus(false);
        if (_dfsStatus.Success)
        {
          results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.RamSize, $"{fileSystemResp.TotalMB} MB"));
        }

        // The EMV flag is always reported, as "1" or "0", even when every device query failed.
        results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.EmvEnabled, _emvEnabled ? "1" : "0"));

        // The lifetime counter is read only when a diagnostic level above zero is requested.
        if (diagnosticLevel > 0)
        {
          // Get Swipe Count
          IRamResponse resp = SendMessageWaitReply(new StandardRamCommands.ReadLifeTimeCounterCommand(4));
          if (resp != null && resp.IsSuccess)
          {
            // The four data bytes form a big-endian count: for example, 00 00 01 2C gives 256 + 44
            // = 300 swipes.
            int count = 0;

            count += resp.Data[0] << 24;
            count += resp.Data[1] << 16;
            count += resp.Data[2] << 8;
            count += resp.Data[3];

            results.Add(new MsrDeviceAttribute(MsrDeviceAttribute.SwipeCount, count));
          }
        }

        return results.ToArray();
      }
    }

    /// <summary>
    /// A failed reply is only logged at verbose level, so printer setup never stops the caller.
    /// </summary>
    private void SetDefaultPrinterSettings()
    {
      IRamResponse resp = SendMessageWaitReply(new StandardRamCommands.PrinterSetFont42ColumnModeCommand());
      if (!resp.IsSuccess)
      {
        LogMessage(MsrLogLevel.Verbose, "Set printer column width failed: " + resp.ResponseDescription);
      }
    }

    /// <summary>
    /// As with the printer setting, a failed reply is only logged and nothing is thrown.
    /// </summary>
    private void SetDateTime()
    {
      IRamResponse resp = SendMessageWaitReply(StandardRamCommands.SetDateandTimeCommand.GetCommand());
      if (!resp.IsSuccess)
      {
        LogMessage(MsrLogLevel.Verbose, "Set date time failed: " + resp.ResponseDescription);
      }
    }

    /// <summary>
    /// Sends the contactless options that GetContactlessOptions builds, and SendConfigMessage logs
    /// one of the two messages depending on the outcome.
    /// </summary>
    public void SetContactlessOptions()
    {
      this.SendConfigMessage(
        new StandardRamCommands.ConfigureEmvL2ContactlessTransactionProcessingOptionsEmvCommand(
          this.GetContactlessOptions()),
        "Failed to update contactless options",
        "UpdateEmvConfig(): Contactless options updated.");
    }

    /// <summary>
    /// Rebuilds RamPrompts from scratch for each configured language, so languages that are no
    /// longer configured drop out.
    /// </summary>
    private void LoadLanguageFiles()
    {
      RamPrompts.Clear();
      foreach (string lc in _ramConfig.SupportedLanguages)
      {
        RamPromptFile rpf = ReadRamPromptFile(lc);
        if (rpf != null)
        {
          // A language whose prompt file could not be read is left out, except "en", which gets an
          // empty prompt file so a fallback entry exists.
          RamPrompts.Add(lc, rpf);
        }
        else if (lc == "en")
        {
          RamPrompts.Add("en", new RamPromptFile("en"));
        }
      }
    }

    /// <summary>
    /// Returns null when the file is missing or reading throws. An unreadable or invalid file
    /// instead yields an empty prompt file for that language.
    /// </summary>
    private RamPromptFile ReadRamPromptFile(string languageCode)
    {
      try
      {
        // The file name on the device is PROMPT_PREFIX followed by the upper-cased language code,
        // so "en" is read under PROMPT_PREFIX + "EN".
        byte[] toBeRead = ReadFile(PROMPT_PREFIX + languageCode.ToUpperInvariant());
        if (toBeRead == null)
          return null;

        RamPromptFile.FileStatus status;
        RamPromptFile rpf = RamPromptFile.Create(languageCode, toBeRead, out status);

        // Any status other than Valid discards the parsed content, and the language falls back to
        // an empty prompt file.
        if (status != RamPromptFile.FileStatus.Valid)
          rpf = new RamPromptFile(languageCode);

        return rpf;
      }
      catch (Exception ex)
      {
        this.LogMessage(MsrLogLevel.Error, "Error opening configuration file: {0}", new object[] { ex });
        return null;
      }
    }

    /// <summary>
    /// Sends the UI options from GetExtendedUIOptions without a language argument, which
    /// IoctlSetDeviceLanguage also uses to reset the language.
    /// </summary>
    public void SetExtendedUIOptions()
    {
      this.SendConfigMessage(
        new StandardRamCommands.ConfigureUserInterfaceOptionsEmvCommand((byte)1, this.GetExtendedUIOptions()),
        "Failed to update extended UI settings",
        "SetSupportedLanguages(): UI settings updated.");
    }

    public void SetAidAutoSelectMode()
    {
      // The flag value sent is 0 when AidAutoSelectOn is set and 1 when it is cleared.
      if (_ramConfig.AidAutoSelectOn)
      {
        this.SendConfigMessage(new StandardRamCommands.ApplicationSelectionFlagEmvCommand(0)
        , "Failed to update Application Selection Flag"
        , "ApplicationSelectionFlagDeviceEmvCommand(): SetAidAutoSelectMode on"
        );
      }
      else
      {
        this.SendConfigMessage(new StandardRamCommands.ApplicationSelectionFlagEmvCommand(1)
        , "Failed to update Application Selection Flag"
        , "ApplicationSelectionFlagPinPadEmvCommand(): SetAidAutoSelectMode off");
      }
    }

    #region Overrides of MsrDeviceDriverBase
    /// <summary>
    /// The terminal needs no keys from the host, so key loading and key exchange below only log a
    /// warning and report false.
    /// </summary>
    public override bool KeysNeeded { get { return false; } }

    /// <summary>
    /// The terminal encrypts with its own DUKPT keys, so there are no host keys to load.
    /// </summary>
    protected override bool LoadKeys(HostResponseData result)
    {
      LogMessage(MsrLogLevel.Warning, "LoadKeys(): the terminal takes no host keys.");
      return false;
    }

    protected override bool BeginKeyExchange(bool force)
    {
      LogMessage(MsrLogLevel.Warning, "BeginKeyExchange(): the terminal has no key exchange.");
      return false;
    }

    /// <summary>
    /// The payment is cancelled the way its current step allows (_abortNextAction): a running
    /// EMV transaction is stopped, a pending terminal command is cancelled and its reply ends the
    /// payment, otherwise the payment is torn down at once.
    /// </summary>
    protected override void CancelPayment()
    {
      // The decision runs on the dispatch thread, so it reads _abortNextAction in step with the
      // payment flow that sets it.
      ScheduleApc(_ =>
      {
        switch (_abortNextAction)
        {
          case OperationAbortMode.NoAbort:
            LogMessage(MsrLogLevel.Information, "CancelPayment(): the payment cannot be cancelled at this step.");
            break;
          case OperationAbortMode.StopEmv:
            SendEmvStopCommand(null, CardRemovalNextStep.EndTransaction);
            break;
          case OperationAbortMode.SendCancelCommand:
            SendCancelCommand();
            break;
          case OperationAbortMode.AbortImmediately:
            // If a command is still waiting for a reply, it is cancelled so the reply can end the
            // payment. Otherwise the payment is torn down at once.
            if (IsAsyncCommandInProgress)
              SendCancelCommand();
            else
              TearDownPaymentOperation(true);
            break;
          default:
            TearDownPaymentOperation(true);
            break;
        }
      }, null);
    }

    /// <summary>
    /// A card read prompts for a swipe; the swiped card comes back as the card-read event.
    /// </summary>
    protected override void RequestRead(CardReadOptions options)
    {
      // The transaction context and payment state are reset before the read is queued, so handlers
      // and failure paths see fresh state for this read.
      _handlingCardReadEvent = false;
      _transactionContext = new RamTransactionContext();
      _transactionContext.PaymentState = new PaymentState();
      ScheduleApc(_ =>
      {
        PreStartOperation();
        // Null options are replaced with defaults, and HandleCardReadResponse receives the reply
        // to the swipe prompt.
        DoSwipedEntry(options ?? new CardReadOptions(), HandleCardReadResponse);
      }, null);
    }

    protected override void CancelRequestRead()
    {
      // Cancellation is queued on the dispatch thread, and the cancelled read reaches
      // HandleCardReadResponse as a failed reply.
      ScheduleApc(_ => SendCancelCommand(), null);
    }

    /// <summary>
    /// Every branch finishes the operation and returns the terminal to idle, and the method returns
    /// true in each case.
    /// </summary>
    private bool HandleCardReadResponse(IRamResponse response)
    {
      if (response == null)
      {
        FailCardRead(MsrOperationResult.UnknownError, "No reply to the card read.");
        return true;
      }

      if (!response.IsSuccess)
      {
        // A cancel reply is reported as Aborted when the current operation was aborted, and as
        // UserCancel otherwise.
        if (response.ResponseCode == 0xFFFF || response.ResponseCode == RAM_STATUS_CANCELED)
          FailCardRead(CurrentOperation != null && CurrentOperation.IsAborted ? MsrOperationResult.Aborted : MsrOperationResult.UserCancel, "Card read cancelled.");
        else if (response.ResponseCode == 0x8E0A)
          FailCardRead(MsrOperationResult.UserTimeout, "Card read timed out.");
        else if (response.ResponseCode == 0x8E83)
          FailCardRead(MsrOperationResult.ReadError, "Reader error.");
        else
          FailCardRead(MsrOperationResult.DeviceError, string.Format("Card read failed ({0:X4}) {1}", response.ResponseCode, response.ResponseDescription));
        // Codes with no mapping become DeviceError, with the code shown as four hex digits, for
        // example "Card read failed (1234) ...".
        return true;
      }

      // The encryption data is filled in before the card data, and both come from
      // _transactionContext, which RequestRead set up.
      _transactionContext.CardData.FormFactor = MsrLib.FormFactor.Card;
      PopulateEncryptionResponse();
      PopulateCardReadResponse(response.Data);

      MsrOperationEventFields f = GetCurrentMsrOperationEventFields();
      f.EventType = MsrEventType.CardRead;
      f.NotificationType = MsrEventNotificationType.OneWay;
      f.Result = MsrOperationResult.Success;
      OnOperationEvent(f);
      // The success event is raised first, then the operation is marked complete and the display
      // goes back to idle, matching the order in FailCardRead.
      SetOperationComplete();
      GotoIdleState();
      return true;
    }

    /// <summary>
    /// Shared failure path for card reads: logs the message, raises a one-way OperationFailed event
    /// with the given result, completes the operation and returns to idle.
    /// </summary>
    private void FailCardRead(MsrOperationResult result, string message)
    {
      LogMessage(MsrLogLevel.Information, "Card read: {0}", message);
      var f = new MsrOperationEventFields
      {
        EventType = MsrEventType.OperationFailed,
        NotificationType = MsrEventNotificationType.OneWay,
        Result = result,
        ErrorMessage = message,
      };
      OnOperationEvent(f);
      SetOperationComplete();
      GotoIdleState();
    }

    #endregion

    /// <summary>
    /// Ending a transaction only resets the display and screen saver through GotoIdleState.
    /// </summary>
    protected override void OnEndTransaction()
    {
      LogMessage(MsrLogLevel.Verbose, "OnEndTransaction(): Entering idle state");
      GotoIdleState();
    }

    protected override void OnLaneOpenChanged(bool isOpen)
    {
      // talk to device only from one thread at a time
      using (EventQueue.Lock acquire = SeizeDispatchThread())
      {
        // If the lock is busy, the status change is logged as critical and not applied. It is not
        // retried later.
        if (acquire.IsLockAcquired)
        {
          UpdateLaneOpenStatus(isOpen);
        }
        else
          LogMessage(MsrLogLevel.Critical, "*** WARNING *** cannot update lane open/closed status, device busy");
      }
    }

    /// <summary>
    /// Only None and FreewayMac validation are accepted, and every other mode reports false.
    /// </summary>
    public override bool IsValidationModeSupported(ValidationMode validationMode)
    {
      switch (validationMode)
      {
        case ValidationMode.None:
        case ValidationMode.FreewayMac:
          return true;

        default:
          return false;
      }
    }

    /// <summary>
    /// Null or empty means no forced mode and is accepted. Names are compared exactly, so "Keyed"
    /// in another case is rejected.
    /// </summary>
    protected override bool IsForcedEntryModeSupported(string entryMode)
    {
      if (string.IsNullOrEmpty(entryMode))
      {
        return true;
      }

      if (entryMode == "keyed")
      {
        return true;
      }

      if (entryMode == "swiped")
      {
        return true;
      }

      if (entryMode == "scanned")
      {
        // Scanning needs both a terminal version that supports barcode reads and the
        // ScannerEnabled setting.
        if (_compatability.SupportsBarcodeReads && _ramConfig.ScannerEnabled)
        {
          return true;
        }
        else
        {
          LogMessage(MsrLogLevel.Error, "RAM version {0} does not support barcode scanning", _compatability.Version);
          return false;
        }
      }

      return false;
    }

    /// <summary>
    /// Opening and closing send different command sequences. Replies are checked only for the first
    /// encryption-level request.
    /// </summary>
    private void UpdateLaneOpenStatus(bool isOpen)
    {
      if (isOpen)
      {
        SendMessageWaitReply(new StandardRamCommands.DisplayControlCommand(3, null));
        // If the terminal rejects encryption level 0x99, level 0 is sent as a fallback, and that
        // reply is not checked.
        if (!SendMessageWaitReply(new StandardRamCommands.SelectEncryptionLevelE2ECommand(0x99)).IsSuccess)
        {
          SendMessageWaitReply(new StandardRamCommands.SelectEncryptionLevelE2ECommand(0));
        }

        // GotoIdleState forces the screen saver back on after the lane opens.
        GotoIdleState();
      }
      else
      {
        // The screen saver is turned off before the lane-closed prompt is shown.
        TurnOffScreenSaver();
        this.SendMessageWaitReply(new StandardRamCommands.DisplayControlCommand(0, null));
        // The lane-closed prompt uses the cardholder's current language, with the configured
        // default language as the fallback.
        SendMessageWaitReply(StandardRamCommands.DisplayText(
          _compatability.CanDisplayEcrPrompts,
          RamPrompt.LaneClosed,
          GetCurrentCardholderLanguage(),
          _ramConfig.DefaultLanguage,
          this));
      }
    }

    /// <summary>
    /// Sends one line of text to the given row without checking the reply.
    /// </summary>
    public void DisplayText(ushort row, string text)
    {
      SendMessageWaitReply(StandardRamCommands.DisplayTextOnSpecificLine(row, text));
    }

    /// <summary>
    /// The transaction's own language wins, and otherwise the ioctl override is used, which may be
    /// null.
    /// </summary>
    private string GetCurrentCardholderLanguage()
    {
      if (_transactionContext != null
          && _transactionContext.PaymentState != null
          && !string.IsNullOrEmpty(_transactionContext.PaymentState.Language))
      {
        return _transactionContext.PaymentState.Language;
      }

      // if we haven't set the language for the transaction to None or something in
      // between, we'll return the current override.

      return _ramConfig.OverrideLanguage;
    }

    /// <summary>
    /// Sends the reset command and does not check the reply.
    /// </summary>
    public override void Reboot()
    {
      SendMessageWaitReply(new StandardRamCommands.ResetPINPadCommand());
    }

    #region Communications

    /// <summary>
    /// The reply event and device are released before the base class disposes its own resources.
    /// </summary>
    public override void Dispose()
    {
      _syncReply_event.Close();
      dev.Dispose();

      base.Dispose();
    }

    /// <summary>
    /// Logs the problem as critical and then reboots the terminal through Reboot.
    /// </summary>
    private void ReportDeviceInUnknownState(string message)
    {
      LogMessage(MsrLogLevel.Critical, "*** CRITICAL *** " + message + ", rebooting");
      this.Reboot();
    }

    /// <summary>
    /// A null reply and a failed reply both throw MsrFailureException. The failed case includes the
    /// response code as four hex digits and its description.
    /// </summary>
    private void ThrowIfUnsuccessful(IRamResponse resp, string message)
    {
      if (resp == null)
      {
        throw new MsrFailureException(message + "(No response)");
      }

      if (!resp.IsSuccess)
      {
        throw new MsrFailureException(
          string.Format(
            "{0}: Response Code: [{1}] Description: {2}",
            message,
            resp.ResponseCode.ToString("X4"),
            resp.ResponseDescription));
      }
    }

    /// <summary>
    /// Both code-based overloads build the message "Device reported error XXXX while
    /// &lt;timing&gt;" and pass it to the message overload.
    /// </summary>
    private MsrOperationEventFields CreateFailureResult(MsrOperationResult res, string errorTiming, ushort responseCode)
    {
      return
        CreateFailureResult(res, string.Format("Device reported error {0:X4} while {1}", responseCode, errorTiming));
    }

    private MsrOperationEventFields CreateFailureResult(
      MsrOperationResult res,
      string errorTiming,
      IRamResponse response)
    {
      // Only this overload logs the parsed error detail, at Debug2 level, before building the
      // failure fields.
      LogMessage(MsrLogLevel.Debug2, "Device error: " + ErrorParser.ParseError(response));
 
      return
        CreateFailureResult(res, string.Format("Device reported error {0:X4} while {1}", response.ResponseCode, errorTiming));
    }

    /// <summary>
    /// Reads _transactionContext.PaymentState, so a transaction context must exist when this
    /// overload is called.
    /// </summary>
    private MsrOperationEventFields CreateFailureResult(MsrOperationResult res, string errorMessage)
    {
      MsrOperationEventFields paymentFailedFields = new MsrOperationEventFields();
      paymentFailedFields.ChipMode = this._emvEnabled;
      paymentFailedFields.ErrorMessage = errorMessage;
      MsrEventUtil.FillPaymentFailedEventFields(logShim, _transactionContext.PaymentState, paymentFailedFields, res, true);

      return paymentFailedFields;
    }

    /// <summary>
    /// Clears the display and forces the screen saver on, so the command is re-sent even if the
    /// flag already says it is on.
    /// </summary>
    private void GotoIdleState()
    {
      SendMessageWaitReply(StandardRamCommands.ClearDisplay());
      TurnOnScreenSaver(true);
    }

    /// <summary>
    /// _screenSaverOn tracks what this class last sent. The command is skipped when the flag says
    /// the saver is already off.
    /// </summary>
    private void TurnOffScreenSaver()
    {
      if (_screenSaverOn)
      {
        SendMessageWaitReply(StandardRamCommands.TurnOffScreenSaver());

        _screenSaverOn = false;
      }
    }

    private void TurnOnScreenSaver(bool force)
    {
      // With force true, the screen saver command is sent whatever the flag says.
      if (!_screenSaverOn | force)
      {
        SendMessageWaitReply(StandardRamCommands.TurnOnScreenSaver());

        _screenSaverOn = true;
      }
    }

    /// <summary>
    /// The screen saver is cleared before an operation starts so the operation's prompts are
    /// visible.
    /// </summary>
    private void PreStartOperation()
    {
      TurnOffScreenSaver();
    }

    #endregion Communications

    /// <summary>
    /// The dispatch type is ignored, so every posted action runs the same way through ScheduleApc.
    /// </summary>
    protected override void PostToDispatchThread(DispatchType dt, Action a)
    {
      ScheduleApc(_ => a.Invoke(), null);
    }

    public override IMsrPaymentOperation OpenPaymentOperation(PaymentOptions mpp)
    {
      // Kill any pending ram display operations.
      RamDisplayOperation op = CurrentOperation as RamDisplayOperation;

      // A pending display operation is told it was replaced before the base class opens the
      // payment.
      if (op != null)
        op.KilledByPaymentOperation();

      return base.OpenPaymentOperation(mpp);
    }

    /// <summary>
    /// Each handled code runs its handler through IoctlSyncWrapper, so it runs only when the
    /// dispatch lock can be taken within DefaultTimeout.
    /// </summary>
    public override Object Ioctl(int code, Object arg)
    {
      switch (code)
      {
        case IOCTL_RAM_WRITE_FILE:
          {
            return IoctlSyncWrapper(IoctlWriteFile, arg);
          }

        case IOCTL_RAM_RAW_COMMAND:
          {
            return IoctlSyncWrapper(IoctlRawCommand, arg);
          }

        case IOCTL_RAM_LIST_FILE:
          {
            return IoctlSyncWrapper(IoctlListFile, arg);
          }

        case IOCTL_RAM_DELETE_FILE:
          {
            return IoctlSyncWrapper(IoctlDeleteFile, arg);
          }

        case IOCTL_RAM_UPDATE_EMV_SETTINGS:
          {
            return IoctlSyncWrapper(IoctlUpdateEmvSettings, arg);
          }

        case IOCTL_RAM_PRINT_MESSAGE:
          {
            return IoctlSyncWrapper(IoctlPrintMessage, arg);
          }
        case IOCTL_RAM_READ_CONFIG:
          {
            return IoctlSyncWrapper(IoctlReadConfig, arg);
          }
        case IOCTL_RAM_WRITE_CONFIG:
          {
            return IoctlSyncWrapper(IoctlWriteConfig, arg);
          }
        case IOCTL_RAM_CYCLE_OFFLINE:
          {
            return IoctlSyncWrapper(IoctlCycleOffline, arg);
          }
        case IOCTL_RAM_READKEYPRESS:
          {
            return IoctlSyncWrapper(IoctlReadSingleKeypress, arg);
          }

        case Ioctls.IOCTL_DEVICE_SET_LANGUAGE:
          {
            return IoctlSyncWrapper(IoctlSetDeviceLanguage, arg);
          }
      }

      // Codes not matched here go to the base class.
      return base.Ioctl(code, arg); // might be one we handle
    }

    /// <summary>
    /// Signature shared by the Ioctl handlers that IoctlSyncWrapper runs.
    /// </summary>
    delegate Object IoctlFunction(Object arg);

    public override byte[] GetDeviceConfigurationPackage(DeviceConfiguration deviceConfig)
    {
      RamDeviceConfigReader configReader = new RamDeviceConfigReader(this);

      // A null configuration asks for the current one. A configuration that is not a
      // RamDeviceConfiguration reaches the overload as null through the "as" cast.
      return deviceConfig == null
               ? configReader.GetDeviceConfigurationInMemory()
               : configReader.GetDeviceConfigurationInMemory(deviceConfig as RamDeviceConfiguration);
    }

    /// <summary>
    /// The string form is deserialized first and then follows the same path as the object overload.
    /// </summary>
    public override byte[] GetDeviceConfigurationPackage(string deviceConfig)
    {
      return GetDeviceConfigurationPackage(RamDeviceConfiguration.Deserialize(deviceConfig));
    }

    public override DeviceConfiguration CheckDeviceConfiguration(DeviceConfiguration deviceConfig)
    {
      // Same null rule as GetDeviceConfigurationPackage: null checks the current configuration,
      // and any other value is cast with "as".
      RamDeviceConfigReader configReader = new RamDeviceConfigReader(this);

      return deviceConfig == null
               ? configReader.GetDeviceConfiguration()
               : configReader.GetDeviceConfiguration(deviceConfig as RamDeviceConfiguration);
    }

    /// <summary>
    /// Gathers every reply segment first, then parses the combined bytes as a two-byte count
    /// followed by zero-terminated names.
    /// </summary>
    internal List<string> ListFiles(string directory)
    {
      List<byte> lb = new List<byte>();

      IRamResponse resp;
      do
      {
        // The directory listing request is repeated while the terminal answers with code 8, and
        // each segment's data is appended to lb.
        resp = SendMessageWaitReply(StandardRamCommands.ListDirectory(directory));

        if (!resp.IsSuccess)
          throw new MsrFailureException("ListFiles(): Unable to enumerate files");

        lb.AddRange(resp.Data);
      }
      while (resp.ResponseCode == 8 /* need more segments */);

      // The count is little-endian, so leading bytes 03 00 mean three files.
      int count = lb[1] << 8;
      count += lb[0];

      int i = 2;
      List<string> files = new List<string>();
      StringBuilder sb = new StringBuilder();

      // For example, data 02 00 'A' 00 'B' 00 yields directory+"A" and directory+"B". Bytes after
      // the last zero terminator are dropped.
      for (; i < lb.Count; i++)
      {
        if (lb[i] == 0)
        {
          files.Add(directory + sb);
          sb = new StringBuilder();
        }
        else
        {
          sb.Append((char)lb[i]);
        }
      }

      // The listing counts as incomplete when the number of names parsed differs from the count in
      // its header.
      if (count != files.Count)
        throw new MsrFailureException("ListFiles(): File list incomplete");

      return files;
    }

    #region Ioctls

    /// <summary>
    /// Bit 1 closes the lane and bit 2 opens it, in that order. Null means 3 when the lane is open,
    /// so it is closed and reopened, and 0 when it is closed, so nothing happens.
    /// </summary>
    private Object IoctlCycleOffline(Object arg)
    {
      int value = (arg == null) ? (_laneOpen ? 1 | 2 : 0) : (int)arg;

      if ((value & 1) != 0)
        OnLaneOpenChanged(false);

      if ((value & 2) != 0)
        OnLaneOpenChanged(true);

      return null;
    }

    /// <summary>
    /// A key missing from the configuration is returned as the string "MissingKey" rather than
    /// null.
    /// </summary>
    private Object IoctlReadConfig(Object args)
    {
      string key = (string)args;
      return ReadConfig(key) ?? "MissingKey";
    }

    public string ReadConfig(string key)
    {
      if (_ramConfig.ContainsKey(key))
        return _ramConfig[key];
      return null;
    }

    /// <summary>
    /// Expects a string array of exactly a key and a value. The value is stored in memory and
    /// pushed to the device only when the configuration is marked dirty.
    /// </summary>
    private Object IoctlWriteConfig(Object oArgs)
    {
      string[] args = (string[])oArgs;
      if (args.Length != 2)
        throw new ArgumentException("2 arguments required", "args");

      _ramConfig.AddOrUpdateValue(args[0], args[1]);

      // The dirty flag is cleared only when the write to the device succeeds, so a failed write
      // stays pending for the next change. The method returns true either way.
      if (_ramConfig.IsDirty &&
        RamIniConfigHelpers.WriteConfigToDeviceAndUpdateHash(this, RAM_CONFIG_INI, _ramConfig, null, true))
      {
        _ramConfig.IsDirty = false;
      }

      return true;
    }

    /// <summary>
    /// Changing the language while an operation runs is refused.
    /// </summary>
    private Object IoctlSetDeviceLanguage(Object message)
    {
      if (CurrentOperation != null)
        throw new MsrFailureException("Cannot reset language while an operation is in progress.");

      // Clearing PaymentState makes GetCurrentCardholderLanguage fall back to the override
      // language set here.
      if (_transactionContext != null)
        _transactionContext.PaymentState = null;

      // A null message resets the terminal UI options to their default and clears the override.
      if (message == null)
      {
         this.SetExtendedUIOptions();
        _ramConfig.OverrideLanguage = null;

        return true;
      }

      string ioctlMessage = message.ToString();

      IRamResponse resp = this.SendConfigMessage(
        new StandardRamCommands.ConfigureUserInterfaceOptionsEmvCommand((byte)1, this.GetExtendedUIOptions(ioctlMessage)),
        "Failed to update device language",
        "ConfigureUserInterfaceOptionsEmvCommand(): IoctlSetDeviceLanguage");


      if (!resp.IsSuccess)
        throw new MsrFailureException("Could not update language.");

      // The override is stored only after the terminal accepted the new language, and the raw
      // reply is returned to the caller.
      _ramConfig.OverrideLanguage = ioctlMessage;

      return resp;
    }

    /// <summary>
    /// Shows the message as a single non-numeric keypad prompt in the cardholder language and
    /// returns the terminal's reply object.
    /// </summary>
    private object IoctlReadSingleKeypress(object message)
    {
      object retVal;

      IRamCommand cmd = new StandardRamCommands.ReadKeypadCommand(
        3,
        StandardRamCommands.BuildPromptsForNonNumericReadKeypadCommand(
          new[] { (string)message },
          null,
          DefaultTimeout,
          GetCurrentCardholderLanguage(),
          _ramConfig.DefaultLanguage,
          this));

      IRamResponse resp = SendMessageWaitReply(cmd);

      // A failed reply throws rather than returning a code.
      if (!resp.IsSuccess)
        throw new MsrFailureException("Could not get value.");

      retVal = resp;

      return retVal;
    }

    /// <summary>
    /// Prints the message in segments and ejects paper afterward. It returns "0" on success, "4" if
    /// the eject fails, "3" for reply 0xC400 and the upper-case hex code for any other error.
    /// </summary>
    private object IoctlPrintMessage(object message)
    {
      // CRLF becomes CR, and any remaining LF and tab characters are removed, so CR is the only
      // line separator that reaches the printer.
      string toBePrinted = ((string)message).Replace("\r\n", "\r").Replace("\n", "").Replace("\t", "");
      byte[] printBuffer = PrinterEncoding.Encoder.GetBytes(toBePrinted);

      const int MAX_SEGMENT_LENGTH = 252;
      int sent = 0;
      IRamResponse resp;
      do
      {
        int remain = printBuffer.Length - sent;
        int cnt = remain;

        bool hadLineBreak = false;
        // Up to 255 bytes go out in one segment. Longer text is cut at the last CR within the next
        // 255 bytes, or at 252 bytes when there is none.
        if (remain > 255)
        {
          // Array.LastIndexOf searches backward from sent+255. For example, with 300 bytes left
          // and a CR at offset 200, the segment is 200 bytes and excludes that CR.
          int lastLineBreak = Array.LastIndexOf(printBuffer, (byte) 0x0D, sent + 255) - sent;
          // A result of zero or less means there is no CR after the segment start in the window,
          // so a fixed-length cut is used.
          if (lastLineBreak <= 0)
          {
            cnt = MAX_SEGMENT_LENGTH;
          }
          else
          {
            cnt = lastLineBreak;
            hadLineBreak = true;
          }
        }

        byte[] subSegment = new byte[cnt];
        Array.Copy(printBuffer, sent, subSegment, 0, subSegment.Length);
        resp = SendMessageWaitReply(new StandardRamCommands.PrinterPrintTextCommand(subSegment), DefaultTimeout);

        // Tracing is turned off after the first segment's exchange, and the error paths below set
        // it back to None.
        _sendMessageOptions = SendMessageOptions.NoTrace;
        if (resp == null)
        {
          _sendMessageOptions = SendMessageOptions.None;
          throw new MsrFailureException("PrintMessage(): No reply from device");
        }

        if (!resp.IsSuccess)
        {
          LogMessage(
            MsrLogLevel.Information,
            "PrintMessage(): Received error response: 0x{0:X4}",
            resp.ResponseCode);

          _sendMessageOptions = SendMessageOptions.None;
          if (resp.ResponseCode == 0xC400)
          {
            return "3";
          }
          else
          {
            return Convert.ToString(resp.ResponseCode, 16).ToUpper();
          }
        }

        sent += cnt;

        // When the cut was made at a CR, that CR is skipped, so in the example sending resumes at
        // offset 201.
        if (hadLineBreak && printBuffer[sent - 1] != 0x0D)
        {
          sent += 1;
        }
      }
      while (sent < printBuffer.Length);

      resp = SendMessageWaitReply(new StandardRamCommands.PrinterPaperEjectCommand());

      return (resp != null && resp.IsSuccess) ? "0" : "4";
    }

    /// <summary>
    /// Unlike GetDeviceAttributes, this waits up to DefaultTimeout for the lock before reporting
    /// the terminal as busy.
    /// </summary>
    private Object IoctlSyncWrapper(IoctlFunction handler, Object arg)
    {
      using (EventQueue.Lock acquire = TrySeizeDispatchThread(DefaultTimeout))
      {
        if (!acquire.IsLockAcquired)
          throw new MsrDeviceBusyException("Cannot perform this IOCTL during an operation");

        return handler(arg);
      }
    }

    /// <summary>
    /// Takes a dictionary holding filename, contents and the optional flags isConfig, overwrite and
    /// unpack. It routes the file by its name and these flags.
    /// </summary>
    private Object IoctlWriteFile(Object _arg)
    {
      TurnOffScreenSaver();
      IDictionary arg = ((IDictionary)_arg);
      string filename = (string)arg["filename"];
      // A missing isConfig or unpack entry counts as false, while a missing overwrite entry counts
      // as true.
      bool isConfig = (arg["isConfig"] != null) && ((bool)arg["isConfig"]);
      bool overwriteExisting = !arg.Contains("overwrite") || (bool)arg["overwrite"];
      byte[] bData = (arg["contents"] == null) ? null : (byte[])arg["contents"];
      bool unpackArchive = (arg["unpack"] != null) && ((bool)arg["unpack"]);
      bool isZip = filename.ToUpperInvariant().EndsWith(".ZIP");

      if (!isZip && !isConfig)
      {
        // A known configuration file is matched either by its full name or by a filename equal to
        // the part after its last slash. Matched files are parsed and applied instead of only
        // written.
        if (BIN_LIST_INI == filename || BIN_LIST_INI.EndsWith("/" + filename))
        {
          // When the terminal version lacks bin list support, the file is stored but not applied.
          if (_compatability.SupportsBinList)
          {
            return RamIniConfigHelpers.UpdateRamIniFile<BinList>(this, filename, bData, null);
          }
          else
          {
            Log(
              MsrLogLevel.Error,
              "Bin List files not supported on this version.  Written to disk but not parsed or loaded onto device.");
            return WriteFile(filename, bData, overwriteExisting);
          }
        }
        else if (EMV_CONFIG_INI == filename || EMV_CONFIG_INI.EndsWith("/" + filename))
        {
          return RamIniConfigHelpers.UpdateRamIniFile<EmvConfig>(this, filename, bData, null);
        }
        else if (RAM_CONFIG_INI == filename || RAM_CONFIG_INI.EndsWith("/" + filename))
        {
          return RamIniConfigHelpers.UpdateRamIniFile(this, filename, bData, _ramConfig);
        }
        else
        {
          return WriteFile(filename, bData, overwriteExisting);
        }
      }
      else if (!isZip & isConfig)
      {
        // A single configuration file that is not a zip goes through the file manager's transfer.
        return RamFileManager.TransferFileToDevice(this, logShim, filename, bData);
      }
      else if (isZip && (isConfig | unpackArchive))
      {
        // A zip is unpacked to the terminal only when isConfig or unpack is set. Otherwise the
        // method returns false.
        try
        {
          _sendMessageOptions = RbaLib.SendMessageOptions.NoTrace;
          return RamFileManager.TransferFilesToDevice(this, logShim, bData);
        }
        finally
        {
          // The finally block restores tracing even if the transfer throws.
          _sendMessageOptions = RbaLib.SendMessageOptions.None;
        }
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// A byte array is sent as is, an IRamCommand is sent as a command, and any other value is
    /// turned into bytes with StringToByteArray. Raw sends return a printable string of the reply.
    /// </summary>
    private Object IoctlRawCommand(Object arg)
    {
      Object result;

      if (arg is byte[])
      {
        result = SendRawMessage((byte[])arg, ValidIfData, DefaultTimeout).CreatePrintableString();
      }
      else if (arg is IRamCommand)
      {
        result = SendMessageWaitReply((IRamCommand)arg);
      }
      else
      {
        byte[] rawInput = RamUtil.StringToByteArray(arg.ToString());
        result = SendRawMessage(rawInput, ValidIfData, DefaultTimeout).CreatePrintableString();
      }

      // A null result becomes the text "No data returned".
      return result ?? "No data returned";
    }

    private Object IoctlListFile(Object _arg)
    {
      IDictionary arg = ((IDictionary)_arg);
      string filename = (string)arg["filename"];
      // The isConfig entry is unboxed directly, so it must be present and must be a bool.
      bool isConfig = (bool)arg["isConfig"];

      // FileInfo is used only to check whether the name has an extension.
      FileInfo fi = new FileInfo(filename);

      if (isConfig)
      {
        // A config request ignores the filename and returns the configuration file listing.
        return ListConfigFilesTetra();
      }
      else if (!string.IsNullOrEmpty(fi.Extension))
      {
        return ReadFile(filename);
      }
      else
      {
        // A name without an extension is not supported.
        throw new NotSupportedException();
      }
    }

    private Object IoctlDeleteFile(Object _arg)
    {
      IDictionary arg = ((IDictionary)_arg);
      string filename = (string)arg["filename"];
      // Deleting configuration files is not supported.
      if ((bool)arg["isConfig"])
        throw new NotSupportedException();

      return DeleteFile(filename);
    }

    /// <summary>
    /// Accepts a path ending in .xml or .ini, an XmlDocument, or a Hashtable of four XmlDocuments.
    /// Any other input returns false.
    /// </summary>
    private Object IoctlUpdateEmvSettings(Object _arg)
    {
      if (_arg is string)
      {
        string sArg = _arg.ToString();

        // The endings are compared case-sensitively. An XML file is applied only as the contact
        // AID document, with the other three set to null.
        if (sArg.EndsWith(".xml"))
        {
          XmlDocument aid = new XmlDocument();
          aid.Load(sArg);

          return UpdateEmvConfig(aid, null, null, null);
        }
        else if (sArg.EndsWith(".ini"))
        {
          // The .ini path is read from the local disk and applied as the EMV configuration.
          return RamIniConfigHelpers.UpdateRamIniFile<EmvConfig>(this, sArg, File.ReadAllBytes(sArg), null);
        }
        else
        {
          return false;
        }
      }
      else if (_arg is XmlDocument)
      {
        return UpdateEmvConfig((XmlDocument)_arg, null, null, null);
      }
      else if (_arg is Hashtable)
      {
        // A key missing from the table yields null for that document in the update.
        Hashtable h = (Hashtable)_arg;
        XmlDocument aid = (XmlDocument)h["EMVCONTACT"],
                    aidCtls = (XmlDocument)h["EMVCLESS"],
                    capk = (XmlDocument)h["EMVCONTACTSUPPLEMENTAL"],
                    capkCtls = (XmlDocument)h["EMVCLESSSUPPLEMENTAL"];

        return UpdateEmvConfig(aid, aidCtls, capk, capkCtls);
      }
      else
      {
        LogMessage(MsrLogLevel.Error, "EMV Settings were not XML string, XmlDocument, or an ini file");
        return false;
      }
    }

    #endregion Ioctls

    #region Display

    /// <summary>
    /// Builds a form in the cardholder language, with the default language as fallback. It fills
    /// the placeholders, turns the form into markup and wraps it in a formatted display command.
    /// </summary>
    public IRamCommand GetFormattedDisplay(TextReader tr, IDictionary<string, string> placeHolderValues)
    {
      RamForm rf = new RamForm(GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this);
      rf.Load(tr, placeHolderValues);
      string markup = rf.GetMarkupText();

      return StandardRamCommands.DisplayFormattedText(_compatability.CanDisplayEcrPrompts, markup);
    }
    public IRamCommand GetFormattedDisplay(UpdateDisplayOptions inputOptions)
    {
      RamForm rf = new RamForm(GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this);
      // CustomFormParameters is cast to a string dictionary, so it must hold that type or be null.
      IDictionary<string, string> formParameters = (IDictionary<string, string>)inputOptions.CustomFormParameters;
      rf.Load(inputOptions.DisplayLines, formParameters, false, false);

      string markup = rf.GetMarkupText();

      return StandardRamCommands.DisplayFormattedText(_compatability.CanDisplayEcrPrompts, markup);
    }

    #endregion Display
  }
}
