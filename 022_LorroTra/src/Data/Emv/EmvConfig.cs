/*
 * Turns a contact EMV configuration XML document, and optionally a contactless one, into an
 * EmvFileData for a reader device. When asked, it first saves both documents to the device's local
 * storage as backups named by the application serial number. It then finds the terminal, public
 * key and defaults nodes and merges the contact and contactless terminal defaults through
 * ParseDefaults. Each public key record is validated with PublicKeyParser. Every parsed AID
 * becomes a hex-string ApplicationIdentifier, and AIDs that carry contactless tag data also get a
 * second, contactless entry.
 */
using MsrLib;
using MsrLib.Logging;
using melmelor;
using LorroTra.Data.Aid;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace LorroTra.Data.Emv
{
    public class EmvConfig 
    {
        /// <summary>
        /// Updates the EMV configuration data
        /// </summary>
        internal static EmvFileData UpdateEmvConfig(XmlDocument xml, RoamMsrLibDevice device, bool isIoctlCall = true)
        {
            // This contact-only overload passes null for the contactless document, which skips the
            // contactless backup, the node lookups and the defaults merge.
            return UpdateEmvConfig(xml, null, device, isIoctlCall);
        }

        /// <summary>
        /// Updates the EMV configuration data
        /// </summary>
        internal static EmvFileData UpdateEmvConfig(XmlDocument xmlContact, XmlDocument xmlContactless, RoamMsrLibDevice device, bool isIoctlCall = true)
        {
            if (xmlContact == null) 
                throw new ArgumentNullException(nameof(xmlContact));
            if (device == null) 
                throw new ArgumentNullException(nameof(device));

            // Save config for use later as backup (since currently there is no way to read the current EMV configuration).
            if (isIoctlCall)
            {
                // FileMode.Create replaces any existing backup for the same serial number. The
                // backup is written before any parsing, so a document that is rejected below still
                // replaces the previous backup.
                var fileStream = device.LocalStorageHelper.OpenFile(
                    new OpenFileParameters
                    {
                        Access = FileAccess.ReadWrite,
                        Mode = FileMode.Create,
                        Path = $"EMVCONTACT-{device.GetConfigurationData().ApplicationSerialNumber}.xml"
                    });
                xmlContact.Save(fileStream);
                fileStream.Close();

                if (xmlContactless != null)
                {
                    fileStream = device.LocalStorageHelper.OpenFile(
                        new OpenFileParameters
                        {
                            Access = FileAccess.ReadWrite,
                            Mode = FileMode.Create,
                            Path = $"EMVCLESS-{device.GetConfigurationData().ApplicationSerialNumber}.xml"
                        });
                    xmlContactless.Save(fileStream);
                    fileStream.Close();
                }
            }

            device.Log(MsrLogLevel.Info, "UpdateEmvConfig(): Parsing EMV file");

            // Both lookups are XPath queries that take the first match under the tlvtree root, and
            // both nodes are required.
            var contactTerminalXmlNode = xmlContact.SelectSingleNode("//tlvtree/node/node[@tag='0x1000']");
            var publicKeyXmlNode = xmlContact.SelectSingleNode("//tlvtree/node/node[@tag='0x1100']");
            // The application defaults node is optional here; when it is missing the defaults
            // start empty.
            var aidXmlNode = xmlContact.SelectSingleNode("//tlvtree/node/node[@tag='0x1300']/node[@tag='0x1301']");
            XmlNode contactlessPaypassXmlNode = null;
            XmlNode contactlessTerminalXmlNode = null;

            // A missing required node is reported by a log entry and a null return rather than an
            // exception, so callers must check for null.
            if (contactTerminalXmlNode == null || publicKeyXmlNode == null)
            {
                device.Log(MsrLogLevel.Error, "Data was missing from EMV config document.");
                return null;
            }

            if (xmlContactless != null)
            {
                device.Log(MsrLogLevel.Info, "UpdateEmvConfig(): Parsing EMV Contactless file");

                contactlessPaypassXmlNode = xmlContactless.SelectSingleNode("//tlvtree/node/node[@tag='0xBF918800']");
                contactlessTerminalXmlNode = xmlContactless.SelectSingleNode("//tlvtree/node/node[@tag='0xBF918803']/node[@tag='0x1000']");
            }

            // Contact defaults are parsed first and the contactless terminal values are merged on
            // top, so a tag present in both keeps the contactless value.
            var terminalDefaults = aidXmlNode != null ? ParseDefaults(aidXmlNode) : new Dictionary<string, string>();
            if (contactlessTerminalXmlNode != null)
                ParseDefaults(contactlessTerminalXmlNode, terminalDefaults);

            var publicKeys = new List<PublicKey>();
            // A record that fails validation with SerializationException is logged and skipped,
            // and the remaining keys are still read. Other exceptions from ParseKey, such as a tag
            // repeated within one record, are not caught here and end the whole update.
            foreach (XmlNode publicKeyNode in publicKeyXmlNode.SelectNodes("node"))
            {
                if (!publicKeyNode.HasChildNodes)
                    continue;
                PublicKeyParser key = null;
                try
                {
                    key = PublicKeyParser.ParseKey(publicKeyNode);
                    publicKeys.Add(new PublicKey(key.Rid, key.KeyIndex, key.Key, key.Exponent, key.Checksum));
                }
                catch (System.Runtime.Serialization.SerializationException ex)
                {
                    device.Log(MsrLogLevel.Warning, "Error parsing public key record, skipping: {0}", ex.Message);
                }
            }

            //Parse AID nodes
            var aidList = AidTagData.ParseXml(contactTerminalXmlNode, contactlessPaypassXmlNode)
                .ToList()
                .Select(aid => AidData.ParseAid(aid, terminalDefaults))
                .ToList();

            // The HashSets drop any identifier that equals one already added under
            // ApplicationIdentifier's own equality, so they can hold fewer entries than aidList.
            var roamAids = new HashSet<ApplicationIdentifier>();
            var roamClessAids = new HashSet<ApplicationIdentifier>();

            foreach (var aid in aidList)
            {
                // AID must be at least 11 characters
                var aidString = aid.Aid;
                // A too-short AID throws a plain Exception that is not caught here, so it ends the
                // whole update instead of skipping that AID.
                if (aidString.Length < 11)
                    throw new Exception("Aid string length too short! Please check the xml document(s) being parsed.");
                // Example: "A0000000041010" splits into "A000000004", the first ten characters,
                // and "1010", the remainder.
                var aidValue = aidString.Substring(0, 10);
                var aidAppSelect = aidString.Substring(10);

                string termAppVersion, lowestVersion , priorityByteString, appSelectString;

                // BitConverter.ToString writes dash-separated hex, so the bytes 0x00 0x8C become
                // "00-8C" and then "008C" once the dashes are removed.
                termAppVersion = BitConverter.ToString(aid.TerminalApplicationVersion).Replace("-", "");
                lowestVersion = aid.LowestApplicationVersion != null ? BitConverter.ToString(aid.LowestApplicationVersion).Replace("-", "") : "0000";

                // Each single byte is wrapped in a one-element array so it can use the same hex
                // formatting; a priority of 1 becomes "01".
                byte[] priorityArray = {aid.Priority};
                priorityByteString = BitConverter.ToString(priorityArray).Replace("-", "");

                byte[] selArray = { aid.AppSelect };
                appSelectString = BitConverter.ToString(selArray).Replace("-", "");

                var appId = new ApplicationIdentifier(aidValue, aidAppSelect, termAppVersion, lowestVersion, priorityByteString, appSelectString);
                roamAids.Add(appId);

                // Every AID gets a contact identifier, but only AIDs with contactless tag data
                // also get a contactless one.
                if (aid.ContactlessTagData != null)
                {
                    // need contactless AIDs
                    var clessTlvData =
                        BitConverter.ToString(aid.ContactlessTagData.SerializeTLV()).Replace("-", "");

                    // Each limit is written as eight zero-padded uppercase hex digits; for
                    // example, 2500 becomes "000009C4".
                    var floorLimit = $"{aid.FloorLimit:X8}";
                    var cvmLimit = $"{aid.CvmLimit:X8}";
                    var transactionLimit = $"{aid.TransactionLimit:X8}";
                    var clessTermCaps = BitConverter.ToString(aid.ContactlessTerminalCapabilities).Replace("-", "");

                    var clessAppId = new ApplicationIdentifier(aidValue, aidAppSelect, termAppVersion, lowestVersion, priorityByteString, appSelectString, floorLimit, cvmLimit, transactionLimit,
                        clessTermCaps, clessTlvData);
                    roamClessAids.Add(clessAppId);
                }
            }
            
                // roamClessAids is never null at this point, though it may be empty, and
                // EmvFileData.HasClessData reads an empty set as no contactless data.
                return new EmvFileData(terminalDefaults, aidList, publicKeys, roamAids, roamClessAids);
        }

        /// <summary>
        /// Parses an EMV configuration xml node for child "tag" attributes and their values and adds them to a dictionary
        /// </summary>
        private static Dictionary<string, string> ParseDefaults(XmlNode defaultNode)
        {
            return ParseDefaults(defaultNode, new Dictionary<string, string>());
        }

        /// <summary>
        /// Parses an EMV configuration xml node for child "tag" attributes and their values and adds them to a dictionary
        /// </summary>
        private static Dictionary<string, string> ParseDefaults(XmlNode defaultNode, Dictionary<string, string> tags)
        {
            // Only the direct children are read; deeper descendants are not visited.
            foreach (XmlNode node in defaultNode.ChildNodes)
            {
                // Comment nodes are skipped here, and text nodes have null Attributes, so the
                // check below skips them too.
                if (node.NodeType == XmlNodeType.Comment)
                    continue;

                //Get Tag
                if (node.Attributes != null && node.Attributes["tag"] != null)
                {
                    var tag = node.Attributes["tag"].Value;
                    // A repeated tag, whether within this node or from an earlier call sharing the
                    // dictionary, takes the later value instead of throwing as Add would.
                    if (tags.ContainsKey(tag))
                    {
                        //If tag already exists update with new value
                        tags[tag] = node.InnerText.Replace(" ", "");
                    }
                    else
                    {
                        // Spaces are removed from the value, so "E0 F8 C8" is stored as "E0F8C8".
                        tags.Add(tag, node.InnerText.Replace(" ", ""));
                    }
                }
            }
            // Returns the same dictionary that was passed in, changed in place.
            return tags;
        }
    }
}
