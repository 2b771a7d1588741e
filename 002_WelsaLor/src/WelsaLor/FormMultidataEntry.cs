/*
 * Key/value pair for XML forms; the parameterless constructor lets XmlSerializer create it.
 */
using System.Xml.Serialization;

namespace WelsaLor
{
	public class FormMultidataEntry
	{
		[XmlElement("key")]
		public string key { get; set; }

		[XmlElement("value")]
		public string value { get; set; }

		public FormMultidataEntry()
		{
		}

		public FormMultidataEntry(string key, string value)
		{
			this.key = key;
			this.value = value;
		}
	}
}
