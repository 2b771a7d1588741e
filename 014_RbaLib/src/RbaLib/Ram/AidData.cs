using System;
using System.Collections.Generic;
using MsrLib;
using RamLib;

namespace RbaLib.Ram
{
    /// <summary>
    /// One AID's terminal settings as the RAM driver builds them (RamMsrDevice.ParseAid), and the
    /// byte records the terminal takes for its contact and contactless AID lists, its AID data file
    /// and the payment-system-specific data. The record layouts follow the Roam driver's AidData.
    /// </summary>
    internal class AidData
    {
        public const string RID_VISA = "A000000003";
        public const string RID_MASTERCARD = "A000000004";
        public const string RID_DINERS = "A000000152";
        public const string RID_DISCOVER = "A000000324";
        public const string RID_AMEX = "A000000025";
        public const string RID_JCB = "A000000065";
        public const string RID_UNIONPAY = "A000000333";
        public const string RID_EFTPOS = "A000000384";

        public string Aid;
        public byte[] LowestApplicationVersion = new byte[2];
        public byte[] TerminalApplicationVersion;
        public byte[] LowestApplicationVersionCless = new byte[2];
        public byte[] TerminalApplicationVersionCless;
        public byte Priority;
        public uint? FloorLimit;
        public uint? CvmLimit;
        public uint? TransactionLimit;
        public byte[] ContactlessTerminalCapabilities;
        public byte[] TerminalTransactionQualifiers;
        public ChipData ContactlessTagData;
        public ChipData ContactTagData;
        public List<ChipDataElement> SelectionData;
        public List<ChipDataElement> DynamicReaderLimits;

        /// <summary>
        /// Written as the last byte of both the contact and contactless records, after Priority.
        /// </summary>
        public readonly byte AppSelect = 0x01;

        public bool IsVisa => Aid.StartsWith(RID_VISA);
        public bool IsMasterCard => Aid.StartsWith(RID_MASTERCARD);
        public bool IsAmex => Aid.StartsWith(RID_AMEX);
        public bool IsDiscover => Aid.StartsWith(RID_DINERS) || Aid.StartsWith(RID_DISCOVER);
        public bool IsJcb => Aid.StartsWith(RID_JCB);
        public bool IsChinaUnionPay => Aid.StartsWith(RID_UNIONPAY);
        public bool IsEftPosAid => Aid.StartsWith(RID_EFTPOS);

        /// <summary>
        /// The contact kernels that take the terminal's TLV settings with the AID (capabilities,
        /// risk CCLs, TTQ) are the domestic schemes that ParseAid also gives contactless TTQs:
        /// UnionPay and eftpos. Chosen from ParseAid's own branches; the other brands take their
        /// contact settings from the selection data alone.
        /// </summary>
        public bool SupportsContactTlvData => IsChinaUnionPay || IsEftPosAid;

        private bool IsContactlessSupported => FloorLimit.HasValue && CvmLimit.HasValue && TransactionLimit.HasValue &&
            ContactlessTerminalCapabilities != null && ContactlessTerminalCapabilities.Length == 3 &&
            ContactlessTagData != null && ContactlessTagData.Count > 0 &&
            (IsVisa || IsMasterCard || IsAmex || IsDiscover || IsChinaUnionPay || IsJcb || IsEftPosAid);

        private bool HasBaseContactlessTags => ContactlessTagData[(int)EmvTag.ReaderCvmRequiredLimit] != null
            && ContactlessTagData[(int)EmvTag.ReaderContactlessFLoorLimit] != null
            && ContactlessTagData[(int)EmvTag.ReaderContactlessTransactionLimit] != null;

        private bool HasMasterCardContactlessTags => ContactlessTagData[(int)EmvTag.MERCHANT_RISK_MANAGEMENT_HARD_OFFLINE_CCL] != null
            && ContactlessTagData[(int)EmvTag.MERCHANT_RISK_MANAGEMENT_MANUAL_CASH_CCL] != null
            && ContactlessTagData[(int)EmvTag.MERCHANT_RISK_MANAGEMENT_MESSAGE_HOLD_CTL_CCL] != null;

        /// <summary>
        /// Layout: AID length in bytes, AID, terminal version, lowest version, priority, app select.
        /// </summary>
        public byte[] GetAidDataForContactConfiguration()
        {
            List<byte> data = new List<byte> { (byte)(Aid.Length / 2) };
            data.AddRange(Aid.StringToByteArray());
            data.AddRange(TerminalApplicationVersion);
            data.AddRange(LowestApplicationVersion);
            data.Add(Priority);
            data.Add(AppSelect);
            return data.ToArray();
        }

        /// <summary>
        /// The contact record, then the three 4-byte limits (zeros for Visa, which takes its limits
        /// from the payment-system data), the 3-byte contactless capabilities and the contactless
        /// TLVs behind a 2-byte length. Null when the AID lacks what a contactless record needs.
        /// </summary>
        public byte[] GetAidDataForContactlessConfiguration()
        {
            if (!IsContactlessSupported || !HasBaseContactlessTags)
                return null;
            if (IsVisa && TerminalTransactionQualifiers == null)
                return null;
            if (IsMasterCard && !HasMasterCardContactlessTags)
                return null;

            var data = new List<byte> { (byte)(Aid.Length / 2) };
            data.AddRange(Aid.StringToByteArray());
            data.AddRange(TerminalApplicationVersionCless);
            data.AddRange(LowestApplicationVersionCless);
            data.Add(Priority);
            data.Add(AppSelect);

            if (IsVisa)
            {
                data.AddRange(new byte[12]);
            }
            else
            {
                data.AddRange(FloorLimit.GetUintBytes());
                data.AddRange(CvmLimit.GetUintBytes());
                data.AddRange(TransactionLimit.GetUintBytes());
            }

            data.AddRange(ContactlessTerminalCapabilities);
            var tagsData = ContactlessTagData.SerializeTLV();
            data.Add(tagsData.Length.GetHighByte());
            data.Add(tagsData.Length.GetLowByte());
            data.AddRange(tagsData);
            return data.ToArray();
        }

        /// <summary>
        /// Record: 2-byte length, AID length, AID, selection TLVs; the length does not count itself.
        /// </summary>
        public byte[] GetAidDataForAidDataFile()
        {
            var selectionBytes = new ChipData(SelectionData).Serialize();
            var length = Aid.Length / 2;
            var bytesLength = 1 + length + selectionBytes.Length;
            var data = new byte[bytesLength + 2];
            data[0] = bytesLength.GetHighByte();
            data[1] = bytesLength.GetLowByte();
            data[2] = (byte)length;
            Array.Copy(Aid.StringToByteArray(), 0, data, 3, length);
            Array.Copy(selectionBytes, 0, data, 3 + length, selectionBytes.Length);
            return data;
        }

        /// <summary>
        /// Visa's payment-system data: its terminal transaction qualifiers (9F66, which stand in for
        /// the limits its contactless record leaves at zero) and its dynamic reader limit sets.
        /// </summary>
        public byte[] GetAidDataForVisaContactlessConfiguration()
        {
            var tags = new List<ChipDataElement>();
            if (TerminalTransactionQualifiers != null)
                tags.Add(new ChipDataElement((int)EmvTag.TerminalTransactionQualifiers, TerminalTransactionQualifiers));
            return GetPaymentSystemData(RID_VISA, tags);
        }

        /// <summary>
        /// AmEx's payment-system data: its dynamic reader limit sets.
        /// </summary>
        public byte[] GetAidDataForAmexContactlessConfiguration()
        {
            return GetPaymentSystemData(RID_AMEX, new List<ChipDataElement>());
        }

        /// <summary>
        /// Layout (chosen, as the Submit Payment System Specific Data command names no layout): RID
        /// (5 bytes), then a 2-byte length, high byte first, and the TLVs (the given tags, then one
        /// DynamicReaderLimits element per set).
        /// </summary>
        private byte[] GetPaymentSystemData(string rid, List<ChipDataElement> tags)
        {
            if (DynamicReaderLimits != null)
                tags.AddRange(DynamicReaderLimits);
            var tlv = new ChipData(tags).SerializeTLV();
            var data = new List<byte>(rid.StringToByteArray());
            data.Add(tlv.Length.GetHighByte());
            data.Add(tlv.Length.GetLowByte());
            data.AddRange(tlv);
            return data.ToArray();
        }
    }
}
