/*
 * Logging contract for a plain message or a format string with arguments.
 */
namespace Hermes
{
    public interface ILogger
    {
        void Log(string message);
        void Log(string format, params object[] args);
    }
}
