/*
 * Loads an XML file that maps error codes to POS response strings into a dictionary, then answers
 * lookups by code. A missing file name, a missing file, or a parse failure is only logged and
 * leaves the map empty or partly filled. The constructor throws only for a null logger.
 */
using MsrLib.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace OperaServiceLibrary
{
    /// <summary>
    /// The expected shape is an ErrorList root holding repeated Error elements, each with
    /// PellaRenCode and PosResponse child elements.
    /// </summary>
    [Serializable, XmlRoot("ErrorList")]
    public class PosErrorList
    {
        [XmlElement("Error")]
        public PosError[] List;
    }

    public class PosError
    {
        [XmlElement("PellaRenCode")]
        public string PellaRenCode { get; set; }
        [XmlElement("PosResponse")]
        public string PosResponse { get; set; }
    }

    internal class PosResponseMap
    {
        public PosResponseMap(WelsaLor.Utilities.Logger logger, string filename)
        {
            if (logger == null)  throw new ArgumentNullException("logger");

            _errorMap = new Dictionary<string, string>();

            if (filename == null)
            {
                logger.LogMessage(MsrLogLevel.Information, "[PosResponseMap] POS response map file not specified: the resulting map will be empty.");
                return;
            }

            if (!File.Exists(filename))
            {
                logger.LogMessage(MsrLogLevel.Warning, "[PosResponseMap] POS response map file does not exist: {0}", filename);
                return;
            }

            try
            {
                var reader = new StreamReader(filename);
                var xml = new XmlSerializer(typeof(PosErrorList));
                var list = (PosErrorList)xml.Deserialize(reader);
                reader.Close();

                foreach (var error in list.List)
                {
                    // A duplicated code keeps the response from its last entry.
                    _errorMap[error.PellaRenCode] = error.PosResponse;
                }

                logger.LogMessage(MsrLogLevel.Information, "[PosResponseMap] Mapped {0} error codes to custom responses.", _errorMap.Count);
            }
            catch (Exception ex)
            {
                Exception e = ex;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("[PosResponseMap] Error: {0}", e.Message));
                // Walks the whole inner-exception chain, so every nested message is logged,
                // followed by the outer stack trace.
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                    sb.AppendLine(string.Format("Inner: {0}", e.Message));
                }
                sb.AppendLine(string.Format("Stack: {0}", ex.StackTrace));

                logger.LogMessage(MsrLogLevel.Warning, sb.ToString());
                logger.LogMessage(MsrLogLevel.Warning, "[PosResponseMap] Could not parse POS response map file: {0}", filename);
            }
        }

      /// <summary>
      /// A null code, or one absent from the map, returns defaultResponse. Lookup is case-sensitive
      /// because the dictionary uses the default comparer.
      /// </summary>
      public string GetPosResponse(string freewayErrorCode, string defaultResponse = null)
        {
            if (freewayErrorCode == null)
                return defaultResponse;
            string result;
            if (_errorMap.TryGetValue(freewayErrorCode, out result))
                return result;
            return defaultResponse;
        }

        private Dictionary<string, string> _errorMap;
    }
}
