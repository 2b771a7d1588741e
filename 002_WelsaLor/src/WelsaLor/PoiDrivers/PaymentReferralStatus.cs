namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// How the POS settled a referral.
    /// </summary>
    public enum PaymentReferralStatus
    {
        Unspecified,
        Declined,
        ApproveOffline,
        PosStored,
    }
}
