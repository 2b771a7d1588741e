using System;
using System.IO;
using System.Security.Cryptography;

namespace OperaServiceLibrary.VSCA
{
    class Security
    {
        /// <summary>
        /// The reply depends on the request only through its Counter.
        /// </summary>
        public static string BuildTestMacResponse(VscaSecurityTestMacMessage req)
        {
            return (new VscaResponseMessage("Match", "OK", -1, "SUCCESS", req.Counter)).ToXML();
        }

        public static string BuildUnRegisterResponse(VscaSecurityUnRegisterMessage req)
        {
            // Built on the base message type, so no Counter is echoed.
            return (new VscaResponseBaseMessage("Operation SUCCESSFUL", "OK", -1, "SUCCESS")).ToXML();
        }

        /// <summary>
        /// Sends back a new 128-bit AES key, encrypted with the RSA public key from the request
        /// using PKCS#1 v1.5 padding (false). A Key that is not valid Base64 throws
        /// FormatException. A key that fails to parse makes publicKey null, and Encrypt then
        /// throws.
        /// </summary>
        public static string BuildRegisterResponse(VscaSecurityRegisterMessage req)
        {
            VscaSecurityRespMessage rsp = new VscaSecurityRespMessage();

            using (RSACryptoServiceProvider publicKey = DecodeX509PublicKey(Convert.FromBase64String(req.Key)))
            {
                // generate AES key
                AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
                aes.KeySize = 128;
                aes.BlockSize = 128;
                aes.GenerateKey();
                var rawBytes = aes.Key;
                var rawBytesEncrypted = publicKey.Encrypt(rawBytes, false);
                rsp.MACKey = Convert.ToBase64String(rawBytesEncrypted);
            }

            // The label is the current local tick count, and it is repeated in ResponseText.
            rsp.MACLabel = DateTime.Now.Ticks.ToString();
            rsp.EntryCode = string.Empty;
            rsp.ResponseText = string.Format("Registered {0}", rsp.MACLabel);
            rsp.Result = "OK";
            rsp.ResultCode = -1;
            rsp.TerminationStatus = "SUCCESS";

            return rsp.ToXML();
        }

        /// <summary>
        /// Parses a DER public key into modulus and exponent. Any mismatch returns null, and
        /// running past the end throws EndOfStreamException, which the catch also turns into null.
        /// </summary>
        private static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509Key)
        {
            byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

            using (MemoryStream mem = new MemoryStream(x509Key))
            using (BinaryReader binr = new BinaryReader(mem)) //wrap Memory Stream with BinaryReader for easy reading
            {
                try
                {
                    ushort twobytes = binr.ReadUInt16();
                    switch (twobytes)
                    {
                        // Only long-form lengths (0x81 or 0x82) are accepted; a short-form length
                        // returns null.
                        case 0x8130: // data read as little endian order (actual data order for Sequence is 30 81)
                            binr.ReadByte(); //advance 1 byte
                            break;
                        case 0x8230:
                            binr.ReadInt16(); //advance 2 bytes
                            break;
                        default:
                            return null;
                    }

                    // ReadBytes returns fewer bytes at the end of the stream, and the length check
                    // then fails.
                    if (!CompareBytearrays(binr.ReadBytes(15), SeqOID)) //read the Sequence OID
                        return null;


                    twobytes = binr.ReadUInt16();
                    if (twobytes == 0x8103) //data read as little endian order (actual data order for Bit String is 03 81)
                        binr.ReadByte(); //advance 1 byte
                    else if (twobytes == 0x8203)
                        binr.ReadInt16(); //advance 2 bytes
                    else
                        return null;

                    byte bt = binr.ReadByte();
                    if (bt != 0x00) //expect null byte next
                        return null;


                    twobytes = binr.ReadUInt16();
                    if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                        binr.ReadByte(); //advance 1 byte
                    else if (twobytes == 0x8230)
                        binr.ReadInt16(); //advance 2 bytes
                    else
                        return null;

                    twobytes = binr.ReadUInt16();
                    byte lowbyte = 0x00;
                    byte highbyte = 0x00;

                    if (twobytes == 0x8102) //data read as little endian order (actual data order for Integer is 02 81)
                        lowbyte = binr.ReadByte(); // read next bytes which is bytes in modulus
                    else if (twobytes == 0x8202)
                    {
                        highbyte = binr.ReadByte(); //read 2 bytes
                        lowbyte = binr.ReadByte();
                    }
                    else
                        return null;
                    // Big-endian length bytes are placed into little-endian order for
                    // BitConverter. For example, 02 82 01 01 gives 257; after a leading zero byte
                    // is skipped, 256 modulus bytes are read.
                    byte[] modint = { lowbyte, highbyte, 0x00, 0x00 }; //reverse byte order since asn.1 key uses big endian order
                    int modsize = BitConverter.ToInt32(modint, 0);

                    // Peeks at the next byte without consuming it.
                    byte firstbyte = binr.ReadByte();
                    binr.BaseStream.Seek(-1, SeekOrigin.Current);

                    if (firstbyte == 0x00)
                    {	//if first byte (highest order) of modulus is zero, don't include it
                        binr.ReadByte();	//skip this null byte
                        modsize -= 1;
                    }

                    byte[] modulus = binr.ReadBytes(modsize);

                    if (binr.ReadByte() != 0x02) //expect an Integer for the exponent data
                        return null;

                    // The exponent length is read as one byte, for example 3.
                    int expbytes = (int)binr.ReadByte();		// should only need one byte for actual exponent data (for all useful values)
                    byte[] exponent = binr.ReadBytes(expbytes);

                    // ------- create RSACryptoServiceProvider instance and initialize with public key -----
                    RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                    RSAParameters RSAKeyInfo = new RSAParameters();
                    RSAKeyInfo.Modulus = modulus;
                    RSAKeyInfo.Exponent = exponent;
                    RSA.ImportParameters(RSAKeyInfo);

                    return RSA;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private static bool CompareBytearrays(byte[] a, byte[] b)
        {
            // The equal lengths make b[i] always in range below.
            if (a.Length != b.Length)
                return false;

            int i = 0;
            foreach (byte c in a)
            {
                if (c != b[i])
                    return false;

                i++;
            }

            return true;
        }
    }
}
