/*
 * Builds card read message 23 from a prompt, a form name and the set of card readers to enable.
 */
namespace RbaLib.Upp.Messages
{
    using System;
    using System.Text;
    using RbaLib.Upp.Enums;
    using MsrLib;

    internal static class CardReadRequest
    {
        private const string MessageId = "23.";

        /// <summary>
        /// A null prompt or form name throws, but empty strings are accepted and leave their field
        /// empty.
        /// </summary>
        public static byte[] Serialize(Encoding messageEncoding, string prompt, string formName, UppCardReader enableDevices)
        {
            if (prompt == null)
            {
                throw new ArgumentNullException("prompt");
            }

            if (formName == null)
            {
                throw new ArgumentNullException("formName");
            }

            var builder = new ByteArrayBuilder(messageEncoding);
            builder.Append(MessageId);
            builder.Append(prompt);
            builder.Append(SerializationCharacters.MessageDataDelimiter);
            builder.Append(formName);
            builder.Append(SerializationCharacters.MessageDataDelimiter);
            // The doubled delimiter leaves an empty field between the form name and the reader
            // list.
            builder.Append(SerializationCharacters.MessageDataDelimiter);
            
            // Letters are appended in the fixed order M, C, S, H, so Magstripe plus EmvContact
            // gives "MS". With none of these flags set, the message ends right after the
            // delimiters.
            if ((enableDevices & UppCardReader.Magstripe) != 0)
            {
                builder.Append('M');
            }

            if ((enableDevices & UppCardReader.Contactless) != 0)
            {
                builder.Append('C');
            }

            if ((enableDevices & UppCardReader.EmvContact) != 0)
            {
                builder.Append('S');
            }

            if ((enableDevices & UppCardReader.ManualEntry) != 0)
            {
                builder.Append('H');
            }

            return builder.ToByteArray();
        }
    }
}
