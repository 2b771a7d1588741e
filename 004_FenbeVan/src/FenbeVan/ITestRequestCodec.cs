/*
 * Serializes a request, given either as an object or as text, for a codec description.
 */
namespace FenbeVan
{
    internal interface ITestRequestCodec
    {
        SerializedTestMessage SerializeMessage(object o, TestMessageCodecMeta encoding);

        SerializedTestMessage SerializeMessage(string s, TestMessageCodecMeta encoding);
    }
}
