using System;
using System.Text;
using System.Text.RegularExpressions;
using MsrLib;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for merchant supplied AID selection request</summary>
    internal sealed class SelectAidCommandRequest : MerchantCommandRequest
    {
        /// <summary>AID of the bundle to include in the Candidate List produce to query the card</summary>
        public string Aid { get; }

        /// <summary>Creates a new instance of the SelectAidCommandRequest class</summary>
        /// <param name="aid">AID of the bundle to include in the Candidate List produce to query the card (e.g. mastercard chip, visa chip, contactless discover, etc.) See <see cref="CommonTerminalApplicationAids"/> in selection request from card</param>
        /// <param name="notificationsEnabled">Whether or not to enable UPP notifications</param>
        /// <param name="cardIndexNumber">Card Index Number, typically 0, but could be 0 - 9 If you are dealing with a multi-controller slot</param>
        /// <param name="commandId">Command ID, if applicable; for the echoing of the command response landing in the response to the same memory space of a read/write/program command</param>
        public SelectAidCommandRequest(string aid, bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00") : base(MerchantDataWriteRequest.CommandType.SelectAid, notificationsEnabled, cardIndexNumber, commandId)
        {
            // The AID must be exactly 6 hex characters and is appended unchanged. A null aid fails
            // here with NullReferenceException, not ArgumentNullException.
            if (aid.Length != 6) { throw new ArgumentOutOfRangeException(string.Format("The AID must be {0} bytes long", 6), "aid"); }
            var hexDataRegex = new Regex("^[a-fA-F0-9]+$");
            if (!hexDataRegex.IsMatch(aid)) { throw new FormatException("Invalid characters in AID: [" + aid + "]"); }
            Aid = aid;
        }

        /// <summary>Allow a derived class to add more data</summary>
        protected override ByteArrayBuilder SerializeToBuilder(Encoding messageEncoding)
        {
            return base.SerializeToBuilder(messageEncoding)
                .Append(Aid);
        }
    }
}
