/*
 * Defines check types, each with a single-letter XML code and a readable description, and the
 * string status codes that check verification can return.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor
{
    public enum CheckType
    {
        /// <summary>
        /// As the first member this is value 0, the default. It has no XmlEnum code and is marked
        /// to be ignored by XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        unspecified,

        /// <summary>
        /// The XmlEnum letter, not the member name, is what appears in XML. For example, Company is
        /// written as "C" and Cash as "M".
        /// </summary>
        [System.Xml.Serialization.XmlEnumAttribute("P")]
        [System.ComponentModel.DescriptionAttribute("Personal check")]
        Personal,

        [System.Xml.Serialization.XmlEnumAttribute("C")]
        [System.ComponentModel.DescriptionAttribute("Company check")]
        Company,

        [System.Xml.Serialization.XmlEnumAttribute("M")]
        [System.ComponentModel.DescriptionAttribute("Cash")]
        Cash,

        [System.Xml.Serialization.XmlEnumAttribute("S")]
        [System.ComponentModel.DescriptionAttribute("Payroll check")]
        Payroll,

        [System.Xml.Serialization.XmlEnumAttribute("X")]
        [System.ComponentModel.DescriptionAttribute("Travelers check")]
        Travelers,

        [System.Xml.Serialization.XmlEnumAttribute("G")]
        [System.ComponentModel.DescriptionAttribute("Government check")]
        Government,
    }

    /// <summary>
    /// The codes are strings so that "-" can sit beside the digit codes, which means they must be
    /// compared as strings.
    /// </summary>
    public static class CheckStatus
    {
        /** <summary>Under review</summary> */
        public const string HoldForDeposit = "0";

        /// <summary>Accepted by Guaranty Verifier</summary>
        public const string AchAccepted = "1";

        /** <summary>Declined due to verifier risk, Guaranty Verifier</summary> */
        public const string RiskDecline = "3";

        /** <summary>Declined due to negative status, Guaranty Verifier</summary> */
        public const string NegativeDecline = "4";

        /** <summary>Check services unavailable, Guaranty Verifier</summary> */
        public const string ReferralOrError = "-";
    }

}
