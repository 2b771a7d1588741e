using WelsaLor;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// This request is used to snag any messages not handled by RPXIntegration
    /// </summary>
    public class PCCUnsupportedRequest : PCCRequestBase, IUnsupportedRequest, IPosRequest
    {
        public PCCUnsupportedRequest(IMessage rawmsg) : base(rawmsg) { }

        public override PosMessageType MessageType
        {
            get { return PosMessageType.Unsupported; }
        }

        
        #region IRPXUnsupportedRequest Members

        public IPosResponse GetResponse()
        {
            return new PCCNotSupportedReply(this);
        }
        string _errorMessage;
        public string ErrorMessage
        {
            get { return this._errorMessage; }
            set { this._errorMessage = value; }
        }
        public string RequestType
        {
            get { return this.m.Fields[CmdTypeIdx]; }
        }

        #endregion

        #region IChargeRequest Members

        /// <summary>
        /// Unsupported requests report no store number, unlike the base class, which uses the
        /// terminal number.
        /// </summary>
        string IPosRequest.StoreNumber
        {
            get { return null; }
        }

        #endregion
    }
}
