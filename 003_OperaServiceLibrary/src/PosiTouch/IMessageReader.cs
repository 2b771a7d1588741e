using System;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// Splits the bytes read from a stream into messages and reports each one (and the end of the
    /// stream) through EventReceived.
    /// </summary>
    public interface IMessageReader
    {
        event ISLMessageEventHandler EventReceived;
        void PumpEndRead(IMessageStream ms, IAsyncResult iar, byte[] buffer, int offset);
        void PumpData(IMessageStream ms, byte[] buffer, int offset, int length);
    }
}
