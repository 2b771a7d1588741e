using MsrLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace RbaLib {
  internal partial class CpxMsrDevice {
    /// <summary>
    /// Kinds of message delivered to a CpxEngineMessageHandler; each member's summary gives the
    /// result actions a handler is expected to return for it.
    /// </summary>
    internal enum CpxMessageType {
      /// <summary>
      /// Execution of a subroutine was canceled by a MenuSelect(-1) command. The message handler
      /// should return
      /// either <see cref="CpxMessageResultAction.CallSubroutine"/> to invoke the next subroutine
      /// or
      /// <see cref="CpxMessageResultAction.StopScript"/> to terminate the calling script. If neither
      /// is
      /// returned, <see cref="CpxMessageResultAction.StopScript"/> is assumed. This message has a
      /// static ID of zero, so it is not possible to test message handlers
      /// against this condition via MatchLess().
      /// </summary>
      SubroutineCancel = 0,

      /// <summary>
      /// A timer set via CpxScriptApi.SetTimer has expired. The message handler should return either
      /// CpxMessageResultAction.DeferProcessing to defer processing, CpxMessageResultAction.Unhandled
      /// to unconditionally continue execution of the script that was executing the SetTimer() command
      /// or CpxMessageResultAction.TailCall if it will invoke CpxMsrDevice.RunScript().
      /// </summary>
      TimerExpired = 1,

      /// <summary>
      /// An error occurred while executing the script.
      /// </summary>
      ScriptError = 2,

      /// <summary>
      /// The device generated a standard CPX message such as touch screen or PIN pad input.
      /// </summary>
      StandardMessage = 3,

      /// <summary>
      /// The VEGA device generated a EMV event message that requires a synchronous response.
      /// </summary>
      EmvSyncMessage = 4,

      /// <summary>
      /// The VEGA device generated a EMV event message that doesn't require a response.
      /// </summary>
      EmvAsyncMessage = 5,
    }

    /// <summary>
    /// Negative values are conditions raised by the driver itself rather than reported by the
    /// device; zero and above mirror device result codes, with menu choices counted from
    /// FirstOption.
    /// </summary>
    private enum CpxInputType {
      SendFailure = -1,

      /// <summary>
      /// A nonstandard timeout event was generated.
      /// </summary>
      Timeout = -2,

      /// <summary>
      /// An unexpected CpxResult was generated.
      /// </summary>
      UnknownResponse = -3,

      /// <summary>
      /// An error occurred that was not related to a v1 command operation (eg, an out of memory
      /// condition). The CpxResult of the generated message was 255 (CPXERR_SCRIPT_ERROR). The
      /// message's other fields are set per the results of CpxDevice.ReadLastError() if available
      /// or to default values otherwise.
      /// </summary>
      UnknownError = -255,

      /// <summary>
      /// No input occurred; values 5, 7 and 8 are not defined here, so converting them yields an
      /// unnamed enum value.
      /// </summary>
      None = 0,

      CommandFailed = 1,

      MacNotMatch = 2,

      RangeError = 3,

      UserCancel = 4,

      CorrEmpty = 6,

      F1Key = 10,

      F2F3Key = 11,

      F4Key = 12,

      CancelKey = 13,

      CorrectKey = 14,

      EnterKey = 15,

      /// <summary>
      /// Enter pressed with nothing entered; the key after EnterKey.
      /// </summary>
      Enter0Key = 16,

      /// <summary>
      /// A 58. prompt input that ended with a value (for amount prompts, the amount).
      /// </summary>
      Completed = 9,

      Amount = Completed,

      F2Key = F2F3Key,

      KeyCancel = CancelKey,

      /// <summary>
      /// A menu choice is reported as FirstOption plus the zero-based option index, so option 2
      /// arrives as 102.
      /// </summary>
      FirstOption = 100,

      ListSelect1 = FirstOption,

      /// <summary>
      /// The language menu lists English first, then French.
      /// </summary>
      LanguageEnglish = FirstOption,

      LanguageFrench = FirstOption + 1,
    }

    /// <summary>
    /// Describes how the card data capture should occur. This value
    /// is always <see cref="TryRetryFail"/> for CPX devices.
    /// </summary>
    public enum ReadOperationMode {
      /// <summary>
      /// The only defined mode, so a cast from any other integer yields an undefined value.
      /// </summary>
      TryRetryFail = 0,
    }

    /// <summary>
    /// How the card data was captured, from keyed entry through contact and contactless chip.
    /// </summary>
    private enum EntryModeEnum {
      Unspecified = 0,
      Keyed = 1,
      Msr = 2,
      ClessMsr = 3,
      Emv = 4,
      ClessEmv = 5,
    }

    /// <summary>
    /// Input modes for the prompt command; the numbering is not contiguous, so values must match
    /// the device exactly and not be renumbered.
    /// </summary>
    private enum Cpx58PromptInputMode {
      Alphanumeric = 2,
      Numeric = 3,
      Password = 5,
      Amount = 6,
      NumericPassword = 7,
    }

    /// <summary>
    /// Records which party currently drives the device connection, so that only one of them sends
    /// commands at a time.
    /// </summary>
    private enum DeviceOwner {
      None,
      MainObject,
      IdleThread,
      BackgroundScript
    }

    /// <summary>
    /// Extends the handler API with subroutine calls, which are only available to running script
    /// commands and not to message handlers.
    /// </summary>
    internal interface IScriptCommandApi : IMessageHandlerApi {
      void CallSubroutine(CpxEngineScript subroutine);
    }

    internal interface IMessageHandlerApi {
      CpxMsrDevice Owner { get; }

      void SetTimer(int timeoutMs);

      void ClearTimer();

      void RunNewScript(CpxEngineScript newScript);
    }

    private interface IPostInputEvent {
      [Obsolete]
      void PostInputEvent(MsrInputEventArgs e);
    }

    /// <summary>
    /// Handlers report their decision by writing to the result passed by reference instead of
    /// returning a value.
    /// </summary>
    internal delegate void CpxEngineMessageHandler(IMessageHandlerApi engine, CpxMessage message,
                                                   ref CpxMessageResult result);

    /// <summary>
    /// Positive values mean the message was consumed and the script carries on; zero and negative
    /// values end or redirect the current script.
    /// </summary>
    internal enum CpxMessageResultAction {
      MessageHandled = 1,
      ResumeScript = 2,
      DeferProcessing = 3,

      Unhandled = 0,
      StopScript = -1,
      AbortScript = -2,
      TailCall = -3,
      CallSubroutine = -4,
    }

    /// <summary>
    /// Returns true when a message matches the predicate it was built for.
    /// </summary>
    private delegate bool MessageFilter(MessageInfo mi);

    /// <summary>
    /// Tells the read loop whether to keep waiting, drop the message or finish the read.
    /// </summary>
    private enum MessageFilterResult {
      KeepReading = -1,
      EatMessage = 0,
      ReadComplete = 1,
    }

    private enum SendMessageWaitReplyStatus {
      InProgress = 0,
      Success = 1,
      SendFailed = 2,
      Canceled = 3,
      TimedOut = 4,
      UnknownError = 5,

      /// <summary>
      /// Nothing recorded yet; the status a handler starts with.
      /// </summary>
      NoData = InProgress,
    }

    /// <summary>
    /// Command codes sent to the smart card reader; the byte base type keeps each code to one byte
    /// on the wire.
    /// </summary>
    private enum SmartCardCmdType: byte {
      WaitInsert = 4,
      PowerUp = 5,
      WaitInsertPowerUpATR = 7,
      PowerUpATR = 8,
      PowerOff = 10,
      WaitRemove = 11,
      PowerOffWaitRemove = 12,
      AsyncCmd = 13,
      CancelCmd = 18,
      Status = 24,
      WaitRemoveEjectIdle = 14,
    }

    /// <summary>
    /// Selectors for device information queries; value 2 is not defined.
    /// </summary>
    private enum DeviceInformationType {
      CpxInfo = 0,
      SerialOptions = 1,
      DeviceType = 3,
      AppVersions = 4,
      Contactless = 5,
      E2EE = 6,
      PackageNumber = 7,
      HardwareSerial = 8,

      /// <summary>
      /// No selector: the plain "5D." query.
      /// </summary>
      Undefined = -1,
    }

    private enum MsrFallbackReasonCode {
      Unspecified = 0,
      EmvNotSupported = 1,
      ChipMalfunction = 2,
      EmvCodeMalfunction = 3,
      ReaderError = 4,
      CardError = 5,
    }

    private enum RemoveCardReason {
      Unspecified = 0,
      TransactionEnd = 1,
      MsrFallback = 2,
    }

    /// <summary>
    /// Identifies an SDK feature or service provided by a host system.
    /// </summary>
    public enum HostSupporType {
      /// <summary>
      /// No special host services are available.
      /// </summary>
      None = 0x00,

      /// <summary>
      /// The SDK must supply support for the Global East Certificate Authority manager.
      /// </summary>
      GlobalEast = 0x01,
    }

    /// <summary>
    /// Describes an MAC calculation algorithm or scheme that is used by a given host system.
    /// </summary>
    public enum MacCalculatorType {
      /// <summary>
      /// No calculation.
      /// </summary>
      None = 0x00,

      /// <summary>
      /// Global East terminals use the EMV CBC-MAC calculation scheme.
      /// </summary>
      GlobalEastEmv = 0x01,
    }

    /// <summary>
    /// Describes the chip mode.
    /// </summary>
    public enum ChipMode {
      /// <summary>
      /// Reading a non-contact card.
      /// </summary>
      NonChip = 0,

      /// <summary>
      /// Reading supported chip card.
      /// </summary>
      ChipCard = 1,

      /// <summary>
      /// Reading unsupported chip card.
      /// </summary>
      UnsupportedChipCard = 2,
    }
  }
}
