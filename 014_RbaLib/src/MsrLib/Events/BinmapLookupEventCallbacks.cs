/*
 * Completion callbacks for a BIN map lookup: ProcessBinmapLookupResponse records the card type and
 * brand and moves the event to Complete, while State carries a caller-supplied object through
 * unchanged.
 */
using System;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Logging;

namespace MsrLib.Events
{
    internal class BinmapLookupEventCallbacks : MsrEventInternalCallbacks, IBinmapLookupEventCallbacks
    {
        public string CardType { get; private set; } = string.Empty;

        public CardBrand CardBrand { get; private set; }

        public object State { get; }

        public BinmapLookupEventCallbacks(IMsrOperation operation, IMsrLogger logger, object state)
          : base(operation, logger, true)
        {
            this.State = state;
        }

        public void ProcessBinmapLookupResponse(string cardType, CardBrand cardBrand)
        {
            // Under SyncRoot, a response is accepted only in the Ready or Interrupted state; a
            // null card type is stored as an empty string, and the state becomes Complete before
            // TryRaiseEventComplete receives the previous state.
            lock (this.SyncRoot)
            {
                if ((this.EventState != MsrEventState.Interrupted && this.EventState != MsrEventState.Ready))
                    throw new InvalidOperationException("ProcessBinmapLookupResponse() called on invalid event state " + this.EventState.ToString());

                this.CardType = cardType ?? string.Empty;
                this.CardBrand = cardBrand;

                MsrEventState oldState = this.EventState;
                this._eventState = MsrEventState.Complete;
                this.TryRaiseEventComplete(null, oldState);
            }
        }
    }
}
