/*
 * Defines integer tag identifiers for data items such as account type, PIN and signature flags,
 * response codes, track data and terminal action codes. Each one carries a Description attribute
 * whose text can be read through System.ComponentModel, and the class holds only constants, with
 * no state or methods.
 */
using System.ComponentModel;

namespace RbaLib.Upp.Emv
{
    internal static class UppNonEmvTag
    {
        /// <summary>
        /// Values from 4096, which is 0x1000, up to 4128 step by one, leaving only 4102 and 4127
        /// unused. C# accepts two constants with the same value without error, so a new tag in this
        /// run needs a number checked against the whole list.
        /// </summary>
        [Description("Account Type (Interac only)")]
        internal const int InteracAccountType = 4096; // 0x00001000

        [Description("PIN Entry Required Flag")]
        internal const int D1001 = 4097;

        [Description("Signature required Flag")]
        internal const int SignatureRequiredFlag = 4098;

        [Description("Confirmation response Code")]
        internal const int ConfirmationResponseCode = 4099;

        [Description("Host response available")]
        internal const int D1004 = 4100; // 0x00001004

        [Description("Transaction Type")]
        internal const int D1005 = 4101; // 0x00001005

        [Description("Authorization response MAC (Interac only)")]
        internal const int D1007 = 4103; // 0x00001007

        [Description("Authorization response Terminal Serial Number (Interac only)")]
        internal const int D1008 = 4104; // 0x00001008

        [Description("Authorization response Base 24 response code (Interac only)")]
        internal const int D1009 = 4105; // 0x00001009

        [Description("Authorization response approval code (Interac only)")]
        internal const int D100A = 4106; // 0x0000100A

        [Description("Authorization response retrieval code (Interac only)")]
        internal const int D100B = 4107; // 0x0000100B

        [Description("Authorization response MAC session key (Interac only)")]
        internal const int D100C = 4108; // 0x0000100C

        [Description("Authorization response PIN session key (Interac only)")]
        internal const int D100D = 4109; // 0x0000100D

        /// <summary>
        /// 4110 is 0x100E; some constants here show their hex form in a trailing comment and some
        /// do not.
        /// </summary>
        [Description("Selected Transaction Language")]
        internal const int SelectedTransactionLanguage = 4110;

        [Description("PIN Entry Success Flag (Required for Offline PIN entry only)")]
        internal const int D100F = 4111; // 0x0000100F

        [Description("Error Response Code")]
        internal const int ErrorResponsecode = 4112; // 0x00001010

        [Description("Special Case Authorization")]
        internal const int SpecialCaseAuthorization = 4113; // 0x00001011

        [Description("Contactless Transaction Outcome")]
        internal const int D1012 = 4114; // 0x00001012

        [Description("Contactless Profile Used")]
        internal const int D1013 = 4115; // 0x00001013

        /// <summary>
        /// D1014 and D9000 have descriptions that differ only in letter case.
        /// </summary>
        [Description("Card Payment Type")]
        internal const int D1014 = 4116; // 0x00001014

        [Description("Suncor")]
        internal const int D1015 = 4117; // 0x00001015

        [Description("U.S. Common AID Flag")]
        internal const int D1016 = 4118; // 0x00001016

        /// <summary>
        /// The three magstripe track tags are consecutive, so track n maps to 4118 plus n; for
        /// example, track 2 gives 4120.
        /// </summary>
        [Description("MSR Track 1")]
        internal const int MagstripeTrack1 = 4119;

        [Description("MSR Track 2")]
        internal const int MagstripeTrack2 = 4120;

        [Description("MSR Track 3")]
        internal const int MagstripeTrack3 = 4121;

        [Description("Fallback to MSR Status")]
        internal const int D101A = 4122;

        [Description("Contactless Online PIN CVM Flag")]
        internal const int D101B = 4123;

        [Description("Contactless NoCVM Flag")]
        internal const int ContactlessNoCvmFlag = 4124;

        [Description("Cless Mobile CVM performed")]
        internal const int ContactlessMobileCvmPerformed = 4125;

        [Description("Cless Mobile CVM results")]
        internal const int D101E = 4126;

        [Description("Merchant Coupon Data")]
        internal const int D1020 = 4128;

        [Description("Encrypted Track 1 Data")]
        internal const int EncryptedTrack1 = 917278;

        [Description("Encrypted Track 2 Data")]
        internal const int EncryptedTrack2 = 65311;

        [Description("ETB")]
        internal const int DFF20 = 65312;

        [Description("Encrypted Track 3 Data")]
        internal const int EncryptedTrack3 = 65313;

        /// <summary>
        /// 36864 and 36865 are 0x9000 and 0x9001, outside the 0x1000 run above.
        /// </summary>
        [Description("Card payment Type")]
        internal const int D9000 = 36864;

        [Description("Card Entry Mode")]
        internal const int D9001 = 36865;

        /// <summary>
        /// The three terminal action code tags are consecutive, 57091 to 57093, which is 0xDF03 to
        /// 0xDF05, in the order Default, Denial, Online.
        /// </summary>
        [Description("Terminal Action Code Default")]
        internal const int TacDefault = 57091;

        [Description("Terminal Action Code Denial")]
        internal const int TacDenial = 57092;

        [Description("Terminal Action Code Online")]
        internal const int TacOnline = 57093;
    }
}
