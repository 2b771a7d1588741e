using System;
using System.Linq;
using MsrLib;
using WelsaLor.PoiDrivers;

namespace WelsaLor
{
    /// <summary>
    /// Contains valuable data received from (virtual) POS SDK (ie. MSR Lib) - besides the amounts and transaction count, also masked card number
    /// even after the card is removed.
    /// </summary>
    public class PaymentStateData
    {
        /// <summary>
        /// Set when the object is constructed, not when the card event arrives.
        /// </summary>
        public DateTime TransactionTime = DateTime.Now;
        public string Language;
        public PaymentMode PaymentMode;
        
        public string CardType;
        public string MaskedCardNumber;
        public string EntryMode;
        public FallbackMode FallbackMode;
        public PaymentReferralResult ReferralResult;
        public ValidationMode ValidationMode;

        /// <summary>
        /// Updates individual properties of the data collected from device events.
        /// Only updates properties with non-null values, so that they are not
        /// overwritten when cleared.
        /// </summary>
        public void Update(IMsrPaymentOperation op, MsrOperationEventArgs e)
        {
            
            // Don't decrypt again if we already have a masked PAN and the new event doesn't
            // contain encrypted data. The fallback mechanism can clear the encrypted data
            // which would cause a later exception.
            if (string.IsNullOrEmpty(this.MaskedCardNumber) && e.CardType != "gc" && e.EntryMode != "scanned" && e.EntryMode != "keycard")
            {
                // Only reached while no masked number is held yet; gift cards, scanned and keycard
                // entries skip it, so the first decoded PAN is kept for the rest of the
                // transaction.
                var util = new MsrPaymentUtil(op, e);
                try
                {
                    // A decode failure is swallowed and leaves MaskedCardNumber empty, so a later
                    // event can try again.
                    this.MaskedCardNumber = util.GetMaskedPan64();
                }
                catch (Exception)
                {
                }
            }

            // Language and payment mode follow the operation's payment state whenever it exists,
            // so they are overwritten on every event, unlike the guarded fields below.
            var payState = op.PaymentState;
            if (payState != null)
            {
                this.Language = payState.Language;
                this.PaymentMode = payState.PaymentMode;
            }
            // Card type, entry mode and fallback only move forward: a null or None in a later
            // event never clears a value already collected.
            if (e.CardType != null)
            {
                this.CardType = e.CardType;
            }
            if (e.EntryMode != null)
            {
                this.EntryMode = e.GetEntryModeString();
            }
            if (e.FallbackReason != MsrLib.FallbackMode.None)
            {
                this.FallbackMode = e.FallbackReason;
            }
        }
    }
}
