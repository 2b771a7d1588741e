/*
 * Shared decoding for replies to numeric and alpha input requests: a three-byte prefix, one
 * exit-type byte, and any entered text after it. Concrete subclasses supply the prefix and a
 * creator delegate, so Parse can validate and split the bytes once and still return the derived
 * type.
 */
using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    internal abstract class NumericAlphaInputResponse : UppMessage
    {
        private const int MinimumSize = 4;

        /// <summary>
        /// Values are character codes of the exit byte; for example, EnterPressed is 48, the code
        /// of '0', and Error is 69, the code of 'E'.
        /// </summary>
        public enum ExitType
        {
            Unknown = 0,
            EnterPressed = 48,
            Canceled = 49,
            ButtonPressed = 50,
            InvalidForm = 52,
            InvalidFormat = 53,
            InvalidPrompt = 54,
            InputData = 56,
            Declined = 57,
            Error = 69
        }


        private readonly ExitType _status;

        public ExitType Status
        {
            get { return _status; }
        }

        private readonly string _inputData;

        public string InputData
        {
            get { return _inputData; }
        }

        protected NumericAlphaInputResponse(UppMessageId id, ExitType exit, string inputData)
            : base(id)
        {
            _status = exit;
            _inputData = inputData;
        }

        /// <summary>
        /// The prefix is decoded with the caller's encoding only for error messages; the check
        /// itself compares raw bytes.
        /// </summary>
        protected static TResponse Parse<TResponse>(Encoding messageEncoding, byte[] data, byte[] prefix, IMsrLogger logger, Func<ExitType, string, TResponse> creator)
            where TResponse : NumericAlphaInputResponse
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Length < MinimumSize)
            {
                throw new ArgumentOutOfRangeException(String.Format("{0} message must be at least {1} bytes", messageEncoding.GetString(prefix), MinimumSize));
            }
            if (!data.StartsWith(prefix))
            {
                throw new ArgumentException(String.Format("Message header is incorrect - require {0}", messageEncoding.GetString(prefix)));
            }

            // The exit byte is cast directly rather than decoded. An Unknown result is logged but
            // is still passed to the creator.
            var exit = Utils.GetEnumValue<ExitType>((ExitType)data[3]);
            if (exit == ExitType.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Warning: Unknown exit type: {0}", (char)data[3]);
            }

            string inputData;
            // A four-byte reply has no input and yields an empty string, never null.
            if (data.Length > MinimumSize)
            {
                inputData = messageEncoding.GetString(data, 4, data.Length - 4);
            }
            else
            {
                inputData = string.Empty;
            }
            
            return creator(exit, inputData);
        }
    }
}
