using System;
using System.Threading;

namespace WelsaLor.TransFlow
{
    /// <summary>
    /// A flow run by the TransactionFlowManager whose events the POS collects with waitEvent.
    /// </summary>
    public interface IFlowEngine : IDisposable
    {
        bool CheckRetransmitEvent(int waitSeqNum, out TransactionEvent lastEvent, out int lastEventSeqNum);

        bool WaitForEvent(int timeout, CancellationToken cancelToken, out TransactionEvent nextEvent, out int nextEventSeqnum);
    }
}
