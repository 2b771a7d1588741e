using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace OperaServiceLibrary.MiAdapter
{
    internal static class MiUtility
    {
        /// <summary>
        /// TVMGW is an authorization, TVMADM a token request; TVMPT carries a transaction (T) or a
        /// settlement (S).
        /// </summary>
        internal static MiType GetType(XDocument document)
        {
            XElement root = document.Root;
            switch (root?.Name.LocalName)
            {
                case "TVMGW":
                    return MiType.FosseRequest;
                case "TVMADM":
                    return MiType.FosseTokenRequest;
                case "TVMPT":
                    if (root.Element("T") != null) return MiType.FspmsRequest;
                    if (root.Element("S") != null) return MiType.FspmsSettlementRequest;
                    return MiType.Unknown;
                default:
                    return MiType.Unknown;
            }
        }

        private static readonly Regex EmptyTag = new Regex(@"<([A-Za-z_][\w.:-]*)([^<>]*?)\s*/>");

        /// <summary>
        /// Writes every self-closing element as an open and a close tag: &lt;X a="1" /&gt; becomes
        /// &lt;X a="1"&gt;&lt;/X&gt;.
        /// </summary>
        internal static string ConvertEmptyXmlTags(string xml)
        {
            if (xml == null) return null;
            return EmptyTag.Replace(xml, "<$1$2></$1>");
        }
    }
}
