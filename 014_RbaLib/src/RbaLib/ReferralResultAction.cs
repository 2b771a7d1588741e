namespace RbaLib
{
    /// <summary>
    /// How the driver is to treat the host's answer for the transaction in progress. A new
    /// transaction starts at NotReferral, which is the same value as None: no referral pending.
    /// </summary>
    internal enum ReferralResultAction
    {
        None,
        NotReferral = None,
        ProcessAuthResponse,
        EmvContactReferral,
    }
}
