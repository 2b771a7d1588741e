/*
 * Parses a fixed-layout string of card data into properties, then builds a masked PAN, masked
 * track strings and payment-state fields from them. The constructor runs the whole parse.
 * ReadAndProcessSubstring consumes each field left to right and advances a shared offset only on
 * success. The first failed read ends parsing, so every later property keeps its default. Variable
 * fields are preceded by a two-digit length, and the cardholder-name pair is present only when the
 * card source is not Keyed.
 */
using System;
using System.Text;
using MsrLib;
using RbaLib.Upp.Enums;

namespace RbaLib.Upp
{
   #region Class: UppOnGuardEncryptedData

  /// <summary>
  /// Encapsulates the OnGuard data format provided by the UPP.
  /// </summary>
  internal class UppOnGuardEncryptedData
  {
    #region Delegates

    /// <summary>
    /// Receives the cut-out field text; each call site's anonymous method stores it into one
    /// property, parsing it to a number or flag where needed.
    /// </summary>
    private delegate void UseSubstring(string substring);

    #endregion

    #region Properties

    public string First6Digit { get; private set; }
    public string Last4Digit { get; private set; }
    public int PanLength { get; private set; }
    public bool IsMode10Passed { get; private set; }
    public string ExpiryDate { get; private set; }
    public string ServiceCode { get; private set; }
    public int LanguageIndicator { get; private set; }
    public int CardHolderNameLength { get; private set; }
    public string CardHolderName { get; private set; }
    public bool IsEncrypted { get; private set; }
    public string EncryptionFormat { get; private set; }
    public string DukptKsn { get; private set; }
    public int IcEncryptedCardDataLength { get; private set; }
    public string IcEncryptedCardData { get; private set; }
    public int AesEncryptedPanDataLength { get; private set; }
    public string AesEncryptedPan { get; private set; }
    public int LsEncryptedCardDataLength { get; private set; }
    public string LsEncryptedCardData { get; private set; }
    public string ExtendedLanguageCode { get; private set; }

    #endregion

    #region Class: Construction/Destruction

    public UppOnGuardEncryptedData(string encryptedData, UppCardSource cardSource)
    {
      ParseEncryptedData(encryptedData, cardSource);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Rebuilds a PAN of PanLength digits with the hidden middle filled with zeros. For example,
    /// "123456", "7890" and PanLength 16 give "123456" + "000000" + "7890". At 10 or fewer digits
    /// the two parts are simply joined.
    /// </summary>
    public string GetMaskedPan()
    {
      if (PanLength > 10)
      {
        return String.Format("{0}{1}{2}", First6Digit, "".PadLeft(PanLength - 10, '0'), Last4Digit);
      }
      return String.Format("{0}{1}", First6Digit, Last4Digit);
    }

    public string GetMaskedTrack1()
    {
      StringBuilder result = new StringBuilder();
      result
          .Append("B")
          .Append(First6Digit)
          .Append(new String('0', PanLength - 10))
          .Append(Last4Digit)
          .Append('^')
          .Append(CardHolderName)
          .Append('^')
          .Append(ExpiryDate)
          .Append(ServiceCode);
      return result.ToString();
    }

    public string GetMaskedTrack2()
    {
      // The offset is the length of the PAN, one separator, the expiry and the service code, for
      // example 16 + 1 + 4 + 3 = 24. Anything in IcEncryptedCardData past that offset becomes the
      // discretionary data; otherwise it is empty.
      int track2Offset = PanLength + 1 + ExpiryDate.Length + ServiceCode.Length;
      String discretionaryData = (track2Offset < IcEncryptedCardData.Length ? IcEncryptedCardData.Substring(track2Offset) : String.Empty);
      return String.Format("{0}={1}{2}{3}", GetMaskedPan(), ExpiryDate, ServiceCode, discretionaryData);
    }

    public void UpdatePaymentState(PaymentState toUpdate)
    {
      toUpdate.PANMasked = GetMaskedPan();
      // Each encrypted field is framed by ESC-delimited markers ("ESC!…!ESC" for the card data,
      // "ESC:…:ESC" for the PAN) and stored as ASCII bytes.
      toUpdate.Track2SredMac = Encoding.ASCII.GetBytes("\u001B!" + IcEncryptedCardData + "!\u001B");
      toUpdate.PanSredMac = Encoding.ASCII.GetBytes("\u001B:" + AesEncryptedPan + ":\u001B");
    }

    /// <summary>
    /// Returns false without calling action when fewer than length characters remain after offset.
    /// Any exception from Substring or from the action, such as Int32.Parse on non-digits, is
    /// swallowed and also returns false. In both cases offset is left unchanged, so the caller
    /// stops cleanly.
    /// </summary>
    private bool ReadAndProcessSubstring(String input, ref int offset, int length, UseSubstring action)
    {
      bool isReadSuccessful = false;
      if (input.Length >= offset + length)
      {
        try
        {
          action(input.Substring(offset, length));
          offset += length;
          isReadSuccessful = true;
        }
        catch
        {
        }
      }
      return isReadSuccessful;
    }

    /// <summary>
    /// Layout, in characters: 6 first digits, 4 last digits, 2 PAN length, 1 Mod-10 flag, 4 expiry,
    /// 3 service code and 1 language indicator (21 so far). For non-keyed sources, a 2-digit name
    /// length and the name follow. Then come 1 encrypted flag, 1 format, a 24-character KSN, three
    /// blocks of 2-digit length plus data, and an optional 1-character extended language code.
    /// </summary>
    private void ParseEncryptedData(String encryptedData, UppCardSource cardSource)
    {
      int offset = 0;

      if (!ReadAndProcessSubstring(encryptedData, ref offset, 6,
                                   delegate(String substring) { First6Digit = substring; }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 4,
                                   delegate(String substring) { Last4Digit = substring; }))
      {
        return;
      }
      // A non-numeric pair makes Parse throw inside the reader, which ends parsing with PanLength
      // left at 0.
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 2,
                                   delegate(String substring) { PanLength = Int32.Parse(substring); }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 1,
                                   delegate(String substring) { IsMode10Passed = (substring == "1"); }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 4,
                                   delegate(String substring) { ExpiryDate = substring; }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 3,
                                   delegate(String substring) { ServiceCode = substring; }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 1,
                                   delegate(String substring) { LanguageIndicator = Int32.Parse(substring); }))
      {
        return;
      }
      // Keyed entry carries no name data: CardHolderNameLength stays 0, CardHolderName stays null,
      // and the encrypted flag follows the language indicator directly.
      if (cardSource != UppCardSource.Keyed)
      {
        if (!ReadAndProcessSubstring(encryptedData, ref offset, 2,
                                     delegate(String substring) { CardHolderNameLength = Int32.Parse(substring); }))
        {
          return;
        }
        // The length just parsed sets the read size. A length of 0 reads an empty string and still
        // succeeds.
        if (!ReadAndProcessSubstring(encryptedData, ref offset, CardHolderNameLength,
                                     delegate(String substring) { CardHolderName = substring; }))
        {
          return;
        }
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 1,
                                   delegate(String substring) { IsEncrypted = (substring == "1"); }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 1,
                                   delegate(String substring) { EncryptionFormat = substring; }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 24,
                                   delegate(String substring) { DukptKsn = substring; }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 2,
                                   delegate(String substring) { IcEncryptedCardDataLength = Int32.Parse(substring); }))
      {
        return;
      }
      // This read, and the two variable blocks after it, size themselves from the two-digit length
      // read just before.
      if (!ReadAndProcessSubstring(encryptedData, ref offset, IcEncryptedCardDataLength,
                                   delegate(String substring) { IcEncryptedCardData = substring; }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 2,
                                   delegate(String substring)
                                     { AesEncryptedPanDataLength = Int32.Parse(substring); }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, AesEncryptedPanDataLength,
                                   delegate(String substring) { AesEncryptedPan = substring; }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, 2,
                                   delegate(String substring) { LsEncryptedCardDataLength = Int32.Parse(substring); }))
      {
        return;
      }
      if (!ReadAndProcessSubstring(encryptedData, ref offset, LsEncryptedCardDataLength,
                                   delegate(String substring) { LsEncryptedCardData = substring; }))
      {
        return;
      }
      // This is the last field, so its result is ignored. Input that ends before it still leaves
      // every earlier property set.
      ReadAndProcessSubstring(encryptedData, ref offset, 1,
                              delegate(String substring) { ExtendedLanguageCode = substring; });
    }
    
    #endregion
  }

  #endregion
}
