using WelsaLor;
using System;
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// One text-line message of the terminal protocol, held as space-separated fields. Indexes
    /// below are positions in Fields.
    /// </summary>
    public class PCCMessage : IStreamMessage
    {
        public const int CmdTypeIdx = 0;            // Required: &UM4 SALE
        public const int MediaTypeIdx = 1;          // Required:1 = Credit card
        public const int EntryModeIdx = 2;          // Required:0 = Track, 1 = CNP
        public const int PostAuthFlagIdx = 3;       // Required 0
        public const int PrivateLabelFlagIdx = 4;   // Required: 1 = Yes
        public const int Track2Idx = 5;             // Required: or token
        public const int ExpDateIdx = 6;            // Required:
        public const int TransAmountIdx = 7;        // Required:
        public const int AuthNumIdx = 8;            // Required for CNP or postauth
        public const int RefNumIdx = 9;             // OpenEdge reference number
        public const int TokenIdx = 10;             // Required for token only reversals
        public const int TermOpIdx = 11;            // TTTTOOO
        public const int TransDateIdx = 12;
        public const int TransTimeIdx = 13;
        public const int CountIdx = 14;
        public const int TipAmountIdx = 15;
        public const int InvoiceNumberIdx = 16;
        public const int TransSubtypeIdx = 17;

        private Int64 _traceId;

        [XmlIgnore]
        public Int64 TraceId
        {
            get { return this._traceId; }
            set { this._traceId = value; }
        }

        private static Int32 _seqnum;

        bool _isSanitized;
        public PCCMessage SanitizedVersion
        {
            get { return this._sanitized; }
            set { this._sanitized = value; }
        }
        public bool IsSanitized
        {
            get { return this._isSanitized; }
            set { this._isSanitized = value; }
        }
        private PCCMessage _sanitized;
        private string[] _fields;
        /// <summary>
        /// Shallow copy plus its own copy of the field array, so editing the clone's fields (e.g.
        /// masking the card field) leaves this message untouched.
        /// </summary>
        public PCCMessage Clone()
        {
            return this.Clone(false);
        }
        public PCCMessage Clone(bool sharePerfData)
        {
            PCCMessage retval = (PCCMessage)this.MemberwiseClone();
            if (retval._fields != null)
            {
                retval._fields = (string[])retval._fields.Clone();
            }

            return retval;
        }
        public PCCMessage(string[] fields)
        {
            this._fields = fields;
        }
        public PCCMessage CreateReply(string[] fields)
        {
            return new PCCMessage(fields);
        }

        public bool IsBogus
        {
            get
            {
                return false;
            }
        }

        public string[] Fields
        {
            get { return this._fields; }
            set { this._fields = value; }
        }

        /// <summary>
        /// Encodes a field for the wire: empty or null becomes "*" and spaces become "_", matching
        /// how the reader decodes them. A space in any position, including position 0, is
        /// replaced.
        /// </summary>
        private static string AdjustField(string s)
        {
            if (String.IsNullOrEmpty(s))
                return "*";
            else if (s.IndexOf(' ') >= 0)
                return s.Replace(' ', '_');
            else
                return s;
        }

        private string[] GetAdjustedFields()
        {
            if (this._fields == null)
                return new string[0];

            return Array.ConvertAll(this._fields, AdjustField);
        }

        /// <summary>
        /// Fields joined by single spaces and ended with CR LF, encoded as ASCII; characters
        /// outside ASCII become '?'.
        /// </summary>
        public byte[] GetPacket()
        {
            string s = String.Join(" ", GetAdjustedFields()) + "\r\n";
            return System.Text.Encoding.ASCII.GetBytes(s);
        }

        #region IMessage Members



        public MessageProtocolType ProtocolType
        {
            get { return MessageProtocolType.PCCMessage; }
        }

        int IMessage.ProtocolVariantId
        {
            get { return 0; }
        }

        string IMessage.ProtocolVariantName
        {
            get { return string.Empty; }
        }



        IMessageStream _sourceStream;
        public IMessageStream SourceStream
        {
            get
            {
                return this._sourceStream;
            }
            set
            {
                this._sourceStream = value;
            }
        }

        public bool RetransmitFlag
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public bool IsComplete
        {
            get
            {
                return (this._fields != null) && (this._fields.Length > 0);
            }
        }

        public string Id
        {
            get
            {
                return "PositouchCA";
            }
        }

        public byte AppSeqNumber
        {
            get
            {
                return 0;
            }
        }

        public int TerminalNumber
        {
            get { return 0; }
        }
        public string InterfaceName
        {
            get { return "PCC"; }
        }
        public string RemoteHost
        {
            get { return this._sourceStream.RemoteHost; }
        }

        public void SendReply(IMessage reply)
        {
            this._sourceStream.SendMessage(reply);
        }

        /// <summary>
        /// Never prints raw fields unless this message is marked sanitized; otherwise defers to the
        /// sanitized copy, or prints a fixed placeholder when there is none.
        /// </summary>
        public string GetTraceString()
        {
            if (this.IsSanitized)
                return String.Join(" ", GetAdjustedFields());
            if(this.SanitizedVersion != null)
                return this.SanitizedVersion.GetTraceString();
            return "Unsanitized_Packet_Redacted";
        }

        bool IMessage.DisableCaching
        {
            get { return false; }
        }

        IMessage IMessage.GetRetransmitVersion()
        {
            return this;
        }
        #endregion

        /// <summary>
        /// Like the packet text but without the space-to-underscore step and without CR LF; works
        /// on a copy so Fields stay unchanged.
        /// </summary>
        public string RawMessage
        {
            get
            {
                string[] fields = (this._fields == null) ? null : (this._fields.Clone() as string[]);
                if (fields == null)
                    return string.Empty;
                for (int i = 0; i < fields.Length; i++)
                {
                    if (String.IsNullOrEmpty(fields[i])) fields[i] = "*";
                }
                return String.Join(" ", fields);
            }
        }

    }
}
