using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml.Serialization;

namespace Synolix.Codec.Standard
{
    /// <summary>
    /// This class contains any data that the codec needs to allow the message response encoder to be able to
    /// return a response that lines up with the request that was received.
    /// </summary>
    [Serializable]
    public class StandardCookieData
    {
        /// <summary>
        /// The message header passed from the POS, which is echoed back in the response.
        /// </summary>
        [XmlIgnore]
        public string HeaderData { get; set; }
        /// <summary>
        /// What encoder should be used as the encode response.
        /// </summary>
        /// <value>Usually will be a codec that handles the <see cref="StandardMessageCodecBase.FunctionCode">FunctionCode</see> as <term>XXX_RSP</term>.</value>
        [XmlIgnore]
        public StandardMessageCodecBase ResponseCodec { get; set; }
    }

    /// <summary>
    /// This is the base class for all of the Susanna messages.
    /// </summary>
    /// <remarks>
    /// All derived classes must have a function code which is passed into the base constructor, indicating the function code of the corresponding message.
    /// </remarks>
    [Serializable]
    public abstract class StandardMessageCodecBase
    {
        [XmlIgnore]
        private readonly string _functionCode;

        /// <summary>
        /// The field separator character
        /// </summary>
        protected const char FS_char = (char) 0x1C;
        /// <summary>
        /// Returns a new message object for this codec.
        /// </summary>
        /// <returns>A newly initialized message object for this codec.</returns>
        protected abstract Object CreateMessage();
        /// <summary>
        /// Returns the <see cref="StandardStructCodecBase">StandardStructCodecBase</see> used for encoding and decoding <see cref="StandardMessageData"/> values.
        /// </summary>
        /// <returns>The codec for the StandardMessageData.</returns>
        protected abstract StandardStructCodecBase GetStructCodec();
        /// <summary>
        /// Gets the function code of the message.
        /// </summary>
        [XmlIgnore]
        public string FunctionCode
        {
            get { return _functionCode; }
        }
        /// <summary>
        /// Internal constructor for intialization.
        /// </summary>
        protected StandardMessageCodecBase()
        {
        }
        /// <summary>
        /// Constructor for the <see cref="StandardMessageCodecBase"/>.
        /// </summary>
        /// <param name="functionCode">The functionCode of the message.</param>
        protected StandardMessageCodecBase(string functionCode)
        {
            _functionCode = functionCode;
        }

        /// <summary>
        /// Decodes a <see cref="StandardMessageData"/> into an instance of this class.
        /// </summary>
        /// <param name="md">
        /// The <see cref="StandardMessageData"/> to be decoded.
        /// </param>
        /// <returns>An instance of the class created by the <see cref="CreateMessage"/> method, with the <see cref="StandardMessageData"/> decoded into it.</returns>
        public virtual Object Decode(StandardMessageData md)
        {
            var message = CreateMessage();
            GetStructCodec().DecodePairs(message, md.Arguments);
            return message;
        }

        /// <summary>
        /// Writes the message header as part of the encoding of the message.
        /// </summary>
        /// <param name="w">
        /// The TextWriter used to write the message.
        /// </param>
        /// <param name="message">
        /// The instance of the message to encode.
        /// </param>
        /// <param name="cd">
        /// The cookie data for the current message is to be encoded.
        /// </param>
        protected void WriteHeader(StreamWriter w, Object message, StandardCookieData cd)
        {
            // With no saved header, 28 spaces are written so that the fixed offsets still line up.
            string hdr = cd.HeaderData;
            if(hdr == null)
                hdr = new String(' ', StandardCodecUtil.HEADER_SIZE);

            w.Write(hdr);
            w.Write(StandardCodecUtil.STX_char);
            // No FS is written here. WriteReturns puts FS before each pair, unlike
            // WriteKeyValuePairs, which puts it after.
            w.Write(FunctionCode);   
        }

        /// <summary>
        /// After the message header is written, this writes the list of Key/Value pairs that form the message arguments (and responses).
        /// </summary>
        /// <param name="w">
        /// The TextWriter used to write the message.
        /// </param>
        /// <param name="results">
        /// List of key/value pairs to be encoded. If the list is null, this function will just return.
        /// </param>
        protected void WriteReturns(StreamWriter w, List<KeyValuePair<string, string>> results)
        {
            if(results == null)
                return;
            
            foreach(var pair in results)
            {
                w.Write(FS_char);
                w.Write(pair.Key);
                w.Write('=');
                w.Write(pair.Value);
            }
        }

        /// <summary>
        /// Called by Encode to return the list of key/value pairs to be encoded.
        /// </summary>
        /// <remarks>This function may return an empty list, which indicates that only the required fields
        /// in the message should be encoded (and none of the optional fields).</remarks>
        /// <param name="message">The object to be encoded.</param>
        /// <returns>A list of key/value pairs to be encoded.</returns>
        protected virtual List<KeyValuePair<string, string>> GetResults(Object message)
        {
            return GetStructCodec().EncodePairs(message);
        }

        /// <summary>
        /// Encodes an individual message by calling <see cref="GetResults"/> and writing the
        /// header, function code and the list that it returns.
        /// </summary>
        /// <param name="w">The TextWriter to which the message should be encoded.</param>
        /// <param name="message">The message to be encoded to the writer.</param>
        /// <param name="cd">The cookie data to be used while encoding the message.</param>
        [SuppressMessage("Microsoft.Exception", "MA0007:AddSerializationConstructorToBeSealableException")]
        protected virtual void Encode(StreamWriter w, Object message, StandardCookieData cd)
        {
            // GetResults is called before the header is checked, so a message that fails to encode
            // causes an exception before anything is written.
            var lst = GetResults(message);
            string hdr = cd.HeaderData;
            if(hdr == null)
                hdr = new String(' ', StandardCodecUtil.HEADER_SIZE);
            // WriteMessage throws when the echoed header is not exactly 28 characters.
            StandardCodecUtil.WriteMessage(w, hdr, FunctionCode, lst);
        }

        ///<summary>
        /// Encodes a message to a stream in utf-8 form, including the header.
        ///</summary>
        ///<param name="dest">The Stream to which to write the encoded message.</param>
        ///<param name="message">The message to be encoded to the Dest stream.</param>
        ///<param name="cd">The cookie data holding the header data and response encoder</param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1", Justification = "This was generated code from the original codebase.. it was verified against known messages.")]
        public void Encode(Stream dest, object message, StandardCookieData cd)
        {
            // StreamWriter is not disposed, so dest stays open for the caller. Flush is still
            // needed because StreamWriter buffers its output. It writes UTF-8 without a byte order
            // mark.
            StreamWriter w = new StreamWriter(dest);
            Encode(w, message, cd);
            w.Flush();
        }
    }
}
