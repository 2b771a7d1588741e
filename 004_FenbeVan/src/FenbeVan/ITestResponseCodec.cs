/*
 * Turns received response data into a serialized message for a codec description.
 */
namespace FenbeVan
{
    internal interface ITestResponseCodec
    {
        SerializedTestMessage DeserializeResponse(object data, TestMessageCodecMeta encoding);
    }
}
