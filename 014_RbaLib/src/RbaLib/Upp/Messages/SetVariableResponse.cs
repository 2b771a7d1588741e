/*
 * Parses the eleven-byte reply to a Set Variable request: "28.", a status character, one delimiter
 * byte and a six-digit variable ID. Parse checks the size and prefix, maps the status character
 * through the enum helper, reads the ID and returns both.
 */
using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Set variable response.
    /// </summary>
    internal class SetVariableResponse : UppMessage {
        /// <summary>
        /// Members carry the status characters sent by the device; Unknown is 0, the value Parse
        /// treats as unrecognised.
        /// </summary>
        public enum ResponseStatus {
            Unknown = 0,
            Success = '2',
            Error = '3',
            InsufficientMemory = '4',
            InvalidId = '5',
            NoData = '6'
        }

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("28.");

        private const int RequiredSize = 3 /* Prefix */ + 1 /* One character response code */
                                           + 1 /* Delimiter */ + 6 /* Variable ID */;

        private readonly UppVariableId _id;
        private readonly ResponseStatus _status;

        public UppVariableId Id {
            get { return _id; }
        }

        public ResponseStatus Status {
            get { return _status; }
        }

        public SetVariableResponse(UppVariableId id, ResponseStatus status) : base(UppMessageId.SetVariableRequest) {
            _id = id;
            _status = status;
        }

        public static bool Filter(byte[] data) {
            return Filter(data, Prefix);
        }
        
        public static SetVariableResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {
            if (data == null) throw new ArgumentNullException("data");
            if (data.Length != RequiredSize) {
                throw new ArgumentOutOfRangeException(string.Format("Set variable response must be {0} bytes",
                                                                    RequiredSize));
            }
            if (!data.StartsWith(Prefix)) throw new ArgumentException("Message header is incorrect - require 28.");

            var status = Utils.GetEnumValue((ResponseStatus)data[MsrLib.Constants.StartOfText + 1]);
            // An unrecognised status is only logged; parsing continues, so the ID is still
            // returned.
            if (status == 0) {
                logger.LogMessage(MsrLogLevel.Warning,
                                  "Unknown status: {0}", (char)data[MsrLib.Constants.StartOfText + 1]);
            }

            // We expect the message to be a number within range.
            int id;
            // The ID starts at byte 5, after the status and delimiter bytes, and the delimiter
            // itself is not checked. For example, "28.2", a delimiter and "000104" give Success
            // for ID 104. A non-numeric ID throws, unlike a bad status.
            if (!int.TryParse(messageEncoding.GetString(data, 5, 6), out id)) {
                throw new ArgumentException("Variable ID is not an integer value");
            }

            return new SetVariableResponse((UppVariableId)id, status);
        }
    }
}
