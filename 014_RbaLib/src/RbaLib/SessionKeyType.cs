namespace RbaLib
{
  /// <summary>
  /// Describes the type of host operation being invoked that requires a session cipher key.
  /// </summary>
  public enum SessionKeyType {
    /// <summary>
    /// Generate a key for PIN encryption before performing an EMV transaction.
    /// </summary>
    PinKey = 0,

    /// <summary>
    /// Generate a key for MAC calculation before invoking <see
    /// cref="M:MsrLib.MsrDevice.PerformHostMacCalculation(System.Collections.Generic.ICollection{MsrLib.ChipDataElement},System.Collections.Generic.ICollection{MsrLib.ChipDataElement},MsrLib.ChipDataElement@)">PerformHostMacCalculation</see>.
    /// This is used for removeable (smart) card products only.
    /// </summary>
    MacKey = 1,

    /// <summary>
    /// Generate a key for field encryption before invoking <see
    /// cref="MsrDevice.PerformHostFieldEncryption"/>. This is used for SRED card readers.
    /// </summary>
    FieldKey = 2
  }
}
