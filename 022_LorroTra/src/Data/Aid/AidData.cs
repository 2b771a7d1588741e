/*
 * Holds one EMV application identifier's terminal settings and encodes them as byte blocks for
 * contact configuration, contactless configuration and an AID data file. ParseXml pairs the
 * contact and optional contactless XML groups by AID into AidTagData objects. ParseAid then looks
 * up each setting across tag dictionaries listed as contactless, then contact, then terminal
 * defaults, and builds the immutable AidData. The contactless encoder returns null unless the
 * limits, capabilities, tag data and brand checks all pass.
 */
using RamLib;
using System;
using System.Collections.Generic;
using System.Linq;
using MsrLib;
using LorroTra.Data.Emv;

namespace LorroTra.Data.Aid
{
    public class AidData
    {
        public readonly string Aid;
        public readonly byte[] LowestApplicationVersion = new byte[2];
        public readonly byte[] TerminalApplicationVersion;
        public readonly byte[] LowestApplicationVersionCless = new byte[2];
        public readonly byte[] TerminalApplicationVersionCless;
        public readonly byte Priority;
        public readonly uint? FloorLimit;
        public readonly uint? CvmLimit;
        public readonly string QpsLimit;
        public readonly uint? TransactionLimit;
        public readonly byte[] ContactlessTerminalCapabilities;
        public readonly ChipData ContactlessTagData;
        public readonly byte[] TerminalTransactionQualifiers;

        /// <summary>
        /// This byte is appended right after Priority in both the contact and the contactless
        /// blocks.
        /// </summary>
        public readonly byte AppSelect = 0x01;

        /// <summary>
        /// These are the contact-side tags that GetAidDataForAidDataFile serializes after the AID.
        /// </summary>
        public readonly List<ChipDataElement> SelectionData;
        public readonly List<ChipDataElement> DynamicReaderLimits;
        
        public AidData(string aid, byte[] lowestApplicationVersion, byte[] terminalApplicationVersion, 
            byte[] lowestApplicationVersionCless,
            byte[] terminalApplicationVersionCless,
            byte priority, List<ChipDataElement> selectionData, List<ChipDataElement> dynamicReaderLimits,
            ChipData contactlessTagData,
            uint? floorLimit, uint? cvmLimit, string qpsLimit, uint? transactionLimit, byte[] contactlessTerminalCapabilities, byte[] terminalTransactionQualifiers)
        {
            Aid = aid;
            LowestApplicationVersion = lowestApplicationVersion;
            TerminalApplicationVersion = terminalApplicationVersion;
            LowestApplicationVersionCless = lowestApplicationVersionCless;
            TerminalApplicationVersionCless = terminalApplicationVersionCless;
            Priority = priority;
            SelectionData = selectionData;
            DynamicReaderLimits = dynamicReaderLimits;
            ContactlessTagData = contactlessTagData;
            FloorLimit = floorLimit;
            CvmLimit = cvmLimit;
            QpsLimit = qpsLimit;
            TransactionLimit = transactionLimit;
            ContactlessTerminalCapabilities = contactlessTerminalCapabilities;
            TerminalTransactionQualifiers = terminalTransactionQualifiers;
        }

        /// <summary>
        /// Brand checks compare the start of the AID hex string with these prefixes. Discover
        /// accepts both the Diners and the Discover prefix.
        /// </summary>
        public const string RID_VISA = "A000000003";
        public const string RID_MASTERCARD = "A000000004";
        public const string RID_DINERS = "A000000152";
        public const string RID_DISCOVER = "A000000324";
        public const string RID_AMEX = "A000000025";
        public const string RID_JCB = "A000000065";
        public const string RID_UNIONPAY = "A000000333";


        /// <summary>
        /// An AID whose contactless dictionary is empty has null floor and CVM limits from
        /// ParseAid, so it fails here. The capabilities must also be exactly 3 bytes, and only the
        /// six listed brands qualify.
        /// </summary>
        private bool IsContactlessSupported => FloorLimit.HasValue && CvmLimit.HasValue && TransactionLimit.HasValue && 
            (ContactlessTerminalCapabilities != null && ContactlessTerminalCapabilities.Length == 3) &&
            ContactlessTagData != null && ContactlessTagData.Count > 0 &&
            (IsVisa || IsMasterCard || IsAmex || IsDiscover || IsChinaUnionPay || IsJcb);

        /// <summary>
        /// DF07 to DF09 are filled by ParseAid from the contactless lookups of 9F812B, 9F8127 and
        /// 9F8126.
        /// </summary>
        private bool HasBaseContactlessTags => ContactlessTagData[0xDF07] != null && ContactlessTagData[0xDF08] != null && ContactlessTagData[0xDF09] != null;

        /// <summary>
        /// Visa is judged only by the qualifiers, which ParseAid reads from 9F66 in the contactless
        /// dictionary, with no fallback.
        /// </summary>
        private bool HasVisaContactlessTags => TerminalTransactionQualifiers != null;

        private bool HasAmexContactlessTags => ContactlessTagData[0x9F6E] != null;

        /// <summary>
        /// DF03 to DF05 come from 9F918709, 9F91870A and 9F91870B in the contactless lookups.
        /// </summary>
        private bool HasMasterCardContactlessTags => ContactlessTagData[0xDF03] != null && ContactlessTagData[0xDF04] != null && ContactlessTagData[0xDF05] != null;

        public bool IsVisa => Aid.StartsWith(RID_VISA);

        /// <summary>
        /// ParseAid uses these static forms on the raw AID string because no instance exists yet.
        /// </summary>
        public static bool CheckAidIsVisa(string aid) => aid.StartsWith(RID_VISA);

        public bool IsMasterCard => Aid.StartsWith(RID_MASTERCARD);

        public static bool CheckAidIsMasterCard(string aid) => aid.StartsWith(RID_MASTERCARD);

        public bool IsAmex => Aid.StartsWith(RID_AMEX);

        public static bool CheckAidIsAmex(string aid) => aid.StartsWith(RID_AMEX);

        public bool IsDiscover => Aid.StartsWith(RID_DINERS) || Aid.StartsWith(RID_DISCOVER);

        public static bool CheckAidIsDiscover(string aid) => aid.StartsWith(RID_DINERS) || aid.StartsWith(RID_DISCOVER);

        public bool IsJcb => Aid.StartsWith(RID_JCB);

        public static bool CheckAidIsJcb(string aid) => aid.StartsWith(RID_JCB);

        public bool IsChinaUnionPay => Aid.StartsWith(RID_UNIONPAY);

        public static bool CheckAidIsChinaUnionPay(string aid) => aid.StartsWith(RID_UNIONPAY);

        /// <summary>
        /// Layout: a length byte of hex characters divided by 2, then the AID bytes, the terminal
        /// version, the lowest version, the priority and AppSelect. For example, "A0000000031010"
        /// gives 7, then 7 AID bytes; note that the terminal version comes before the lowest
        /// version.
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

        //Description: Contactless AID does not meet required values
        //Resolution: Make sure that card is supported and data is entered correctly
        public byte[] GetAidDataForContactlessConfiguration()
        {        
            if(IsContactlessSupported == false)
                return null;
            
            if(HasBaseContactlessTags == false)
                return null;
            
            if(IsVisa && !HasVisaContactlessTags)
                return null;
            
            if(IsMasterCard && !HasMasterCardContactlessTags)
                return null;         
                
            // After the brand checks, which apply only to Visa and MasterCard, the header repeats
            // the contact layout but uses the contactless versions.
            var data = new List<byte>();

            data.Add((byte)(Aid.Length / 2));
            data.AddRange(Aid.StringToByteArray());
            data.AddRange(TerminalApplicationVersionCless);
            data.AddRange(LowestApplicationVersionCless);
            data.Add(Priority);
            data.Add(AppSelect);

            var tagsData = ContactlessTagData.SerializeTLV();
            // For Visa, 12 zero bytes stand in for the floor, CVM and transaction limits, which
            // are written in that order for every other brand.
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
            // The TLV length is written high byte first, so 300 bytes of tags become 0x01 0x2C
            // before the tags themselves.
            data.Add(tagsData.Length.GetHighByte());
            data.Add(tagsData.Length.GetLowByte());
            data.AddRange(tagsData);
            return data.ToArray();
        }

        /// <summary>
        /// The two-byte prefix counts the AID length byte, the AID and the selection bytes, but not
        /// itself. For example, a 7-byte AID with 20 selection bytes gives bytesLength 28 and a
        /// 30-byte array: 0x00 0x1C, then 7, the AID at offsets 3 to 9, and the selection data from
        /// offset 10.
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
        /// Any setting that is only set inside the contactless block stays null when the AID has no
        /// contactless tags. The exception is txnLmt, which always holds a value and so always
        /// gives TransactionLimit a value.
        /// </summary>
        public static AidData ParseAid(AidTagData aidData, Dictionary<string, string> terminalDefaults)
        {

            var contTags = new[] { aidData._contactTags, terminalDefaults };
            var contlessTags = new[] { aidData._contactlessTags, aidData._contactTags, terminalDefaults };


            byte[] aidAppVer = null; 
            byte[] termAppVer; 
            byte[] aidAppVerCless = null; 
            byte[] termAppVerCless; 
            ChipData ctlessTags = null; 
            uint? floorLmt = null; 
            uint? cvmLmt = null; 
            string qpsLmt = RoamEmvConstants.NoLimitDefaultStr;
            uint txnLmt = RoamEmvConstants.NoLimitDefault; 
            byte[] termTxnQualifiers = null, ctlessCapabilities = null; 

            var aid = aidData._aid;

            // A missing minimum version leaves the field null, but 9F09 on the next line is
            // converted without an emptiness check.
            var aidAppVerStr = RamUtil.FindRbaTagData("RamSpecific.MinimumAppVersion", contTags);
            if (!string.IsNullOrEmpty(aidAppVerStr))
                aidAppVer = aidAppVerStr.StringToByteArray();
            termAppVer = RamUtil.FindRbaTagData("0x9F09", contTags).StringToByteArray();

            var aidAppVerClessStr = RamUtil.FindRbaTagData("RamSpecific.MinimumAppVersion", contlessTags);
            if (!string.IsNullOrEmpty(aidAppVerClessStr))
                aidAppVerCless = aidAppVerClessStr.StringToByteArray();
            termAppVerCless = RamUtil.FindRbaTagData("0x9F09", contlessTags).StringToByteArray();

            // _priority is the group node's tag with "0x10" removed, so a group tagged "0x1001"
            // gives "01" and priority 0x01.
            var priority = aidData._priority.StringToByteArray()[0];
            
            var selectionData = new List<ChipDataElement>();
            // Nothing is added to this list, so every instance gets an empty list.
            var dynamicReaderLimits = new List<ChipDataElement>(16);

            // The contact selection data maps source tags onto device tags, for example 9F812B to
            // DF07. DF03 to DF05 come from 9F8128 to 9F812A here, but from different source tags
            // in the contactless block.
            selectionData.AddDataTag(0x9F33, RamUtil.FindRbaTagData("0x9F33", contTags));
            selectionData.AddDataTag(0x9F1A, RamUtil.FindRbaTagData("0x9F1A", contTags));
            selectionData.AddNumericTag(0x9F1B, RamUtil.FindRbaTagData("0x9F1B", contTags), 4);

            selectionData.AddDataTag(0xDF07, RamUtil.FindRbaTagData("0x9F812B", contTags));
            selectionData.AddDataTag(0xDF08, RamUtil.FindRbaTagData("0x9F8127", contTags));
            selectionData.AddDataTag(0xDF09, RamUtil.FindRbaTagData("0x9F8126", contTags));

            selectionData.AddDataTag(0xDF03, RamUtil.FindRbaTagData("0x9F8128", contTags));
            selectionData.AddDataTag(0xDF04, RamUtil.FindRbaTagData("0x9F8129", contTags));
            selectionData.AddDataTag(0xDF05, RamUtil.FindRbaTagData("0x9F812A", contTags));

            selectionData.AddDataTag(0xDF15, RamUtil.FindRbaTagData("0x9F8124", contTags));
            selectionData.AddDataTag(0xDF18, RamUtil.FindRbaTagData("0x9F8125", contTags));

            // ParseXml always supplies a dictionary, which is empty for AIDs missing from the
            // contactless node, so those AIDs skip this whole block.
            if (aidData._contactlessTags != null && aidData._contactlessTags.Count > 0)
            {
                // Selection Data

                var ctlessSelectionData = new List<ChipDataElement>();
                ctlessSelectionData.AddDataTag(0x9F40, RamUtil.FindRbaTagData("0x9F40", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF07, RamUtil.FindRbaTagData("0x9F812B", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF08, RamUtil.FindRbaTagData("0x9F8127", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF09, RamUtil.FindRbaTagData("0x9F8126", contlessTags));

                ctlessSelectionData.AddDataTag(0xDF03, RamUtil.FindRbaTagData("0x9F918709", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF04, RamUtil.FindRbaTagData("0x9F91870A", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF05, RamUtil.FindRbaTagData("0x9F91870B", contlessTags));

                ctlessSelectionData.AddDataTag(0x9F1D, RamUtil.FindRbaTagData("0x9F1D", contlessTags));
                ctlessSelectionData.AddDataTag(0x9F6D, RamUtil.FindRbaTagData("0x9F6D", contlessTags));
                ctlessSelectionData.AddDataTag(0x9F6E, RamUtil.FindRbaTagData("0x9F6E", contlessTags));
                ctlessSelectionData.AddDataTag(0x9F35, RamUtil.FindRbaTagData("0x9F35", contlessTags));

                ctlessSelectionData.AddDataTag(0xDF8401, RamUtil.FindRbaTagData("0x9F918525", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF8402, RamUtil.FindRbaTagData("0x9F918526", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF8403, RamUtil.FindRbaTagData("0x9F918527", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF8404, RamUtil.FindRbaTagData("0x9F918528", contlessTags));
                ctlessSelectionData.AddReversedDataTag(0xDF8405, RamUtil.FindRbaTagData("0x9F91851D", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF8406, RamUtil.FindRbaTagData("0x9F918565", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF8407, RamUtil.FindRbaTagData("0x9F918561", contlessTags));
                ctlessSelectionData.AddDataTag(0xDF54, RamUtil.FindRbaTagData("0x9F918502", contlessTags));

                // For JCB, six extra tags are copied under the same tag numbers they are looked up
                // by.
                if (CheckAidIsJcb(aid))
                {
                    ctlessSelectionData.AddDataTag(0xDF8420, RamUtil.FindRbaTagData("0xDF8420", contlessTags));
                    ctlessSelectionData.AddDataTag(0xDF8421, RamUtil.FindRbaTagData("0xDF8421", contlessTags));
                    ctlessSelectionData.AddDataTag(0xDF8422, RamUtil.FindRbaTagData("0xDF8422", contlessTags));
                    ctlessSelectionData.AddDataTag(0xDF8423, RamUtil.FindRbaTagData("0xDF8423", contlessTags));
                    ctlessSelectionData.AddDataTag(0x9F01, RamUtil.FindRbaTagData("0x9F01", contlessTags));
                    ctlessSelectionData.AddDataTag(0x9F4E, RamUtil.FindRbaTagData("0x9F4E", contlessTags));
                }

                if (CheckAidIsChinaUnionPay(aid))
                {
                    ctlessSelectionData.AddDataTag(0x9F66, RamUtil.FindRbaTagData("0x9F66", contlessTags));
                    // The QPS limit is read only from the AID's own contactless dictionary, and an
                    // absent value falls back to the no-limit string.
                    qpsLmt = RamUtil.FindRbaTagData(RoamEmvConstants.QpsLimit, new[] { aidData._contactlessTags }) ?? RoamEmvConstants.NoLimitDefaultStr; 
                }

                // The reader risk parameter record is appended last, for every brand.
                ctlessSelectionData.AddDataTag(RoamEmvConstants.ReaderRiskParameterRecord, RamUtil.FindRbaTagData(RoamEmvConstants.ReaderRiskParameterRecord_String, contlessTags));
                
                // This list becomes ContactlessTagData, which the Has checks index and
                // SerializeTLV emits.
                ctlessTags = new ChipData(ctlessSelectionData);
                
                //Reader Data

                floorLmt = RamUtil.GetUintIfKeyExists(RoamEmvConstants.FloorLimit, aidData._contactlessTags) ?? RoamEmvConstants.NoLimitDefault;
                cvmLmt = RamUtil.GetUintIfKeyExists(RoamEmvConstants.CvmLimit, aidData._contactlessTags) ?? RoamEmvConstants.NoLimitDefault;

                // The PayPass3 value is parsed as hex, and if that fails the PayPass2 value is
                // parsed as decimal. "00002710" therefore gives 10000 under PayPass3 but 2710
                // under PayPass2. A failed TryParse leaves 0 and a null input fails, so the
                // no-limit assignment is needed when both fail.
                if (
                    !uint.TryParse(RamUtil.FindRbaTagData(RoamEmvConstants.TransactionLimitPayPass3, new[] { aidData._contactlessTags }),
                        System.Globalization.NumberStyles.HexNumber, null,
                        out txnLmt)
                    && !uint.TryParse(RamUtil.FindRbaTagData(RoamEmvConstants.TransactionLimitPayPass2, new[] { aidData._contactlessTags }), out txnLmt)
                    )
                {
                    txnLmt = RoamEmvConstants.NoLimitDefault;
                }

                // For Diners, any limit above 2147483647, such as a parsed 0xFFFFFFFF, is clamped
                // to that value.
                if (aid.StartsWith(RID_DINERS) && txnLmt > int.MaxValue)
                    txnLmt = int.MaxValue;

                // These capabilities must be 3 bytes for IsContactlessSupported to pass.
                var capabilitiesString = RamUtil.FindRbaTagData("0x9F33", contlessTags);
                if (!string.IsNullOrEmpty(capabilitiesString))
                    ctlessCapabilities = capabilitiesString.StringToByteArray();

                if (aidData._contactlessTags.ContainsKey("0x9F66"))
                    termTxnQualifiers = aidData._contactlessTags["0x9F66"].StringToByteArray();
            }

            var aidProgram = new AidData(aid,
                              aidAppVer, termAppVer, aidAppVerCless, termAppVerCless,
                              priority, selectionData, dynamicReaderLimits,
                              ctlessTags, floorLmt, cvmLmt, qpsLmt, txnLmt, ctlessCapabilities, termTxnQualifiers);

            return aidProgram;
        }
    }

    /// <summary>
    /// Holds the raw tag dictionaries of one AID group, keyed by tag string with spaces removed
    /// from the values.
    /// </summary>
    public class AidTagData
    {
        #region Helper Class

        /// <summary>
        /// Equality and hashing use only Aid. Groups with the same AID but different priorities
        /// therefore merge, and the contactless lookup in ParseXml ignores priority.
        /// </summary>
        private class PriorityAids : IEquatable<PriorityAids>
        {
            public string Priority { get; set; }

            public string Aid { get; set; }

            public PriorityAids(string aid, string priority)
            {
                Aid = aid;
                Priority = priority;
            }

            public bool Equals(PriorityAids other)
            {
                if (other == null) return false;
                if (ReferenceEquals(this, other)) return true;
                return string.Equals(Aid, other.Aid);
            }

            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((PriorityAids) obj);
            }

            public override int GetHashCode()
            {
                return Aid == null ? 0 : Aid.GetHashCode();
            }

            public override string ToString()
            {
                return Aid;
            }
        }
        #endregion

        public readonly string _aid;
        public readonly string _priority;
        public readonly Dictionary<string, string> _contactTags;
        public readonly Dictionary<string, string> _contactlessTags;

        private AidTagData(string aid, string priority, Dictionary<string, string> contactTags, Dictionary<string, string> contactlessTags)
        {
            _aid = aid ?? throw new ArgumentNullException(nameof(aid));
            _priority = priority ?? throw new ArgumentNullException(nameof(priority));
            _contactTags = contactTags ?? throw new ArgumentNullException(nameof(contactTags));
            // Contactless tags may be null here, though ParseXml always passes a dictionary.
            _contactlessTags = contactlessTags;
        }

        /// <summary>
        /// Because this is an iterator, the argument checks and exceptions run only when
        /// enumeration starts. A contactless node is optional, but if present it must carry tag
        /// 0xBF918800 and have children.
        /// </summary>
        public static IEnumerable<AidTagData> ParseXml(System.Xml.XmlNode contact, System.Xml.XmlNode cless)
        {
            if (contact == null)
                throw new ArgumentNullException(nameof(contact));

            if (contact.Attributes == null || contact.Attributes["tag"].Value != "0x1000" || !contact.HasChildNodes)
                throw new InvalidOperationException("Invalid tag passed for Contact data");

            //Contactless node is optional
            if (cless != null)
            {
                if (cless.Attributes == null || cless.Attributes["tag"].Value != "0xBF918800" ||
                    !cless.HasChildNodes)
                    throw new InvalidOperationException("Invalid tag passed for Contact data");
            }

            Dictionary<PriorityAids, Dictionary<string, string>> contactAids = new Dictionary<PriorityAids, Dictionary<string, string>>();
            Dictionary<PriorityAids, Dictionary<string, string>> contactlessAids = new Dictionary<PriorityAids, Dictionary<string, string>>();

            //substring 2 == remove length
            //substring 0 == we want to include Tag 9F06 both from the Contactless/Terminal data
            contactAids = GetAidDataFromNode(contact, 2);

            // Without a contactless node this stays empty, so every AID gets an empty contactless
            // dictionary.
            if (cless != null)
                contactlessAids = GetAidDataFromNode(cless, 0);
            
            // Results follow the contact groups only, so an AID that appears only in the
            // contactless node is dropped.
            foreach (var key in contactAids.Keys)
            {
                var contData = contactAids[key];
                var ctlessData = new Dictionary<string, string>();

                if (contactlessAids.ContainsKey(key))
                    ctlessData = contactlessAids[key];

                yield return new AidTagData(key.Aid, key.Priority, contData, ctlessData);
            }
        }

        /// <summary>
        /// The substring cut is applied after spaces are removed. With cut 2, contact text
        /// "07A0000000031010" becomes "A0000000031010" and matches the uncut contactless value.
        /// </summary>
        private static Dictionary<PriorityAids, Dictionary<string, string>> GetAidDataFromNode(System.Xml.XmlNode node, int substring)
        {
            Dictionary<PriorityAids, Dictionary<string, string>> result = new Dictionary<PriorityAids, Dictionary<string, string>>();

            foreach (System.Xml.XmlNode childNode in node.ChildNodes)
            {
                if (childNode.HasChildNodes)
                {
                    // Only child elements named "node" with a 9F06 tag mark an AID group. Other
                    // children are skipped.
                    var aidTag = childNode.SelectSingleNode("node[@tag='0x9F06']");
                    if (aidTag != null)
                    {
                        var data = GetTagsFromNode(childNode);

                        var aidObj = new PriorityAids(aidTag.InnerText.Replace(" ", "").Substring(substring), childNode.Attributes["tag"].Value.Replace("0x10", ""));

                        //Aid already exists, so add in new tags (if those tags don't exist, ignore duplicate AID group)
                        if (result.ContainsKey(aidObj))
                        {
                            // The first group's priority and tag values win, and later duplicates
                            // only contribute tag keys that are still missing.
                            foreach (var aidSubTag in data)
                            {
                                if (!result[aidObj].ContainsKey(aidSubTag.Key))
                                    result[aidObj].Add(aidSubTag.Key, aidSubTag.Value);
                            }
                        }
                        else
                        {
                            result.Add(aidObj, data);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Comment nodes and children without a tag attribute are skipped. A repeated tag within
        /// one group makes Dictionary.Add throw an ArgumentException.
        /// </summary>
        private static Dictionary<string, string> GetTagsFromNode(System.Xml.XmlNode node)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();


            foreach (System.Xml.XmlNode childNode in node.ChildNodes)
            {
                if (childNode.NodeType != System.Xml.XmlNodeType.Comment && childNode.Attributes != null && childNode.Attributes["tag"] != null)
                    result.Add(childNode.Attributes["tag"].Value, childNode.InnerText.Replace(" ", ""));
            }

            return result;
        }
    }
}
