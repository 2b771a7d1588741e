namespace MsrLib
{
    /// <summary>
    /// Describes the encryption mode to use when EncrypTrackData is used.  Crypto options must be
    /// requested via IMsrDeviceInstance.BeginTransaction().
    /// </summary>
    internal static class EncryptionMode
    {
        /// <summary>
        /// No encryption; all data will be transmitted unencrypted.
        /// </summary>
        public const string None = null;

        /// <summary>
        /// Use 3DES.
        /// </summary>
        public static readonly string TripleDES = "tdes";

        /// <summary>
        /// Use AES.
        /// </summary>
        public static readonly string AES = "aes";

        /// <summary>
        /// Use RSA.
        /// </summary>
        public static readonly string RSA = "rsa";
    }
}
