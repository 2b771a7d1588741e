/*
 * PIN encryption methods; Unknown is -1, distinct from None at zero.
 */
namespace RbaLib.Upp.Enums
{
    internal enum PinEncryptionMethod
    {
        Unknown = -1,
        None = 0,
        MasterSession = 48,
        Dukpt = 49,
    }
}
