namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// Why a payment needs the POS's decision: a voice referral from the host, or the host could
    /// not be reached.
    /// </summary>
    public enum ReferralType
    {
        Referral,
        Offline,
    }
}
