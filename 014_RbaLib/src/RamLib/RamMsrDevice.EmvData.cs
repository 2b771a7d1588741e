/*
 * Builds EMV payment configuration from XML or a stored INI configuration and pushes it to the
 * device. InitializeDolData fills static tag lists; each contactless list starts as a copy of an
 * already filled base list, so the base lists must be filled first. UpdateEmvConfig gets an
 * EmvConfig either from the contact and contactless XML documents through LoadEmvFlashFile, or
 * from EMV_CONFIG_INI through RamIniConfigHelpers. It then merges any supplement documents over
 * that config, writes the result with the helper and reloads AID data from it. LoadEmvFlashFile
 * reads terminal defaults through ParseDefaults, plus public keys and AIDs, and flattens them into
 * prefixed string keys. WriteEmvToDevice separately turns AIDs and public keys into byte segments,
 * sends a fixed clear-then-submit command sequence and finally writes the AID data file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using MsrLib;
using RamLib;
using RamLib.Compatability;
using static RamLib.RamUtil;
using RbaLib.Ram;

namespace RamLib
{
    partial class RamMsrDevice
    {
        /// <summary>
        /// Fills the four DOL lists and both contactless lists by appending only, never clearing,
        /// so each call adds another full set of entries. Each TagData gets a tag number and a byte
        /// length, and some also get a TagFormat, a RamVersion or both.
        /// </summary>
        internal static void InitializeDolData()
        {
            AmountDolTags.Add(new TagData(0x5f24, 3));
            AmountDolTags.Add(new TagData(0x4f, 16, TagData.TagFormat.Variable));
            AmountDolTags.Add(new TagData(0x9f06, 16, TagData.TagFormat.Variable));
            AmountDolTags.Add(new TagData(0x82, 2));
            AmountDolTags.Add(new TagData(0x50, 16, TagData.TagFormat.NullPadded));
            AmountDolTags.Add(new TagData(0x9f12, 16, TagData.TagFormat.NullPadded));
            AmountDolTags.Add(new TagData(0x5a, 10));
            AmountDolTags.Add(new TagData(0x5f34, 1, TagData.TagFormat.FFilledIfMissing));
            AmountDolTags.Add(new TagData(0x9f07, 2));
            AmountDolTags.Add(new TagData(0x5f20, 26, TagData.TagFormat.NullPadded));
            AmountDolTags.Add(new TagData(0x84, 16, TagData.TagFormat.Variable));
            AmountDolTags.Add(new TagData(0x9f1e, 8));
            AmountDolTags.Add(new TagData(0x9f11, 1));
            AmountDolTags.Add(new TagData(0x5f28, 2));
            AmountDolTags.Add(new TagData(0x5f2d, 8));
            AmountDolTags.Add(new TagData(0x5f30, 2));
            AmountDolTags.Add(new TagData(0x9f1a, 2));
            AmountDolTags.Add(new TagData(0x9f1b, 4));
            AmountDolTags.Add(new TagData(0x95, 5, TagData.TagFormat.SpecialHandling));
            AmountDolTags.Add(new TagData(0x57, 19, TagData.TagFormat.Variable));
            AmountDolTags.Add(new TagData(0x9f42, 2));
            AmountDolTags.Add(new TagData(0x9f44, 1));
            // This is the only entry in the amount list that passes a RamVersion argument.
            AmountDolTags.Add(new TagData(0x5f57, 1, RamVersion.Ram2200));

            OnlineDolTags.Add(new TagData(0x9f40, 5));
            OnlineDolTags.Add(new TagData(0x9f02, 6));
            OnlineDolTags.Add(new TagData(0x9f03, 6));
            OnlineDolTags.Add(new TagData(0x9f26, 8));
            OnlineDolTags.Add(new TagData(0x5f24, 3));
            OnlineDolTags.Add(new TagData(0x4f, 16, TagData.TagFormat.Variable));
            OnlineDolTags.Add(new TagData(0x9f06, 16, TagData.TagFormat.Variable));
            OnlineDolTags.Add(new TagData(0x82, 2));
            OnlineDolTags.Add(new TagData(0x50, 16, TagData.TagFormat.NullPadded));
            OnlineDolTags.Add(new TagData(0x9f12, 16, TagData.TagFormat.NullPadded));
            OnlineDolTags.Add(new TagData(0x5a, 10));
            OnlineDolTags.Add(new TagData(0x5f34, 1, TagData.TagFormat.FFilledIfMissing));
            OnlineDolTags.Add(new TagData(0x9f36, 2));
            OnlineDolTags.Add(new TagData(0x9f09, 2));
            OnlineDolTags.Add(new TagData(0x5f20, 26, TagData.TagFormat.NullPadded));
            OnlineDolTags.Add(new TagData(0x9f0b, 45, TagData.TagFormat.NullPadded));
            OnlineDolTags.Add(new TagData(0x9f34, 3));
            OnlineDolTags.Add(new TagData(0x9f27, 1));
            OnlineDolTags.Add(new TagData(0x84, 16, TagData.TagFormat.Variable));
            OnlineDolTags.Add(new TagData(0x9f1e, 8));
            OnlineDolTags.Add(new TagData(0x9f10, 32, TagData.TagFormat.Variable));
            OnlineDolTags.Add(new TagData(0x9f11, 1));
            OnlineDolTags.Add(new TagData(0x9f39, 1));
            OnlineDolTags.Add(new TagData(0x5f30, 2));
            OnlineDolTags.Add(new TagData(0x9f33, 3));
            OnlineDolTags.Add(new TagData(0x9f1a, 2));
            OnlineDolTags.Add(new TagData(0x9f1b, 4));
            OnlineDolTags.Add(new TagData(0x9f35, 1));
            OnlineDolTags.Add(new TagData(0x95, 5, TagData.TagFormat.SpecialHandling));
            OnlineDolTags.Add(new TagData(0x57, 19, TagData.TagFormat.Variable));
            OnlineDolTags.Add(new TagData(0x5f2a, 2));
            OnlineDolTags.Add(new TagData(0x5f36, 1));
            OnlineDolTags.Add(new TagData(0x9a, 3));
            OnlineDolTags.Add(new TagData(0x9f41, 4));
            OnlineDolTags.Add(new TagData(0x9f07, 2));
            OnlineDolTags.Add(new TagData(0x9b, 2));
            OnlineDolTags.Add(new TagData(0x9f21, 3));
            OnlineDolTags.Add(new TagData(0x9c, 1));
            OnlineDolTags.Add(new TagData(0x9f37, 4));
            OnlineDolTags.Add(new TagData(0x5f25, 3));
            OnlineDolTags.Add(new TagData(0xdf4e, 10));
            OnlineDolTags.Add(new TagData(0xdf4f, 8));
            OnlineDolTags.Add(new TagData(0x5f57, 1, RamVersion.Ram2200));
            OnlineDolTags.Add(new TagData(0x9f24, 29, TagData.TagFormat.ZeroFilledIfMissing, RamVersion.Ram2200));

            // Copies every entry already in OnlineDolTags, in the same order, and then appends the
            // contactless-only tags. This line must run after the online list is complete;
            // anything added to OnlineDolTags afterwards does not appear in the contactless list.
            ContactlessOnlineDolTags.AddRange(OnlineDolTags);
            ContactlessOnlineDolTags.Add(new TagData(0xdf6f, 2));
            ContactlessOnlineDolTags.Add(new TagData(0x9f6b, 19, TagData.TagFormat.Variable));
            ContactlessOnlineDolTags.Add(new TagData(0x9f6e, 32, TagData.TagFormat.SpecialHandling));
            ContactlessOnlineDolTags.Add(new TagData(0xdf840a, 1, TagData.TagFormat.SpecialHandling));
            ContactlessOnlineDolTags.Add(new TagData(0x9f5d, 6));
            ContactlessOnlineDolTags.Add(new TagData(0x9f7c, 32, TagData.TagFormat.Variable));
            ContactlessOnlineDolTags.Add(new TagData(0x9f6c, 2));
            ContactlessOnlineDolTags.Add(new TagData(0x9f66, 4));
            ContactlessOnlineDolTags.Add(new TagData(0x9f19, 6, TagData.TagFormat.Variable, RamVersion.Ram2200));
            ContactlessOnlineDolTags.Add(new TagData(0xdfff14, 1, RamVersion.Ram2200));

            ResponseDolTags.Add(new TagData(0x9f40, 5));
            ResponseDolTags.Add(new TagData(0x9f02, 6));
            ResponseDolTags.Add(new TagData(0x9f03, 6));
            ResponseDolTags.Add(new TagData(0x9f26, 8));
            ResponseDolTags.Add(new TagData(0x4f, 16, TagData.TagFormat.Variable));
            ResponseDolTags.Add(new TagData(0x9f06, 16, TagData.TagFormat.Variable));
            ResponseDolTags.Add(new TagData(0x82, 2));
            ResponseDolTags.Add(new TagData(0x50, 16, TagData.TagFormat.NullPadded));
            ResponseDolTags.Add(new TagData(0x9f12, 16, TagData.TagFormat.NullPadded));
            ResponseDolTags.Add(new TagData(0x5f34, 1, TagData.TagFormat.FFilledIfMissing));
            ResponseDolTags.Add(new TagData(0x9f36, 2));
            ResponseDolTags.Add(new TagData(0x9f07, 2));
            ResponseDolTags.Add(new TagData(0x9f08, 2));
            ResponseDolTags.Add(new TagData(0x9f09, 2));
            ResponseDolTags.Add(new TagData(0x8a, 2, TagData.TagFormat.NullPadded));
            ResponseDolTags.Add(new TagData(0x8e, 252, TagData.TagFormat.Variable));
            ResponseDolTags.Add(new TagData(0x9f34, 3));
            ResponseDolTags.Add(new TagData(0x9f27, 1));
            ResponseDolTags.Add(new TagData(0x84, 16, TagData.TagFormat.Variable));
            ResponseDolTags.Add(new TagData(0x9f1e, 8));
            ResponseDolTags.Add(new TagData(0x9f0d, 5));
            ResponseDolTags.Add(new TagData(0x9f0e, 5));
            ResponseDolTags.Add(new TagData(0x9f0f, 5));
            ResponseDolTags.Add(new TagData(0x9f10, 32, TagData.TagFormat.Variable));
            ResponseDolTags.Add(new TagData(0x9f11, 1));
            ResponseDolTags.Add(new TagData(0x5f28, 2));
            ResponseDolTags.Add(new TagData(0x9f39, 1));
            ResponseDolTags.Add(new TagData(0x9f33, 3));
            ResponseDolTags.Add(new TagData(0x9f1a, 2));
            ResponseDolTags.Add(new TagData(0x9f1b, 4));
            ResponseDolTags.Add(new TagData(0x9f35, 1));
            ResponseDolTags.Add(new TagData(0x95, 5, TagData.TagFormat.SpecialHandling));
            ResponseDolTags.Add(new TagData(0x57, 19, TagData.TagFormat.Variable));
            ResponseDolTags.Add(new TagData(0x5f2a, 2));
            ResponseDolTags.Add(new TagData(0x9a, 3));
            ResponseDolTags.Add(new TagData(0x9f41, 4));
            ResponseDolTags.Add(new TagData(0x9b, 2));
            ResponseDolTags.Add(new TagData(0x9f21, 3));
            ResponseDolTags.Add(new TagData(0x9c, 1));
            ResponseDolTags.Add(new TagData(0x9f37, 4));
            ResponseDolTags.Add(new TagData(0xdf31, 1));
            ResponseDolTags.Add(new TagData(0xdf38, 2));
            ResponseDolTags.Add(new TagData(0xdf11, 160, TagData.TagFormat.Variable));
            ResponseDolTags.Add(new TagData(0x5f24, 3));
            ResponseDolTags.Add(new TagData(0x5f25, 3));
            ResponseDolTags.Add(new TagData(0x5f57, 1, RamVersion.Ram2200));
            // The literal 0x9f918b18 is larger than int.MaxValue (0x7fffffff), so C# types it as
            // uint. The unchecked cast keeps the same 32 bits as a negative int so it can be
            // passed where the other entries pass int tags.
            ResponseDolTags.Add(new TagData(unchecked((int)0x9f918b18), 5, TagData.TagFormat.SpecialHandling, RamVersion.Ram2200));


            // Same copy-then-append pattern as the contactless online list, so the base response
            // list must already be complete when this runs.
            ContactlessResponseDolTags.AddRange(ResponseDolTags);
            ContactlessResponseDolTags.Add(new TagData(0xdf6f, 2));
            ContactlessResponseDolTags.Add(new TagData(0x9f6b, 19, TagData.TagFormat.Variable));
            ContactlessResponseDolTags.Add(new TagData(0x9f5d, 6));
            ContactlessResponseDolTags.Add(new TagData(0x9f6c, 2));
        }

        /// <summary>
        /// Returns null only when ignoreMissingDataErrors is false and a required contact section
        /// is absent. Otherwise it returns a config whose keys have three shapes: INI_AID_DEFAULTS
        /// plus tag; INI_CONTACT_AID or INI_CONTACTLESS_AID plus AID, ":" and tag; and one CAKeys
        /// entry per public key. The display and screen-saver changes happen before any parsing, so
        /// they have already been applied when it returns null.
        /// </summary>
        private EmvConfig LoadEmvFlashFile(XmlDocument xmlContact, XmlDocument xmlContactless = null, bool ignoreMissingDataErrors = false)
        {
            // The busy check comes before any device message, so a busy device gets neither a
            // screen change nor a log entry.
            if (CurrentOperation != null)
            {
                throw new MsrDeviceBusyException();
            }
            TurnOffScreenSaver();
            SendMessageWaitReply(StandardRamCommands.ClearDisplay());
            SendMessageWaitReply(StandardRamCommands.DisplayFormattedText(_compatability.CanDisplayEcrPrompts, @"Updating EMV"));
            LogMessage(MsrLib.Logging.MsrLogLevel.Information, "Beginning device EMV data update");

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "UpdateEmvConfig(): Parsing EMV file");
            XmlNode aidList = null;
            XmlNode pubKeyList = null;
            XmlNode lastDefaultNode = null;
            // xmlContact may be null when only a contactless supplement is loaded. In that case
            // all three contact nodes stay null, which is accepted only when
            // ignoreMissingDataErrors is true.
            if (xmlContact != null)
            {
                // The leading // lets the tlvtree element sit at any depth. SelectSingleNode
                // returns the first node whose tag attribute matches, or null when nothing
                // matches.
                aidList = xmlContact.SelectSingleNode("//tlvtree/node/node[@tag='0x1000']");
                pubKeyList = xmlContact.SelectSingleNode("//tlvtree/node/node[@tag='0x1100']");
                lastDefaultNode = xmlContact.SelectSingleNode("//tlvtree/node/node[@tag='0x1300']/node[@tag='0x1301']");
            }

            XmlNode contaclessAidList = null;
            XmlNode lastContactlessDefaultNode = null;

            // Only the three contact sections are required, and any one of them missing makes the
            // method return null. The contactless sections are never checked, and a missing
            // contactless section simply adds no contactless entries.
            if (!ignoreMissingDataErrors)
            {
                if (aidList == null || pubKeyList == null || lastDefaultNode == null)
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Error, @"Data was missing from EMV config document.");
                    return null;
                }
            }

            if (xmlContactless != null)
            {
                LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "UpdateEmvConfig(): Parsing EMV Contactless file");
                contaclessAidList = xmlContactless.SelectSingleNode("//tlvtree/node/node[@tag='0xBF918800']");
                lastContactlessDefaultNode = xmlContactless.SelectSingleNode("//tlvtree/node/node[@tag='0xBF918803']/node[@tag='0x1000']");
            }

            // Contact defaults are parsed first and contactless defaults are then merged into the
            // same dictionary. For example, if both define tag T with values 0A and 0B, the result
            // holds T=0B.
            var terminalDefaultTagValues = new Dictionary<string, string>();
            if (lastDefaultNode != null)
            {
                terminalDefaultTagValues = ParseDefaults(lastDefaultNode);
            }

            if (lastContactlessDefaultNode != null)
            {
                // The return value is not needed because the overload fills the dictionary it is
                // given. When there are no contact defaults, that dictionary is the empty one
                // created above.
                ParseDefaults(lastContactlessDefaultNode, terminalDefaultTagValues);
            }

            var pkList = new List<RamPublicKeyConfiguration>();
            if (pubKeyList != null)
            {
                // The relative XPath "node" selects only direct child elements named node, so
                // nested key parts are left to ParseKey.
                foreach (XmlNode pkNode in pubKeyList.SelectNodes(@"node"))
                {
                    if (!pkNode.HasChildNodes)
                        continue; // Skip empty nodes (Sometimes the last one)
                    // Only SerializationException is caught, so a bad key record is logged and
                    // skipped. Any other exception from ParseKey aborts the whole load.
                    try
                    {
                        RamPublicKeyConfiguration pkConfig = RamPublicKeyConfiguration.ParseKey(pkNode);
                        pkList.Add(pkConfig);
                    }
                    catch (System.Runtime.Serialization.SerializationException sex)
                    {
                        logShim.LogMessage(MsrLib.Logging.MsrLogLevel.Information, @"Error parsing public key record, skipping: {0}", sex.Message);
                    }
                }
            }
            // Either list may be null here, when its document was not given or its section was not
            // found.
            var aids = AidTagData.ParseXml(aidList, contaclessAidList, ignoreMissingDataErrors);

            EmvConfig ret = new EmvConfig();

            foreach (string key in terminalDefaultTagValues.Keys)
            {
                ret.Add(INI_AID_DEFAULTS + key, terminalDefaultTagValues[key]);
            }

            foreach (AidTagData aid in aids)
            {
                // Checking before adding means that when the same AID string and tag appear twice,
                // the later value replaces the earlier one instead of calling Add a second time.
                foreach (string key in aid.ContactTags.Keys)
                {
                    string iniKey = INI_CONTACT_AID + aid.Aid + ":" + key;
                    if (!ret.ContainsKey(iniKey))
                    {
                        ret.Add(iniKey, aid.ContactTags[key]);
                    }
                    else
                    {
                        ret[iniKey] = aid.ContactTags[key];
                    }
                }

                // When an AID has no contactless tags, only its contact entries are added.
                if (aid.ContactlessTags != null)
                {
                    foreach (string key in aid.ContactlessTags.Keys)
                    {
                        string iniKey = INI_CONTACTLESS_AID + aid.Aid + ":" + key;
                        if (!ret.ContainsKey(iniKey))
                        {
                            ret.Add(iniKey, aid.ContactlessTags[key]);
                        }
                        else
                        {
                            ret[iniKey] = aid.ContactlessTags[key];
                        }
                    }
                }
            }

            foreach (RamPublicKeyConfiguration key in pkList)
            {
                // The whole key is encoded in the entry name and the value is left empty. For
                // example, RID R with index 9, key K, exponent E and checksum C gives
                // "CAKeys:R,9,K,E,C". InvariantCulture keeps the formatting independent of the
                // thread culture.
                ret.Add(string.Format(CultureInfo.InvariantCulture, @"CAKeys:{0},{1},{2},{3},{4}", key.Rid, key.KeyIndex, key.Key, key.Exponent, key.Checksum), "");
            }

            return ret;
        }

        /// <summary>
        /// Returns false only when xmlContact is given and LoadEmvFlashFile rejects it; in that
        /// case nothing is written. Every other path writes the config and returns true, although
        /// exceptions such as MsrDeviceBusyException can still propagate.
        /// </summary>
        public bool UpdateEmvConfig(XmlDocument xmlContact, XmlDocument xmlContactless = null, XmlDocument xmlContact_Supplement = null, XmlDocument xmlContactless_Supplement = null)
        {
            EmvConfig ret = new EmvConfig();

            // xmlContactless is used only together with xmlContact; without a contact document the
            // base config comes from the INI file and xmlContactless is ignored.
            if (xmlContact != null)
            {
                ret = LoadEmvFlashFile(xmlContact, xmlContactless);

                if (ret == null)
                {
                    return false;
                }
            }
            else
            {
                RamIniConfigHelpers.LoadConfigFile(this, EMV_CONFIG_INI, ret, false);
            }

            if (xmlContact_Supplement != null || xmlContactless_Supplement != null)
            {
                // Supplements are loaded with ignoreMissingDataErrors set to true, so a partial
                // supplement, such as one with only contactless defaults, is accepted. ret.Load
                // then applies its entries over the base config.
                EmvConfig ret2 = LoadEmvFlashFile(xmlContact_Supplement, xmlContactless_Supplement, true);

                if (ret2 != null)
                {
                    ret.Load(ret2);
                }
            }

            // The merged config is written before LoadAidDataFromEmvConfigFile reads AID data from
            // the same object.
            RamIniConfigHelpers.WriteConfigToDeviceAndUpdateHash(this, EMV_CONFIG_INI, ret, null, true);

            LoadAidDataFromEmvConfigFile(ret);

            LogMessage(MsrLib.Logging.MsrLogLevel.Information, "Completed device EMV data update");
            // Pairs with the TurnOffScreenSaver call inside LoadEmvFlashFile.
            TurnOnScreenSaver(false);

            return true;
        }

        /// <summary>
        /// Builds three buffers: the contact AID list and the contactless AID list, each led by a
        /// one-byte segment count, and the AID data file, led by a header built from
        /// terminalDefaults. Commands are then sent in a fixed order: clear and submit AIDs, clear
        /// and submit keys, UI options, contactless extras, then the file. A failed file write
        /// throws MsrFailureException.
        /// </summary>
        public void WriteEmvToDevice(Dictionary<string, string> terminalDefaults, List<AidData> aids, List<RamPublicKeyConfiguration> publicKeyConfig)
        {
            List<byte> contactAids = new List<byte>();
            List<byte> cAids = new List<byte>();
            // Only the first qualifying Visa AID and the first qualifying AmEx AID supply
            // payment-system data; later AIDs of the same kind are ignored.
            byte[] visaSeData = null;
            byte[] amExSeData = null;

            List<byte> aidDataData = new List<byte>(GetAidFileHeader(terminalDefaults));

            // Insert a (initialized) segment count at 0 for both
            contactAids.Add(0);
            cAids.Add(0);

            // Load Contact and Contactless configurations
            foreach (var aid in aids)
            {
                contactAids.AddRange(aid.GetAidDataForContactConfiguration());
                // The count is stored in a single byte, so under C#'s default unchecked context it
                // would wrap from 255 to 0 on the 256th AID.
                contactAids[0]++; // increment list segment counts
                // Every AID still goes into the contact list and the data file. UnionPay and JCB
                // AIDs are left out of the contactless list only when the compatibility flags
                // report no support for them.
                if (aid.IsChinaUnionPay && !_compatability.SupportsUnionPay)
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Debug4, @"Union Pay not supported for AID {0}", aid.Aid);
                }
                else if (aid.IsJcb && !_compatability.SupportsJCB)
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Debug4, @"JCB not supported for AID {0}", aid.Aid);
                }
                else
                {
                    var cAid = aid.GetAidDataForContactlessConfiguration();
                    if (cAid != null)
                    {
                        cAids.AddRange(cAid);
                        cAids[0]++; // increment list segment counts

                        // Grab the payment system specific data
                        if (aid.IsVisa && visaSeData == null)
                        {
                            visaSeData = aid.GetAidDataForVisaContactlessConfiguration();
                        }

                        if (aid.IsAmex && _compatability.SupportsAmExDrlSets && amExSeData == null)
                        {
                            amExSeData = aid.GetAidDataForAmexContactlessConfiguration();
                        }
                    }
                    else
                    {
                        LogMessage(MsrLib.Logging.MsrLogLevel.Debug4, @"Missing contactless data for AID {0}", aid.Aid);
                    }
                }

                // This append runs for every AID, whatever happened on the contactless side.
                aidDataData.AddRange(aid.GetAidDataForAidDataFile());
            }

            // Clear the existing AIDs
            SendConfigMessage(new StandardRamCommands.ClearAIDsEmvCommand(), "Failed to clear AID List");

            // Submit AIDs
            SendConfigMessage(new StandardRamCommands.SubmitAIDsEmvCommand(RamPaymentType.Contact, contactAids.ToArray()),
                              "Failed to update AID List", "UpdateEmvConfig(): AID list updated.");
            // The list always holds its count byte, so a Count greater than 1 means at least one
            // contactless segment exists. For example, if every AID is skipped, cAids stays [0]
            // and nothing is sent.
            if (cAids != null && cAids.Count > 1) // 1 empty node is still 1 byte in length
            {
                SendConfigMessage(new StandardRamCommands.SubmitAIDsEmvCommand(RamPaymentType.Contactless, cAids.ToArray()),
                                 "Failed to update AID List with contactless", "UpdateEmvConfig(): AID list updated with contactless.");
            }

            // Clear Public Keys
            SendConfigMessage(new StandardRamCommands.ClearPublicKeysEmvCommand(), "Failed to clear Public Key List");

            // Submit Public Keys
            foreach (var key in publicKeyConfig)
            {
                // The 250 ms pause runs before each key, so submitting 20 keys adds at least 5
                // seconds.
                System.Threading.Thread.Sleep(250);
                SendConfigMessage(new StandardRamCommands.SubmitPublicKeyEmvCommand(key.Serialize(logShim)),
                                  string.Format(CultureInfo.InvariantCulture, @"Failed to update public key for RID: [{0}] Key Index: [{1}]", key.Rid, key.KeyIndex));
            }
            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "UpdateEmvConfig(): Public Keys updated.");

            // UI options are set whether or not any contactless AID exists.
            SetExtendedUIOptions();

            // Submit Contactless specific stuff, if present
            if (cAids != null && cAids.Count > 1) // 1 empty node is still 1 byte in length
            {
                // The clear command runs whenever contactless AIDs exist, even when neither Visa
                // nor AmEx data was found.
                SetContactlessOptions();

                SendConfigMessage(new StandardRamCommands.ClearPaymentSystemSpecificDataEmvCommand(),
                                      "Failed to clear Payment system specific data", "UpdateEmvConfig(): Payment system specific settings clear.");
                if (visaSeData != null)
                {
                    SendConfigMessage(new StandardRamCommands.SubmitPaymentSystemSpecificDataEmvCommand(visaSeData),
                                      "Failed to update Visa-specific data", "UpdateEmvConfig(): Visa-specific settings updated.");
                }

                if (amExSeData != null)
                {
                    SendConfigMessage(new StandardRamCommands.SubmitPaymentSystemSpecificDataEmvCommand(amExSeData),
                                      "Failed to update AmEx-specific data", "UpdateEmvConfig(): AmEx-specific settings updated.");
                }
            }

            // Write the AID data file for the application
            System.Threading.Thread.Sleep(500);
            // Success returns immediately, and any failure to write the file falls through to the
            // exception below.
            if (WriteFile(AidDataFileName, aidDataData.ToArray(), true))
            {
                LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "UpdateEmvConfig(): Wrote AID data file.");
                return;
            }
            
            throw new MsrFailureException("Failed to write AID data file");
        }

        /// <summary>
        /// Starts from an empty dictionary and returns it once it is filled.
        /// </summary>
        private Dictionary<string, string> ParseDefaults(XmlNode defaultNode)
        {
            return ParseDefaults(defaultNode, new Dictionary<string, string>());
        }

        /// <summary>
        /// Merges into the given dictionary and returns that same instance; a later child or a
        /// later call overwrites an existing tag. Each value is InnerText with spaces removed, so
        /// "01 02 03" is stored as "010203".
        /// </summary>
        private Dictionary<string, string> ParseDefaults(XmlNode defaultNode, Dictionary<string, string> tags)
        {
            foreach (XmlNode defaultTag in defaultNode.ChildNodes)
            {
                // Comments are skipped first. Text nodes have null Attributes, and elements
                // without a tag attribute have no key to store under, so those are skipped as
                // well.
                if (defaultTag.NodeType == XmlNodeType.Comment)
                    continue;

                if (defaultTag.Attributes == null ||
                    defaultTag.Attributes[@"tag"] == null)
                    continue;

                string tag = defaultTag.Attributes[@"tag"].Value;
                if (tags.ContainsKey(tag))
                {
                    tags[tag] = defaultTag.InnerText.Replace(@" ", "");
                }
                else
                {
                    tags.Add(tag, defaultTag.InnerText.Replace(@" ", ""));
                }
            }
            return tags;
        }
    }
}
