/*
 * Exception type that carries only a message.
 */
using System;

namespace PellaRen.RemoteUpdateCore.Exceptions
{
    public class CommandUnsupportedException : Exception
    {
        public CommandUnsupportedException(string message) : base(message)
        {
        }
    }
}
