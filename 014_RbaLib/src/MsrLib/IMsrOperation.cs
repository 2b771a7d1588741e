using System;
using System.Threading;

namespace MsrLib {

    /// <summary>
    /// Host-driven operation: call Begin, then call Run repeatedly until it returns Complete.
    /// </summary>
    public interface IMsrOperation : IDisposable
    {
        MsrOperationType OperationType { get; }
        IMsrDeviceInstance DeviceInstance { get; }

        /// <summary>
        /// Both signals are exposed, so a host can wait on asynchronous completion and on full
        /// operation completion separately.
        /// </summary>
        WaitHandle AsyncOperationCompleteSignal { get; }
        WaitHandle OperationCompleteSignal { get; }

        /// <summary>
        /// Signaled when an event has been posted to the host. The host can call Run()
        /// immediately to obtain the event's state and process it.
        /// </summary>
        WaitHandle EventWaitingSignal { get; }

        /// <summary>
        /// Returns on completion, when an event needs processing, when cancel is signaled, or when
        /// timeout elapses; see MsrOperationRunResult.
        /// </summary>
        MsrOperationRunResult Run(WaitHandle cancel, int timeout, bool runToCompletion);
        object Tag { get; set; }
        event EventHandler<MsrOperationEventArgs> AsyncEvent;
        event EventHandler<MsrOperationEventArgs> Event;
        void Begin();
        /// <summary>
        /// Abort and RequestAbort are separate calls; both take a message describing the reason.
        /// </summary>
        void Abort(string message);
        void RequestAbort(string message);
        bool AsyncCompleted { get;  }
        bool Completed { get;  }

        MsrOperationDeviceData GetDeviceData();
    }

    /// <summary>
    /// Operation-specific interface that provides additional details needed to manage the operation.
    /// This interface is for programmer use only, and is excluded from the public interface.
    /// </summary>
    internal interface IMsrOperationInternal : IMsrOperation, IDisposable
    {
        /// <summary>
        /// Lock used when posting events, so posting does not interleave with event processing.
        /// </summary>
        Object EventSyncRoot { get; }
        event EventHandler AsyncOperationCompleted;
        /// <summary>
        /// Lets the kernel tell a running operation that its device has gone.
        /// </summary>
        void DeviceRemoved();

        void PostAsyncEvent(MsrOperationEventFields f);

        void PostProgressReport(MsrProgressReportStep step);
    }

}
