/*
 * Supplies the request and response codecs that match a given codec description.
 */
using WelsaLor.TransFlow;
using Synolix.Codec;

namespace FenbeVan
{
    internal interface ITestMessageCodecFactory
    {
        ITestRequestCodec GetRequestCodec(TestMessageCodecMeta encoding);

        ITestResponseCodec GetResponseCodec(TestMessageCodecMeta encoding);
    }
}
