/*
 * Codec contract: Decode turns bytes into a message plus a cookie, and that cookie is handed back
 * to error-response creation and to encoding.
 */
using System;
using System.IO;

namespace Synolix.Codec
{
    public interface IMessageCodex
    {
        object Decode(byte[] message, out object cookie);

        object CreateErrorResponse(object request, Exception ex, object cookie);

        void Encode(Stream dest, object message, object cookie);
    }
}
