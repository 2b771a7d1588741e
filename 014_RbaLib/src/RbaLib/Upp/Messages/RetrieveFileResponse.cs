using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Response to a retrieve file request.
    /// </summary>
    internal class RetrieveFileResponse : UppMessage {
        #region Constants and Data

        /// <summary> Minimum record size</summary>
        private const int MinimumSize = 4;

        /// <summary>
        /// Result of the retrieve file request
        /// </summary>
        public enum Result {
            /// <summary>File was found and data is available</summary>
            FileFound = 0,
            /// <summary>The file is not loaded</summary>
            FileNotFound,
            /// <summary>Error converting the file to Base64</summary>
            ErrorConvertingToBase64,
            /// <summary>Format type is incorrect</summary>
            FormatChangeError
        }

        #endregion

        #region Properties

        /// <summary>
        /// Result of the file read.
        /// </summary>
        public Result ReadResult { get; private set; }

        /// <summary>
        /// Total number of blocks in the file.
        /// </summary>
        public int TotalBlocks { get; private set; }

        /// <summary>
        /// Current block number.
        /// </summary>
        public int CurrentBlock { get; private set; }

        /// <summary>
        /// File hash
        /// </summary>
        public string FileHash { get; private set; }

        /// <summary>
        /// File block contents.
        /// </summary>
        public byte[] FilePart { get; private set; }
        #endregion

        #region Construction

        /// <summary>
        /// Construct an individual retrieve file response
        /// </summary>
        /// <param name="result">Result code</param>
        /// <param name="totalBlocks">Total file blocks</param>
        /// <param name="currentBlock">Current file blocks</param>
        /// <param name="fileHash">File hash</param>
        /// <param name="filepart">File data</param>
        private RetrieveFileResponse(Result result, int totalBlocks, int currentBlock, 
                                     string fileHash, byte[] filepart) : base(UppMessageId.RetrieveFile) {
            ReadResult = result;
            TotalBlocks = totalBlocks;
            CurrentBlock = currentBlock;
            FileHash = fileHash;
            FilePart = filepart;
        }


        #endregion

        #region Internal Functions

        /// <summary>
        /// Filter the message
        /// </summary>
        /// <param name="data">Data</param>
        /// <returns>True if the data matches the Retrieve File response</returns>
        public static bool Filter(byte[] data) {
            // Requests and responses share the "65." prefix, so this filter uses the request's
            // prefix.
            return Filter(data, RetrieveFileRequest.Prefix);
        }

        /// <summary>
        /// Parse the response.
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="data">Response data</param>
        /// <param name="logger">Message logger</param>
        /// <returns>A Retrieve File response object</returns>
        public static RetrieveFileResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {
            if (data == null) throw new ArgumentNullException("data");
            if (data.Length < MinimumSize) {
                throw new ArgumentOutOfRangeException(string.Format("Retrieve file response must be at least {0} bytes",
                                                                    MinimumSize));
            }
            if (!data.StartsWith(RetrieveFileRequest.Prefix)) throw new ArgumentException("Message header is incorrect - require 65.");

            // The result code is the byte after the three-byte prefix; only '0' carries file data.
            switch ((char)data[MsrLib.Constants.StartOfText + 1]) {
                case '0': { // Found file
                    int offset;
                    // Four delimited tokens follow the result byte; offset comes back pointing at
                    // the first byte of block data after them.
                    string[] tokens = Utils.GetResponseTokens(data, MinimumSize - 1, 4, out offset);

                    int totalblocks;
                    // TryParse failures leave 0 and are not reported, so a malformed block count
                    // reads as 0.
                    int.TryParse(tokens[0], out totalblocks);

                    int currentBlock;
                    int.TryParse(tokens[1], out currentBlock);

                    var hash = tokens[2];

                    int format;
                    int.TryParse(tokens[3], out format);

                    // All bytes after the tokens are this block's data; if offset equals the
                    // length, the block is empty.
                    byte[] partialData = new byte[data.Length - offset];
                    Array.Copy(data, offset, partialData, 0, partialData.Length);

                    // A format token of 1 means the block is Base64 text; decoding throws
                    // FormatException on malformed input.
                    if (format == 1) {
                        partialData = Convert.FromBase64String(messageEncoding.GetString(partialData));
                    }

					return new RetrieveFileResponse(Result.FileFound, totalblocks, currentBlock, hash, partialData);
                }
				case '1': // File not found
                    return new RetrieveFileResponse(Result.FileNotFound, 0, 0, string.Empty, null);
				case '2': // Error converting to base 64
                    return new RetrieveFileResponse(Result.ErrorConvertingToBase64, 0, 0, string.Empty, null);
				case '3': // Format change error
                    return new RetrieveFileResponse(Result.FormatChangeError, 0, 0, string.Empty, null);
				// An unknown code is logged as an error and reported as FileNotFound, so callers
				// cannot tell it apart from a real missing file.
				default:
					logger.LogMessage(MsrLogLevel.Error, "Unknown find file status: {0}", (char)data[MsrLib.Constants.StartOfText + 1]);
                    return new RetrieveFileResponse(Result.FileNotFound, 0, 0, string.Empty, null);
            }
        }

        #endregion
    }
}
