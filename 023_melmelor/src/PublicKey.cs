using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace melmelor
{
    /// <summary>
    /// Sequential layout with Pack = 1 fixes field order and packing for marshalling, so reordering
    /// or adding fields changes that layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PublicKey : IDisposable
    {
        /**
         * RID value. 5 bytes (10 hex digits)
         */
        [JsonProperty]
        private String m_RID = "";

        /**
         * The public key index corresponding to all public keys under the same RID.
         */
        [JsonProperty]
        private String m_CAPublicKeyIndex = "";

        /**
         * The public key.
         */
        [JsonProperty]
        private String m_publicKey = "";

        /**
         * The exponent of the public key. 1 or 3.
         */
        [JsonProperty]
        private String m_exponentOfPublicKey = "";

        /**
         * Checksum of the public key.
         */
        [JsonProperty]
        private String m_checksum = "";

        [JsonProperty]
        private long m_serialVersionUID = 1L;

        /// <summary>
        /// JSON deserialisation uses this constructor, then fills the private fields marked with
        /// JsonProperty.
        /// </summary>
        public PublicKey()
        {
        }

        /**
         * Constructor.
         *
         * @param RID RID value. 5 bytes (10 hex digits).
         * @param CAPublicKeyIndex Public key index.  The public key index corresponding to all public keys under the same RID.
         * @param publicKey The public key.
         * @param exponentOfPublicKey The exponent of the public key.  1 or 3.
         * @param checksum The checksum.
         */
        public PublicKey(String RID,
                        String CAPublicKeyIndex,
                        String publicKey,
                        String exponentOfPublicKey,
                        String checksum)
        {
            // Arguments are stored as given; a null argument stays null rather than becoming an
            // empty string.
            this.m_RID = RID;
            this.m_CAPublicKeyIndex = CAPublicKeyIndex;
            this.m_publicKey = publicKey;
            this.m_exponentOfPublicKey = exponentOfPublicKey;
            this.m_checksum = checksum;
        }

        /// <summary>
        /// The checksum is not set here, so it keeps its initial empty string.
        /// </summary>
        public PublicKey(String RID,
                        String CAPublicKeyIndex,
                        String publicKey,
                        String exponentOfPublicKey)
        {
            this.m_RID = RID;
            this.m_CAPublicKeyIndex = CAPublicKeyIndex;
            this.m_publicKey = publicKey;
            this.m_exponentOfPublicKey = exponentOfPublicKey;
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                // Only an explicit Dispose suppresses finalization; from the finalizer bDisposing
                // is false.
                System.GC.SuppressFinalize(this);
            }
        }

        ~PublicKey() {
            Dispose(false);
        }
    }
}
