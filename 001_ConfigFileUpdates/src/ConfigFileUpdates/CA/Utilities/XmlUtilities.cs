using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ConfigFileUpdates.CA.Utilities
{
    /// <summary>
    /// Treats a .config file and the files its sections name in configSource as one document.
    /// </summary>
    internal static class XmlUtilities
    {
        private const string ConfigSourceAttribute = "configSource";

        /// <summary>
        /// Loads the file and puts the content of each existing configSource file in place of the
        /// section that names it. Returns those sections (name and configSource only), keyed by
        /// configSource path.
        /// </summary>
        public static Dictionary<string, XmlElement> LoadFileAndMergeSources(string path, out string xml)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(path);
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));

            var sources = new Dictionary<string, XmlElement>();
            foreach (var element in doc.SelectNodes("//*[@" + ConfigSourceAttribute + "]").Cast<XmlElement>().ToList())
            {
                var configSource = element.GetAttribute(ConfigSourceAttribute);
                var sourcePath = Path.Combine(directory, configSource);
                if (sources.ContainsKey(configSource) || !File.Exists(sourcePath))
                {
                    continue;
                }

                var sourceDoc = new XmlDocument { PreserveWhitespace = true };
                sourceDoc.Load(sourcePath);
                var merged = (XmlElement)doc.ImportNode(sourceDoc.DocumentElement, true);
                element.ParentNode.ReplaceChild(merged, element);

                var placeholder = doc.CreateElement(element.Name);
                placeholder.SetAttribute(ConfigSourceAttribute, configSource);
                sources.Add(configSource, placeholder);
            }

            xml = doc.OuterXml;
            return sources;
        }

        /// <summary>
        /// Writes content to path, moving each listed section out to its configSource file and
        /// leaving the placeholder in its place. A listed section the content lacks is added as
        /// a placeholder, and its file is created empty when missing.
        /// </summary>
        public static void WriteFullFile(string path, string content, Dictionary<string, XmlElement> sources)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(content);
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));

            foreach (var source in sources)
            {
                var sourcePath = Path.Combine(directory, source.Key);
                var placeholder = (XmlElement)doc.ImportNode(source.Value, false);
                placeholder.SetAttribute(ConfigSourceAttribute, source.Key);

                var section = doc.GetElementsByTagName(source.Value.Name).Count > 0
                    ? (XmlElement)doc.GetElementsByTagName(source.Value.Name)[0]
                    : null;
                if (section == null)
                {
                    doc.DocumentElement.AppendChild(placeholder);
                    if (!File.Exists(sourcePath))
                    {
                        WriteDocument(sourcePath, "<" + source.Value.Name + " />");
                    }
                    continue;
                }

                var sectionDoc = new XmlDocument { PreserveWhitespace = true };
                var sectionRoot = (XmlElement)sectionDoc.ImportNode(section, true);
                sectionRoot.RemoveAttribute(ConfigSourceAttribute);
                sectionDoc.AppendChild(sectionRoot);
                WriteDocument(sourcePath, sectionDoc.OuterXml);

                section.ParentNode.ReplaceChild(placeholder, section);
            }

            WriteDocument(path, doc.OuterXml);
        }

        private static void WriteDocument(string path, string xml)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            if (!(doc.FirstChild is XmlDeclaration))
            {
                doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "utf-8", null), doc.DocumentElement);
            }
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                doc.Save(writer);
            }
        }
    }
}
