using System;
using System.Linq;
using System.Text;
using WelsaLor.Utilities;
using MsrLib.Logging;
using MsrLib;
using WelsaLor.ResourceStrings;
using System.Globalization;
using System.Threading;


namespace WelsaLor.ReceiptData
{
  public abstract class StructuredReceiptResponseFormatter : IReceiptResponseFormatter, IReceiptTextFormatter
  {
    protected readonly IReceiptSettings _receiptSettings;
    protected IMsrLogger _logger;

    protected abstract void RenderReceiptData(ReceiptFormatter rf, ReceiptData rd);


    protected StructuredReceiptResponseFormatter(IReceiptSettings settings, IMsrLogger logger)
    {
      _receiptSettings = settings;
      _logger = logger;
    }

    public virtual bool DisplayCurrencyIsoCodeOnReceiptDefault
    {
      get { return false; }
    }


    public string FormatCurrency(decimal amount)
    {
      // Whether the ISO code prints is read from configuration on each call, using the subclass
      // default when the setting is absent.
      return ReceiptUtil.FormatCurrency(amount, ConfigurationManagerEx.GetBooleanSetting("poi.DisplayCurrencyIsoCodeOnReceipt", DisplayCurrencyIsoCodeOnReceiptDefault));
    }

    protected static string GetCardEntryString(ReceiptData rd)
    {
      // A null entry mode is read as "swiped". Any unrecognised code is returned unchanged as the
      // display text.
      switch (rd.FreewayCardEntry ?? "swiped")
      {
      case "swiped":
        switch (rd.FallbackMode)
        {
        // Both fallback kinds print the same swiped-fallback text when the entry mode is "swiped".
        case MsrLib.FallbackMode.KeyedFallback:
        case MsrLib.FallbackMode.SwipedFallback:
          return ResourceStrings.ResourceStrings.Fallback_Swiped.ToUpper();
        default:
          return ResourceStrings.ResourceStrings.Swiped.ToUpper();
        }
      case "fswipe":
        return ResourceStrings.ResourceStrings.Fallback_Swiped;
      case "icc":
        return ResourceStrings.ResourceStrings.Chip.ToUpper();
      case "ricc":
        string issuerEntryMethod = ResourceStrings.ResourceStrings.Contactless;
        // The contactless label is prefixed with the issuer entry name when one is known.
        if (!String.IsNullOrEmpty(rd.IssuerEntryName))
        issuerEntryMethod = String.Format("{0} {1}", rd.IssuerEntryName, issuerEntryMethod);
        return issuerEntryMethod;
      case "rfid":
        return ResourceStrings.ResourceStrings.NFC_Track2.ToUpper();
      case "keyed":
        return ResourceStrings.ResourceStrings.Manual.ToUpper();
      default:
        return rd.FreewayCardEntry;
      }
    }


        public void PopulateReceiptData(POSRequest preq, POSResponse prsp, TransactionRequest treq, TransactionResponse trsp)
        {
            // Don't supply receipt data for SIGNATURE completions (we'll let Freeway do that)
            if (treq.GetSignature)
                return;

            CardDataBlock cardData = CardDataBlock.Parse(trsp.CardData) ?? new CardDataBlock();

            // SUSAN-5851 - skip receipts for declined transactions carrying a receipt message,
            // except for gift cards, chip declines and call-issuer responses
            if (treq.CardType != "gc" && cardData[CardDataField.cardType] != "gc" && trsp.ReceiptMessage != null
                && prsp.Decision != "A" && !trsp.ChipDecline && prsp.ErrorCode != "201")
                return;

            ReceiptData rd;
            switch (treq.TransactionType)
            {
            case TransactionType.Void:
            case TransactionType.DelayedCharges: //SUSAN-3582
                // print receipt for check voids or when a check trace id is present
                if  (treq.CardType?.ToLower() == "check" || !string.IsNullOrEmpty(trsp.CheckTraceId))
                    goto case TransactionType.Purchase;
                return;
            case TransactionType.FullVoid:
            case TransactionType.FollowUp:
            case TransactionType.Deactivate:
            case TransactionType.Support:
            case TransactionType.NoShow: // FD-621
                return;

            case TransactionType.Purchase:
            case TransactionType.Return:
            case TransactionType.Activate:
            case TransactionType.Reload:
            case TransactionType.Issue:
            case TransactionType.Cashout:
            case TransactionType.Inquiry:
            case TransactionType.Payment:
                {
                    // US-2487977:  don't print a receipt for Captures, as that has to happen later
                    // US-3606584:  DCC on device calls back with a capture to register abandonments
                    if (preq.RequestType == POSRequestType.Capture && !treq.IsDccOnDeviceRequest)
                        return;
                    rd = new ReceiptData
                    {
                        IsApproved = prsp.Decision == "A",
                        IsCallIssuer = prsp.ErrorCode == "201",
                        PrintPinVerified = prsp.PinVerified ?? false,
                        PrintSignatureLine = (prsp.SignatureRequired ?? false) && trsp.Signature != null,
                        PrintDeviceVerified = prsp.DeviceVerified ?? false,
                        TerminalId = preq.TerminalId,
                        TransactionType = treq.TransactionType,
                        TransactionMode = treq.TransactionMode,
                        ChipData = trsp.ReceiptChipData,
                        ApprovalCode = trsp.ApprovalCode ?? "******",
                        FreewayCardType = cardData[CardDataField.cardType] ?? "credit",
                        IsChipDecline = trsp.ChipDecline,
                        // register these even if they are not included in sigcap vouchers
                        TACDefault = trsp.TACDefault,
                        TACDenial = trsp.TACDenial,
                        TACOnline = trsp.TACOnline,

                        AccountBalance = trsp.AccountBalance,
                        ReceiptMessage = trsp.ReceiptMessage,

                        DccElected = trsp.DccElected,
                        MarginType = cardData[CardDataField.dccMarginType], 
                        ExchangeRate = trsp.ExchangeRate,
                        Margin = trsp.Margin,
                        ForeignCurrencyAlpha = trsp.ForeignCurrencyAlpha,
                        DCCDisclaimer = trsp.DCCDisclaimer,
                        TransactionTotalCurrency = _receiptSettings.MerchantCurrencyCode,

                        CheckApprovalCode = trsp.CheckApprovalCode,
                        CheckDenialRecordNumber = trsp.CheckDenialRecordNumber,
                        CheckCheckNumber = trsp.CheckCheckNumber,
                        CheckMerchantId = trsp.CheckMerchantId,
                        CheckReturnFee = trsp.CheckReturnFee,
                        CheckReturnNote = trsp.CheckReturnNote,
                        CheckTerminalId = trsp.CheckTerminalId,
                        CheckTraceId = trsp.CheckTraceId,
                        CheckIsApprovedForACH = trsp.ErrorCode == "5000",
                        ReceiptCulture = preq.ReceiptCulture ?? prsp.ReceiptCulture
                    };

                    ushort foreignScale;
                    // The scale is only set when it parses as an unsigned 16-bit number; otherwise
                    // the existing value is kept.
                    if (ushort.TryParse(trsp.ForeignCurrencyScale, out foreignScale))
                        rd.ForeignCurrencyScale = (int)foreignScale;

                    if (!string.IsNullOrEmpty(trsp.ForeignAmount))
                    {
                        // The foreign amount is parsed with the invariant culture, so a period is
                        // always the decimal separator whatever the machine culture is; a
                        // malformed value throws.
                        rd.ForeignAmount = decimal.Parse(trsp.ForeignAmount, NumberStyles.Any, CultureInfo.InvariantCulture);
                    }

                    if (preq.ChargeAmount != null)
                        rd.TotalAmount = preq.ChargeAmount.Value;

                    rd.PrintEmvData = rd.ChipData != null;
                    // This reassigns the signature flag set in the initializer, so the captured
                    // signature no longer matters here. The line prints only when a signature is
                    // required, the setting allows it, and the payment was approved and not a
                    // call-issuer response.
                    rd.PrintSignatureLine = (prsp.SignatureRequired ?? false) && _receiptSettings.PrintSignatureLine && rd.IsApproved && !rd.IsCallIssuer;

                    //GPDMS-5235 (SUSAN-3106): For scanned transactions, set payment type to whatever we get from the scanner response.
                    if (trsp.EntryMode == "scanned")
                        rd.CardIssuer = rd.FreewayCardType;
                    else
                    rd.CardIssuer = ReceiptUtil.GetIssuerName(_receiptSettings, rd.FreewayCardType, trsp.MaskedCardNumber);
                    rd.IssuerEntryName = ReceiptUtil.GetIssuerEntryName(_receiptSettings, rd.FreewayCardType, trsp.MaskedCardNumber);
                    // Mask pan and set entry mode correctly, depending on NCL1 flag. SUSAN-1857
                    if (rd.CardIssuer == "GIFT")
                    {
                        // US-880707 the PAN coming from HPS has "XXXX" as the mask and nothing for the last 4 digits...adjust it here for display
                        if (trsp.MaskedCardNumber.IndexOf("x", StringComparison.OrdinalIgnoreCase) >= 0)
                            rd.MaskedCard = trsp.MaskedCardNumber.Replace('X', '*').Replace('x', '*');

                        else
                            rd.MaskedCard = MaskUtil.GetMaskedPan(trsp.MaskedCardNumber, 'X');
                    } else if ( (!trsp.IsFromSynolix && treq.Offline) || (!string.IsNullOrEmpty(preq.RequestId) && !string.IsNullOrEmpty(preq.MaskedCardNumber)) )
                    {
                        // On this branch the approved amount is overwritten with the requested
                        // amount and the entry mode forced to "keyed", so the amount logic below
                        // and the entry string both see the request's values rather than the
                        // host's.
                        trsp.ApprovedAmount = treq.TransactionAmount;
                        rd.MaskedCard = MaskUtil.GetMaskedPan(preq.MaskedCardNumber, '*');
                        rd.CardIssuer = preq.CardIssuer;
                        trsp.EntryMode = "keyed";
                    }
                    else
                    {
                        rd.MaskedCard = MaskUtil.GetMaskedPan(trsp.MaskedCardNumber, '*');
                        // Need to avoid empty string.  This check prevents changes to a lot of tests and system behavior
                        //  that requires consistency between entry mode and card data.
                        trsp.EntryMode = trsp.EntryMode ?? "keyed";
                    }
                    // compensate for missing tokens ATLAS-1780 / SUSAN-6341
                    if (preq.CardType == "gc" && trsp.EntryMode == null)
                    {
                        rd.FreewayCardEntry = null;
                    }
                    else
                    {
                        rd.FreewayCardEntry = trsp.EntryMode ?? "swiped";
                    }

                    rd.ReconciliationId = trsp.ReconciliationId;
                    // Fallback reason "B" maps to swiped fallback and "T" to keyed fallback; any
                    // other value, including a missing field, means no fallback.
                    rd.FallbackMode = cardData[CardDataField.fallbackReason] switch
                    {
                        "B" => FallbackMode.SwipedFallback,
                        "T" => FallbackMode.KeyedFallback,
                        _ => FallbackMode.None,
                    };

                    var ct = cardData[CardDataField.accountType];
                    // Only account types "S" and "C" get a label; any other value leaves the
                    // account type unset.
                    if (ct == "S")
                        rd.AccountType = ResourceStrings.ResourceStrings.Savings.ToUpper();
                    if (ct == "C")
                        rd.AccountType = ResourceStrings.ResourceStrings.Checking.ToUpper();

                    // SUSAN-5849 - don't show amounts if GC and rule checks fail.
                    if (rd.IsApproved && trsp.ApprovedAmount == decimal.Zero && treq.TransactionAmount == decimal.Zero)
                    {
                        rd.TransactionTotal = null;
                    } else
                    {
                        if (rd.IsApproved)
                        {
                            // Normally when the citation is printed, every charge related to the trancation is captured as's part
                            // of the ChargeAmount request parameter.  This requires that the TotalAmount (ApprovedAmount) be
                            // reduced by the equivalent amount of each upcharge, such as tip, cashback, or donation...
                            rd.TransactionTotal = trsp.ApprovedAmount;
                            rd.SubTotalAmount = trsp.ApprovedAmount;
                            bool upChargePresent = false;
                            // Tip is only subtracted when tips are shown, so a hidden tip stays
                            // inside the subtotal. Cashback and donation are subtracted only when
                            // above zero.
                            if (_receiptSettings.ShowTiponReceipt && trsp.TipAmount != null)
                            {
                                rd.SubTotalAmount -= (decimal)trsp.TipAmount;
                                rd.TipAmount = trsp.TipAmount;
                                upChargePresent = true;
                            }

                            if (trsp.CashBackAmount != null && (decimal)trsp.CashBackAmount > 0.00M) // US-1263335 - do not render zero cashback amounts
                            {
                                rd.SubTotalAmount -= (decimal)trsp.CashBackAmount;
                                rd.CashBackAmount = trsp.CashBackAmount;
                                upChargePresent = true;
                            }

                            if (trsp.DonationAmount != null && (decimal)trsp.DonationAmount > 0.00M) // US-1263335 - do not render zero donation amounts
                            {
                                rd.SubTotalAmount -= trsp.DonationAmount;
                                rd.DonationAmount = trsp.DonationAmount;
                                rd.DonationDisclaimer = trsp.DonationDisclaimer;
                                upChargePresent = true;
                            }

                            if (!upChargePresent)
                                rd.SubTotalAmount = null;

                        } else  //!rd.IsApproved
                        {
                            // Normally when a request fails, preq.ChargeAmount is not included with exception of for returns (credits).
                            // The ChargeAmount must at least be displayed on the receipt, if the transaction was a declined. 
                            rd.TransactionTotal = treq.TransactionAmount;
                            rd.SubTotalAmount = rd.TransactionTotal;

                            //On a Decline (No Tip/CashBack/Donation are Allowed), adjust the ChargeAmount and SubTotalAmount
                            bool upChargePresent = false;

                            //Include the TipAmount if supplied
                            if (preq.TipAmount == null && trsp.TipAmount != null)
                            {
                                // Only a positive response tip raises the total; a zero or
                                // negative tip leaves it unchanged.
                                if (trsp.TipAmount > 0.00M)
                                {
                                    rd.TransactionTotal = rd.TransactionTotal + trsp.TipAmount;
                                }
                            }

                            if (_receiptSettings.ShowTiponReceipt && trsp.TipAmount != null)
                            {
                                rd.TipAmount = trsp.TipAmount;
                                if (preq.TipAmount != null)
                                    rd.SubTotalAmount -= (decimal)trsp.TipAmount;
                                upChargePresent = true;
                            }

                            if (preq.CashbackAmount == null && trsp.CashBackAmount != null)
                            {
                                if (trsp.CashBackAmount > 0.00M)
                                {
                                    rd.TransactionTotal = rd.TransactionTotal + trsp.CashBackAmount;
                                }
                            }

                            if (trsp.CashBackAmount != null && (decimal)trsp.CashBackAmount > 0.00M) // US-1263335 - do not render zero cashback amounts
                            {
                                rd.CashBackAmount = trsp.CashBackAmount;
                                if (preq.CashbackAmount != null)
                                    rd.SubTotalAmount -= (decimal)trsp.CashBackAmount;
                                upChargePresent = true;
                            }

                            if (preq.DonationAmount == null && trsp.DonationAmount != null)
                            {
                                if (trsp.DonationAmount > 0.00M)
                                {
                                    rd.TransactionTotal = rd.TransactionTotal + trsp.DonationAmount;
                                }
                            }

                            if (trsp.DonationAmount != null && (decimal)trsp.DonationAmount > 0.00M) // US-1263335 - do not render zero donation amounts
                            {
                                rd.DonationAmount = trsp.DonationAmount;
                                if (preq.DonationAmount != null)
                                    rd.SubTotalAmount -= trsp.DonationAmount;
                                upChargePresent = true;
                            }

                            if (!upChargePresent)
                                rd.SubTotalAmount = null;
                        }
                    }
                    
                        rd.NetworkLabel = trsp.NetworkLabel;

                        var rf = ReceiptUtil.GetReceiptFormatter(preq);
                        prsp.ReceiptText = GenerateReceiptText(rf, rd);

                        return;
                    }
                }

    }

    public string GenerateReceiptText(ReceiptFormatter rf, ReceiptData rd)
    {
      var originalCulture = Thread.CurrentThread.CurrentCulture;//Save the current machine culture settings
      var originalUiCulture = Thread.CurrentThread.CurrentUICulture;

      // GPDMS-5651 (SUSAN-3223):  Apply the receipt culture settings.
      if (!string.IsNullOrEmpty(rd.ReceiptCulture))
      {
        try
        {
          // An unknown culture name throws CultureNotFoundException; it is logged and rendering
          // continues in the thread's existing culture rather than failing the receipt.
          var receiptCulture = CultureInfo.GetCultureInfo(rd.ReceiptCulture);

          Thread.CurrentThread.CurrentCulture = receiptCulture;
          Thread.CurrentThread.CurrentUICulture = receiptCulture;
        }
        catch (CultureNotFoundException e)
        {
          _logger.LogMessage(MsrLogLevel.Error, String.Format("Error with culture: {0}", e));
        }
      }

      try
      {
        RenderReceiptData(rf, rd);
      }
      finally
      {
        //Regardless of any errors in the format with the culture settings, reset the culture settings to the machine settings
        if (originalCulture != null)
        {
          Thread.CurrentThread.CurrentCulture = originalCulture;
        }
        if (originalUiCulture != null)
        {
          Thread.CurrentThread.CurrentUICulture = originalUiCulture;
        }
      }

      return rf.ToString();
    }

    /// <summary>
    /// A purchase in auth-only mode prints as an authorization. Other types look up a resource
    /// named after the enum value and fall back to the enum name in upper case.
    /// </summary>
    protected string GetTransactionTypeString(ReceiptData rd)
    {
      // SUSAN-3666/US-4516564 - device manufacturers report different approval codes for device PWV; however, when it comes to
      //  the receipt and the printed CVM string, we need to print an AUTHORIZATION string even though this transaction is a purchase.
      if (rd.TransactionType == TransactionType.Purchase && rd.TransactionMode == TransactionMode.AuthOnly) 
        return ResourceStrings.ResourceStrings.Authorization.ToUpper();

      // NOTE: use of the ResourceManager, rather than accessing the properties of the ResourceStrings class, is to facilitate dynamic mapping of the TransactionType to its string value.
      return ResourceStrings.ResourceStrings.ResourceManager.GetString(rd.TransactionType.ToString())?.ToUpper() ?? rd.TransactionType.ToString().ToUpper();
    }

    protected void WriteTextBlock(ReceiptFormatter rf, string text, bool blankLineAfter)
    {
      // Null or empty text writes nothing, not even the trailing blank line.
      if (String.IsNullOrEmpty(text)) return;

      // Render wrapped lines of text
      var r = new Atlas.Utilities.LineBreaker(text, rf.EffectiveWidth);
      foreach (var line in r)
      {
        rf.WriteLine(line);
      }

      if (blankLineAfter) rf.WriteBlankLine();
    }

    protected void PrintSignatureLine(ReceiptFormatter rf)
    {
      string disclaimer = _receiptSettings.SignatureDisclaimer;
      WriteTextBlock(rf, disclaimer, true);

      rf.WriteBlankLine();

      rf.WriteSignatureLine();

      rf.WriteBlankLine();
    }

    protected void PrintDccData(ReceiptFormatter rf, ReceiptData rd)
    {
      // The DCC values are formatted before the elected check, so an unset foreign currency alpha
      // would throw even when DCC was not elected.
      string transactionCurrency, displayExchangeRate, displayMargin;

      ReceiptUtil.FormatDccInfo(
         rd.ForeignAmount,
         rd.ForeignCurrencyAlpha.ToString(),
         rd.ForeignCurrencyScale,
         rd.ExchangeRate,
         rd.Margin?.ToString(),
         out transactionCurrency,
         out displayExchangeRate,
         out displayMargin);

      if (!rd.DccElected) return;

      // The home currency shown is the merchant currency code from the receipt settings.
      rf.WriteKeyValue(ResourceStrings.ResourceStrings.Exchange_Rate, string.Format("1 {0} = {1}", _receiptSettings.MerchantCurrencyCode, displayExchangeRate));
      rf.WriteKeyValue(ResourceStrings.ResourceStrings.Rate_includes, string.Format("{0}% {1}", displayMargin, ResourceStrings.ResourceStrings.Margin.ToLower()));
      rf.WriteKeyValue(ResourceStrings.ResourceStrings.Transaction_Currency, transactionCurrency);

      rf.WriteBlankLine();

      //print disclaimer
      var disclaimer = rd.DCCDisclaimer;
      WriteTextBlock(rf, disclaimer, true);
    }
  }
}
