using OperaServiceLibrary.VSCA;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    /// <summary>
    /// Base of all responses; the root element is RESPONSE.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "RESPONSE")]
    public class VscaResponseBaseMessage : VscaBaseMessage, IResponseBaseMessage
    {
        #region Constructor(s)

        /// <summary>
        /// Parameterless constructor needed by XmlSerializer.
        /// </summary>
        internal VscaResponseBaseMessage()
        {
        }

        /// <summary>
        /// Used to build error replies in code, for example "Internal Error (59021)" with result
        /// code 59021 and status "ERROR".
        /// </summary>
        internal VscaResponseBaseMessage(string responseText, string result, int resultCode, string status)
        {
            ResponseText = responseText;
            Result = result;
            ResultCode = resultCode;
            TerminationStatus = status;
        }
        #endregion

        #region XML Serializable

        /// <summary>
        /// End-user displayable response status
        /// </summary>
        [XmlElement("RESPONSE_TEXT")]
        [Category("\t1-Results")]
        public string ResponseText { get; set; }

        /// <summary>
        /// Return to POS, to simplify app development
        /// </summary>
        [XmlElement("RESULT")]
        [Category("\t1-Results")]
        public string Result { get; set; }

        /// <summary>
        /// Return to POS, to simplify app development
        /// </summary>
        [XmlElement("RESULT_CODE")]
        [Category("\t1-Results")]
        public int ResultCode { get; set; }

        /// <summary>
        /// What caused the termination of the VSP session
        /// </summary>
        [XmlElement("TERMINATION_STATUS")]
        [Category("\t1-Results")]
        public string TerminationStatus { get; set; }

        #endregion
    }
}
