/*
 * Payment TRANSACTION request with no fields of its own; everything it serializes comes from
 * VscaPaymentMessage.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaPaymentCreditMessage : VscaPaymentMessage
    {

    }
}
