using System;
using System.Text;
using System.Text.RegularExpressions;
using MsrLib;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for merchant request commands</summary>
    internal abstract class MerchantCommandRequest: IMerchantCommandRequest
    {
        /// <summary>
        /// These single characters are the notification flag written into every command header.
        /// </summary>
        private const char DisableNotifications = '0';
        private const char EnableNotifications = '1';

        /// <summary>Command being issued</summary>
        public MerchantDataWriteRequest.CommandType Command { get; }
        /// <summary>Indicates whether notifications are enabled for this command</summary>
        public bool NotificationsEnabled { get; }
        /// <summary>Card index number</summary>
        public int CardIndexNumber { get; }
        /// <summary>An optional identifier that the MAC will return to the merchant answers the request</summary>
        public string CommandId { get; }

        /// <summary>ctor</summary>
        /// <param name="commandType">Command to be requested</param>
        /// <param name="notificationsEnabled">Determines whether to enable UPP notifications</param>
        /// <param name="cardIndexNumber">Default is to be 0, but could be 0 - 9 If you are dealing with a multi-controller slot</param>
        /// <param name="commandId">Two characters that will be echoed back in the response</param>
        protected MerchantCommandRequest(MerchantDataWriteRequest.CommandType commandType, bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
        {
            // The command ID is echoed back in the response, so it must be exactly two hex digits.
            if (string.IsNullOrEmpty(commandId)) { throw new ArgumentNullException("commandId"); }
            // The card index is written with ToString(), so it must stay a single digit from 0 to
            // 9.
            if (cardIndexNumber < 0 || cardIndexNumber > 9) { throw new ArgumentOutOfRangeException(string.Format("The card index number must be in the range of 0 to 9: {0}", cardIndexNumber), "cardIndexNumber"); }
            if (commandId.Length != 2) { throw new ArgumentOutOfRangeException("The command ID must be two characters: [" + commandId + "]"); }
            var hexDataRegex = new Regex("^[a-fA-F0-9]+$");
            if (!hexDataRegex.IsMatch(commandId)) { throw new FormatException("The command ID is required to be two hex digits: [" + commandId + "]"); }

            Command = commandType;
            NotificationsEnabled = notificationsEnabled;
            CardIndexNumber = cardIndexNumber;
            CommandId = commandId;
        }

        /// <summary>Convert this value object to network bytes</summary>
        public byte[] Serialize(Encoding messageEncoding)
        {
            var builder = SerializeToBuilder(messageEncoding);
            return builder.ToByteArray();
        }

        /// <summary>Allow a derived class to add more data</summary>
        protected virtual ByteArrayBuilder SerializeToBuilder(Encoding messageEncoding)
        {
            // Every command starts with a 5-character header: the command type character, the
            // notification flag, the card index digit and the 2-character command ID. Subclasses
            // append their fields after it.
            var builder = new ByteArrayBuilder(messageEncoding);
            builder
                .Append((char)Command)
                .Append(NotificationsEnabled ? EnableNotifications : DisableNotifications)
                .Append(CardIndexNumber.ToString())
                .Append(CommandId);
            return builder;
        }
    }
}
