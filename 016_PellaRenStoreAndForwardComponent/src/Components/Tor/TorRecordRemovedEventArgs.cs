using System;

namespace PellaRen.Components.Tor
{
    /// <summary>
    /// Raised by TorQueue when a record leaves the queue because its reversal was accepted.
    /// </summary>
    public class TorRecordRemovedEventArgs : EventArgs
    {
        public TorRecordRemovedEventArgs(TorResult result)
        {
            Result = result;
        }

        public TorResult Result { get; }
    }
}
