/*
 * Holds what one card read produced: entry source, track data, EMV tags, encryption data, PIN data
 * and cardholder details. Reset returns every field to its empty state, so one instance can be
 * reused across reads. AccountNumber falls back to the PAN taken from Track2 when no number was
 * stored.
 */
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Events;
using MsrLib.Util;

namespace RbaLib.Upp
{
    /// <summary>
    /// Class to contain the info read during a card read
    /// Cleared out when a new read is requested
    /// </summary>
    internal class CardReadData
    {
        public CardReadData()
        {
            // The constructor calls Reset so a new instance starts in the same state as a reused
            // one.
            Reset();
        }

        /// <summary>
        /// Cleans up all card data
        /// Used when preparing for a new card read
        /// </summary>
        public void Reset()
        {
            CardSource = UppCardSource.Unknown;
            Track1 = null;
            Track2 = null;
            // Track3 goes back to an empty string rather than null, matching its initializer.
            Track3 = string.Empty;
            // The tag container is readonly and exposed through EmvTags, so it is emptied in place
            // instead of being replaced.
            EmvTags.Clear();
            OnGuardEncryptionData = null;
            AccountNumber = null;
            PinData = null;
            CardHolderName = null;
            ServiceCode = null;
            RefundMode = UppRefundMode.Unknown;
        }

        internal UppCardSource CardSource { get; set; } = UppCardSource.Unknown;

        private readonly EmvTagData _emvTagData = new EmvTagData();

        public SecretString Track1 { get; set; }

        public SecretString Track2 { get; set; }

        public string Track3 { get; set; } = string.Empty;

        internal EmvTagData EmvTags => _emvTagData;

        /// <summary>
        /// False when no encryption data has been set.
        /// </summary>
        internal bool IsEncrypted => OnGuardEncryptionData != null && OnGuardEncryptionData.IsEncrypted;

        public UppOnGuardEncryptedData OnGuardEncryptionData { get; set; }

        private SecretString _accountNumber;

        internal SecretString AccountNumber
        {
            get
            {
                // A stored account number wins; otherwise the PAN is extracted from Track2 on
                // every get. Setting null brings the fallback back.
                if (_accountNumber == null && Track2 != null)
                {
                    return MsrPaymentUtil.ExtractPanFromTrack2(Track2, true);
                }
                else
                {
                    return _accountNumber;
                }
            }
            set => _accountNumber = value;
        }

        /// <summary>
        /// Retrieves the first 6 digits of the card number. Can be null.
        /// </summary>
        internal string AccountNumberFirst6
        {
            get
            {
                if (AccountNumber == null)
                    return null;

                // Returns at most six characters, for example "4111111111111111" gives "411111"
                // and "4111" gives "4111".
                if (AccountNumber.Length > 6)
                    return AccountNumber.Substring(0, 6);
                else
                    return AccountNumber.Substring(0, AccountNumber.Length);
            }
        }

        internal string PinData { get; set; }

        internal string CardHolderName { get; set; } = null;

        internal string ServiceCode { get; set; } = null;

        internal UppRefundMode RefundMode { get; set; } = UppRefundMode.Unknown;
    }
}
