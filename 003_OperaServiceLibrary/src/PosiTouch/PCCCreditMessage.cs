/*
 * Wraps a parsed PosiTouch credit message and reads the entry mode, card data, expiry and
 * transaction time from its fields by index. On construction it attaches a masked clone of the
 * message whenever the card field holds data. It builds the outgoing request's merchant reference
 * code from the same fields.
 */
using PellaRen.Common;

namespace OperaServiceLibrary.PosiTouch
{
    public class PCCCreditMessage : PCCRequestBase
    {
        int entryMode = 0;
        /// <summary>
        /// Indexed by entryMode, so only parsed values 0 to 2 have a name; any other value throws
        /// when EntryModeName is read.
        /// </summary>
        public static readonly string[] EntryModeNames = new string[] { "manual", "swiped", "rfid" };
        public string EntryModeName { get { return EntryModeNames[entryMode]; } }
        public PCCCreditMessage(IMessage rawmsg) : base(rawmsg)
        {
            entryMode = int.Parse(m.Fields[EntryModeIdx]);
            // The clone is masked while m keeps the raw fields, so later reads of Track2 or
            // AccountNumber still see unmasked data.
            PCCMessage sanitizedVersion = m.Clone();

            // A "*" in the card field leaves no sanitized version attached. Manual entry (0)
            // carries a keyed account number and gets card-number masking; swiped or RFID entry
            // gets track-data masking.
            if (sanitizedVersion.Fields[Track2Idx] != "*")
            {
                if (entryMode == 0)
                    sanitizedVersion.Fields[Track2Idx] = Utilities.SanitizeCardNumber(sanitizedVersion.Fields[Track2Idx]);
                else
                    sanitizedVersion.Fields[Track2Idx] = Utilities.SanitizeTrackData(sanitizedVersion.Fields[Track2Idx]);
                sanitizedVersion.IsSanitized = true;
                m.SanitizedVersion = sanitizedVersion;
            }
        }
        
        /// <summary>
        /// Track2 and AccountNumber share one field, and the entry mode decides which of them
        /// returns it; the other returns null.
        /// </summary>
        public string Track2 { get { if (entryMode == 0) return null; else return m.Fields[Track2Idx]; } }
        public string AccountNumber { get { if (entryMode == 0) return m.Fields[Track2Idx]; else return null; } }
        public override PosMessageType MessageType
        {
            get
            {
                if (TransType == PositouchTransType.Authorize)
                    return PosMessageType.CreditAuth;
                if (TransType == PositouchTransType.Gratuity)
                    return PosMessageType.BatchTransfer;
                return PosMessageType.Unknown;
            }
        }

        /// <summary>
        /// Expects the field as MMYY, so "0927" gives month "09" and year "27"; an empty field
        /// gives null for both.
        /// </summary>
        public string ExpirationMonth {
            get
            {
                string d = Fields[ExpDateIdx];
                if (d.Length == 0)
                    return null;
                else
                    return d.Substring(0, 2);// d => MMYY
            }
        }
        public string ExpirationYear
        {
            get
            {
                string d = Fields[ExpDateIdx];
                if (d.Length == 0)
                    return null;
                else
                    return d.Substring(2, 2);// d => MMYY
            }
        }

        public string TransDate { get { return m.Fields[TransDateIdx]; } }
        public string TransTime { get { return m.Fields[TransTimeIdx]; } }
        public override PosiTouchPOSRequest CreateFCCRequest()
        {
            PosiTouchPOSRequest request = base.CreateFCCRequest();
            // Built from the unmasked message fields, with the terminal number, time and date
            // joined by hyphens after field 4.
            request.request.MerchantReferenceCode = m.Fields[4] + "-" + TerminalNumber.ToString() + "-" +
                TransTime + "-" + TransDate;
            return request;
        }
    }
}
