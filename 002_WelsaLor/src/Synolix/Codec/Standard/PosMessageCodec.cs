/*
 * Holds one parsed message as header text, function code, ordered key/value arguments, lane id and
 * any exception. Also declares the abstract base that turns an object into key/value pairs and
 * back.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Synolix.Codec.Standard {
    public class StandardMessageData {
        public string HeaderData { get; set; }
        public string FunctionCode { get; set; }
        /// <summary>
        /// A list rather than a dictionary, so argument order and repeated keys are kept.
        /// </summary>
        public List<KeyValuePair<String,String>> Arguments { get; set; }
        public int LaneId { get; set; }
		public Exception Exception { get; set; }
    }

    public abstract class StandardStructCodecBase {
        public abstract List<KeyValuePair<String, String>> EncodePairs(object obj);
        public abstract void DecodePairs(Object obj, IEnumerable<KeyValuePair<String, String>> keyValues);

    }
}
