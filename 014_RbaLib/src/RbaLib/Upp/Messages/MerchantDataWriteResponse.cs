/*
 * Decodes the device's reply to a contactless key-card command message. The reply is "17.", then
 * single characters for card subtype, command status and a more-data flag, then
 * separator-delimited data blocks that each describe one command result. Parse reads the header
 * characters at fixed positions and stops early when the status is not success. Otherwise it hands
 * each block to ParseCommandData, which builds the typed response for that command's letter.
 * Unknown header values are only logged, while malformed blocks and unsupported subtypes or
 * commands throw UppMessageValidationException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages.MerchantWriteResponseCommands;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    internal class MerchantDataWriteResponse : UppMessage
    {
        public UppContactlessCardSubtype MessageSubType { get; }
        public MerchantDataCommandStatus CommandStatus { get; }
        public bool IsAdditionalData { get; }

        #region Parse data

        /// <summary>
        /// Initialized from the PrefixText constant declared below; constants are compile-time
        /// values, so the declaration order does not matter here.
        /// </summary>
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes(PrefixText);

        /// <summary>
        /// Values are the character codes of the command letters. Unknown and None are not letters,
        /// and like the request-side commands absent here, they reach the throwing default in
        /// ParseCommandData.
        /// </summary>
        public enum CommandType : int
        {
            Unknown = 0,
            None = 1,
            AuthenticateSectorWithKeyA = 65, // 'A'
            AuthenticateSectorWithKeyB = 66, // 'B'
            Read = 82, // 'R'
            Write = 87, // 'W'
            SelectAid = 83, // 'S'
            GetListOfAids = 76, // 'L'
            CompleteTap = 67, // 'C'
        };

        /// <summary>
        /// Members hold the character codes of the digits sent in the status position.
        /// </summary>
        public enum MerchantDataCommandStatus : int
        {
            Unknown = 0,
            Success = 48, // '0'
            Failed = 49, // '1'
            Unsupported = 50, // '2'
            NotValid = 52, // '4'
        };

        private const string PrefixText = "17.";
        /// <summary>
        /// Six bytes cover the prefix and the three header characters at indexes 3, 4 and 5;
        /// command data, if any, begins at index 6.
        /// </summary>
        private const int MinimumSize = 6;
        private const int SubtypeIndex = 3;
        private const int MerchantDataCommandStatusIndex = 4;
        private const int AdditionalDataFlagIndex = 5;
        private const int CommandDataIndex = 6;
        private const char NoAdditionalDataFlag = '0';
        private const char AdditionalDataFlag = '1';
        /// <summary>
        /// A block is one type letter, one notify flag, one card index digit and a two-character
        /// command id. Five characters is therefore the smallest block, and such a block has empty
        /// data.
        /// </summary>
        private const int DataBlockMinimumSize = 5;
        private const int DataBlockCommandTypeIndex = 0;
        private const int DataBlockNotificationFlagIndex = 1;
        private const int DataBlockCardIndexNumberIndex = 2;
        private const int DataBlockCommandIdIndex = 3;
        private const int DataBlockCommandIdLength = 2;
        private const int DataBlockDataIndex = 5;

        public ReadOnlyCollection<IMerchantCommandResponse> Commands { get; }

        /// <summary>
        /// A null command list is replaced by an empty read-only list, so Commands is never null
        /// for callers.
        /// </summary>
        public MerchantDataWriteResponse(UppContactlessCardSubtype subType, MerchantDataCommandStatus commandStatus, bool isAdditionalData, ReadOnlyCollection<IMerchantCommandResponse> commands = null ) : base(UppMessageId.MerchantDataReadWrite)
        {
            MessageSubType = subType;
            CommandStatus = commandStatus;
            IsAdditionalData = isAdditionalData;
            Commands = commands ?? new List<IMerchantCommandResponse>().AsReadOnly();

        }
        public static bool Filter(byte[] data)
        {
            return UppMessage.Filter(data, Prefix);
        }

        public static MerchantDataWriteResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The logger is required because the header checks below warn through it.
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (data.Length < MinimumSize)
            {
                throw new ArgumentOutOfRangeException(String.Format("Contactless Mode request must be at least {0} bytes", MinimumSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require 17.");
            }

            // The whole message is decoded once, and every later position indexes into this string
            // rather than into the bytes.
            var src = messageEncoding.GetString(data);

            // Determine the contactless card subtype
            var cardSubtype = Utils.GetEnumValue<UppContactlessCardSubtype>((UppContactlessCardSubtype)src[SubtypeIndex]);
            // An unknown subtype is only logged and parsing continues. A recognized subtype other
            // than the key card throws, since only key-card blocks are decoded below.
            if (cardSubtype == UppContactlessCardSubtype.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown contactless card subtype: [{0}]", src[SubtypeIndex]);
            }
            else if (cardSubtype != UppContactlessCardSubtype.ContactlessKeyCard)
            {
                throw new UppMessageValidationException(String.Format("{0} support has not been implemented", cardSubtype));
            }

            // Determine the contactless mode status in the data block
            var commandStatus = Utils.GetEnumValue<MerchantDataCommandStatus>((MerchantDataCommandStatus)src[MerchantDataCommandStatusIndex]);
            if (commandStatus == MerchantDataCommandStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown contactless mode command status: [{0}]", src[MerchantDataCommandStatusIndex]);
            }

            // Determine if this is additional data
            bool moreData;
            // Only '0' and '1' are recognized; any other character is logged and treated as no
            // more data.
            switch (src[AdditionalDataFlagIndex])
            {
                case NoAdditionalDataFlag:
                    moreData = false;
                    break;
                case AdditionalDataFlag:
                    moreData = true;
                    break;
                default:
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown additional data value, defaulting to false: [{0}]", src[AdditionalDataFlagIndex]);
                    moreData = false;
                    break;
            }

            // Command data is parsed from the remaining section of the data string
            if (commandStatus != MerchantDataCommandStatus.Success || src.Length < CommandDataIndex)
            {
                return new MerchantDataWriteResponse(cardSubtype, commandStatus, moreData);
            }

            var responseCommands = new List<IMerchantCommandResponse>();
            // Empty entries are dropped, so doubled or trailing separators do not produce empty
            // blocks that ParseCommandData would reject.
            var dataBlocks = src.Substring(CommandDataIndex, src.Length - CommandDataIndex).Split(new[] {Request.RequestDataSeparator},
                                                                                                    StringSplitOptions.RemoveEmptyEntries);
            
            // A single bad block throws and aborts the whole parse; there is no partial result.
            foreach (var dataBlock in dataBlocks)
            {
                responseCommands.Add(ParseCommandData(dataBlock));
            }
            
            return new MerchantDataWriteResponse(cardSubtype, commandStatus, moreData, responseCommands.AsReadOnly());
        }

        /// <summary>
        /// Parses the response blocks from the command section of the response
        /// </summary>
        /// <param name="src">A block of data from one response read in the raw string of the response data</param>
        private static IMerchantCommandResponse ParseCommandData(string src)
        {
            if (string.IsNullOrEmpty(src))
            {
                throw new ArgumentNullException("src");
            }

            if (src.Length < DataBlockMinimumSize)
            {
                throw new UppMessageValidationException(String.Format("Merchant data block is less than {0} : [{1}]", DataBlockMinimumSize, src));
            }

            // Example: the block "R0307abc" gives type Read, notify false, card index 3, command
            // id "07" and data "abc".
            var responseType = Utils.GetEnumValue<CommandType>((CommandType) src[DataBlockCommandTypeIndex]);
            // Any character other than '0' counts as set.
            var notifyFlag = src[DataBlockNotificationFlagIndex] != '0';
            int cardIndexNumber;
            // The card index is one digit; a letter or sign in this position throws.
            if (!int.TryParse(src.Substring(DataBlockCardIndexNumberIndex, 1), out cardIndexNumber))
            {
                throw new UppMessageValidationException(String.Format("Invalid card index number in block: {0}", src[DataBlockCardIndexNumberIndex]));
            }

            string commandIdentifier = src.Substring(DataBlockCommandIdIndex, DataBlockCommandIdLength);
            string data = src.Substring(DataBlockDataIndex);
            switch (responseType)
            {
                case CommandType.AuthenticateSectorWithKeyA:
                case CommandType.AuthenticateSectorWithKeyB:
					return new AuthenticateSectorCommandResponse(responseType, notifyFlag, cardIndexNumber, commandIdentifier, data);
                case CommandType.Read:
					return new ReadCommandResponse(notifyFlag, cardIndexNumber, commandIdentifier, data);
                case CommandType.Write:
					return new WriteCommandResponse(notifyFlag, cardIndexNumber, commandIdentifier, data);
				case CommandType.SelectAid:
                    return new SelectAidCommandResponse(notifyFlag, cardIndexNumber, commandIdentifier, data);
				case CommandType.GetListOfAids:
                    return new GetListOfAidsCommandResponse(notifyFlag, cardIndexNumber, commandIdentifier, data);
                // The tap-complete response is built without the data part, which is ignored for
                // this type.
                case CommandType.CompleteTap:
					return new TapCompleteCommandResponse(notifyFlag,cardIndexNumber, commandIdentifier);
				default:
					throw new UppMessageValidationException(String.Format("Unsupported command type: {0}", src[DataBlockCommandTypeIndex]));
			}
        }

        #endregion
    }
}
