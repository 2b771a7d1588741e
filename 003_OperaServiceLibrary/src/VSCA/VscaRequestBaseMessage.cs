/*
 * Adds the function and command to the TRANSACTION message. The enum properties hold the values in
 * code and are ignored by XmlSerializer, while the string properties map them to the FUNCTION_TYPE
 * and COMMAND elements.
 */
namespace OperaServiceLibrary.VSCA
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    /// <summary>
    /// The VSCA message.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaRequestBaseMessage : VscaBaseMessage
    {
        [XmlElement("FUNCTION_TYPE")]
        [Category("\t3-Function/Command")]
        public string Function
        {
            // Output is produced from FunctionType, so the serialized text is the enum's ToString
            // form rather than necessarily the exact text that was read.
            get => FunctionType.ToString();
            set
            {
                var result = FunctionType.UNKNOWN;
                // Enum.TryParse here is case-sensitive and also accepts numeric text: a lowercase
                // spelling of an uppercase member name does not match, while digits set that
                // numeric value even when no member has it.
                Enum.TryParse(value, out result);
                FunctionType = result;
            }
        }
        [XmlElement("COMMAND")]
        [Category("\t3-Function/Command")]
        public string Command
        {
            get => CommandType.ToString();
            set
            {
                var result = CommandType.UNKNOWN;
                // Same parsing rules as Function, applied to CommandType.
                Enum.TryParse(value, out result);
                CommandType = result;
            }
        }

        /// <summary>
        ///  Gets or sets the Function type.
        /// </summary>
        [XmlIgnore]
        public FunctionType FunctionType { get; set; }

        /// <summary>
        /// Gets or sets the Command type.
        /// </summary>
        [XmlIgnore]
        public CommandType CommandType { get; set; }
    }
}
