/*
 * A logger that discards every message; PalComponentLogger uses the shared Instance when it is
 * given no logger.
 */
namespace Atlas.PalEngine
{
    public class NullPalLogger : IPalLogger
    {
        public static readonly IPalLogger Instance = new NullPalLogger();


        public void LogMessage(string component, string message)
        {
        }


        public void LogMessage(string component, string format, params object[] args)
        {
        }
    }
}
