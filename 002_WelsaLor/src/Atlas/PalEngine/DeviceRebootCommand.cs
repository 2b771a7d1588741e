/*
 * Reboot command whose constructor sets ActivationMethod to None; its CommandClass is always
 * RebootDevice.
 */
namespace Atlas.PalEngine
{
    class DeviceRebootCommand : ManifestCommandBase
    {
        public override CommandClass CommandClass { get { return CommandClass.RebootDevice; } }


        public DeviceRebootCommand()
        {
            ActivationMethod = CommandActivationMethod.None;
        }
    }
}
