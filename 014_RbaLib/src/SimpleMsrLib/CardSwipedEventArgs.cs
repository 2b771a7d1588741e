using System;

namespace SimpleMsrLib
{
	/// <summary>
	/// Contains private data from a CardSwipedEvent.
	/// </summary>
	[Serializable]
	public class CardSwipedEventArgs : EventArgs
	{
		private ArraySegment<byte> _rawData;
		private string _track1;
		private string _track2;
		private string _track3;
		private string _track1Masked;
		private string _track2Masked;

		private bool _encrypted;
		private EncryptionMode _encryptionMode;
		private int _track1PlaintextLength;
		private int _track2PlaintextLength;
		private string _track1Encrypted;
		private string _track2Encrypted;
		private string _trackBothEncrypted;
		private string _ksn;
        private readonly bool _manual;
        private readonly string _avsZip;
        private readonly string _avsStreet;

		/// <summary>
		/// Copies every field from f; later changes to f do not affect this object, though RawData
		/// still points at the same array.
		/// </summary>
		public CardSwipedEventArgs(CardSwipedEventFields f)
		{
			// A null source is rejected, so every instance comes from a parsed swipe.
			if (f == null)
				throw new ArgumentNullException("f");

			this.RawData = f.RawData;
			this.Ksn = f.Ksn;
			this.Track1 = f.Track1;
			this.Track2 = f.Track2;
			this.Track3 = f.Track3;
			this.Track1Masked = f.Track1Masked;
			this.Track2Masked = f.Track2Masked;
			this.Encrypted = f.Encrypted;
			this.EncryptionMode = f.EncryptionMode;
			this.Track1PlaintextLength = f.Track1PlaintextLength;
			this.Track2PlaintextLength = f.Track2PlaintextLength;
			this.Track1Encrypted = f.Track1Encrypted;
			this.Track2Encrypted = f.Track2Encrypted;
			this.TrackBothEncrypted = f.TrackBothEncrypted;

            
		    // The AVS and manual-input values are read-only after construction; the track values
		    // have protected setters for derived classes.
		    this._avsStreet = f.AvsStreet;
		    this._avsZip = f.AvsZip;
            this._manual = f.IsManualInput;
		}

        /// <summary>
        /// If true, data has been manually entered
        /// </summary>
        public bool IsManualInput
        {
            get { return this._manual; }
        }

        /// <summary>
        /// Gets zip code for address verification
        /// </summary>
        public string AvsZip
        {
            get
            {
                return this._avsZip;
            }
        }


        /// <summary>
        /// Gets street address for address verification
        /// </summary>
        public string AvsStreet
        {
            get
            {
                return this._avsStreet;
            }
        }

		/// <summary>
		/// Segment of the reader buffer; this parser passes msgbuffer, which the next frame
		/// overwrites.
		/// </summary>
		public ArraySegment<byte> RawData
		{
			get { return this._rawData; }
			protected set { this._rawData = value; }
		}

		/// <summary>
		/// Track 1 data, if present
		/// NULL if encrypted
		/// </summary>
		public string Track1
		{
			get { return _track1; }
			protected set { _track1 = value; }
		}

		/// <summary>
		/// Track 2 data, if present
		/// NULL if encrypted
		/// </summary>
		public string Track2
		{
			get { return _track2; }
			protected set { _track2 = value; }
		}

		/// <summary>
		/// Track 3 data, if present
		/// </summary>
		public string Track3
		{
			get { return _track3; }
			protected set { _track3 = value; }
		}

		/// <summary>
		/// Track 1 data, with credit card number masked (only numbers 1-6 and 11-16)
		/// If Encrypted, this property is in the clear, while Track1 and Track2 are NULL
		/// </summary>
		public string Track1Masked
		{
			get { return _track1Masked; }
			protected set { this._track1Masked = value; }
		}

		/// <summary>
		/// Track 2 data, with credit card number masked (only numbers 1-6 and 11-16)
		/// If Encrypted, this property is in the clear, while Track1 and Track2 are NULL
		/// </summary>
		public string Track2Masked
		{
			get { return _track2Masked; }
			protected set { this._track2Masked = value; }
		}

		/// <summary>
		/// True if the swiped data is encrypted with the DUKPT protocol and an embedded key.
		/// </summary>
		public bool Encrypted
		{
			get { return _encrypted; }
			protected set { this._encrypted = value; }
		}

		/// <summary>
		/// Cipher used if Encrypted is true.
		/// </summary>
		public EncryptionMode EncryptionMode
		{
			get { return _encryptionMode; }
			protected set { this._encryptionMode = value; }
		}

		/// <summary>
		/// length of track 1 plaintext, if encrypted
		/// </summary>
		public int Track1PlaintextLength
		{
			get { return _track1PlaintextLength; }
			protected set { this._track1PlaintextLength = value; }
		}

		/// <summary>
		/// Length of track 2 plaintext, in encrypted mode
		/// </summary>
		public int Track2PlaintextLength
		{
			get { return _track2PlaintextLength; }
			protected set { this._track2PlaintextLength = value; }
		}

		/// <summary>
		/// Encrypted data stream only
		/// </summary>
		public string Track1Encrypted
		{
			get { return _track1Encrypted; }
			protected set { this._track1Encrypted = value; }
		}

		public string Track2Encrypted
		{
			get { return _track2Encrypted; }
			protected set { this._track2Encrypted = value; }
		}

		/// <summary>
		/// Tracks 1 and 2 encrypted as one padded block, as hex; split it using
		/// Track1PlaintextLength and Track2PlaintextLength.
		/// </summary>
		public string TrackBothEncrypted
		{
			get { return _trackBothEncrypted; }
			protected set { this._trackBothEncrypted = value; }
		}

		/// <summary>
		/// Key serial number as 20 hex characters; null when the reader sends none.
		/// </summary>
		public string Ksn
		{
			get { return _ksn; }
			protected set { this._ksn = value; }
		}
	}
}
