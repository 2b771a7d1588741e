/*
 * Pairs a logger with a component name so that every message goes out under that name.
 */
using System.Runtime.CompilerServices;


namespace Atlas.PalEngine
{
    public struct PalComponentLogger
    {
        public readonly IPalLogger Logger;
        public readonly string ComponentName;


        public bool DebugMode
        {
            // Always false as written.
            get { return false; }
        }


        public PalComponentLogger(IPalLogger logger, string componentName)
        {
            // A null logger becomes the shared NullPalLogger, so the LogMessage calls need no null
            // check.
            Logger = logger ?? NullPalLogger.Instance;
            ComponentName = componentName;
        }


        public void LogMessage(string message)
        {
            Logger.LogMessage(ComponentName, message);
        }


        public void LogMessage(string format, params object[] args)
        {
            Logger.LogMessage(ComponentName, format, args);
        }
    }
}
