using System;
using System.Collections.Generic;
using System.Xml;

namespace RbaLib.Ram
{
    /// <summary>
    /// Raw tag strings of one AID ("0x9F09" -> "0001"), contact and contactless, as read from the
    /// EMV XML documents or from the EMV.INI entries. The XML reading follows the Roam driver's
    /// AidTagData.
    /// </summary>
    internal class AidTagData
    {
        public string Aid { get; private set; }

        public string Priority { get; private set; }

        public Dictionary<string, string> ContactTags { get; private set; }

        public Dictionary<string, string> ContactlessTags { get; private set; }

        private AidTagData(string aid, string priority, Dictionary<string, string> contactTags, Dictionary<string, string> contactlessTags)
        {
            Aid = aid;
            Priority = priority;
            ContactTags = contactTags;
            ContactlessTags = contactlessTags;
        }

        /// <summary>
        /// Adds one EMV.INI entry to the AID it names, creating the AID (with the priority given)
        /// on its first entry.
        /// </summary>
        public static void ParseIni(Dictionary<string, AidTagData> aidElements, string termName, string tagName, string value, string priority, bool isContactless)
        {
            AidTagData aid;
            if (!aidElements.TryGetValue(termName, out aid))
            {
                aid = new AidTagData(termName, priority, new Dictionary<string, string>(), new Dictionary<string, string>());
                aidElements.Add(termName, aid);
            }

            Dictionary<string, string> tags = isContactless ? aid.ContactlessTags : aid.ContactTags;
            tags[tagName] = value;
        }

        /// <summary>
        /// The AIDs of the contact node (tag 0x1000), each with the tags of the same AID in the
        /// optional contactless node (tag 0xBF918800). With ignoreMissingDataErrors (a supplement
        /// file) a missing contact node gives no AIDs instead of an error.
        /// </summary>
        public static IEnumerable<AidTagData> ParseXml(XmlNode contact, XmlNode cless, bool ignoreMissingDataErrors)
        {
            if (contact == null)
            {
                if (ignoreMissingDataErrors)
                    yield break;
                throw new ArgumentNullException(nameof(contact));
            }

            if (contact.Attributes == null || contact.Attributes["tag"] == null || contact.Attributes["tag"].Value != "0x1000" || !contact.HasChildNodes)
                throw new InvalidOperationException("Invalid tag passed for Contact data");

            if (cless != null)
            {
                if (cless.Attributes == null || cless.Attributes["tag"] == null || cless.Attributes["tag"].Value != "0xBF918800" || !cless.HasChildNodes)
                    throw new InvalidOperationException("Invalid tag passed for Contactless data");
            }

            // The contact AID value carries its length byte first, which is dropped.
            Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> contactAids = GetAidDataFromNode(contact, 2);
            Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> contactlessAids =
                cless != null ? GetAidDataFromNode(cless, 0) : new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>();

            foreach (var aid in contactAids)
            {
                Dictionary<string, string> clessTags = contactlessAids.ContainsKey(aid.Key)
                    ? contactlessAids[aid.Key].Value
                    : new Dictionary<string, string>();
                yield return new AidTagData(aid.Key, aid.Value.Key, aid.Value.Value, clessTags);
            }
        }

        /// <summary>
        /// AID -> (priority, tags). The priority is the group's tag without "0x10" ("0x1003" gives
        /// "03"); a later group of the same AID only adds the tags the first one lacks.
        /// </summary>
        private static Dictionary<string, KeyValuePair<string, Dictionary<string, string>>> GetAidDataFromNode(XmlNode node, int substring)
        {
            var result = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>();

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (!childNode.HasChildNodes || childNode.Attributes == null || childNode.Attributes["tag"] == null)
                    continue;
                XmlNode aidTag = childNode.SelectSingleNode("node[@tag='0x9F06']");
                if (aidTag == null)
                    continue;

                Dictionary<string, string> data = GetTagsFromNode(childNode);
                string aid = aidTag.InnerText.Replace(" ", "").Substring(substring);
                string priority = childNode.Attributes["tag"].Value.Replace("0x10", "");

                if (result.ContainsKey(aid))
                {
                    foreach (var tag in data)
                    {
                        if (!result[aid].Value.ContainsKey(tag.Key))
                            result[aid].Value.Add(tag.Key, tag.Value);
                    }
                }
                else
                {
                    result.Add(aid, new KeyValuePair<string, Dictionary<string, string>>(priority, data));
                }
            }

            return result;
        }

        private static Dictionary<string, string> GetTagsFromNode(XmlNode node)
        {
            var result = new Dictionary<string, string>();
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.NodeType != XmlNodeType.Comment && childNode.Attributes != null && childNode.Attributes["tag"] != null)
                    result[childNode.Attributes["tag"].Value] = childNode.InnerText.Replace(" ", "");
            }
            return result;
        }
    }
}
