/*
 * Gives every handler a manual-reset signal that callbacks set and callers block on, with a
 * timeout.
 */
using System;
using System.Threading;

namespace LorroTra.Handlers
{
    public class BaseHandler
    {
        #region Variables

        protected readonly ManualResetEvent _responseSignal = new ManualResetEvent(false);

        #endregion


        #region Methods

        /// <summary>
        /// Call this before each command: a set signal stays set, so the next wait would otherwise
        /// return at once.
        /// </summary>
        public void SetWait()
        {
            _responseSignal.Reset();
        }

        public void WaitForResponse(int timeout = 10000)
        {
            if (!_responseSignal.WaitOne(timeout))
            {
                throw new Exception("Unexpected error on timeout.");
            }
        }

        #endregion
    }
}
