/*
 * Adapts a FlowEventManager to the flow-engine wait used by the manager. WaitForEvent first lets
 * the event manager answer from the acknowledged sequence number without blocking; otherwise it
 * blocks, then applies any state change the received event collected. Abort and Dispose do
 * nothing, and EndAsync throws NotSupportedException.
 */
using System.Threading.Tasks;
using WelsaLor.PoiDrivers;

namespace WelsaLor.TransFlow
{
    public abstract partial class TransactionFlowManager
    {
        [System.Obsolete("defunct", true)]
        private class EventManagerFlowEngine
        {
            private readonly TransactionFlowManager _owner;
            private readonly FlowEventManager<TransactionEvent> _eventMgr;

            public EventManagerFlowEngine(TransactionFlowManager owner, FlowEventManager<TransactionEvent> eventMgr)
            {
                _owner = owner;
                _eventMgr = eventMgr;
            }

            public string CurrentStateName => "Unknown";

            public void Abort()
            {
            }

            public void Dispose()
            {
            }

            public Task EndAsync()
            {
                throw new System.NotSupportedException();
            }

            public bool WaitForEvent(int ackSeqNum, int timeout, System.Threading.CancellationToken cancelToken, out TransactionEvent nextEvent, out int nextEventSeqnum)
            {
                if (_eventMgr.PrepareForWait(ackSeqNum, out nextEvent, out nextEventSeqnum))
                    return true;

                bool waitResult = _eventMgr.Wait(timeout, cancelToken, out nextEvent, out nextEventSeqnum);

                // The collected state change is applied under the owner's StateChangeSyncRoot so
                // it cannot interleave with a dispatched command.
                lock (_owner.StateChangeSyncRoot)
                {
                    if (waitResult && nextEvent != null)
                    {
                        if (nextEvent.CollectedStateChangeTarget.HasValue)
                            _owner.GotoState(nextEvent.CollectedStateChangeTarget.Value);
                    }
                }

                return waitResult;
            }
        }

    }
}
