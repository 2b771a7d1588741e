
/*
 * Defines the apply manifest command, which reports CommandClass.Apply and whose ToString returns
 * "apply".
 */
namespace Atlas.PalEngine
{
    public class ApplyCommand : ManifestCommandBase
    {
        public override CommandClass CommandClass
        {
            get { return CommandClass.Apply; }
        }

        public override string ToString()
        {
            return "apply";
        }

    }
}
