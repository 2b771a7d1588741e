/*
 * Contract for one posted event the host answers: it exposes a lock object and the event state,
 * and lets the host complete, interrupt or abort the event.
 */
using System;
using System.Collections.Concurrent;


namespace MsrLib {
    public interface IMsrEventCallbacks
    {
        object SyncRoot { get; }

        Boolean CanInterrupt { get; }

        MsrEventState EventState { get; }

        void Complete();

        void Interrupt();

        void Abort(string message);

        bool IsInProgress { get; }
        bool IsCompleted { get; }

    }

}
