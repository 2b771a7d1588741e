/*
 * Wraps the library's TransactionManager and forwards commands, card-removal waits and cancels
 * unchanged.
 */
using System.Collections.Generic;
using LorroTra.Handlers;
using LorroTra.Managers.Interfaces;
using melmelor;

namespace LorroTra.Managers
{
    public class RoamTransactionManager : IRoamTransactionManager
    {
        private readonly TransactionManager _transactionManager;

        public RoamTransactionManager(TransactionManager transactionManager)
        {
            _transactionManager = transactionManager;
        }

        /// <summary>
        /// Same library call as SendCommand, but the DropResponseHandler ignores the response map
        /// and only sets its signal, so the result is discarded.
        /// </summary>
        public void SendCommandNoWaitNoLog(Dictionary<Parameter, string> input, DropResponseHandler dropResponse)
        {
            _transactionManager.sendCommand(input, dropResponse);
        }

        public void SendCommand(Dictionary<Parameter, string> input, TransactionResponseHandler transactionResponseHandler)
        {
            _transactionManager.sendCommand( input, transactionResponseHandler);
        }

        public void WaitForCardRemoval(int cardRemovalTimeout, TransactionResponseHandler transactionResponseHandler)
        {
            _transactionManager.waitForCardRemoval( cardRemovalTimeout, transactionResponseHandler);
        }

        /// <summary>
        /// No handler is passed, so this call gives no signal to wait on.
        /// </summary>
        public void CancelLastCommand()
        {
            _transactionManager.cancelLastCommand();
        }
    }
}
