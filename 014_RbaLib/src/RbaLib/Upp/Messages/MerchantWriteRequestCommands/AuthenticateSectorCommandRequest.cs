using System;
using System.Text;
using System.Text.RegularExpressions;
using MsrLib;
using RbaLib.Upp.Keycards;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for MIFARE Classic sector authentication command</summary>
    internal class AuthenticateSectorCommandRequest : MerchantCommandRequest
    {
        /// <summary>Default key value</summary>
        public const string KeyDefaultValue = "FFFFFFFFFFFF";
        /// <summary>
        /// 12 hex characters encode a 6-byte key.
        /// </summary>
        private const int KeyLength = 12;

        /// <summary>Sector to be authenticated</summary>
        public uint SectorIndex { get; }
        /// <summary>Key to be used to authenticate the sector</summary>
        public string Key { get; }

        /// <summary>ctor</summary>
        /// <param name="keyId">Authentication key to reference for the request</param>
        /// <param name="sectorIndex">Index of sector to be authenticated</param>
        /// <param name="key">Non-default keys are presumed to be associated to secure private keys for MIFARE Classic</param>
        /// <param name="notificationsEnabled">Whether or not to enable UPP notifications</param>
        /// <param name="cardIndexNumber">Card Index Number, typically 0, but could be 0 - 9 If you are dealing with a multi-controller slot</param>
        /// <param name="commandId">Command ID, if applicable; for the echoing of the command response landing in the response to the same memory space of a read/write/program command</param>
        public AuthenticateSectorCommandRequest(MifareClassicKeyId keyId, uint sectorIndex, string key = KeyDefaultValue, bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
            : base(GetCommandTypeForKey(keyId), notificationsEnabled, cardIndexNumber, commandId)
        {
            // The sector goes out as two hex digits, so values above 255 would not fit the field.
            if (sectorIndex < 0 || sectorIndex > 255) { throw new ArgumentOutOfRangeException("sectorIndex", string.Format("The sector must be between 0 and 255: {0}", sectorIndex)); }
            if (string.IsNullOrEmpty(key)) { throw new ArgumentNullException("key"); }
            if (key.Length != KeyLength) { throw new ArgumentOutOfRangeException(string.Format("The key must be {0} characters: [{1}]", KeyLength, key)); }
            var hexDataRegex = new Regex("^[a-fA-F0-9]+$");
            if (!hexDataRegex.IsMatch(key)) { throw new FormatException("The key must contain hex digits: [" + key + "]"); }

            SectorIndex = sectorIndex;
            Key = key;
        }

        /// <summary>Allow a derived class to add more data</summary>
        /// <param name="messageEncoding"></param>
        /// <returns></returns>
        protected override ByteArrayBuilder SerializeToBuilder(Encoding messageEncoding)
        {
            // The wire layout is the base header, then the sector as two hex digits, then the 12
            // hex key characters. For example, sector 5 gives "05" followed by the key.
            return base.SerializeToBuilder(messageEncoding)
                .Append(SectorIndex.ToString("X2"))
                .Append(Key);
        }

        /// <summary>
        /// Any keyId other than KeyB authenticates with key A.
        /// </summary>
        private static MerchantDataWriteRequest.CommandType GetCommandTypeForKey(MifareClassicKeyId keyId)
        {
            switch (keyId)
            {
                case MifareClassicKeyId.KeyA: return MerchantDataWriteRequest.CommandType.AuthenticateSectorWithKeyA;
                case MifareClassicKeyId.KeyB: return MerchantDataWriteRequest.CommandType.AuthenticateSectorWithKeyB;
                default: return MerchantDataWriteRequest.CommandType.AuthenticateSectorWithKeyA; // Use A by default
            }
        }
    }
}
