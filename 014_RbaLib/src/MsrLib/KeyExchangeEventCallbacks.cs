/*
 * Event callbacks for a key-exchange step that ends by handing host response data to a LoadKeys
 * callback. LoadKeys stores the response under SyncRoot, moves the event to Complete and raises
 * completion. The OnEventComplete override then passes the stored data to the callback. Complete
 * and DefaultAbort are redirected so that they also finish the event instead of aborting it.
 */
using MsrLib.Logging;

namespace MsrLib {
    internal class KeyExchangeEventCallbacks : MsrEventInternalCallbacks, IKeyExchangeEventCallbacks
    {
        public KeyExchangeEventCallbacks(IMsrOperation ownerOperation, IMsrLogger logger, LoadKeysCallback lkcb)
            : base(ownerOperation, logger, true)
        {
            _cb = (lkcb);
        }

        #region Event management

        protected override void OnEventComplete()
        {
            // The base handling runs first. Keys are loaded only when the final state is Complete,
            // so any other final state skips the callback.
            base.OnEventComplete();
            if (EventState == MsrEventState.Complete)
                DoLoadKeys(_hrd);
        }

        protected virtual void DoLoadKeys(HostResponseData hrd)
        {
            _cb(hrd);
        }

        private HostResponseData _hrd;
        private LoadKeysCallback _cb;

        public override void DefaultAbort(string message)
        {
            _logger.LogMessage(MsrLogLevel.Warning, "DefaultAbort() called on KeyExchangeEventCallbacks object, treating as DefaultComplete()");
            DefaultComplete();
        }

        public override void Complete()
        {
            _logger.LogMessage(MsrLogLevel.Warning, "Complete() called on KeyExchangeEventCallbacks object, treating as 'server offline'");
            // Finishes with null response data, the same value LoadKeys stores for an offline
            // response.
            LoadKeys(null);
        }

        public HostResponseData HostResponseData
        {
            get
            {
                return _hrd;
            }
        }

        public void LoadKeys(HostResponseData hrd)
        {
            lock (SyncRoot)
            {
                // Only an InProgress or Interrupted event can finish here. Any other state,
                // including one that is already complete, throws, so a second LoadKeys call fails.
                MsrEventState oldState = EventState;
                switch (oldState)
                {
                    case MsrEventState.InProgress:
                    case MsrEventState.Interrupted:
                        // An offline response is stored as null, so the callback sees a single
                        // form for "no keys".
                        if ((hrd != null) && hrd.IsOffline)
                            hrd = null;

                        _hrd = hrd;
                        _eventState = MsrEventState.Complete;
                        TryRaiseEventComplete(null, oldState);

                        break;

                    default:
                        throw new System.InvalidOperationException("ProcessAuthResponse() called on invalid event state " + EventState.ToString());
                }
            }
        }

        #endregion Event management
    }
}
