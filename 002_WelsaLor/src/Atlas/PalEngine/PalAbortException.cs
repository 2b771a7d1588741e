/*
 * Exceptions that stop a run; the device-changed variant builds its message from the old and new
 * device ids.
 */
using System;


namespace Atlas.PalEngine
{
    public class PalAbortException : Exception
    {
        public PalAbortException(string message) : base(message)
        {
        }
    }


    public class PalDeviceChangedException : PalAbortException
    {
        public PalDeviceChangedException(string oldId, string newId)
            : base(String.Format("Device '{0}' became '{1}'", oldId, newId))
        {
        }
    }
}
