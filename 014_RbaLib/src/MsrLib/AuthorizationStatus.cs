using System;

namespace MsrLib
{
    /// <summary>
    /// The outcome of an authorisation. The low bits are flags (Approved, Online = the answer came
    /// from the host, Offline = the host could not be reached, Local = decided without the host,
    /// RequestChipApproval = the chip is asked to approve); the declines carry a reason on top of
    /// Online. The values are marshalled to other processes, so they stay fixed.
    /// </summary>
    [Serializable]
    [Flags]
    public enum AuthorizationStatus : int
    {
        None = 0,

        Approved = 0x0001,
        Online = 0x0002,
        Offline = 0x0004,
        Local = 0x0008,
        RequestChipApproval = 0x0010,

        InvalidPin = 0x0100,

        OnlineApproval = Online | Approved,
        OfflineApproval = Offline | Approved,
        OfflineChipApproval = Offline | Approved | RequestChipApproval,
        LocalApproval = Local | Approved,

        OnlineReferral = Online | 0x0200,
        OnlineDeclineInvalidPIN = Online | InvalidPin,
        OnlineDeclineTryContact = Online | 0x0400,
        OnlineDeclineTryElevateCVM = Online | 0x0800,
        OnlineDeclineBadMac = Online | 0x1000,

        KeychangeSucceeded = Online | Approved | 0x2000,
        KeychangeDeclined = Online | 0x2000,
        Declined = 0x4000,
        DeferredAccepted = 0x8000,
        NotApproved = 0x10000,
        OnlineAccepted = 0x20000,
        Referral = 0x40000,
        SAF_Pending = 0x80000,
    }
}
