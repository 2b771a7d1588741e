/*
 * Holds the result of parsing one card read: partial and masked PAN fields, service and language
 * codes, encrypted blocks, and optional clear tracks 1 and 2 as SecretString.
 * TeliumUtil.ParseTeliumSredData or FromCleartext fill the public fields. GetClearPan then takes
 * the PAN from clear track 2, but only when the read was not encrypted. Dispose clears and drops
 * both clear tracks, so no clear PAN can be had afterwards.
 */
using System;

using MsrLib;

namespace RbaLib
{
    internal class TeliumSredData : IDisposable
    {
        // public data fields

        public bool Success;
        public bool manual;
        public bool cryptflag;
        public string errorMessage;
        public string serviceCode;
        public string first6;
        public string last4;
        public string maskedpan;
        public string languageCode;
        public string iccarddata;
        public string aespan;
        public string lscarddata;
        public string nameOnCard;
        public bool mod10ok;
        public SecretString clearTrack1;
        public SecretString clearTrack2;

        // public methods

        public SecretString GetClearPan()
        {
            return GetClearPan(false);
        }
        /// <summary>
        /// Order matters: an encrypted read is rejected before track 2 is looked at. With
        /// nullIfUnavailable true, each failure path returns null instead of throwing.
        /// </summary>
        public SecretString GetClearPan(bool nullIfUnavailable)
        {
            if (cryptflag)
            {
                if (nullIfUnavailable)
                {
                    return null;
                }
                throw new Exception("Cannot get clear PAN, MSR output was encrypted");
            }

            if (clearTrack2 != null && clearTrack2.Length > 0)
            {
                return ExtractPanFromTrack2(clearTrack2, nullIfUnavailable);
            }

            if (nullIfUnavailable)
            {
                return null;
            }

            throw new Exception("Cannot get clear PAN, track2 is not present");
        }
        private static SecretString ExtractPanFromTrack2(SecretString track2, bool nullIfUnavailable)
        {
            return MsrPaymentUtil.ExtractPanFromTrack2(track2, nullIfUnavailable);
        }

        // public static methods

        public static TeliumSredData FromCleartext(SecretString track1, SecretString track2)
        {
            TeliumSredData outStr = new TeliumSredData();

            outStr.clearTrack1 = track1;
            outStr.clearTrack2 = track2;
            outStr.cryptflag = false;
            outStr.errorMessage = null;

            // In clear track 2, '=' separates the PAN from expiry and service code, so the index
            // of '=' equals the PAN length.
            int ptr = track2.IndexOf('=');

            // Example: track 2 "1234567890123456=..." gives ptr 16. first6 is then "123456" and
            // last4 is characters 12 to 15, "3456". The masked PAN keeps 6 leading and 4 trailing
            // digits with '0' between them. Once ptr is over 10, both inner checks hold.
            if (ptr > 10) // card number must be at least 11 digits
            {
                if (ptr >= 6)
                {
                    outStr.first6 = track2.Substring(0, 6);
                }
                if (ptr > 4)
                {
                    outStr.last4 = track2.Substring(ptr - 4, 4);
                }

                outStr.maskedpan = track2.Subarray(0, ptr).GetMasked(6, 4, '0');

                // The service code follows the four-digit expiry after '=', at ptr+5 to ptr+7. The
                // guard skips it when track 2 is too short to hold it.
                if (ptr + 5 + 3 <= track2.Length)
                {
                    outStr.serviceCode = track2.Substring(ptr + 5, 3);

                    // Only a track 2 of exactly 37 characters is read for a language code, taken
                    // from its last two characters at positions 35 and 36.
                    if (track2.Length == 37)
                    {
                        // ABA track 2

                        outStr.languageCode = track2.Substring(35, 2);
                    }
                }
            }
            
            return outStr;
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (clearTrack2 != null)
            {
                clearTrack2.Clear();
                clearTrack2 = null;
            }

            if (clearTrack1 != null)
            {
                clearTrack1.Clear();
                clearTrack1 = null;
            }
        }

        #endregion
    }
}
