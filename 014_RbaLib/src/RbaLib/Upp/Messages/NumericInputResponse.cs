using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages {
    /// <summary>
    /// Response from an input request.
    /// </summary>
    internal class NumericInputResponse : NumericAlphaInputResponse {
        /// <summary>Prefix of data</summary>
        public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("21.");

        #region Construction

        /// <summary>
        /// Construct numeric input response
        /// </summary>
        /// <param name="exit">Exit type</param>
        /// <param name="inputData">Input data</param>
        public NumericInputResponse(ExitType exit, string inputData) : base(UppMessageId.NumericInputRequest, exit, inputData) { }

        #endregion

        #region Factory Functions

        /// <summary>
        /// Filter the specified data for a matching prefix.
        /// </summary>
        /// <param name="data">Device data</param>
        /// <returns>True if the data is consumed, false otherwise.</returns>
        public static bool Filter(byte[] data) {
            // The shared prefix check decides whether this class should parse the data, so the
            // "21." prefix must stay unique among response filters.
            return Filter(data, Prefix);
        }

        /// <summary>
        /// Parse a response.
        /// </summary>
        /// <param name="messageEncoding">Message encoding</param>
        /// <param name="data">Device data that may contain a response</param>
        /// <param name="logger">Message logger</param>
        /// <returns></returns>
        public static NumericInputResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger) {

            // Length checks, exit-type decoding and input extraction live in the base parser; this
            // class only supplies its prefix and a factory that builds the concrete type.
            return Parse<NumericInputResponse>(messageEncoding, data, Prefix, logger,
                                               (exit, inputData) => new NumericInputResponse(exit, inputData));
        }

        #endregion
    }
}
