/*
 * Logging sink: three methods, each taking a tag and a message.
 */
namespace melmelor
{
    public interface LoggerInterface
    { 
        void d(string tag, string msg);
        void e(string tag, string msg);
        void i(string tag, string msg);
    }
}
