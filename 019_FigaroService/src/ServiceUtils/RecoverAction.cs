/*
 * Actions a service can take after a failure.
 */
namespace ServiceUtils
{
    public enum RecoverAction
    {
        None,
        Restart,
        Reboot,
        RunCommand
    }
}
