/*
 * Holds the key and value from a "config" manifest line; CommandClass is always ConfigWrite and
 * ToString returns "config".
 */
namespace Atlas.PalEngine
{
    public class ConfigWriteCommand : ManifestCommandBase
    {
        private string _key;


        public override CommandClass CommandClass { get { return CommandClass.ConfigWrite; } }
        public string Key { get { return _key; } set { _key = value; } }


        private string _value;


        public string Value { get { return _value; } set { _value = value; } }


        public override string ToString() { return "config"; }
    }
}
