/*
 * Reads values from .config XML held as strings, and returns edited copies of it. Reads parse the
 * text with LINQ to XML and evaluate XPath: appSettings by key, all appSettings, or arbitrary
 * paths. Edits to appSettings and configSections are written as XDT transform text and passed to
 * Transform, which applies it with Microsoft.Web.XmlTransform and serializes the result.
 * InsertXPaths instead edits an XmlDocument directly, using CreateXPath to create missing elements
 * and attributes. Every edit method returns its input unchanged for null or empty rules, so
 * ConfigUpdater can chain them over one string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Web.XmlTransform;
using ConfigFileUpdates.CA.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace ConfigFileUpdates.CA
{
    /// <summary>
    /// Holds no state: each method takes the XML text and returns either a dictionary or new text.
    /// </summary>
    internal static class ConfigTransform
    {
        /// <summary>
        /// Looks up each requested key under configuration/appSettings/add and maps it to that
        /// element's value attribute. A key that is absent, or that has no value attribute, maps to
        /// null. The result ignores case, so two requested keys differing only in case make Add
        /// throw; callers must pass distinct keys.
        /// </summary>
        public static Dictionary<string, string> RetrieveAppSettings(string sourceXml, IEnumerable<string> appSettings)
        {
            sourceXml.ThrowIfNull();

            var result = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            if (appSettings == null)
            {
                return result;
            }

            // The enumerator is walked by hand so an empty sequence returns before XDocument.Parse
            // runs; the text is parsed only when at least one key is requested.
            using (var enumerator = appSettings.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    return result;
                }

                var document = XDocument.Parse(sourceXml);
                do
                {
                    string appKey = enumerator.Current;
                    // The path is relative to the document node, so it matches only when
                    // configuration is the root element, and the XPath key test is case-sensitive.
                    // For key "Mode" with two add elements carrying "a" then "b", LastOrDefault
                    // yields "b".
                    var value = ((IEnumerable)document
                        .XPathEvaluate($"configuration/appSettings/add[@key='{appKey}']/@value"))
                        .Cast<XAttribute>()
                        .LastOrDefault();
                    result.Add(appKey, value?.Value?.ToString());
                }
                while (enumerator.MoveNext());

                return result;
            }
        }

        /// <summary>
        /// Returns every appSettings add element that has a key attribute; elements without a key
        /// are skipped. Keys are compared ignoring case, and a later valued entry overwrites an
        /// earlier one. For example, key="A" value="1" followed by key="a" value="2" leaves 2 for
        /// that key.
        /// </summary>
        public static Dictionary<string, string> RetrieveAllAppSettings(string sourceXml)
        {
            sourceXml.ThrowIfNull();
            var result = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            var xmlDoc = XDocument.Parse(sourceXml);
            var appSettings = ((IEnumerable)xmlDoc.XPathEvaluate("configuration/appSettings/add")).Cast<XElement>();
            foreach (var item in appSettings)
            {
                var keyAttribute = item.Attribute("key");
                var valueAttribute = item.Attribute("value");
                if (keyAttribute != null)
                {
                    if (valueAttribute != null)
                    {
                        if (!result.ContainsKey(keyAttribute.Value.ToString()))
                        {
                            result.Add(keyAttribute.Value.ToString(), valueAttribute.Value.ToString());
                        }
                        else
                        {
                            result[keyAttribute.Value.ToString()] = valueAttribute.Value?.ToString();
                        }
                    }
                    else
                    {
                        // A key with no value attribute maps to null, which CalculateUpdateRules
                        // treats as a key to remove.
                        result.Add(keyAttribute.Value.ToString(), null);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For each XPath, records the first attribute's value if the result contains any
        /// attribute. Otherwise it records the inner XML of the first element, and otherwise null.
        /// Keys are the XPath strings themselves, compared with the default case-sensitive
        /// comparer. InsertXPaths can write these values back as element InnerXml or attribute
        /// values.
        /// </summary>
        public static Dictionary<string, string> RetrieveXPathInfo(string sourceXml, IEnumerable<string> xPaths)
        {
            sourceXml.ThrowIfNull();

            var result = new Dictionary<string, string>();

            if (xPaths == null)
            {
                return result;
            }

            using (var enumerator = xPaths.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    return result;
                }

                var document = XDocument.Parse(sourceXml);
                do
                {
                    string xPath = enumerator.Current;
                    var xNodes = (IEnumerable)document.XPathEvaluate(xPath);
                    var attribute = xNodes.OfType<XAttribute>().FirstOrDefault();
                    if (attribute != null)
                    {
                        result.Add(xPath, attribute.Value?.ToString());
                    }
                    else
                    {
                        var element = xNodes.OfType<XElement>().FirstOrDefault();
                        if (element != null)
                        {
                            // MoveToContent positions the reader on the element itself, so
                            // ReadInnerXml returns only its children's markup. For
                            // <connectionStrings><add name="x"/></connectionStrings>, the stored
                            // value is the markup of the add child, without the connectionStrings
                            // tags.
                            using (var reader = element.CreateReader())
                            {
                                reader.MoveToContent();
                                result.Add(xPath, reader.ReadInnerXml());
                                reader.ReadInnerXml();
                            }
                        }
                        else
                        {
                            result.Add(xPath, null);
                        }
                    }
                }
                while (enumerator.MoveNext());

                return result;
            }
        }

        /// <summary>
        /// The transform opens with an empty appSettings marked InsertIfMissing, so the second
        /// appSettings element, which holds the per-key entries, always has a target to match.
        /// Values go through SecurityElement.Escape; keys are written verbatim. Both sides of the
        /// Condition are lowercased, so matching ignores ASCII case. For example, key "LogLevel"
        /// matches an existing add key="loglevel", and SetAttributes rewrites both its key and
        /// value attributes to the new ones.
        /// </summary>
        public static string InsertAppSettings(string sourceXml, IEnumerable<KeyValuePair<string, string>> appSettings)
        {
            sourceXml.ThrowIfNull();

            if (appSettings == null)
            {
                return sourceXml;
            }

            using (var enumerator = appSettings.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    return sourceXml;
                }

                var transform = new StringBuilder();
                transform.AppendLine("<?xml version=\"1.0\"?>");
                transform.AppendLine("<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\">");
                transform.AppendLine("  <appSettings xdt:Transform=\"InsertIfMissing\" />");
                transform.AppendLine("  <appSettings>");
                do
                {
                    var keyValue = enumerator.Current;

                    // The transform set is used to update the AppSetting if it already exists,
                    // and the transform insertifmissing is used to add it if it doesn't exist already.

                    transform.AppendLine($"    <add key=\"{keyValue.Key}\" value=\"{SecurityElement.Escape(keyValue.Value)}\" xdt:Transform=\"SetAttributes\" xdt:Locator=\"Condition(translate(@key,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{keyValue.Key.ToLowerInvariant()}')\" />");
                    transform.AppendLine($"    <add key=\"{keyValue.Key}\" value=\"{SecurityElement.Escape(keyValue.Value)}\" xdt:Transform=\"InsertIfMissing\" xdt:Locator=\"Condition(translate(@key,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{keyValue.Key.ToLowerInvariant()}')\" />");
                }
                while (enumerator.MoveNext());

                transform.AppendLine("  </appSettings>");
                transform.AppendLine("</configuration>");

                // Transform returns the source text unchanged if the XDT engine reports that Apply
                // failed.
                return Transform(sourceXml, transform.ToString());
            }
        }

        /// <summary>
        /// Each entry maps a section name to (allowExeDefinition, type, configSource). One XDT
        /// document registers every name under configSections and adds an element of that name
        /// carrying configSource. The two loops below depend on configSections enumerating the same
        /// entries each time.
        /// </summary>
        public static string InsertConfigSections(
            string sourceXml,
            IReadOnlyCollection<KeyValuePair<string, Tuple<string, string, string>>> configSections
        )
        {
            sourceXml.ThrowIfNull();

            if (configSections == null || configSections.Count == 0)
            {
                return sourceXml;
            }

            var transform = new StringBuilder();

            // References:
            // https://msdn.microsoft.com/en-us/library/dd465326(v=vs.110).aspx
            // https://msdn.microsoft.com/en-us/library/dd465322(v=vs.110).aspx

            // Add Header
            transform.AppendLine("<?xml version=\"1.0\"?>");
            transform.AppendLine("<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\">");

            // By default, the xdt transformation will move the configSection to the top.  This doesn't work for us when we want to insert support
            // for multiple configSection sections, each later section needs to be inserted after the prior configSection.  But to get there, there's
            // a few steps we have to work through because once we've inserted one new configSection close to the top, in order to insert another, we have
            // to reference either the first configSection or the appended nodes that are being created.

            // Add dummy xml that we later remove to work around errors thrown before insert in some cases.
            // https://msdn.microsoft.com/en-us/library/dd465202(v=vs.110).aspx#conditionally_inserting_at_the_beginning_of_the_target_file
            // Without this dummy entry, the xdt.transform InsertBefore instruction could fail when the configuration
            // element has no child at position 1.
            transform.AppendLine($"  <dummyNodeThatDoesntExist xdt:Transform=\"InsertIfMissing\" />");

            // Ensure there's a configSections section located just after the start of <configuration>.
            // http://www.liquid-technologies.com/XmlTransformationReference/XdtTransformAttributes_InsertXXX.aspx
            // We have to start off by inserting one blank configSections.  It just places a <configSections /> line at that spot.  On
            // each case we then identify that configSections node and add the node
            transform.AppendLine($"  <configSections xdt:Transform=\"InsertBefore(/configuration/*[1])\" />"); // insert top then update to reference the last node, so the reference doesn't disappear on later transforms
            // This selects the last configSections element. If the file already had one, the blank
            // element inserted just above lands before it. The existing element is then chosen,
            // receives the sections, and the blank one stays empty for the RemoveAll below to
            // drop. If the file had none, the blank element is the only one and receives the
            // sections.
            transform.AppendLine($"  <configSections xdt:Locator=\"XPath(/configuration/configSections[last()])\" >");

            // Give section a unique name and type
            foreach (var keyValue in configSections)
            {
                // InsertIfMissing adds a section entry only when no entry with a
                // case-insensitively equal name exists. SetAttributes then rewrites the name,
                // allowExeDefinition and type of the matching entry, so an existing registration
                // takes the new type. Append adds no newline, so all entries share one line of
                // transform text; the XML parse is unaffected.
                transform.Append($"    <section name=\"{keyValue.Key}\" allowExeDefinition=\"{keyValue.Value.Item1}\" type=\"{keyValue.Value.Item2}\" xdt:Transform=\"InsertIfMissing\" xdt:Locator=\"Condition(translate(@name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{keyValue.Key.ToLowerInvariant()}')\" />");
                transform.Append($"    <section name=\"{keyValue.Key}\" allowExeDefinition=\"{keyValue.Value.Item1}\" type=\"{keyValue.Value.Item2}\" xdt:Transform=\"SetAttributes\" xdt:Locator=\"Condition(translate(@name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{keyValue.Key.ToLowerInvariant()}')\" />");
            }

            // Close out the entries we have added to the configSections node we created.
            transform.AppendLine($"  </configSections>");

            // Remove the configSections element if we ended up writing nothing to it.
            transform.AppendLine($"  <configSections xdt:Transform=\"RemoveAll\" xdt:Locator=\"Condition(count(*)=0)\" />");

            // Remove the dummy we added above
            transform.AppendLine($"  <dummyNodeThatDoesntExist xdt:Transform=\"RemoveAll\" />");

            // Add the reference to the new node we have created
            foreach (var keyValue in configSections)
            {
                // location of the section element we are adding.
                transform.AppendLine($"  <{keyValue.Key} xdt:Transform=\"InsertAfter(/configuration/configSections)\" />");
                // Source of that section element
                transform.AppendLine($"  <{keyValue.Key} configSource=\"{keyValue.Value.Item3}\" xdt:Transform=\"SetAttributes\" />");
            }

            // In the event that there were duplicates added, remove them.
            foreach (var keyValue in configSections)
            {
                // When the element now occurs more than once, the first one in document order is
                // removed. With a single occurrence the count test is false and the element stays.
                transform.AppendLine($"  <{keyValue.Key} xdt:Transform=\"Remove\" xdt:Locator=\"Condition(position()=1 and count(//configuration/{keyValue.Key})>1 )\" />");
            }

            // Add Footer
            transform.AppendLine("</configuration>");

            // Transform
            return Transform(sourceXml, transform.ToString());
        }

        /// <summary>
        /// Pairs with a null value are skipped, so their path is never created. An element target
        /// receives the value as InnerXml, which means the value is parsed as markup and must be a
        /// well-formed fragment; an attribute target receives it as plain text. PreserveWhitespace
        /// keeps the file's original formatting in OuterXml.
        /// </summary>
        public static string InsertXPaths(string sourceXml, IEnumerable<KeyValuePair<string, string>> xPathKeyValues)
        {
            sourceXml.ThrowIfNull();

            if (xPathKeyValues == null)
            {
                return sourceXml;
            }

            using (var enumerator = xPathKeyValues.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    return sourceXml;
                }

                // XDT does not support inserting new xml nodes automatically so we have to manually update the DOM
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(sourceXml);

                do
                {
                    KeyValuePair<string, string> xPathKeyValue = enumerator.Current;
                    if (xPathKeyValue.Value != null)
                    {
                        // CreateXPath returns the document itself when the path has no steps (for
                        // example "/"). That case falls to the default branch and writes nothing.
                        var node = CreateXPath(doc, xPathKeyValue.Key);

                        switch (node.NodeType)
                        {
                            case XmlNodeType.Element:
                                node.InnerXml = xPathKeyValue.Value;
                                break;
                            case XmlNodeType.Attribute:
                                node.Value = xPathKeyValue.Value;
                                break;
                            default:
                                break;
                        }
                    }
                } while (enumerator.MoveNext());

                return doc.OuterXml;
            }
        }

        private static XmlNode CreateXPath(XmlDocument doc, string xpath)
        {
            XmlNode parentNode = doc.ThrowIfNull();
            xpath.ThrowIfNull();

            foreach (var step in xpath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (step.StartsWith("@"))
                {
                    // Attribute
                    var attr = doc.CreateAttribute(step.Substring(1));
                    // An attribute step always creates a new attribute.
                    // XmlAttributeCollection.Append replaces any existing attribute of the same
                    // name, so the returned node is the one that ends up attached.
                    parentNode.Attributes.Append(attr);
                    parentNode = attr;
                }
                else
                {
                    // Element
                    var nodeList = parentNode.SelectNodes(step);
                    if (nodeList.Count >= 1)
                    {
                        // Use the first existing node
                        parentNode = nodeList[0];
                    }
                    else
                    {
                        // No existing nodes found
                        if (SplitOnce(step, "[", out string nodeName, out string attribs))
                        {
                            attribs = attribs.Substring(0, attribs.Length - 1);
                        }

                        var n = doc.CreateElement(nodeName);
                        parentNode.AppendChild(n);
                        parentNode = n;

                        if (attribs != null)
                        {
                            if (!attribs.StartsWith("@"))
                            {
                                throw new XPathException($"Unsupported XPath attrib (missing @): {step}");
                            }

                            string name, value;
                            // Splitting "key='X'" at "='" gives name "key" and value "X'", and the
                            // final quote is dropped below, leaving "X". A double-quoted predicate
                            // contains no "='", so value is null and the step throws.
                            SplitOnce(attribs.Substring(1), "='", out name, out value);
                            if (value == null)
                            {
                                throw new XPathException($"Unsupported XPath attrib (missing =): {step}");
                            }

                            value = value.Substring(0, value.Length - 1);
                            var attr = doc.CreateAttribute(name);
                            attr.Value = value;
                            parentNode.Attributes.Append(attr);
                        }
                    }
                }
            }

            return parentNode;
        }

        /// <summary>
        /// Splits at the first occurrence of separator and returns true only when it was found. For
        /// "a=b=c" split on "=", the parts are "a" and "b=c". If there is no match, part1 is the
        /// whole string and part2 is null. If value is null, part1 is empty and part2 is null.
        /// </summary>
        public static bool SplitOnce(
            this string value,
            string separator,
            out string part1,
            [NotNullWhen(true)] out string part2
        )
        {
            if (value == null)
            {
                part1 = string.Empty;
                part2 = null;
                return false;
            }

            var index = value.IndexOf(separator);
            if (index >= 0)
            {
                part1 = value.Substring(0, index);
                part2 = value.Substring(index + separator.Length);
                return true;
            }

            part1 = value;
            part2 = null;
            return false;
        }

        /// <summary>
        /// Emits one Remove per key, matched ignoring ASCII case. Keys go into the key attribute
        /// verbatim and into the Condition in lowercase.
        /// </summary>
        public static string RemoveAppSettings(string sourceXml, IEnumerable<string> appSettings)
        {
            sourceXml.ThrowIfNull();

            if (appSettings == null)
            {
                return sourceXml;
            }

            using (var enumerator = appSettings.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    return sourceXml;
                }

                var transform = new StringBuilder();
                transform.AppendLine("<?xml version=\"1.0\"?>");
                transform.AppendLine("<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\">");
                transform.AppendLine("  <appSettings>");
                do
                {
                    var appSettingKey = enumerator.Current;
                    transform.AppendLine($"    <add key=\"{appSettingKey}\" xdt:Transform=\"Remove\" xdt:Locator=\"Condition(translate(@key,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{appSettingKey.ToLowerInvariant()}')\" />");
                }
                while (enumerator.MoveNext());
                transform.AppendLine("  </appSettings>");
                transform.AppendLine("</configuration>");

                return Transform(sourceXml, transform.ToString());
            }
        }

        /// <summary>
        /// Section registrations are matched by name ignoring ASCII case. The element removals that
        /// follow match the tag name exactly, because XML names are case-sensitive.
        /// </summary>
        public static string RemoveConfigSections(
            string sourceXml,
            IReadOnlyCollection<string> configSections
        )
        {
            sourceXml.ThrowIfNull();

            if (configSections == null || configSections.Count == 0)
            {
                return sourceXml;
            }

            var transform = new StringBuilder();

            // Add Header
            transform.AppendLine("<?xml version=\"1.0\"?>");
            transform.AppendLine("<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\">");

            // Remove section entries
            transform.AppendLine($"  <configSections>");
            foreach (var configSection in configSections)
            {
                transform.AppendLine($"    <section name=\"{configSection}\" xdt:Transform=\"Remove\" xdt:Locator=\"Condition(translate(@name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{configSection.ToLowerInvariant()}')\" />");
            }

            transform.AppendLine($"  </configSections>");
            foreach (var configSection in configSections)
            {
                transform.AppendLine($"  <{configSection} xdt:Transform=\"Remove\" />"); // this will remove configSource too
            }

            // Add Footer
            transform.AppendLine("</configuration>");

            // Transform
            return Transform(sourceXml, transform.ToString());
        }

        /// <summary>
        /// The false argument tells XmlTransformation that transformXml is transform text, not a
        /// file path; no logger is passed. Whitespace is preserved on load, and
        /// NewLineHandling.None writes the preserved newlines unchanged. If Apply returns false,
        /// the original string comes back untouched, so a failed transform leaves the input as it
        /// was.
        /// </summary>
        public static string Transform(string sourceXml, string transformXml)
        {
            sourceXml.ThrowIfNull();
            transformXml.ThrowIfNull();

            using (var xmlDoc = new XmlTransformableDocument())
            {
                xmlDoc.PreserveWhitespace = true;
                xmlDoc.LoadXml(sourceXml);

                using (var xdt = new XmlTransformation(transformXml, false, null))
                {
                    if (xdt.Apply(xmlDoc))
                    {
                        var builder = new StringBuilder();
                        var settings = new XmlWriterSettings() {
                            NewLineHandling = NewLineHandling.None
                        };

                        using (var writer = XmlWriter.Create(builder, settings))
                        {
                            xmlDoc.WriteTo(writer);
                        }

                        return builder.ToString();
                    }
                }
            }

            return sourceXml;
        }
    }
}
