/*
 * Wraps a card data block and lazily builds a Pos from its fields. The pos getter first runs
 * CheckCachesValid, which drops cached objects when the block reports a change, and only then
 * rebuilds the Pos through GetPosObject. Optional transaction, tip and cash-back amounts ride
 * along with the card data.
 */
using Freeway.Clients.SoapWebReference;

namespace WelsaLor
{
	public class CardSwipeEvents : CardDataBlockObject
	{
		private Pos _pos;
		private Card _card;
		public CardSwipeEvents() : base(new CardDataBlock()) { }
		public CardSwipeEvents(CardDataBlock cdb) : base(cdb) { }
		/// <summary>
		/// Clearing IsModified here lets the next change be noticed again, so the Pos is rebuilt
		/// only after the block changes.
		/// </summary>
		private void CheckCachesValid()
		{
			if (_cdb.IsModified)
			{
				_pos = null;
				_card = null;
				_cdb.IsModified = false;
			}
		}
		public Pos pos
		{
			get
			{
				CheckCachesValid();
				if (_pos == null)
				{
					_pos = GetPosObject(_cdb);
				}
				return _pos;
			}
		}

		private static Pos GetPosObject(CardDataBlock emsrData)
		{
			Pos pos = new Pos
			{
				entryMode = emsrData[CardDataField.entryMode],
				caps = emsrData[CardDataField.deviceCaps],
				cardPresent = emsrData[CardDataField.cardPresent],
				chipData = emsrData[CardDataField.emvData],
				issuerScriptResults = emsrData[CardDataField.issuerScriptResults],
				fallbackReason = emsrData[CardDataField.fallbackReason],
				encMode = emsrData[CardDataField.encMode],
				msrType = emsrData[CardDataField.msrType]
			};
			// Track data is copied only for entry modes other than "scanned" and "keycard", so a
			// scanned or keycard entry yields a Pos without any track fields.
			if (pos.entryMode != "scanned" && pos.entryMode != "keycard")
			{
				pos.track1 = emsrData[CardDataField.track1];
				pos.track1e = emsrData[CardDataField.track1e];
				pos.track1len = emsrData[CardDataField.track1len];
				pos.track2 = emsrData[CardDataField.track2];
				pos.track2e = emsrData[CardDataField.track2e];
				pos.track2len = emsrData[CardDataField.track2len];
				pos.track3 = emsrData[CardDataField.track3];
				pos.tracke = emsrData[CardDataField.tracke];
				pos.trackKsn = emsrData[CardDataField.trackKsn];
			}
			// This must follow the track check above, because nulling the mode first would let
			// keycard entries pick up track data.
			if (pos.entryMode == "keycard")
			{
				pos.entryMode = null;
			}
			return pos;
		}

		public decimal? TransactionAmount { get; set; }
		public decimal? TipAmount { get; set; }
		public decimal? CashBackAmount { get; set; }
	}
}
