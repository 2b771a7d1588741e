using System;

namespace MsrLib
{
    /// <summary>
    /// Represents a problem during an IO transaction with the MSR device where the device has
    /// been removed or disconnected from the host.
    /// NOTE: This exception may not be thrown until some time after the device has been removed.
    /// </summary>
    #if !MsrDeviceExceptions_are_unserializable
    [Serializable]
    #endif
    public class MsrDeviceDisconnectedException : MsrException
    {
        // Parameterless construtor in case subclasses want to use their own msg.
        public MsrDeviceDisconnectedException() : this("The MSR device has been removed or disconnected.") { }

        public MsrDeviceDisconnectedException(string message) : base(message) { }
    }
}
