using System.IO;
using System.Threading;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// A connection carrying framed messages: GetMessage blocks for the next one (null when the
    /// stream ends or abortSignal is set), SendMessage writes one.
    /// </summary>
    public interface IMessageStream
    {
        string RemoteHost { get; }
        Stream Stream { get; }
        IStreamMessage GetMessage(WaitHandle abortSignal);
        bool SendMessage(IMessage message);
    }
}
