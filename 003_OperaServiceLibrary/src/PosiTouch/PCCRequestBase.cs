using WelsaLor;
using WelsaLor.Utilities;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// These are the common base of all RPX requests
    /// </summary>
    public abstract class PCCRequestBase : IPosRequest
    {
        protected PCCMessage m;
        public const int CmdTypeIdx = 0;         // Required: &UM4 SALE
        public const int MediaTypeIdx = 1;       // Required:
        public const int EntryModeIdx = 2;       // Required:
        public const int PostAuthFlagIdx = 3;    // Required
        public const int PrivateLabelFlagIdx = 4;// Required:
        public const int Track2Idx = 5;          // Required: or token
        public const int ExpDateIdx = 6;         // Required:
        public const int TransAmountIdx = 7;     // Required:
        public const int AuthNumIdx = 8;         // Required for CNP
        public const int RefNumIdx = 9;          // SPS reference number
        public const int TokenIdx = 10;          // Required for token only reversals
        public const int TermOpIdx = 11;         // TTTTOOO
        public const int TransDateIdx = 12;
        public const int TransTimeIdx = 13;
        public const int CountIdx = 14;
        public const int TipAmountIdx = 15;
        public const int InvoiceNumberIdx = 16;
        public const int TransSubtypeIdx = 17;
        public const int TotalCheckAmountIdx = 18;
        public const int TotalTaxAmountIdx = 19;
        public const int CVVorPINBlock = 20;


        public abstract PosMessageType MessageType { get; }

        public string[] Fields
        {
            get { return this.m.Fields; }
        }

        public string ReferenceNumber
        {
            get { return this.m.Fields[RefNumIdx]; }
        }
        public string TokenNumber
        {
            get { return this.m.Fields[TokenIdx]; }
        }
        public string MessageTypeName
        {
            get { return this.m.Fields[CmdTypeIdx]; }
        }
        private PositouchTransType? _transType;
        /// <summary>
        /// The command must start with "&amp;UM" followed by digits. The parsed type is cached;
        /// when parsing fails, Value throws.
        /// </summary>
        public PositouchTransType TransType
        {
            get
            {
                Int32 transtype;
                if (!this._transType.HasValue && Int32.TryParse(this.m.Fields[CmdTypeIdx].Substring(3), out transtype)) // trim off the &UM
                {
                    this._transType = (PositouchTransType)transtype;
                }
                return this._transType.Value;
            }
        }

        public int TransSubtype
        {
            get
            {
                int tts;
                if (!Int32.TryParse(this.Fields[TransSubtypeIdx], out tts))
                {
                    return 0;
                }
                return tts;
            }
        }
        public bool AllowPartial
        {
            get
            {
                return (this.TransSubtype & 1) != 0;
            }
        }

        /// <summary>
        /// Bit 0x20 of the subtype switches replies to the form that echoes the reference number.
        /// </summary>
        public bool MultiThreadMode
        {
            get
            {
                return (this.TransSubtype & 0x20) != 0;
            }
        }
        public PCCRequestBase(IMessage rawmsg)
        {
            this.m = (PCCMessage)rawmsg;
        }


        /// <summary>
        /// The terminal/operator field must be at least 8 characters long: the first 4 are the
        /// terminal, the next 4 the employee. Shorter text throws.
        /// </summary>
        public int TerminalNumber
        {
            get
            {
                return Convert.ToInt32(this.m.Fields[TermOpIdx].Substring(0, 4));
            }
        }
        public int EmployeeNumber
        {
            get
            {
                return Convert.ToInt32(this.m.Fields[TermOpIdx].Substring(4, 4));
            }
        }
        public decimal Amount
        {
            get
            {
                return Convert.ToDecimal(this.m.Fields[TransAmountIdx]);
            }
        }

        /// <summary>
        /// "*" and empty mean no tip. Any other text must parse, using the current culture, or it
        /// throws.
        /// </summary>
        public decimal TipAmount {
            get {
                string tipstr = this.m.Fields[TipAmountIdx];
                if (tipstr.Length == 0 || tipstr == "*")
                    return 0.0M;
                else
                    return Decimal.Parse(tipstr);
            }
        }

        public decimal TotalAmount
        {
            get
            {
                return this.Amount + this.TipAmount;
            }
        }

        #region RPX.IChargeRequest Members
        public PCCMessage RawMessage
        {
            get { return this.m; }
        }
        #endregion

        #region IPosRequest Members

        IMessage IPosRequest.RawMessage
        {
            get { return this.m; }
        }


        string IPosRequest.StoreNumber
        {
            get { return this.TerminalNumber.ToString(); }
        }

        public virtual void PurgeSensitiveData()
        {
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual int GetCacheHashCode()
        {
            return this.GetHashCode();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual bool CacheEquals(IPosRequest other)
        {
            return other == this;
        }

        /// <summary>
        /// Converts the terminal message into a payment service request; the charge amount includes
        /// the tip.
        /// </summary>
        public virtual PosiTouchPOSRequest CreateFCCRequest()
        {
            PosiTouchPOSRequest fccrequest = new PosiTouchPOSRequest();
            fccrequest.request = new POSRequest();
            fccrequest.request.AllowPartial = this.AllowPartial ? "Y" : "N";
            fccrequest.request.ChargeAmount = this.TotalAmount;
            fccrequest.PosiTouchRequestID = this.ReferenceNumber;
            fccrequest.PosiTouchToken = this.TokenNumber;
            fccrequest.request.KeepOriginalAuth = true;
            // Follow-up actions refer back to the original by reference number; new ones use the
            // token when there is one.
            if ((this.TransType == PositouchTransType.Gratuity) || (this.TransType == PositouchTransType.Void) || (this.TransType == PositouchTransType.VoidCredit) || (this.TransType == PositouchTransType.TipAdjust))
                fccrequest.PosiTouchOriginalRequestID = this.ReferenceNumber;
            else
                fccrequest.PosiTouchOriginalRequestID = string.IsNullOrEmpty(this.TokenNumber) ? this.ReferenceNumber : this.TokenNumber;
            fccrequest.PosiTouchRequestType = this.TransType;
            if (!string.IsNullOrEmpty(this.m.Fields[Track2Idx]))
            {
                if (this.m.Fields[Track2Idx].Contains('='))
                {
                    fccrequest.request.CardNumber = Utilities.ExtractCardNumber(this.m.Fields[Track2Idx]);
                    fccrequest.request.ExpiryDate = Utilities.ExtractExpirationExpMMYY(this.m.Fields[Track2Idx]);
                }
            }
            else if (!string.IsNullOrEmpty(this.m.Fields[ExpDateIdx]))
            {
                fccrequest.request.ExpiryDate = this.m.Fields[ExpDateIdx];
            }
            if (!string.IsNullOrEmpty(this.m.Fields[CVVorPINBlock]))
            {
                if (this.m.Fields[MediaTypeIdx]=="5")
                {
                    fccrequest.request.pinBlock = this.m.Fields[CVVorPINBlock];
                }
                else
                {
                    fccrequest.request.CvNumber = this.m.Fields[CVVorPINBlock];
                }
            }
            fccrequest.request.RequestType = Utilities.ConvertPosiTouchRequestType(this.TransType, this.m.Fields[PostAuthFlagIdx]);
            fccrequest.request.TipAmount = TipAmount;
            fccrequest.request.InvoiceNumber = this.m.Fields[InvoiceNumberIdx];
            PosiTouchStoreIDConfig posistore = PosiTouchStoreIDConfigMap.GetPosiTouchConfig(this.m.Fields[PrivateLabelFlagIdx]);
            if (posistore != null)
            {
                fccrequest.request.TerminalId = posistore.TerminalID;
                fccrequest.request.StoreId = posistore.StoreID;
            }
            Assembly assem = Assembly.GetExecutingAssembly();
            fccrequest.request.ClientEnvironment = "PosiTouch " + assem.GetName().Version.ToString();
            if (!String.Equals(ConfigurationManagerEx.GetStringSetting("operationMode", "standalone"), "standalone"))
            {
                fccrequest.request.WorkstationId = this.m.Fields[TermOpIdx].Substring(0, 4);
            }
            fccrequest.request.RegisterNumber = this.m.Fields[TermOpIdx].Substring(0, 4);
            fccrequest.request.MerchantReferenceCode = this.m.Fields[TransDateIdx] + "-" + this.m.Fields[TransTimeIdx];
            // Checks the cached field, so this is true only once TransType has been read, which
            // happens earlier in this method.
            if (this._transType == PositouchTransType.PostAuth)
            {
                fccrequest.request.VerbalAuthCode = this.m.Fields[AuthNumIdx];
            }
            // A matching client config overrides the workstation id set from the operation mode.
            var client = PositouchClientConfigMap.GetPosiTouchClientConfig(this.m.Fields[TermOpIdx].Substring(0, 4));
            if(client != null)
            {
                if(!String.IsNullOrEmpty(client.ClientName))
                {
                    fccrequest.request.WorkstationId = client.ClientName;
                }
                int lanediv;
                if ((!String.IsNullOrEmpty(client.LaneID)) && Int32.TryParse(client.LaneID, out lanediv))
                {
                    ((POSMessageBase)fccrequest.request).LaneId = lanediv;
                }
            }
            fccrequest.request.ReceiptFormat = ReceiptDataFormat.None;
            return fccrequest;
        }
        /// <summary>
        /// A tip adjust needs a second request, sent as a gratuity debit.
        /// </summary>
        public virtual PosiTouchPOSRequest GetFollowupRequest()
        {
            if (this.TransType == PositouchTransType.TipAdjust)
            {
                PosiTouchPOSRequest fc = this.CreateFCCRequest();
                fc.PosiTouchRequestType = PositouchTransType.Gratuity;
                fc.request.RequestType = POSRequestType.Debit;
                return fc;
            }
            return null;
        }
        #endregion
    }
}
