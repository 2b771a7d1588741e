namespace RbaLib
{
    /// <summary>
    /// How the driver is to treat the host's answer for the transaction in progress.
    /// </summary>
    internal enum ReferralResultAction
    {
        None,
        NotReferral,
        ProcessAuthResponse,
        EmvContactReferral,
    }
}
