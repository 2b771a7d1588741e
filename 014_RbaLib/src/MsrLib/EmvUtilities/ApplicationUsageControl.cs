/*
 * Decodes the first two bytes of an EMV Application Usage Control data element into ten issuer
 * permission flags. Parse checks the element, its tag and its value length, then the private
 * constructor reads each flag from one bit; bytes after the second are ignored.
 */
using System.Linq;
using System.Text;

namespace MsrLib.EmvUtilities
{
    /// <summary>Determines the uses for which the issuer has provided permission for the application instance.
    /// </summary>
    internal sealed class ApplicationUsageControl
    {
        public bool DomesticCashTransactions { get; }
        public bool InternationalCashTransactions { get; }
        public bool DomesticGoods { get; }
        public bool InternationalGoods { get; }
        public bool DomesticServices { get; }
        public bool InternationalServices { get; }
        public bool ValidAtAtms { get; }
        public bool ValidAtTerminalsOtherThanAtms { get; }
        public bool DomesticCashbackAllowed { get; }
        public bool InternationalCashbackAllowed { get; }

        public static ApplicationUsageControl Parse(ChipDataElement auControl)
        {
            if (auControl == null) { throw new System.ArgumentNullException(nameof(auControl)); }

            if (auControl.TagId != ChipTags.ApplicationUsageControl) { throw new System.ArgumentException(nameof(auControl)); }

            var data = auControl.Value;

            if (data == null) { throw new System.ArgumentNullException(nameof(data)); }

            // Values shorter than two bytes are rejected because the constructor indexes data[0]
            // and data[1]; Count() here is the LINQ extension over the byte array.
            if (data.Count() < 2) { throw new System.ArgumentOutOfRangeException("Count"); }

            return new ApplicationUsageControl(data);
        }

        ApplicationUsageControl(byte[] data)
        {
            // Byte 0 holds eight flags from the high bit down, 0x80 domestic cash through 0x01
            // non-ATM terminals; for example 0xC2 sets both cash flags and ValidAtAtms and clears
            // the rest.
            this.DomesticCashTransactions = (data[0] & 0x80) != 0;
            this.InternationalCashTransactions = (data[0] & 0x40) != 0;
            this.DomesticGoods = (data[0] & 0x20) != 0;
            this.InternationalGoods = (data[0] & 0x10) != 0;
            this.DomesticServices = (data[0] & 0x08) != 0;
            this.InternationalServices = (data[0] & 0x04) != 0;
            this.ValidAtAtms = (data[0] & 0x02) != 0;
            this.ValidAtTerminalsOtherThanAtms = (data[0] & 0x01) != 0;

            // Only the two high bits of byte 1 are read; its lower six bits have no effect.
            this.DomesticCashbackAllowed = (data[1] & 0x80) != 0;
            this.InternationalCashbackAllowed = (data[1] & 0x40) != 0;
        }

        public override string ToString()
        {
            // One "Name: value" line per flag, with no line break after the last.
            var sb = new StringBuilder();
            sb.AppendLine($"DomesticCashTransactions: {DomesticCashTransactions}");
            sb.AppendLine($"InternationalCashTransactions: {InternationalCashTransactions}");
            sb.AppendLine($"DomesticGoods: {DomesticGoods}");
            sb.AppendLine($"InternationalGoods: {InternationalGoods}");
            sb.AppendLine($"DomesticServices: {DomesticServices}");
            sb.AppendLine($"InternationalServices: {InternationalServices}");
            sb.AppendLine($"ValidAtAtms: {ValidAtAtms}");
            sb.AppendLine($"ValidAtTerminalsOtherThanAtms: {ValidAtTerminalsOtherThanAtms}");
            sb.AppendLine($"DomesticCashbackAllowed: {DomesticCashbackAllowed}");
            sb.Append($"InternationalCashbackAllowed: {InternationalCashbackAllowed}");
            return sb.ToString();
        }
    }
}
