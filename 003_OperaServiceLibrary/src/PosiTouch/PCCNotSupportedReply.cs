using WelsaLor;
using System;
using OperaServiceLibrary;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// We don't do anything with it, so we don't really need all this information
    /// </summary>
    public class PCCNotSupportedReply : IPosResponse
    {
        public PCCNotSupportedReply(PCCRequestBase request) : this(request, "NOT SUPPORTED") {}

        PCCRequestBase _request;
        string _message;
        public int MaxMessageLength
        {
            get { return Int32.MaxValue; }
        }

        public PCCNotSupportedReply(PCCRequestBase request, string message)
        {
            this._message = message;
            this._request = request;
        }

        public string Message
        {
            get { return this._message; }
            set { this._message = value; }
        }

        public bool IsAcknowledgement { get{return false;} set{}}
        public bool Approved { get { return false; } set { } }
        public bool IsOffline { get { return false; } set { } }
        public bool QualifiesForDiscount { get { return false; } set { } }
        public bool PartialApproval { get { return false; } set { } }
        public decimal ApprovedAmount { get { return 0.00M; } set { } }
        public decimal? AccountBalance { get { return null; } set { } }
        public int SessionId { get { return 0; } set { } }
        public string ApprovalCode { get { return null; } set { } }
        public string[] SelectionFields { get { return new string[0]; } set { } }

        /// <summary>
        /// Code 206, or 216 with the reference number in multi-thread mode, the same +10 pattern as
        /// credit declines.
        /// </summary>
        public IMessage BuildRawMessage()
        {
            string[] fields;
            if (this._request.MultiThreadMode)
            {
                fields = new string[3];
                fields[0] = "216";
                fields[1] = this._request.ReferenceNumber;
                fields[2] = this._message;
            }
            else
            {
                fields = new string[2];
                fields[0] = "206";
                fields[1] = this._message;
            }
            return this._request.RawMessage.CreateReply(fields);
        }

        public PosMessageType MessageType
        {
            get { return PosMessageType.OutletCharge; }
        }
    }
}
