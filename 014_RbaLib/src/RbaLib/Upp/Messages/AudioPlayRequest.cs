/*
 * Builds the request bytes for audio message 72. A start request is "72.", then "1", then one or
 * more upper-cased audio file names, built with ByteArrayBuilder in the caller's encoding. The
 * cancel request is the fixed text "72.0", encoded directly.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using MsrLib;

    internal static class AudioPlayRequest
    {
        private const string MessageId = "72.";
        private const string StartPlayback = "1";
        private const string StopPlayback = "0";

        /// <summary>
        /// A single string argument binds to this overload rather than the params one, because C#
        /// prefers a normal-form match over an expanded-form match. Both a null name and an empty
        /// name throw ArgumentNullException.
        /// </summary>
        public static byte[] Serialize(Encoding messageEncoding, string audioFile)
        {
            if (string.IsNullOrEmpty(audioFile))
            {
                throw new ArgumentNullException("audioFile");
            }

            var builder = new ByteArrayBuilder(messageEncoding, MessageId.Length + StartPlayback.Length + audioFile.Length);
            builder.Append(MessageId).Append(StartPlayback).Append(audioFile.ToUpperInvariant());
            return builder.ToByteArray();
        }

        public static byte[] Serialize(Encoding messageEncoding, params string[] audioFiles)
        {
            if (audioFiles == null)
            {
                throw new ArgumentNullException("audioFiles");
            }

            var builder = new ByteArrayBuilder(messageEncoding);
            builder.Append(MessageId).Append(StartPlayback);
            
            // The delimiter goes only between names, never before the first or after the last, so
            // files a and b give "72.1", then A, the delimiter and B. An empty array gives just
            // "72.1". A null entry fails at ToUpperInvariant with NullReferenceException.
            var isFirstTime = true;
            foreach (var audioFile in audioFiles)
            {
                if (!isFirstTime)
                {
                    builder.Append(SerializationCharacters.MessageDataDelimiter);
                }

                builder.Append(audioFile.ToUpperInvariant());
                isFirstTime = false;
            }

            return builder.ToByteArray();
        }

        public static byte[] SerializeCancelPlayback(Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(MessageId + StopPlayback);
        }
    }
}
