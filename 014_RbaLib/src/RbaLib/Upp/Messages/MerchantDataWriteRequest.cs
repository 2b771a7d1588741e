/*
 * Builds the contactless key-card command message: "17." + subtype '5', followed by each command's
 * own serialized text. The request separator goes between commands but not after the last one. A
 * separate fixed message signals completion of the tap.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages.MerchantWriteRequestCommands;
using MsrLib;

namespace RbaLib.Upp.Messages
{
    internal static class MerchantDataWriteRequest
    {

        public enum CommandType
        {
            AuthenticateSectorWithKeyA = 65, // 'A'
            AuthenticateSectorWithKeyB = 66, // 'B'
            Read = 82, // 'R'
            Write = 87, // 'W'
            Increment = 73, // 'I'
            Decrement = 68, // 'D'
            Move = 77, // 'M'
            SelectAid = 83, // 'S'
            GetListOfAids = 76, // 'L'
            GetFileIds = 70, // 'F'
            AutoMode = 85, // 'U'
            CompleteTap = 67, // 'C'
        };

        private const string MessageId = "17.";
        public const char ContactlessKeyCardSubtype = '5';
        private const string CompleteMessage = "17.5C0000";

        public static byte[] Serialize(Encoding messageEncoding, ReadOnlyCollection<IMerchantCommandRequest> commands)
        {
            
            // An empty collection throws here; a null one also throws, because Any rejects a null
            // source.
            if (!commands.Any())
            {
                throw new ArgumentOutOfRangeException("At least one command must be provided");
            }

            var builder = new ByteArrayBuilder(messageEncoding);
            builder.Append(MessageId)
                .Append(ContactlessKeyCardSubtype);
            var isFirst = true;
            foreach (var command in commands)
            {
                if (!isFirst)
                    builder.Append(Request.RequestDataSeparator);
                
                builder.Append(command.Serialize(messageEncoding));

                isFirst = false;
            }
            return builder.ToByteArray();
        }

        public static byte[] SerializeCompleteTap(Encoding messageEncoding)
        {
            // Returned as is, without the builder. It starts with the same "17." and '5' subtype
            // as Serialize, then 'C', the letter of CompleteTap.
            return messageEncoding.GetBytes(CompleteMessage);
        }
    }
}
