namespace RbaLib.Upp.Keycards
{
    /// <summary>The MIFARE Classic sector key used to authenticate a sector.</summary>
    internal enum MifareClassicKeyId
    {
        KeyA,
        KeyB
    }
}
