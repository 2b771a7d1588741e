using System.IO;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// Makes the message stream and reader of one protocol for a connection.
    /// </summary>
    public interface IStreamMessageManager
    {
        IMessageStream GetStream(Stream baseStream);
        IMessageReader GetReader();
    }
}
