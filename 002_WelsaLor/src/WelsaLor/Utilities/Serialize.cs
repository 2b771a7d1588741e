/*
 * Converts between objects and XML text with XmlSerializer and trims serialized XML. The
 * deserialize overloads feed into one another: an XmlNode is written out as text, text or a file's
 * contents becomes a StringReader, and the TextReader overload does the work and closes the
 * reader. Serializing writes compact XML with no declaration and takes its default namespace from
 * the type's XmlType attribute when the type has one.
 */
namespace WelsaLor.Utilities
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;
    using System.IO;

    public class Serialize
    {
        /// <summary>
        /// Deserializes an object from an xml node
        /// </summary>
        public static T Deserialize<T>(XmlNode xmlNode)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter))
                {
                    xmlNode.WriteTo(xmlTextWriter);
                }
                return Deserialize<T>(stringWriter.ToString(), false);
            }
        }

		/// <summary>
		/// Returns null if it throws
		/// </summary>
		public static T TryDeserialize<T>(string s, bool isFile)
		{
			// Any exception, from reading the file or from parsing, yields default(T), which is
			// null for reference types.
			try
			{
				return Deserialize<T>(s, isFile);
			}
			catch
			{
				return default(T);
			}
		}

		public static T Deserialize<T>(string s, bool isFile)
		{
			if (s == null)
			{
                return default(T);
            }
            // When isFile is true, s is a file path and that file's text is deserialized instead.
            if (isFile)
            {
                s = File.ReadAllText(s);
            }
            using (var reader = new StringReader(s))
            {
                return Deserialize<T>(reader);
            }
		}

        public static T Deserialize<T>(TextReader reader)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(T));
            T result = (T)deserializer.Deserialize(reader);
            reader.Close();
            return result;
		}

        public static string SerializeForTransportOrStorage(Object o)
        {
            if (o == null)
            {
                return null;
            }
            Type t = o.GetType();
            using (StringWriter sw = new StringWriter())
            {
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                string ns;
                // Mapping the empty prefix to the type's namespace, or to no namespace, keeps the
                // serializer from adding its usual xsi and xsd declarations to the root element.
                if (t.IsDefined(typeof(XmlTypeAttribute), true))
                {
                    XmlTypeAttribute xmlTypeAttribute = (XmlTypeAttribute)t.GetCustomAttributes(typeof(XmlTypeAttribute), true)[0];
                    namespaces.Add("", xmlTypeAttribute.Namespace);
                    ns = xmlTypeAttribute.Namespace;
                }
                else
                {
                    namespaces.Add("", "");
                    ns = null;
                }

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.CloseOutput = false;
                settings.Indent = false;
                settings.NewLineOnAttributes = false;
                settings.NewLineHandling = NewLineHandling.Entitize;
                settings.OmitXmlDeclaration = true;
                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(t, ns);
                    serializer.Serialize(writer, o, namespaces);
                }

                return sw.ToString();
            }
        }

        public static string StripUselessFields(string p, params string[] stripFields)
        {
            // Splitting on '<' gives one piece per tag. Index 0 is text before the root and index
            // 1 is the root's open tag. From index 2 on, the loop expects pairs of an open tag
            // with its text followed by the matching close tag, so it advances two at a time; a
            // self-closing or dropped single piece steps back one. For example,
            // <R><a>1</a><b/></R> splits into pieces R>, a>1, /a>, b/> and /R>, and with no strip
            // fields it comes back unchanged.
            string[] arr = p.Split('<');

            var rootTag = arr[1].Trim();
            string retVal = "<" + rootTag;
			for (int i = 2; i < arr.Length; i += 2)
			{
                bool strip = false;
                foreach (string field in stripFields)
                {
                    // Matching is by prefix, so a field name also strips any element whose tag
                    // begins with it.
                    if (arr[i].StartsWith(field))
                    {
                        strip = true; // Strip the field
                        break;
                    }
                }
                if (strip)
                {
                    if (arr[i].EndsWith("/>"))
                    {
                        // A self-closing element takes only one piece
                        --i;
                    }
                    continue;
                }
                // A piece containing p2:nil is dropped as a single piece, so the step back keeps
                // the following piece in line.
                if( arr[i].Contains( "p2:nil" ) )
                {
                    // The next element is valid, but toss this one
                    --i;
                    continue;
                }
                if (arr[i].Trim() == "/" + rootTag)
                {
                    // End of xml?
                    return retVal + "</" + rootTag;
                }
                if (arr[i].Substring(arr[i].Length - 2) == "/>")
                {
                    // Empty element
                    retVal += "<" + arr[i--];
                }
                else if (i + 1 < arr.Length)
                {
                    // Open tag followed by other stuff
                    retVal += "<" + arr[i] + "<" + arr[i + 1];
                }
                else
                {
                    retVal += "<" + arr[i];
                }
            }
            return retVal;
        }
    }
}
