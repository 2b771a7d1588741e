/*
 * Generic text codec with a try-style Decode, plus a delegate matching the TryParse signature.
 */
namespace Synolix.Codec.Standard
{
    public interface ICodec<TValue>
    {
        bool Decode(string text, out TValue value);

        string Encode(TValue value);
    }

    public delegate bool TryParseFunc<T>(string s, out T result);
}
