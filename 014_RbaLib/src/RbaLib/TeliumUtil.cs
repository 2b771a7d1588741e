/*
 * Parses the fixed-layout card-read record from the terminal into a TeliumSredData, and fills an
 * event-fields object for the caller at the same time. Both overloads read the same sequence from
 * a StringScanner: first 6 and last 4 PAN digits, a two-digit PAN length, a mod-10 flag, expiry,
 * service code, one language character, a length-prefixed cardholder name unless the entry was
 * manual, and then a crypt flag. The crypt flag selects either clear track data or an encrypted
 * 'B' block. The overloads differ in the event-fields type, the enum they test, the field given
 * the key serial number, and whether the encrypted block is also kept on the result.
 */
using System;

using MsrLib;

namespace RbaLib
{
    internal static class TeliumUtil
    {
        // obsolete
        [Obsolete("Use the overload that takes MsrEventFields instead")]
        public static TeliumSredData ParseTeliumSredData(StringScanner ss, MsrInputEventFields evtFields, bool manualEntry)
        {
            // Fields are consumed strictly in order from the scanner; reading one character too
            // few or too many shifts every later field.
            TeliumSredData tsd = new TeliumSredData();
            tsd.manual = manualEntry;

            string first6 = ss.ReadString(6);
            string last4 = ss.ReadString(4);
            // Two-digit decimal PAN length. int.Parse throws FormatException on non-digit input,
            // and that exception reaches the caller.
            int pan_len = int.Parse(ss.ReadString(2));

            tsd.first6 = first6;
            tsd.last4 = last4;
            
            // n1 is how many middle digits are hidden between first6 and last4. For example,
            // pan_len 16 gives 6 zeros in the masked PAN.
            int n1 = pan_len - 10;
            if (n1 < 0)
            {
                n1 = 0;
                // Short PANs overlap the two fixed fields. pan_len 8 gives n = 2, so only the last
                // 2 characters of last4 are kept and first6 plus last4 make 8. Below 6, only the
                // first pan_len characters of first6 are kept. These trimmed copies feed the
                // masks, while tsd.first6 and tsd.last4 keep the untrimmed fields.
                if (pan_len < 6)
                {
                    first6 = first6.Substring(0, pan_len);
                    last4 = "";
                }
                else
                {
                    int n = pan_len - 6;
                    last4 = last4.Substring(4 - n);
                }
            }

            char mod10 = ss.ReadChar();
            tsd.mod10ok = mod10 == '1';
            // Expiry is not stored on the result; it is used only to build the masked tracks.
            string exDate = ss.ReadString(4);

            string serviceCode = ss.ReadString(3);
            tsd.serviceCode = serviceCode;
            
            char lang1 = ss.ReadChar();

            int nameLen;
            string nameOnCard;
            // A manual entry carries no name field, so no length prefix is read for it.
            if (manualEntry)
            {
                nameLen = 0;
                nameOnCard = string.Empty;
            }
            else
            {
                nameLen = int.Parse(ss.ReadString(2));
                nameOnCard = ss.ReadString(nameLen);
            }
            tsd.nameOnCard = nameOnCard;

            char cryptflag = ss.ReadChar();

            // Only an event type still Unknown is changed, so a type the caller already set is
            // kept.
            if (evtFields.EventType == OldMsrEventType.Unknown)
            {
                evtFields.EventType = OldMsrEventType.Authorize;
            }
            
            if (cryptflag == '0')
            {
                // cryptflag == 0, clear text track data
                tsd.cryptflag = false;

                // Each clear track has a two-digit length prefix. A zero length leaves that track
                // null on both the result and the event fields.
                int n1a = int.Parse(ss.ReadString(2));

                SecretString track1 = null;
                if (n1a > 0)
                {
                    track1 = ss.ReadSecretString(n1a);
                    tsd.clearTrack1 = track1;
                    evtFields.Track1 = track1;
                }
                
                int n2 = int.Parse(ss.ReadString(2));
                SecretString track2 = null;
                if (n2 > 0)
                {
                    track2 = ss.ReadSecretString(n2);
                    tsd.clearTrack2 = track2;
                    evtFields.Track2 = track2;
                }

                // The second language character comes after the tracks and is placed ahead of the
                // first one in languageCode.
                char lang2 = ss.ReadChar();
                tsd.languageCode = new String(new char[] { lang2, lang1 });

                tsd.Success = true;
            }
            else if (cryptflag == '1')
            {
                // cryptflag == 1, encrypted

                tsd.cryptflag = true;

                // The mask is built before the crypt type is checked. It is empty when the PAN is
                // 10 digits or shorter.
                string mask = new string('0', n1); // for masking card number

                char cryptType = ss.ReadChar();

                #region decrypt, track (cryptType == 'B')
                if (cryptType == 'B')
                {
                    // encrypted track data
                    string ksn_id = ss.ReadString(20);

                    // The key serial number is a 20-character id followed by a 4-character
                    // counter; the two are joined into evtFields.Ksn below.
                    string ctr = ss.ReadString(4);

                    int encLen = int.Parse(ss.ReadString(2));
                    // Three length-prefixed blocks follow. The first is the encrypted track, kept
                    // on iccarddata and passed out as Track2Encrypted. The second goes to aespan
                    // and the third to lscarddata.
                    string encData = tsd.iccarddata = ss.ReadString(encLen);
                    
                    int encLen2 = int.Parse(ss.ReadString(2));
                    string ksn2 = ss.ReadString(encLen2);
                    
                    int encLen3 = int.Parse(ss.ReadString(2));
                    string encData3 = ss.ReadString(encLen3);
                    tsd.lscarddata = encData3;
                    
                    char lang2 = ss.ReadChar();
                    tsd.languageCode = new String(new char[] { lang2, lang1 });
                    tsd.aespan = ksn2;

                    tsd.maskedpan = first6 + mask + last4;

                    evtFields.Ksn = ksn_id + ctr;
                    string cipher = encData;
                    
                    if (nameLen > 0)
                    {
                        // A masked track 1 is built only when a name was read. Its layout is 'B',
                        // the masked PAN, ^name^, expiry, then service code.
                        evtFields.Track1Masked = string.Format("B{0}{1}{2}^{3}^{4}{5}",
                            first6, mask, last4, nameOnCard, exDate, serviceCode);
                    }

                    // The masked track 2 is the masked PAN, '=', expiry and service code.
                    evtFields.Track2Masked = tsd.maskedpan + "=" + exDate + serviceCode;
                    evtFields.Track2Encrypted = cipher;

                    evtFields.MsrType = "ingenico";
                    evtFields.EncryptionMode = "onguard";
                    evtFields.Encrypted = true;

                    tsd.Success = true;
                }
                #endregion
                else
                {
                    // Early returns leave Success false and leave the remaining event fields
                    // untouched.
                    tsd.errorMessage = "Unsupported cryptType " + cryptType;

                    return tsd;
                }
            }
            else
            {
                tsd.errorMessage = "Unsupported cryptflag " + cryptflag;

                return tsd;
            }

            return tsd;
        }

        /// <summary>
        /// Same parsing as the obsolete overload, but filling MsrEventFields. Here the key serial
        /// number goes to TrackKsn, and the encrypted block is not copied to tsd.iccarddata.
        /// </summary>
        public static TeliumSredData ParseTeliumSredData(StringScanner ss, MsrEventFields evtFields, bool manualEntry)
        {
            TeliumSredData tsd = new TeliumSredData();
            tsd.manual = manualEntry;

            string first6 = ss.ReadString(6);
            string last4 = ss.ReadString(4);
            int pan_len = int.Parse(ss.ReadString(2));

            tsd.first6 = first6;
            tsd.last4 = last4;
            
            // Same masking arithmetic as above: n1 hidden digits, with first6 and last4 trimmed
            // when the PAN is shorter than 10.
            int n1 = pan_len - 10;
            if (n1 < 0)
            {
                n1 = 0;
                if (pan_len < 6)
                {
                    first6 = first6.Substring(0, pan_len);
                    last4 = "";
                }
                else
                {
                    int n = pan_len - 6;
                    last4 = last4.Substring(4 - n);
                }
            }

            char mod10 = ss.ReadChar();
            tsd.mod10ok = mod10 == '1';
            string exDate = ss.ReadString(4);

            string serviceCode = ss.ReadString(3);
            tsd.serviceCode = serviceCode;
            
            char lang1 = ss.ReadChar();

            int nameLen;
            string nameOnCard;
            if (manualEntry)
            {
                nameLen = 0;
                nameOnCard = string.Empty;
            }
            else
            {
                nameLen = int.Parse(ss.ReadString(2));
                nameOnCard = ss.ReadString(nameLen);
            }
            tsd.nameOnCard = nameOnCard;

            char cryptflag = ss.ReadChar();

            // Same default-to-Authorize rule, using the MsrEventType enum.
            if (evtFields.EventType == MsrEventType.Unknown)
            {
                evtFields.EventType = MsrEventType.Authorize;
            }
            
            if (cryptflag == '0')
            {
                // cryptflag == 0, clear text track data
                tsd.cryptflag = false;

                // Clear tracks: two-digit length, then that many characters, kept as SecretString
                // on both the result and the event fields.
                int n1a = int.Parse(ss.ReadString(2));

                SecretString track1 = null;
                if (n1a > 0)
                {
                    track1 = ss.ReadSecretString(n1a);
                    tsd.clearTrack1 = track1;
                    evtFields.Track1 = track1;
                }
                
                int n2 = int.Parse(ss.ReadString(2));
                SecretString track2 = null;
                if (n2 > 0)
                {
                    track2 = ss.ReadSecretString(n2);
                    tsd.clearTrack2 = track2;
                    evtFields.Track2 = track2;
                }

                char lang2 = ss.ReadChar();
                tsd.languageCode = new String(new char[] { lang2, lang1 });

                tsd.Success = true;
            }
            else if (cryptflag == '1')
            {
                // cryptflag == 1, encrypted

                tsd.cryptflag = true;

                string mask = new string('0', n1); // for masking card number

                char cryptType = ss.ReadChar();

                #region decrypt, track (cryptType == 'B')
                if (cryptType == 'B')
                {
                    // encrypted track data
                    string ksn_id = ss.ReadString(20);

                    string ctr = ss.ReadString(4);

                    int encLen = int.Parse(ss.ReadString(2));
                    // The encrypted block is passed out only as Track2Encrypted and is not stored
                    // on the result.
                    string encData = ss.ReadString(encLen);
                    
                    int encLen2 = int.Parse(ss.ReadString(2));
                    string ksn2 = ss.ReadString(encLen2);
                    
                    int encLen3 = int.Parse(ss.ReadString(2));
                    string encData3 = ss.ReadString(encLen3);
                    tsd.lscarddata = encData3;
                    
                    char lang2 = ss.ReadChar();
                    tsd.languageCode = new String(new char[] { lang2, lang1 });
                    tsd.aespan = ksn2;

                    tsd.maskedpan = first6 + mask + last4;

                    // Id plus counter goes to TrackKsn in this overload rather than Ksn.
                    evtFields.TrackKsn = ksn_id + ctr;
                    string cipher = encData;
                    
                    if (nameLen > 0)
                    {
                        evtFields.Track1Masked = string.Format("B{0}{1}{2}^{3}^{4}{5}",
                            first6, mask, last4, nameOnCard, exDate, serviceCode);
                    }

                    // Masked track 2 is built the same way as in the other overload.
                    evtFields.Track2Masked = tsd.maskedpan + "=" + exDate + serviceCode;
                    evtFields.Track2Encrypted = cipher;

                    evtFields.MsrType = "ingenico";
                    evtFields.EncryptionMode = "onguard";
                    evtFields.Encrypted = true;

                    tsd.Success = true;
                }
                #endregion
                else
                {
                    tsd.errorMessage = "Unsupported cryptType " + cryptType;

                    return tsd;
                }
            }
            else
            {
                tsd.errorMessage = "Unsupported cryptflag " + cryptflag;

                return tsd;
            }

            return tsd;
        }
    }
}
