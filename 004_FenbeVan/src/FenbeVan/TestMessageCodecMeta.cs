using System.Collections;

namespace FenbeVan
{
    /// <summary>
    /// The encoding (MIME type) a codec is picked for, plus what the transport or the form adds
    /// for it (the NVP path puts its MessageMetadata under "meta").
    /// </summary>
    internal class TestMessageCodecMeta
    {
        public string Encoding;
        public Hashtable TransportData = new Hashtable();
    }
}
