using System;

namespace SimpleMsrLib
{
	/// <summary>
	/// Describes a decoded card swipe event in serilizable fields only.
	/// </summary>
	[Serializable]
	public class CardSwipedEventFields
	{
		/// <summary>
		/// contains the raw data from the MSR reader, in the device Vendor's serial format. 
		/// Use the GenericMsr.ParseData(byte[]) to parse this array a CardSwipedEventFields object.
		/// </summary>
		public ArraySegment<byte> RawData;

		/// <summary>
		/// Track 1 data, if present
		/// NULL if encrypted
		/// </summary>
		public string Track1;

		/// <summary>
		/// Track 2 data, if present
		/// NULL if encrypted
		/// </summary>
		public string Track2;

		/// <summary>
		/// Track 3 data, if present
		/// </summary>
		public string Track3;

		/// <summary>
		/// Track 1 data, with credit card number masked (only numbers 1-6 and 11-16)
		/// If Encrypted, this property is in the clear, while Track1 and Track2 are NULL
		/// </summary>
		public string Track1Masked;

		/// <summary>
		/// Track 2 data, with credit card number masked (only numbers 1-6 and 11-16)
		/// If Encrypted, this property is in the clear, while Track1 and Track2 are NULL
		/// </summary>
		public string Track2Masked;

		/// <summary>
		/// Track 3 data, with credit card number masked (only numbers 1-6 and 11-16)
		/// If Encrypted, this property is in the clear, while Track1 and Track2 are NULL
		/// </summary>
		public string Track3Masked;

		/// <summary>
		/// True if the swiped data is encrypted with the DUKPT protocol and an embedded key.
		/// </summary>
		public bool Encrypted;

		/// <summary>
		/// Cipher used if Encrypted is true.
		/// </summary>
		public EncryptionMode EncryptionMode;

		/// <summary>
		/// length of track 1 plaintext, if encrypted
		/// </summary>
		public int Track1PlaintextLength;

		/// <summary>
		/// Length of track 2 plaintext, in encrypted mode
		/// </summary>
		public int Track2PlaintextLength;

		/// <summary>
		/// Length of track 3 plaintext, in encrypted mode
		/// </summary>
		public int Track3PlaintextLength;

		/// <summary>
		/// Encrypted data stream only
		/// </summary>
		public string Track1Encrypted;
		
		/// <summary>
		/// Encrypted data stream only
		/// </summary>
		public string Track2Encrypted;

		/// <summary>
		/// Encrypted data stream only
		/// </summary>
		public string Track3Encrypted;
		
		/// <summary>
		/// Hex of the encrypted tracks 1 and 2 together, padded up to the cipher block size; the
		/// plaintext lengths mark where each track ends.
		/// </summary>
		public string TrackBothEncrypted;

		/// <summary>
		/// Key serial number in hex, set only when the reader flags it as present.
		/// </summary>
		public string Ksn;

		/// <summary>
		/// Name of the MSR subsystem that parsed and gave the Track1 and Track2
		/// event data. English Prose describing the component. This string may be
		/// used as an override for the serial DLL to take in the future. Corresponds
        /// to MsrDevice.SerialPortInfo.Subsystem
		/// </summary>
		public string MsrType;

        /// <summary>
        /// if true, manually entered. Some devices do not require swipe and do not have any mechanism to differentiate this.
        /// </summary>
	    public bool IsManualInput;

        /// <summary>
        /// Zip code provided by some readers
        /// </summary>
	    public string AvsZip;

        /// <summary>
        /// Street provided by some readers
        /// </summary>
	    public string AvsStreet;
	}
}
