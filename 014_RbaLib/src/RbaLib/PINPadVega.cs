using System.Collections.Generic;
using System.IO;
using System.Text;
using MsrLib;
using ZalroNo;

namespace RbaLib
{
    /// <summary>
    /// Builds the CPX terminal's EMV kernel initialisation data (EMV_INIT) from the engine configuration:
    /// BER-TLV, first the terminal data (country 9F1A, currency 5F2A, terminal type 9F35, capabilities
    /// 9F33 and 9F40, merchant category 9F15, IFD serial number 9F1E), then one FF01 template for each
    /// AID (9F06, application version 9F09, floor limit 9F1B, TACs DF01/DF02/DF03 default/denial/online,
    /// default TDOL 97 and DDOL 9F49), then one FF02 template for each unexpired CA key (RID 9F06,
    /// index 9F22, modulus DF04, exponent DF05, hash DF06).
    /// </summary>
    internal sealed class PINPadVega : PINPadBase
    {
        /// <summary>
        /// Transaction type sent to the kernel at the start of a transaction (EMV tag 9C values);
        /// EMV_TRANSACTION_NONE is not sent.
        /// </summary>
        public enum EmvTransactionType : byte
        {
            EMV_PURCHASE = 0x00,
            EMV_REFUND = 0x20,
            EMV_TRANSACTION_NONE = 0xFF,
        }

        private readonly ConfigObject _config;

        public PINPadVega(ConfigObject config)
        {
            _config = config;
        }

        /// <summary>
        /// The initialisation data for <paramref name="config"/>, or for the configuration given to
        /// the constructor when it is null.
        /// </summary>
        public byte[] BuildInitilizationData(ConfigObject config, string serialNumber)
        {
            config = config ?? _config;
            var tlv = new List<ChipDataElement>();
            var emv = config.EMV;
            if (emv != null)
            {
                AddBcd(tlv, 0x9F1A, emv.CountryCode, 4);
                AddBcd(tlv, 0x5F2A, emv.CurrencyCode, 4);
                AddHex(tlv, 0x9F35, emv.TerminalType);
                AddHex(tlv, 0x9F33, emv.TerminalCapabilities);
                AddHex(tlv, 0x9F40, emv.AdditionalTerminalCapabilities);
            }
            if (config.Terminal != null)
                AddBcd(tlv, 0x9F15, config.Terminal.MerchantCatCode, 4);
            if (!string.IsNullOrEmpty(serialNumber))
                tlv.Add(new ChipDataElement(0x9F1E, Encoding.ASCII.GetBytes(serialNumber.PadRight(8).Substring(0, 8))));

            if (config.RIDList != null)
            {
                foreach (var rid in config.RIDList)
                {
                    if (rid.AIDList == null)
                        continue;
                    foreach (var aid in rid.AIDList)
                    {
                        var aidTags = new List<ChipDataElement>();
                        AddHex(aidTags, 0x9F06, aid.AID);
                        AddHex(aidTags, 0x9F09, aid.AppVersion);
                        aidTags.Add(ChipDataElement.CreateBin(0x9F1B, aid.FloorLimit, 4));
                        AddHex(aidTags, 0xDF01, aid.TACDefault);
                        AddHex(aidTags, 0xDF02, aid.TACDenial);
                        AddHex(aidTags, 0xDF03, aid.TACOnline);
                        AddHex(aidTags, 0x97, aid.DefaultTDOL);
                        AddHex(aidTags, 0x9F49, aid.DefaultDDOL);
                        tlv.Add(new ChipDataElement(0xFF01, CpxTlvParser.EncodeTlvData(aidTags)));
                    }
                }
            }

            if (config.CAKeys != null)
            {
                foreach (var key in config.CAKeys)
                {
                    if (IsCapkExpired(key.ExpiryDate))
                        continue;
                    var capkTags = new List<ChipDataElement>();
                    AddHex(capkTags, 0x9F06, key.RID);
                    AddHex(capkTags, 0x9F22, key.Index);
                    AddHex(capkTags, 0xDF04, key.Modulus);
                    AddHex(capkTags, 0xDF05, key.Exponent);
                    AddHex(capkTags, 0xDF06, key.Hash);
                    tlv.Add(new ChipDataElement(0xFF02, CpxTlvParser.EncodeTlvData(capkTags)));
                }
            }

            var ms = new MemoryStream();
            CpxTlvParser.EncodeTlvDataTo(ms, tlv);
            return ms.ToArray();
        }

        private static void AddHex(List<ChipDataElement> tlv, int tag, string hex)
        {
            if (!string.IsNullOrEmpty(hex))
                tlv.Add(ChipDataElement.CreateFromHexString(tag, hex));
        }

        private static void AddBcd(List<ChipDataElement> tlv, int tag, string digits, int length)
        {
            if (!string.IsNullOrEmpty(digits))
                tlv.Add(ChipDataElement.CreateBcd(tag, digits.PadLeft(length, '0')));
        }
    }
}
