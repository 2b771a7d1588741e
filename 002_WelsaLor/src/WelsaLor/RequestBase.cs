/*
 * Abstract base for requests, which adds the request type every subclass must supply.
 */
using System;
using System.Threading;
using System.Xml.Serialization;

namespace WelsaLor
{
    [Serializable]
    public abstract class RequestBase : MessageBase
    {
        #region RequestType property

        public abstract RequestType RequestType { get; }

        #endregion

        /// <summary>
        /// The cancellation token and the framed message belong only to the live request, so both
        /// are kept out of binary and XML serialization.
        /// </summary>
        [NonSerialized, XmlIgnore]
        public CancellationToken CancellationToken;

        /// <summary>
        /// This may be null
        /// </summary>
        [NonSerialized, XmlIgnore]
        public ClientConnection.FramedMessage FramedMessage;             

        [XmlIgnore]
        public IReversalTracker ReversalTracker { get; set; }
    }
}
