using System;

namespace MsrLib
{
    /// <summary>
    /// What the host said about a payment, as kept in PaymentState
    /// (see HostResponseData.GetHostAuthorizationStatus).
    /// </summary>
    [Serializable]
    public enum HostAuthorizationStatus : int
    {
        NotAttempted = 0,
        Offline = 1,
        OnlineApproval = 2,
        OnlineDecline = 3,
        OnlineReferral = 4,
        OnlineDeclineInvalidPIN = 5,
        OnlineDeclineTryContact = 6,
        OnlineDeclineTryElevateCVM = 7,
        Complete = 8,
        Referred = 9,
    }
}
