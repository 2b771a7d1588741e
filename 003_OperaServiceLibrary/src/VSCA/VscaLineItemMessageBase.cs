/*
 * Running subtotal, tax and transaction amounts shared by line item messages; LineItemManager
 * copies them straight into its totals, so an omitted element sets that total to zero.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [System.Serializable]
    public abstract class VscaLineItemMessageBase : VscaStandardMessage
    {
        [XmlElement("RUNNING_SUB_TOTAL")]
        [System.ComponentModel.Category("	2-Common")]
        public decimal RunningSubTotal { get; set; }

        [XmlElement("RUNNING_TAX_AMOUNT")]
        [System.ComponentModel.Category("	2-Common")]
        public decimal RunningTaxAmount { get; set; }

        [XmlElement("RUNNING_TRANS_AMOUNT")]
        [System.ComponentModel.Category("	2-Common")]
        public decimal RunningTrxnAmount { get; set; }
    }
}
