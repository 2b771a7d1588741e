/*
 * TRANSACTION request with no fields of its own; it sends only COUNTER, MAC, MAC_LABEL and the
 * base request elements.
 */
using System;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [System.Xml.Serialization.XmlRoot(ElementName = "TRANSACTION")]
    public class VscaSecurityTestMacMessage : VscaStandardMessage
    {
    }
}
