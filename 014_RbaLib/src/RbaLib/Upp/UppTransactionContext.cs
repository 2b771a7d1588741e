/*
 * Holds the mutable state of one UPP payment transaction, which the transaction logic reads and
 * writes as it proceeds. Three reset methods restore defaults with different reach. Reset, also
 * run by the constructor, clears nearly everything for a new transaction. ResetForCardRead clears
 * only card-specific results so a read can start over. ResetForSca restarts the read for an SCA
 * upgrade from OriginalPaymentOptions.
 */
using System;
using System.Collections.ObjectModel;
using MsrLib;
using MsrLib.Enums;
using RbaLib.Upp.Barcode;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp
{
   /// <summary>
  /// Holds all data used during the current UPP transaction
  /// </summary>
  internal class UppTransactionContext
  {
    #region Properties

    internal Boolean Abort { get; set; }
    internal Boolean SendTransactionCancelOnAbort { get; set; }
    internal UppRequestType RequestType { get; set; }
    internal PaymentState PaymentState { get; set; }
    internal PaymentOptions PaymentOptions { get; set; }
    /// <summary>
    /// No reset method assigns this property, and ResetForSca builds PaymentOptions from it, so it
    /// must be set before ResetForSca is called.
    /// </summary>
    internal PaymentOptions OriginalPaymentOptions { get; set; }
    internal CardReadOptions CardReadOptions { get; set; }
    internal HostResponseData HostResponseData { get; set; }
    internal Boolean IsProcessingReferral { get; set; } // Manual Authentication
    internal HostResponseData ReferralResponseData { get; set; } // Manual Authentication
    internal String LanguageIndex { get; set; }
    internal Decimal CashbackAmount { get; set; }
    internal Boolean IsPaymentTypeForced { get; set; }
    internal ChipDataElement DebitAID { get; set; }
    internal ChipDataElement CreditAID { get; set; }
    internal UppPaymentType PaymentType { get; set; }
    internal FallbackMode FallbackMode { get; set; }
    internal MsrOperationResult OperationResult { get; set; }
    internal Int32 FailedSwipeAttempts { get; set; }
    internal Int32 FailedNonSwipeAttempts { get; set; }
    public Int32 InvalidPinRetries { get; set; }
    public Boolean IsEmvCardInserted { get; set; }
    public SigCapOptions SigCapRequestData { get; set; }
    public UppSignatureData SignatureData { get; set; }
    public UppCardReader ActiveReaders { get; set; }
    public Boolean IsSuspended { get; set; }
    public UppEmvTransactionStep SuspendedStep { get; set; }
    public Boolean CaptureSignatureOnDevice { get; set; }
    internal BarcodeReadData BarcodeData { get; set; }
    public CardBrand CardBrand { get; set; }
    public FormFactor FormFactor { get; set; }
    public Boolean ScaUpgradeRequested { get; set; }
    public Boolean ConfigurationStateStoredToDevice { get; set; }
    public Boolean RestartCardRead { get; set; }
    public UppEmvTransactionStepCollection EmvUpdateSteps { get; set; }
    public UppEmvTransactionStepCollection EmvSuspendSteps { get; set; }
    public ReadOnlyCollection<ChipDataElement> CardAids { get; set; }
    internal ContactlessModeRequest.CardRecord KeycardRecord { get; set; }
    internal MsrLib.Tokens.PellaRenTokenHeader TokenHeader { get; set; }
    internal MsrOperationEventFields CachedAbortEvent { get; set; }
    internal Boolean IsAbbreviatedEmvTransaction { get; set; }
    public Boolean RetapRequired { get; set; }
    public Boolean EmvContactlessConfigSwapped { get; set; }
    /// <summary>
    /// Get-only, so one CardReadData instance lives as long as the context. Every reset method
    /// clears it in place instead of replacing it.
    /// </summary>
    internal CardReadData CardData { get; } = new CardReadData();

    #endregion

    #region Construction & Destruction

    internal UppTransactionContext()
    {
      Reset();
    }

    #endregion

    #region Methods

    /// <summary>
    /// RequestType, OriginalPaymentOptions, DebitAID, CreditAID, IsEmvCardInserted,
    /// ConfigurationStateStoredToDevice and RestartCardRead are not assigned here, so they keep
    /// their values across Reset.
    /// </summary>
    internal void Reset()
    {
      CardData.Reset();

      Abort = false;
      // Unlike the other flags, this one defaults to true, and ResetForCardRead sets it back to
      // true as well.
      SendTransactionCancelOnAbort = true;
      PaymentState = null;
      PaymentOptions = null;
      CardReadOptions = null;
      HostResponseData = null;
      IsProcessingReferral = false;
      ReferralResponseData = null;
      LanguageIndex = null;
      CashbackAmount = 0;
      IsPaymentTypeForced = false;
      PaymentType = UppPaymentType.UNKNOWN;
      FallbackMode = FallbackMode.NoFallback;
      OperationResult = MsrOperationResult.Unspecified;
      FailedSwipeAttempts = 0;
      FailedNonSwipeAttempts = 0;
      InvalidPinRetries = 0;

      SigCapRequestData = null;
      SignatureData = null;
      ActiveReaders = UppCardReader.None;
      IsSuspended = false;
      SuspendedStep = UppEmvTransactionStep.Unknown;
      CaptureSignatureOnDevice = false;
      BarcodeData = null;
      CardBrand = CardBrand.Unknown;
      FormFactor = FormFactor.Unknown;
      ScaUpgradeRequested = false;
      // Both step collections are set to the Empty instance rather than to null.
      EmvUpdateSteps = UppEmvTransactionStepCollection.Empty;
      EmvSuspendSteps = UppEmvTransactionStepCollection.Empty;
      CardAids = null;
      KeycardRecord = null;
      TokenHeader = null;
      CachedAbortEvent = null;
      IsAbbreviatedEmvTransaction = false;
      RetapRequired = false;
      EmvContactlessConfigSwapped = false;
    }

    /// <summary>
    /// Clears only card-read results. Payment data, attempt counters, ActiveReaders and suspension
    /// state survive, so the new read continues the same transaction. This is also the only method
    /// that clears RestartCardRead.
    /// </summary>
    internal void ResetForCardRead()
    {
      CardData.Reset();
      CardBrand = CardBrand.Unknown;
      FormFactor = FormFactor.Unknown;
      EmvUpdateSteps = UppEmvTransactionStepCollection.Empty;
      EmvSuspendSteps = UppEmvTransactionStepCollection.Empty;
      CardAids = null;
      SendTransactionCancelOnAbort = true;
      RestartCardRead = false;
      IsAbbreviatedEmvTransaction = false;
    }
    
    /// <summary>
    /// Unlike the other resets, this one sets a flag (ScaUpgradeRequested) instead of clearing
    /// state.
    /// </summary>
    internal void ResetForSca(Boolean disableContactless = false)
    {
      CardData.Reset();
      // The XOR flips the Contactless bit of ActiveReaders: a set bit becomes clear and a clear
      // bit becomes set.
      if (disableContactless)
        ActiveReaders ^= UppCardReader.Contactless;
      ScaUpgradeRequested = true;
      // PaymentOptions is replaced from OriginalPaymentOptions.DeepClone(), so the restart starts
      // from the stored original rather than from options changed during the earlier attempt.
      PaymentOptions = OriginalPaymentOptions.DeepClone();
    }

    #endregion
  }
}
