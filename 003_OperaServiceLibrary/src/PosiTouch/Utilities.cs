/*
 * Converts PosiTouch transaction types to internal POS request types, decides which stored request
 * rows may supply the request ID for a follow-up message, masks card numbers and magnetic stripe
 * data, chooses the PosiTouch media type, and builds the receipt strings for chip transactions.
 * Every member is static, and the only shared state is the read-only list of types that need a
 * request ID. PosiTouchFCCMessage uses two of them in sequence: GetFollowupRequestTypes says where
 * to look for an earlier request ID, then DoesPosiTouchMessageNeedRequestID decides whether the
 * transaction must be rejected because none was found.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

using WelsaLor;
using WelsaLor.Utilities;
using WelsaLor.ResourceStrings;

namespace OperaServiceLibrary.PosiTouch
{
    public class Utilities
    {
        /// <summary>
        /// Leading characters left readable by both sanitizers.
        /// </summary>
        private const int SanitizedStartLength = 6;

        /// <summary>
        /// Trailing card digits left readable; SanitizeTrackData adds 5 to this so the '=' and the
        /// four characters after it also stay readable.
        /// </summary>
        private const int SanitizedEndLength = 4;

        /// <summary>
        /// Used between lines in the receipt strings, with '~' below standing in for a space.
        /// </summary>
        private const char lineFeed = '|';

        private const char space = '~';

        /// <summary>
        /// Wrapped read-only so the shared static list cannot be changed through this field;
        /// DoesPosiTouchMessageNeedRequestID scans it in full.
        /// </summary>
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<PositouchTransType>
            typesThatNeedRequestIDs = new System.Collections.ObjectModel.ReadOnlyCollection<PositouchTransType>(
                new PositouchTransType[] {
                    PositouchTransType.Gratuity,
                    PositouchTransType.Void,
                    PositouchTransType.VoidCredit,
                    PositouchTransType.TipAdjust,
                    PositouchTransType.PostAuth});

        /// <summary>
        /// VoidCredit and TipAdjust both become Void, and Gratuity becomes Sale. For PostAuth only
        /// a flag of exactly "1" gives Sale; any other value, null included, gives Authorize. Any
        /// type not listed throws PosiTouchException.
        /// </summary>
        public static POSRequestType ConvertPosiTouchRequestType(PositouchTransType type, string postAuthFlag)
        {
            switch (type)
            {
                case PositouchTransType.Authorize:
                    return POSRequestType.Authorize;
                case PositouchTransType.Credit:
                    return POSRequestType.Credit;
                case PositouchTransType.Void:
                case PositouchTransType.VoidCredit:
                case PositouchTransType.TipAdjust:
                    return POSRequestType.Void;
                case PositouchTransType.DebitRequest:
                    return POSRequestType.Debit;
                case PositouchTransType.Gratuity:
                    return POSRequestType.Sale;
                case PositouchTransType.PostAuth:
                    return postAuthFlag == "1" ? POSRequestType.Sale : POSRequestType.Authorize;

                default:
                    throw new PosiTouchException("Unsupported message type");
            }
        }


        /// <summary>
        /// Lists, in search order, the stored request types whose row may hold the request ID for a
        /// new message of the given type; PosiTouchFCCMessage tries them in turn and keeps the
        /// first non-empty requestId. Example: a Void checks DebitRequest, then Gratuity, then
        /// Authorize, then Credit. A type not handled below, such as DebitRequest, gives an empty
        /// array, so no lookup happens and the request keeps any RequestId it already had.
        /// </summary>
        public static PositouchTransType[] GetFollowupRequestTypes(PositouchTransType type)
        {
            List<PositouchTransType> transTypes = new List<PositouchTransType>();

            if (type == PositouchTransType.Authorize)
            {
                transTypes.Add(PositouchTransType.Authorize);
            }
            else if (type == PositouchTransType.Gratuity)
            {
                transTypes.Add(PositouchTransType.Authorize);
            }
            else if (type == PositouchTransType.Void)
            {
                transTypes.Add(PositouchTransType.DebitRequest);
                transTypes.Add(PositouchTransType.Gratuity);
                transTypes.Add(PositouchTransType.Authorize);
                transTypes.Add(PositouchTransType.Credit);
            }
            else if (type == PositouchTransType.Credit)
            {
                transTypes.Add(PositouchTransType.Gratuity);
                transTypes.Add(PositouchTransType.Credit);
                transTypes.Add(PositouchTransType.Authorize);
            }
            else if (type == PositouchTransType.VoidCredit)
            {
                transTypes.Add(PositouchTransType.Credit);
            }
            else if (type == PositouchTransType.TipAdjust)
            {
                transTypes.Add(PositouchTransType.Gratuity);
            }
            else if(type == PositouchTransType.PostAuth)
            {
                transTypes.Add(PositouchTransType.Authorize);
            }

            return transTypes.ToArray();
        }

        public static string SanitizeCardNumber(string s)
        {
            return SanitizeCardNumber(s, '0');
        }

        /// <summary>
        /// Replaces all but the first 6 and last 4 characters with xout.
        /// </summary>
        public static string SanitizeCardNumber(string s, char xout)
        {
            // Null and strings of 10 characters or fewer come back unchanged, since the kept 6 and
            // 4 would leave nothing to hide; at 11 characters exactly one is replaced. Example:
            // "1234567890123456" becomes "1234560000003456" with the default '0'.
            if (s == null || s.Length < SanitizedStartLength + SanitizedEndLength + 1) return s;

            char[] retVal = new char[s.Length];

            int i = 0;
            for (; i < SanitizedStartLength; i++)
            {
                retVal[i] = s[i];
            }
            for (i = SanitizedStartLength; i < s.Length - SanitizedEndLength; i++)
            {
                retVal[i] = xout;
            }

            for (i = s.Length - SanitizedEndLength; i < s.Length; i++)
            {
                retVal[i] = s[i];
            }

            return new string(retVal);
        }

        /// <summary>
        /// Scans through a string representing all of the track data from a magnetic stripe.  All numeric 
        /// data past the 6th digit is replaced with zeros.
        /// </summary>
        public static string SanitizeTrackData(string s)
        {
            // Null and empty input are returned as they are.
            if (String.IsNullOrEmpty(s)) return s;
            char[] retVal = new char[s.Length];
            
            // We skip ahead 6 digits unconditionally.  This makes sure that the 6 digit is not overwritten
            // until after the first = sign is passed.
            int leftShift = SanitizedStartLength;

            if (s[0] == ';')
            {
                // This is track 2 data.  We can pass up to 7 plain characters.
                leftShift++;
            }

            // Trace for ";1234567890123456=2512": indexes 0 to 6 (";123456") are copied and digits
            // from index 7 become '0'. At index 12 the '=' five places ahead is seen, so after
            // zeroing index 12 the next nine characters, "3456=2512", are copied before zeroing
            // resumes. Non-digits in masked stretches are always kept.
            for(int i = 0; i < s.Length; i++) 
            {
                if (leftShift > 0)
                {
                    retVal[i] = s[i];
                    leftShift--;
                }
                else
                {
                    if (Char.IsDigit(s[i]))
                    {
                        retVal[i] = '0';
                    }
                    else
                    {
                        retVal[i] = s[i];
                    }

                    // Detect the presense of an expiration date by looking for an = separator.  
                    // Expiration dates only appear here, so its impossible to spoof this check 
                    // by giving us a PAN with an expiration.
                    if (i < s.Length - 5 && s[i + 5] == '=')
                    {
                        // 4 trailing card digits, plus the '=', plus 4 characters after it.
                        leftShift = SanitizedEndLength + 5;
                    }
               }
            }
            
            return new string(retVal);
        }

        /// <summary>
        /// Checked in order: a response CardType of "debit" gives "9", else a Debit request gives
        /// "98", else the masked card number's prefix decides. So a Debit request whose response
        /// says "debit" gets "9", not "98".
        /// </summary>
        public static string GetMediaType(POSResponse responce, POSRequest request)
        {
            if (responce.CardType == "debit") return "9";

            if (request.RequestType == POSRequestType.Debit) return "98";

            return GetMediaType(responce.MaskedCardNumber);
        }

        public static string GetMediaType(string cardNumber)
        {
            // Null when no bin map is available or no prefix matches, through the ?. chain.
            IBinMap binMap = BinMapManager.GetBinMap();

            return binMap?.LookupPrefix(cardNumber)?.PosiTouchValue;
        }
        /// <summary>
        /// Taken from "Positouch R6.13 Concord ePay Integration Guide Revision 1 October 2015" 7.2.8
        /// Under some cases the POS can use this formatting to print a receipt.
        /// </summary>
        public static String GenerateApprovedEMVReciept(POSResponse response)
        {
            // Each field is written as label, '~', value, with '|' between fields and none after
            // the last; a null value appends nothing and leaves the label ending in '~'.
            StringBuilder retVal = new StringBuilder(">");

            retVal.Append("APP");
            retVal.Append(space);
            retVal.Append("LABEL:");
            retVal.Append(space);
            retVal.Append(response.Tag50);
            retVal.Append(lineFeed);

            retVal.Append("Mode:");
            retVal.Append(space);
            retVal.Append("Issuer");
            retVal.Append(lineFeed);

            retVal.Append("AID:");
            retVal.Append(space);
            retVal.Append(response.emvAID);
            retVal.Append(lineFeed);

            retVal.Append("TVR:");
            retVal.Append(space);
            retVal.Append(response.emvTVR);
            retVal.Append(lineFeed);

            retVal.Append("TSI:");
            retVal.Append(space);
            retVal.Append(response.emvTSI);
            retVal.Append(lineFeed);

            retVal.Append("IAD:");
            retVal.Append(space);
            retVal.Append(response.emvIAD);
            retVal.Append(lineFeed);

            retVal.Append("ARC:");
            retVal.Append(space);
            retVal.Append(response.emvARC);

            return retVal.ToString();
        }

        /// <summary>
        /// Generates a message that conforms to the PosiTouch chip decline spec version 6.13
        /// </summary>
        /// <remarks>
        /// Intended to send back to PosiTouch when a declined is handled internally to fig. This method does not handle 
        /// who is responsible for any decline, but makes no arguments about this. In many cases this will be service provider 
        /// responsible a decline but this is not implied.
        /// </remarks>
        public static string GenerateChipDeclineMessage(POSResponse response)
        {
            // Same layout as the approved receipt, but it opens with "Chip Decline" and adds the
            // raw EMV tag values and three TAC fields; the field order is fixed by the sequence of
            // Append calls.
            StringBuilder retVal = new StringBuilder(">");

            retVal.Append("Chip Decline");

            retVal.Append(lineFeed);

            retVal.Append("APP LABEL:");
            retVal.Append(space);
            retVal.Append(response.Tag50);

            retVal.Append(lineFeed);
            retVal.Append("Mode:");
            retVal.Append(space);
            retVal.Append("Issuer");

            retVal.Append(lineFeed);
            retVal.Append("AID:");
            retVal.Append(space);
            retVal.Append(response.emvAID);

            retVal.Append(lineFeed);
            retVal.Append("TVR:");
            retVal.Append(space);
            retVal.Append(response.emvTVR);

            retVal.Append(lineFeed);
            retVal.Append("TSI:");
            retVal.Append(space);
            retVal.Append(response.emvTSI);

            retVal.Append(lineFeed);
            retVal.Append("IAD:");
            retVal.Append(space);
            retVal.Append(response.emvIAD);

            retVal.Append(lineFeed);
            retVal.Append("ARC:");
            retVal.Append(space);
            retVal.Append(response.emvARC);

            retVal.Append(lineFeed);
            retVal.Append("tag 82:");
            retVal.Append(space);
            retVal.Append(response.Tag82);

            retVal.Append(lineFeed);
            retVal.Append("tag 9A:");
            retVal.Append(space);
            retVal.Append(response.Tag9A);

            retVal.Append(lineFeed);
            retVal.Append("tag 9C:");
            retVal.Append(space);
            retVal.Append(response.Tag9C);

            retVal.Append(lineFeed);
            retVal.Append("tag 5F2A:");
            retVal.Append(space);
            retVal.Append(response.Tag5F2A);

            retVal.Append(lineFeed);
            retVal.Append("tag 5F34:");
            retVal.Append(space);
            retVal.Append(response.Tag5F34);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F02:");
            retVal.Append(space);
            retVal.Append(response.Tag9F02);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F03:");
            retVal.Append(space);
            retVal.Append(response.Tag9F03);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F07:");
            retVal.Append(space);
            retVal.Append(response.Tag9F07);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F0D:");
            retVal.Append(space);
            retVal.Append(response.Tag9F0D);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F0E:");
            retVal.Append(space);
            retVal.Append(response.Tag9F0E);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F0F:");
            retVal.Append(space);
            retVal.Append(response.Tag9F0F);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F12:");
            retVal.Append(space);
            retVal.Append(response.Tag9F12);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F1A:");
            retVal.Append(space);
            retVal.Append(response.Tag9F1A);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F26:");
            retVal.Append(space);
            retVal.Append(response.Tag9F26);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F27:");
            retVal.Append(space);
            retVal.Append(response.Tag9F27);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F34:");
            retVal.Append(space);
            retVal.Append(response.Tag9F34);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F36:");
            retVal.Append(space);
            retVal.Append(response.Tag9F36);

            retVal.Append(lineFeed);
            retVal.Append("tag 9F37:");
            retVal.Append(space);
            retVal.Append(response.Tag9F37);

            retVal.Append(lineFeed);
            retVal.Append("TAC Default:");
            retVal.Append(space);
            retVal.Append(response.TagDF03);

            retVal.Append(lineFeed);
            retVal.Append("TAC Denial:");
            retVal.Append(space);
            retVal.Append(response.TagDF04);

            retVal.Append(lineFeed);
            retVal.Append("TAC Online:");
            retVal.Append(space);
            retVal.Append(response.TagDF05);

            return retVal.ToString();
        }

        /// <summary>
        /// Determines if we must hunt for the correct FCC request ID for this message
        /// </summary>
        public static bool DoesPosiTouchMessageNeedRequestID(PosiTouchPOSRequest request)
        {
            //request id come back for terminalfallbackdispatcher requests, so check for that first
            if (!string.IsNullOrEmpty(request.request.RequestId)) return false;

            PosiTouchPOSRequest ptRequest = request;
            if (ptRequest == null) return true;

            // True only when no RequestId is set and the type is one of the five in
            // typesThatNeedRequestIDs. PosiTouchFCCMessage calls this after its lookup, so true
            // there means the search found nothing, and the transaction is rejected with
            // POSiTouchIDNotFound.
            foreach (PositouchTransType type in typesThatNeedRequestIDs)
            {
                if (type == ptRequest.PosiTouchRequestType)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the text before the first '=', dropping a leading ';'. Example:
        /// ";1234567890123456=2512" gives "1234567890123456". No '=' gives null, and an '='
        /// directly after the start gives an empty string.
        /// </summary>
        public static string ExtractCardNumber(string trackdata)
        {
            if (string.IsNullOrEmpty(trackdata)) return null;

            int end = trackdata.IndexOf('=');
            if (end < 0) return null;

            int start = 0;
            if (trackdata[0] == ';')
            {
                start = 1;
            }

            return trackdata.Substring(start, end - start);
        }

        /// <summary>
        /// Takes the four characters after the first '=' and swaps their two pairs, moving the
        /// first pair, held in mm, to the end. Example: "=2512" gives mm "25" and returns "1225".
        /// </summary>
        public static string ExtractExpirationExpMMYY(string track2)
        {
            if (string.IsNullOrEmpty(track2)) return null;

            int start = track2.IndexOf('=');
            if (start < 0) return null;
            
            start++;

            // Fewer than four characters after the '=' gives null instead of letting Substring
            // throw.
            if (start + 4 > track2.Length) return null;

            string mm = track2.Substring(start, 2);
            return track2.Substring(start + 2, 2) + mm;
        }
    }
}
