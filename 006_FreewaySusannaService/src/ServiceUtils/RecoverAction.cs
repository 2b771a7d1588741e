namespace ServiceUtils;

using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// The action taken when the service fails
/// </summary>
public enum RecoverAction
{
    /// <summary>
    /// The implicit values 0 to 3 follow the Windows recovery action codes, so keep this order.
    /// </summary>
    None,
    Restart,
    Reboot,
    RunCommand
}
