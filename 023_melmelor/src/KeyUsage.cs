/*
 * Key purpose given to the longer loadSessionKey overload.
 */
namespace melmelor
{
    public enum KeyUsage
    {
        PinEncryption,
        MacEncryption,
        DataEncryption,
        Unknown,
        Unused
    }
}
