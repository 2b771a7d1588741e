/*
 * A manifest command whose CommandClass is whatever the constructor received, so one type serves
 * several device-check verbs.
 */
namespace Atlas.PalEngine
{
    public class DeviceCheckCommand : ManifestCommandBase
    {
        private readonly CommandClass _class;


        public DeviceCheckCommand(CommandClass cmdclass)
        {
            _class = cmdclass;
        }

        public override CommandClass CommandClass
        {
            get { return _class; }
        }
    }
}
