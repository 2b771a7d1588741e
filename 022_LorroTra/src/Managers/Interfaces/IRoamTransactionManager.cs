using System.Collections.Generic;
using LorroTra.Handlers;
using LorroTra.Managers.Interfaces;
using melmelor;

namespace LorroTra.Managers.Interfaces
{
    public interface IRoamTransactionManager
    {
        /// <summary>
        /// Sends a command built from parameter values; the result comes back through the handler.
        /// </summary>
        void SendCommand(Dictionary<Parameter, string> input, TransactionResponseHandler transactionResponseHandler);

        /// <summary>
        /// This method should ONLY be used to wait for Card Removal after a
        /// contact card is bad read.
        /// </summary>
        /// <param name="transactionResponseHandler"></param>
        void WaitForCardRemoval(int cardRemovalTimeout, TransactionResponseHandler transactionResponseHandler);
        void CancelLastCommand();
    }
}
