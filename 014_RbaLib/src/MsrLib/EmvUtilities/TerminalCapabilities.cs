/*
 * Decodes the three-byte EMV Terminal Capabilities element into flags: byte 0 for card data input,
 * byte 1 for cardholder verification methods, byte 2 for security. Parse checks the element's tag
 * and length before the private constructor reads the bits, and bytes after the third are ignored.
 */
namespace MsrLib.EmvUtilities
{
    /// <summary>Indicates the card data input, cardholder verification, and security capabilities of the terminal.
    /// </summary>
    internal sealed class TerminalCapabilities
    {
        /// <summary>
        /// Masks are per byte, so the same bit value recurs across groups and the byte a mask is
        /// applied to decides its meaning; bits without a constant are never read.
        /// </summary>
        private const byte ManualKeyEntryBit = 0b_1000_0000;
        private const byte MagneticStripeBit = 0b_0100_0000;
        private const byte IntegratedCircuitWithContactsBit = 0b_0010_0000;

        private const byte OfflinePlaintextPinBit = 0b_1000_0000;
        private const byte OnlineEncipheredPinBit = 0b_0100_0000;
        private const byte SignatureBit = 0b_0010_0000;
        private const byte OfflineEncipheredPinBit = 0b_0001_0000;
        private const byte NoCvmRequiredBit = 0b_0000_1000;

        private const byte StaticDataAuthenticationBit = 0b_1000_0000;
        private const byte DynamicDataAuthenticationBit = 0b_0100_0000;
        private const byte CaptureCardBit = 0b_0010_0000;
        private const byte CombinedDdaApplicationCryptogramGenerationBit = 0b_0000_1000;

        public bool ManualKeyEntry { get; }
        public bool MagneticStripe { get; }
        public bool IntegratedCircuitWithContacts { get; }
        public bool OfflinePlaintextPin { get; }
        public bool OnlineEncipheredPin { get; }
        public bool Signature { get; }
        public bool OfflineEncipheredPin { get; }
        public bool NoCvmRequired { get; }
        public bool StaticDataAuthentication { get; }
        public bool DynamicDataAuthentication { get; }
        public bool CaptureCard { get; }
        public bool CombinedDdaApplicationCryptogramGeneration { get; }

        TerminalCapabilities(byte[] data)
        {
            // Worked example: bytes 0x60 0x08 0xC8 set MagneticStripe,
            // IntegratedCircuitWithContacts, NoCvmRequired, StaticDataAuthentication,
            // DynamicDataAuthentication and CombinedDdaApplicationCryptogramGeneration, and every
            // other flag is false.
            this.ManualKeyEntry = (data[0] & ManualKeyEntryBit) != 0;
            this.MagneticStripe = (data[0] & MagneticStripeBit) != 0;
            this.IntegratedCircuitWithContacts = (data[0] & IntegratedCircuitWithContactsBit) != 0;

            this.OfflinePlaintextPin = (data[1] & OfflinePlaintextPinBit) != 0;
            this.OnlineEncipheredPin = (data[1] & OnlineEncipheredPinBit) != 0;
            this.Signature = (data[1] & SignatureBit) != 0;
            this.OfflineEncipheredPin = (data[1] & OfflineEncipheredPinBit) != 0;
            this.NoCvmRequired = (data[1] & NoCvmRequiredBit) != 0;

            this.StaticDataAuthentication = (data[2] & StaticDataAuthenticationBit) != 0;
            this.DynamicDataAuthentication = (data[2] & DynamicDataAuthenticationBit) != 0;
            this.CaptureCard = (data[2] & CaptureCardBit) != 0;
            this.CombinedDdaApplicationCryptogramGeneration = (data[2] & CombinedDdaApplicationCryptogramGenerationBit) != 0;
        }

        public static TerminalCapabilities Parse(ChipDataElement cde)
        {
            if (cde == null) { throw new System.ArgumentNullException(nameof(cde)); }

            // Any other tag is refused with an ArgumentException, so a wrong element is never
            // decoded as capabilities.
            if (cde.TagId != ChipTags.TerminalCapabilities)
            {
                throw new System.ArgumentException($"Only the terminal capabilities tag (9F33) is supported, not {cde.TagIdString}", nameof(cde));
            }

            var data = cde.Value;

            if (data == null) { throw new System.ArgumentException("Could not retrieve any data for tag 9F33", nameof(cde)); }

            // The constructor indexes data[0] to data[2] without checks, so this length test keeps
            // it in range.
            if (data.Length < 3)
            {
                throw new System.ArgumentOutOfRangeException("Terminal Capabilities (9F33) data required to be at least 3 bytes", nameof(cde));
            }

            return new TerminalCapabilities(data);
        }
    }
}
