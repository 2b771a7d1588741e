using MsrLib;
using RbaLib;
using RbaLib.Ram;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RamLib.Compatability;

namespace RamLib
{
    partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
    {
        /// <summary>
        /// Named commands
        /// </summary>
        public static partial class StandardRamCommands
        {
            /// <summary>
            /// Call command with submenu options.
            /// </summary>
            public partial class MenuSelectionCommand : RamCommand
            {
                private static MenuSelectionCommand MenuSelectionCommandWithoutParsing(string[] options)
                {
                    var cdata = new List<byte> { 0x01 };

                    var b = RbaLib.Ram.Encoding.Emvl1Fallback.Emvl1Encoder.GetBytes(options[0]);
                    cdata.Add((byte)b.Length);
                    cdata.AddRange(b);
                    cdata.Add((byte)(options.Length - 1));
                    for (int i = 1; i < options.Length; i++)
                    {
                        cdata.Add((byte)(0x01));
                        b = RbaLib.Ram.Encoding.Emvl1Fallback.Emvl1Encoder.GetBytes(options[i]);
                        cdata.Add((byte)(b.Length));
                        cdata.AddRange(b);
                    }

                    return new MenuSelectionCommand(cdata.ToArray());
                }

                /// <summary>
                /// Call command with submenu options.
                /// </summary>
                /// <param name="text">Prompt.</param>
                /// <param name="options">One or more options to provide to the user.</param>
                private static MenuSelectionCommand MenuSelectionCommandWithoutParsing(string text, string[] options)
                {
                    var cdata = new List<byte> { 0x01 };

                    var b = RbaLib.Ram.Encoding.Emvl1Fallback.Emvl1Encoder.GetBytes(text);
                    cdata.Add((byte)b.Length);
                    cdata.AddRange(b);
                    cdata.Add((byte)options.Length);
                    foreach (var option in options)
                    {
                        cdata.Add(0x01);
                        b = RbaLib.Ram.Encoding.Emvl1Fallback.Emvl1Encoder.GetBytes(option);
                        cdata.Add((byte)(b.Length));
                        cdata.AddRange(b);
                    }

                    return new MenuSelectionCommand(cdata.ToArray());
                }
            }

            /// <summary>
            /// 05h, P1h = 00h
            /// 
            /// Action
            /// The EMV L2 Software Kernel stores all Application Identifiers and corresponding Application data in the EMV Terminal database. The supported AID list is stored in the terminal database in Tag C00A.
            /// Command returns code 3 on success.
            /// 
            /// Request Data
            /// Multiple (Tag: C00A; Tag Length: 00-08; Value)
            /// 
            /// Response Data
            /// On Success: 1- Byte AIDs Status
            /// 01 - Matching AID
            /// 02 - No Matching Aid
            /// 03 - AID List Updated
            /// 04 - AID List Full (matching command can overflow, otherwise this is a failure)
            /// 05 - Incomplete Request
            /// 06 - Invalid Length in Tag
            /// 
            /// REQUIRED: None.
            /// </summary>
            public class SubmitAIDsEmvCommand : RamEmvCommand
            {
                /// <param name="p2">TRUE if new AIDs Set is being loaded, or FALSE if existing transaction.</param>
                /// <param name="data">AIDs to submit.</param>
                public SubmitAIDsEmvCommand(byte p2, byte[] data) : base(0x00, p2, data) { }
            }

            /// <summary>
            /// 05h, P1h = 01h
            /// 
            /// Action
            /// Clears the AID list.
            /// 
            /// Request Data
            /// None.
            /// </summary>
            public class ClearAIDsEmvCommand : RamEmvCommand
            {
                public ClearAIDsEmvCommand() : base(0x01, 0x00, null) { }
            }


            /// <summary>
            /// 05h, P1h = 02h
            /// 
            /// Action
            /// The EMV L2 Software Kernel stores all RSA Public Keys in the terminal database. The Tag Value (Tag: C00B) is dependent upon the number, length and value of the RID / EMV CA Public Key.
            /// Takes slightly over 15 seconds since the device writes keys to flash storage.
            /// 
            /// Request Data
            /// (Tag: C00B)(2-byte field)
            /// (Tag: C00C, C00D, C00E, C00F, C010, C020, C021, C022)
            /// (Tag Lengths: 1 (for C010 only), up to 0xF8 for C020, otherwise the defined fixed length for the particular RID / EMV CA Public Key specified) for each key.
            /// 
            /// Response Data
            /// 1-Byte Status
            /// 00 - Successful
            /// 01 - Failure
            /// 02 - Incomplete Request
            /// 03 - Invalid Length in Tag
            /// 
            /// REQUIRED: None.
            /// </summary>
            public class SubmitPublicKeyEmvCommand : RamEmvCommand
            {
                public SubmitPublicKeyEmvCommand(byte[] data) : base(0x02, 0x00, data) { }
            }


            /// <summary>
            /// 05h, P1h = 03h
            /// 
            /// Action
            /// Removes a RID / EMV CA Public Key from the terminal.
            /// 
            /// Request Data
            /// Tag / Length / Value
            /// Tag (C00C, C00D, C00E, C00F, C010, C020, C021, C022) = 1-byte field (RID / EMV CA Public Key Index (contained in Tag 9F22))
            /// 
            /// Response Data
            /// 1-Byte Status
            /// 00 - Successful
            /// 01 - Failure
            /// 02 - Incomplete Request
            /// 03 - Invalid Length in Tag
            /// 
            /// REQUIRED: None.
            /// </summary>
            public class RevokePublicKeyEmvCommand : RamEmvCommand
            {
                public RevokePublicKeyEmvCommand(byte[] data) : base(0x03, 0x00, data) { }
            }


            /// <summary>
            /// 05h, P1h = 04h
            /// 
            /// Action
            /// Clears all RID / EMV CA Public Key(s) stored in the terminal.
            /// 
            /// Request Data
            /// None.
            /// 
            /// Response Data
            /// 1-Byte Status
            /// 00 - Successful
            /// 01 - Failure
            /// 02 - Incomplete Request
            /// 03 - Invalid Length in Tag
            /// 
            /// REQUIRED: None.
            /// </summary>
            public class ClearPublicKeysEmvCommand : RamEmvCommand
            {
                public ClearPublicKeysEmvCommand() : base(0x04, 0x00, null) { }
            }

            /// <summary>
            /// 05h, P1h = 22h
            /// 
            /// Explicitly provide PPSE data to use on-device or sent as the last process option.
            /// 
            /// Request Data
            /// Tag 50 (Application Label:16 values maximum, otherwise Incomplete Request)
            /// 
            /// Response Data
            /// 1-byte Status
            /// </summary>
            public class SubmitPaymentSystemSpecificDataEmvCommand : RamEmvCommand
            {
                public SubmitPaymentSystemSpecificDataEmvCommand(byte[] data) : base(0x22, 0x01, data) { }
            }


            /// <summary>
            /// 05h, P1h = 23h
            /// 
            /// Clear PPSE data previously provided by command 0522.
            /// 
            /// Response Data
            /// 1-byte Status
            /// </summary>
            public class ClearPaymentSystemSpecificDataEmvCommand : RamEmvCommand
            {
                public ClearPaymentSystemSpecificDataEmvCommand() : base(0x23, 0x00, null) { }
            }

            /// <summary>
            /// 05h, P1h = 25h
            /// 
            /// Completely enables or disables the contactless interface.
            /// 
            /// This command can be sent during an EMV transaction to disable or enable the contactless interface for subsequent transactions. Enabling contactless when an EMV transaction is in progress could result in undefined behaviour.
            /// 
            /// Request Data
            /// None
            /// 
            /// Response Data
            /// 1-Byte Status
            /// 00 - Successful
            /// 
            /// Required
            /// None.
            /// </summary>
            public class EnableorDisableContactlessInterfaceEmvCommand : RamEmvCommand
            {
                public EnableorDisableContactlessInterfaceEmvCommand(byte p2) : base(0x25, p2, null) { }
            }

            /// <summary>
            /// 05h, P1h = 24h
            /// 
            /// Set the processing options for EMV with Contactless Cards.
            /// 
            /// Request Data
            /// 1- byte: Device Capability (Provided by terminal)
            ///     61h - Basic Device (i.e. supports contact & contactless with only displays and buttons but not a PIN entry interface)
            /// 1- byte: TTQ Override (If not provided, defaults to “36200080”.)
            ///     AABBCCDD - Content of TTQ, Tag 9F66
            /// 1- byte: Torn Transaction
            ///     00 - Disabled (Recommended option if there is no storage for data in a transaction in case of tear)
            ///     01 - Enabled
            /// 1 - byte: Maximum Grace Period (days to extend the expiration date of the EMV applets)
            ///     30 - 255 Days (Recommended 30 days)
            /// 
            /// Response Data
            /// 1-Byte Status
            ///     00 - Successful
            ///     01 - Failure - M2 Image is missing
            ///     02 - Failure - Contact Support
            ///     
            /// Required
            /// None.
            /// </summary>
            public class ConfigureEmvL2ContactlessTransactionProcessingOptionsEmvCommand : RamEmvCommand
            {
                public ConfigureEmvL2ContactlessTransactionProcessingOptionsEmvCommand(byte[] data) : base(0x24, 0x00, data) { }
            }

            /// <summary>
            /// 05h, P1h = 05h
            /// 
            /// Action
            /// The terminal will support partial AID matching for one behavior and auto-select of single AIDs matching for second.
            /// 
            /// Request Data
            /// 1-byte: 00h (0) AID partial match processing, default in EMV standard
            /// 01h (1) Do not allow Partial AID Match processing (applications identified by their individual AIDs)
            /// 
            /// Response Data
            /// 1-byte: Status
            /// </summary>
            public class ApplicationSelectionFlagEmvCommand : RamEmvCommand
            {
                public const byte DEVICE = 0x00;
                public const byte PINPAD = 0x01;
                public ApplicationSelectionFlagEmvCommand(byte p2) : base(0x05, p2, null) { }
            }


            /// <summary>
            /// 05h, P1h = 06h
            /// 
            /// Action
            /// Configures language, main message and screen options for displaying as well as card and PIN removal options. Card removal options can be enabled / disabled.
            /// 
            /// Request Data
            /// 2-byte: Language Code (Follows ISO 639-1 standard.)
            /// 
            /// 1-byte: Hide PAN option
            /// 1 byte: Card Removal, Product Family, Disabled, Enabled. The Card Removal option is only available with the ARC-E600.
            /// 
            /// Main Message (Product Family)
            ///     Clears the main 8-line display area and allows the device to send other prompts and messages.
            /// 
            /// Lines Present
            /// Up to 50 characters per line. (2-byte Language Code plus 48 lines.)
            /// 
            /// 1 - byte: PIN should be removed after transaction option - L2 Cert
            /// 00 - Prompt to remove PIN, if terminal does not support or if it is disabled, the terminal will just ignore.
            /// 01 - Do not prompt to remove PIN
            /// 
            /// Response Data
            /// 1-byte Status
            /// </summary>
            public class ConfigureUserInterfaceOptionsEmvCommand : RamEmvCommand
            {
                public ConfigureUserInterfaceOptionsEmvCommand(byte p2, byte[] data) : base(0x06, p2, data) { }
            }

            /// <summary>
            /// 05h, P1h = 07h
            /// 
            /// Action                                                       
            /// The DOL data array is used to build the Default Transaction Certificate Data Object List (Tag DF9A) and the Default Transaction Authorization Data Object List (Tag DF9B).
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful
            ///     01 - Failure
            ///     02 - Incomplete Request
            ///     03 - Invalid Length in Tag
            /// 
            /// EXAMPLE (TAG : DF9A) -- Default Transaction Certificate Data Object List (Tag DF9A)
            /// DF9A 25 - Tag-Value pair indicator (Ignore Length)
            /// 9F02 06 - Sends 06 bytes of Amount, Authorized   (If Tag 9F04 is appended, this means amount other)
            /// 5F2A 02 - Transaction Currency Code,
            /// 9F42 02 - Requests 2 bytes included in the data object list of Application Currency Code
            /// 9F1C 08 - Terminal ID,      Asking to send 8 bytes will guarantee the correct bytes are sent back
            /// 9F1F 16 - Retrieves Track 1 Discretionary Data or Track 1 Card Holder Name 16 bytes
            /// 9F37 04 - Requests 4 bytes included in the data objects
            /// 9F41 04 - Requests 4 bytes of transaction sequence counter within the terminal or period of time between power on.
            /// </summary>
            public class DOLDataConfigurationEmvCommand : RamEmvCommand
            {
                public DOLDataConfigurationEmvCommand(byte p2, byte[] data) : base(0x07, p2, data) { }
            }

            /// <summary>
            /// 05h, P1h = 10h
            /// 
            /// Action
            /// Run EMV single tap or chip and pin commands.
            /// 
            /// Request Data
            /// 1-byte Contactless (Single Tap) / Contact (Chip and PIN) (P2)
            ///     00h - Contact EMV (Chip and PIN)
            ///     01h - Contactless EMV (Single Tap)
            ///     02h - Contact & Contactless
            ///     
            /// 1-byte: Request Data
            ///     Bit 0: Do not fall back to Magstripe for Contactless if card rejects contactless EMV.
            ///     Bit 1: Do not allow Magstripe for Contactless
            /// 
            /// Response Data
            /// EMV Result of Transaction will be returned to host at end of processing.
            ///         
            /// REQUIRED
            ///     Set Source (05 05) or Final EMV Application Selection (05 12) , Set Languages (05 06), Set Transaction Data (05 13), WAIT! States for Card
            /// </summary>
            public class EmvStartTransactionEmvCommand : RamEmvCommand
            {
                public EmvStartTransactionEmvCommand(byte p2, byte[] data) : base(0x10, p2, data) { }
            }

            /// <summary>
            /// 05h, P1h = 11h
            /// 
            /// Action
            /// At the end of the EMV opening stage, the AIDs that matched both the payment system and local terminal AIDs will be displayed and the card holder allowed to choose which AID to use. This command may be sent after tag “DF 26” (Selection Process Finished) indicating that there are more than one AID’s that match. This command overrides the list and allows the terminal to take any further action.
            /// Timeout Suppression = 0
            /// 
            /// Request Data
            /// None.
            /// 
            /// Response Data
            /// 1-byte Status Parameter
            ///     00 - Successful
            ///     01 - No Override Needed
            /// </summary>
            public class EmvOverrideApplicationSelectionEmvCommand : RamEmvCommand
            {
                public EmvOverrideApplicationSelectionEmvCommand() : base(0x11, 0x00, null) { }
            }

            /// <summary>
            /// 05h, P1h = 12h
            /// 
            /// Action
            /// The host (integrated POS system) has the ability to select the application, in the situation where the payment system and the terminal could not select a matching AID.
            /// This command MUST be issued after the S/W sends a “DF 26” indicating the need for final selection of the application as specified in Hardware & Software Interface Guide.
            /// 
            /// Request Data
            /// 50 - 1 - byte Tag Length plus ASCII Payment System Label
            /// 9F06 - MIN 5 bytes - MAX 16 bytes
            /// </summary>
            public class EmvFinalApplicationSelectionEmvCommand : RamEmvCommand
            {
                public EmvFinalApplicationSelectionEmvCommand(byte[] data) : base(0x12, 0x00, data) { }
            }

            /// <summary>
            /// 05h, P1h = 13h
            /// 
            /// Action
            /// Submit the contents of the following four tags upon receipt of the "DF 1D" instruction.
            /// 
            /// Request Data
            /// TAG 9F26, 9F36, 9F37, 9F02
            /// 
            /// 9F26 - ASCII AC (Application Cryptogram)
            /// 9F36 - ASCII (Application Transaction Counter)
            /// 9F37 - ASCII (Unpredictable Number)
            /// 9F02 - ASCII Amount of Transaction
            /// 
            /// MIN - One Tag with 4 ASCII characters
            /// MAX - Ten Tags for 40 bytes.
            /// </summary>
            public class EmvTransactionDataEmvCommand : RamEmvCommand
            {
                public EmvTransactionDataEmvCommand(byte[] data) : base(0x13, 0x00, data) { }
            }

            /// <summary>
            /// 05h, P1h = 14h
            /// 
            /// Action
            /// The card has requested a PIN, but the host does not have a means to request PIN processing.  This command is used to bypass the requirement for an online PIN.  If using a VISA card, it will be downgraded to an offline PIN transaction.
            /// 
            /// Request Data
            /// The ARC will collect up to 12-Digit PIN
            ///     - Please enter PIN [Example Screen]
            ///     4 Asterisks       OK or CANCEL
            ///     If terminal does not support interfacing pinpad or does not support the following:
            ///     Bypass command =  Command will be ignored (00 will be issued to the host)
            /// 
            /// Response Data
            /// None.
            /// </summary>
            public class EmvPINBypassEmvCommand : RamEmvCommand
            {
                public EmvPINBypassEmvCommand() : base(0x14, 0x00, null) { }
            }

            /// <summary>
            /// 05h, P1h = 15h
            /// 
            /// Action
            /// Provides final transaction status to the EMV L2 stack and / or terminal.
            /// 
            /// Request Data
            /// 1 - byte Unable to Go Online / Other Processing
            /// 
            /// 01 - Host did not respond (timeout, unable to connect to host, etc.)
            /// 02 - Relay to outside processor, P2 will be ported over and amount tag will be set to A5 01 01.
            /// E.g., 8100000[OUT]5051 5041 592e 5359 532e 4444 4630 3233[TAG][P2][RESERVED][TRAILER]
            /// 
            /// Response Data
            /// None
            /// </summary>
            public class EmvCompleteTransactionEmvCommand : RamEmvCommand
            {
                public EmvCompleteTransactionEmvCommand(byte[] data) : base(0x15, 0x00, data) { }
            }

            /// <summary>
            /// 05h, P1h = 16h
            /// 
            /// 10 12 34 56 - Response Code
            /// 12 - Tag, Length and Value (Authorization Response Code)
            /// 82 - Tag, Length and Value (Application Interchange Profile)
            /// 91 - Tag, Length and Value (IAD- Issuer Authentication Data)
            /// </summary>
            public class EmvStopTransactionEmvCommand : RamEmvCommand
            {
                public EmvStopTransactionEmvCommand(byte[] data) : base(0x16, 0x00, data) { }
            }

            /// <summary>
            /// 05h, P1h = 20h
            /// 
            /// Request the PIN Pad transaction data.
            /// 
            /// Request Data
            /// 1-byte Encrypted PIN Block, KSN and Response Data
            ///     00h - KSN and PIN Block Encryption
            ///     01h - PIN Block Encryption
            ///     02h - PIN Block Encryption + KSN and PIN Block Encryption
            ///     03h - Return Response Data Only
            ///     04h - KSN and PIN Block Encryption + Response Data
            ///     05h - PIN Block Encryption + Response Data
            ///     06h - PIN Block Encryption + KSN and PIN Block Encryption + Response Data
            ///     
            /// Response Data
            /// Optional 16-Byte PIN Block (If KSN is desired then 10-Byte for MSR P2 and 20-Byte for KSN)
            /// </summary>
            public class RetreivePINPadDOLDataEmvCommand : RamEmvCommand
            {
                public RetreivePINPadDOLDataEmvCommand(byte p2) : base(0x20, p2, null) { }
            }

            /// <summary>
            /// 05h, P1h = 21h
            /// 
            /// Action
            /// Provides a list of Applications (AIDs) that the terminal did not accept.
            /// 
            /// Request Data
            /// None.
            /// 
            /// Response Data
            /// 1-byte Number of AIDs.
            /// AID Values.
            /// </summary>
            public class RetreiveExcludedAIDListEmvCommand : RamEmvCommand
            {
                public RetreiveExcludedAIDListEmvCommand() : base(0x21, 0x00, null) { }
            }


            /// <summary>
            /// 85h, P1h = 00h
            /// 
            /// Action
            /// Retrieves terminal's MAC KSN.
            /// 
            /// Request Data
            /// 4 bytes Encoded Transaction ID
            /// 1 byte Tran ID in P2
            /// 
            /// Response Data
            /// 1 byte Status
            /// </summary>
            public class GetMacKsnCommand : RamDoubleByteLengthCommand
            {
                public GetMacKsnCommand(short keyIdentifier) : base(0x85, 0x00, 5, new byte[] { 0, 0, 0, (byte)keyIdentifier, 0, 0, 0, 0 }) { }
            }

            /// <summary>
            /// 85h, P1h = 00h
            /// 
            /// Action
            /// Computes a MAC over pipe-delimited key data.
            /// 
            /// Response Data
            /// 4-byte MAC followed by 10-byte KSN
            /// </summary>
            public class ComputeMACCommand : RamDoubleByteLengthCommand
            {
                

                /// <summary>
                /// Prepare the compute mac command with the request data for use with an outside processor.
                /// </summary>
                /// <remarks>Assumes keyed entry.</remarks>
                /// <param name="keyIdentifier"></param>
                /// <param name="supplementalData"></param>
                /// <param name="deviceSn"></param>
                /// <param name="transactionCode"></param>
                /// <param name="encryptedPan"></param>
                /// <param name="ksn"></param>
                /// <param name="transactionAmount"></param>
                /// <param name="entryMode"></param>
                /// <param name="chipData"></param>
                /// <param name="encryptedPin"></param>
                /// <param name="pinKsn"></param>
                /// <returns></returns>
                public static ComputeMACCommand BuildRequestMac(short keyIdentifier, string[] supplementalData, string deviceSn, 
                    string transactionCode, string encryptedPan, string ksn, int transactionAmount, string entryMode, string chipData, 
                    string encryptedPin, string pinKsn)
                {
                    var keyData = new List<string>();
                    if(supplementalData != null && supplementalData.Length > 0)
                    {
                        keyData.AddRange(supplementalData);
                    }
                    keyData.Add(deviceSn);
                    keyData.Add(transactionCode);
                    keyData.Add(encryptedPan);
                    keyData.Add(ksn);
                    keyData.Add(transactionAmount.ToString()); // nbr
                    keyData.Add(TranslateEntryMode(entryMode).ToString()); // enum
                    keyData.Add(chipData);
                    keyData.Add(encryptedPin);
                    keyData.Add(pinKsn);

                    return BuildComputeMACCommand(keyIdentifier, keyData.ToArray());
                }

                private static int TranslateEntryMode(string entryMode)
                {
                    switch (entryMode ?? "")
                    {
                        case "icc": return (int)PosEntryMode.Chip;
                        case "keyed": return (int)PosEntryMode.Keyed;
                        case "rfid": return (int)PosEntryMode.Rfid;
                        case "ricc": return (int)PosEntryMode.ChipContactless;
                        case "scanned": return (int)PosEntryMode.Scanned;
                        case "swiped": return (int)PosEntryMode.Swiped;
                        case "cpqr": return (int)PosEntryMode.CPQR;
                        case "inapp": return (int)PosEntryMode.InApp;
                        case "paypal": return (int)PosEntryMode.PayPal;
                        default: return (int)PosEntryMode.Unspecified;
                    }
                }

                public class BuildMacResponse
                {
                    public BuildMacResponse(IRamResponse response)
                    {
                        this.Mac = HexUtil.HexFromBytes(response.Data, 0, 4).ToUpper();
                        this.Ksn = HexUtil.HexFromBytes(response.Data, 4, 10).ToUpper();
                    }

                    public string Mac { get; private set; }
                    public string Ksn { get; private set; }
                }


                public static ComputeMACCommand BuildResponseMac(short keyIdentifier, string[] supplementalData, int approvedAmount, string authCode, ChipData chipData)
                {
                    var keyData = new List<string>();
                    if (supplementalData != null && supplementalData.Length > 0)
                    {
                        keyData.AddRange(supplementalData);
                    }
                    keyData.Add(approvedAmount.ToString());
                    keyData.Add(authCode);
                    keyData.Add(chipData == null ? null : Convert.ToBase64String(chipData.Serialize()));

                    return BuildComputeMACCommand(keyIdentifier, keyData.ToArray());
                }

                /// <summary>
                /// Build the actual compute MAC cmd using the callers key data along with pertinent KSN data (to send back to host).
                /// </summary>
                /// <param name="keyIdentifier"></param>
                /// <param name="keyData"></param>
                private static ComputeMACCommand BuildComputeMACCommand(short keyIdentifier, string[] keyData)
                {
                    var concat = string.Join("|", keyData);
                    
                    var macData = System.Text.Encoding.ASCII.GetBytes(concat);

                    int padLen = 0;
                    var remainder = macData.Length % 8;
                    if (remainder > 0)
                    {
                        padLen = 8 - remainder;
                    }

                    var cdata = new byte[macData.Length + 8 + padLen];

                    cdata[3] = (byte)keyIdentifier;

                    // arraycopy macData starting at 8 in cdata
                    Array.Copy(macData, 0, cdata, 8, macData.Length);

                    return new ComputeMACCommand(cdata);
                }

                private enum PosEntryMode : int
                {
                    Unspecified = 0,
                    Keyed = 1,
                    SwipedTrunc = 2,
                    Chip = 5,
                    ChipContactless = 7,
                    Swiped = 90,
                    Rfid = 91,
                    CPQR = 203,
                    Scanned = 204,
                    InApp = 205,
                    PayPal = 206
                }

                private ComputeMACCommand(byte[] data) : base(0x85, 0x00, 0x00, data) { }
            }


            /// <summary>
            /// 08h, P1h = 01h
            /// 
            /// Action
            /// Create a directory on the DFS.
            /// 
            /// Request Data
            /// 1-byte Number of directory name characters.
            /// N-byte Directory name
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful, directory created
            ///     01 - Directory exists
            ///     05 - Incomplete Request
            /// </summary>
            public class CreateDirectoryDfsCommand : RamDfsCommand
            {
                /// <param name="data">1-byte Number of directory name characters. N-byte Directory name</param>
                public CreateDirectoryDfsCommand(byte[] data) : base(0x01, data) { }
            }

            /// <summary>
            /// 08h, P1h = 02h
            /// 
            /// Action
            /// Rename the specified directory on the DFS.
            /// 
            /// Request Data
            /// 1-byte Number of old name characters.
            /// N-byte Old directory name
            /// 1-byte Number of new directory name characters.
            /// N-byte New directory name
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful
            ///     01 - Directory Rename Failed
            ///     02 - Input parameter error
            ///     05 - Incomplete Request
            /// </summary>
            public class RenameDirectoryDfsCommand : RamDfsCommand
            {
                /// <param name="data">1-byte Number of old name characters. N-byte Old name 1-byte Number of new directory name characters. N-byte New directory name</param>
                public RenameDirectoryDfsCommand(byte[] data) : base(0x02, data) { }
            }

            /// <summary>
            /// 08h, P1h = 03h
            /// 
            /// Action
            /// Delete the specified directory on the DFS and all files/subdirectories contained in it.
            /// 
            /// Request Data
            /// 1-byte Number of directory name characters.
            /// N-byte Directory name
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful
            ///     01 - Directory delete failed
            ///     02 - Directory not empty
            ///     05 - Incomplete Request
            /// </summary>
            public class DeleteDirectoryDfsCommand : RamDfsCommand
            {
                /// <param name="data">1-byte Number of directory name characters. N-byte Directory name</param>
                public DeleteDirectoryDfsCommand(byte[] data) : base(0x03, data) { }
            }

            /// <summary>
            /// 08h, P1h = 04h
            /// 
            /// Action
            /// Create a data file on the DFS.
            /// 
            /// Request Data
            /// 1-byte Number of file name characters.
            /// N-byte File name
            /// 3-byte File Length
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful
            ///     01 - Operation failed, file exists
            ///     02 - Operation failed, not enough space
            ///     03 - Operation failed, file name length is exceed
            ///     05 - Incomplete Request
            /// </summary>
            public class CreateDataFileDfsCommand : RamDfsCommand
            {
                /// <param name="data">1-byte Number of file name characters. N-byte File name 3-byte File Length</param>
                public CreateDataFileDfsCommand(byte[] data) : base(0x04, data) { }
            }

            /// <summary>
            /// 08h, P1h = 05h
            /// 
            /// Action
            /// Write a data block to the data file being downloaded.
            /// 
            /// Request Data
            /// 3-byte Data Block Start Position
            /// 3-byte Data Block Length
            /// N-byte Data Block
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful
            ///     02 - Operation failed
            ///     05 - Incomplete Request
            ///     06 - VERIFY outside boundaries of file
            /// </summary>
            public class WriteDataFileBlockDfsCommand : RamDfsCommand
            {
                /// <param name="data">3-byte Data Block Start Position 3-byte Data Block Length N-byte Data Block</param>
                public WriteDataFileBlockDfsCommand(byte[] data) : base(0x05, data) { }
            }

            /// <summary>
            /// 08h, P1h = 06h
            /// 
            /// Action
            /// Add all data files to data file list and reset current download file.
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful
            ///     01 - Failed to put files
            /// </summary>
            public class AddAllDataFilesDfsCommand : RamDfsCommand
            {
                public AddAllDataFilesDfsCommand() : base(0x06, null) { }
            }

            /// <summary>
            /// 08h, P1h = 07h
            /// 
            /// Action
            /// Request to upload data file of specific name
            /// 
            /// Request Data
            /// nth – file name data string
            /// 
            /// Response Data
            /// 1-byte Status
            /// nth – file contents
            /// </summary>
            public class UploadDataFileDfsCommand : RamDfsCommand
            {
                /// <param name="data">nth – file name data string</param>
                public UploadDataFileDfsCommand(byte[] data) : base(0x07, data) { }
            }

            /// <summary>
            /// 08h, P1h = 08h
            /// 
            /// Action
            /// Upload a data file’s data block.
            /// 
            /// Request Data
            /// 3-byte Data Block Start Position
            /// 3-byte Data Block Length
            /// nth – file name data string
            /// 
            /// Response Data
            /// 1-byte Status
            /// 00 - Success
            /// 01 - 5-byte Rx File Length followed by File Data
            /// </summary>
            public class UploadDataFileBlockDfsCommand : RamDfsCommand
            {
                /// <param name="data">3-byte Data Block Start Position 3-byte Data Block Length nth – file name data string</param>
                public UploadDataFileBlockDfsCommand(byte[] data) : base(0x08, data) { }
            }

            /// <summary>
            /// 08h, P1h = 09h
            /// 
            /// Action
            /// Delete a data file.
            /// 
            /// Request Data
            /// 1-byte Number of file name characters.
            /// nth – file name data string
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful
            ///     01 - Failed, file not exist
            ///     05 - Incomplete Request
            /// </summary>
            public class DeleteDataFileDfsCommand : RamDfsCommand
            {
                /// <param name="data">1-byte Number of file name characters. nth – file name data string</param>
                public DeleteDataFileDfsCommand(byte[] data) : base(0x09, data) { }
            }

            /// <summary>
            /// 08h, P1h = 0Ah
            /// 
            /// Action
            /// Rename a data file.
            /// 
            /// Request Data
            /// 1-byte Number of old file name characters.
            /// nth – old file name string
            /// 1-byte Number of new file name characters.
            /// nth – new file name string
            /// 
            /// Response Data
            /// 1-byte Status
            ///     00 - Successful
            ///     01 - Failed, old file not exist
            ///     02 - Failed, new file exist
            ///     03 - Input parameter error
            ///     05 - Incomplete Request
            /// </summary>
            public class RenameDataFileDfsCommand : RamDfsCommand
            {
                /// <param name="data">1-byte Number of old file name characters. nth – old file name string 1-byte Number of new file name characters. nth – new file name string</param>
                public RenameDataFileDfsCommand(byte[] data) : base(0x0A, data) { }
            }

            /// <summary>
            /// 08h, P1h = 0Bh
            /// 
            /// Action
            /// List the files of a directory.
            /// 
            /// Request Data
            /// 1-byte Number of directory name characters.
            /// nth – directory name data string
            /// 
            /// Response Data
            /// 1-byte Status
            /// 1-byte Length of file list
            /// N-byte File list
            /// </summary>
            public class ListDFSDirectoryDfsCommand : RamDfsCommand
            {
                /// <param name="data">1-byte Number of directory name characters. nth – directory name data string</param>
                public ListDFSDirectoryDfsCommand(byte[] data) : base(0x0B, data) { }
            }

            /// <summary>
            /// 08h, P1h = 0Ch
            /// 
            /// Action
            /// Get the data file system status.
            /// 
            /// Request Data
            /// None.
            /// 
            /// Response Data
            /// 1-byte Status
            /// 3-byte Block Size (value is 0x40 [64-bytes])
            /// 3-byte Total Blocks
            /// 3-byte Free Blocks
            /// </summary>
            public class GetDFSStatusDfsCommand : RamDfsCommand
            {
                public GetDFSStatusDfsCommand() : base(0x0C, new byte[0]) { }
            }

            public class DfsStatusResponse
            {
                public bool Success { get; private set; }

                public int BlockSizeInBytes { get; private set; }

                public int TotalBlocks { get; private set; }

                public int FreeBlocks { get; private set; }

                public decimal TotalMB { get; private set; }

                public decimal AvailableMB { get; private set; }

                public static DfsStatusResponse Parse(IRamResponse response)
                {
                    var requestResult = new StandardRamCommands.DfsStatusResponse();
                    if (response == null || !response.IsSuccess)
                    {
                       requestResult.Success = false;
                       return requestResult;
                    }

                    requestResult.Success = true;
                    requestResult.BlockSizeInBytes += response.Data[0] << 24;
                    requestResult.BlockSizeInBytes += response.Data[1] << 16;
                    requestResult.BlockSizeInBytes += response.Data[2] << 8;
                    requestResult.BlockSizeInBytes += response.Data[3];

                    requestResult.TotalBlocks += response.Data[4] << 24;
                    requestResult.TotalBlocks += response.Data[5] << 16;
                    requestResult.TotalBlocks += response.Data[6] << 8;
                    requestResult.TotalBlocks += response.Data[7];

                    requestResult.FreeBlocks += response.Data[8] << 24;
                    requestResult.FreeBlocks += response.Data[9] << 16;
                    requestResult.FreeBlocks += response.Data[10] << 8;
                    requestResult.FreeBlocks += response.Data[11];

                    requestResult.TotalMB = ((decimal)requestResult.TotalBlocks * requestResult.BlockSizeInBytes / MaxDataFileLength) / MaxDataFileLength;
                    requestResult.AvailableMB = ((decimal)requestResult.FreeBlocks * requestResult.BlockSizeInBytes / MaxDataFileLength) / MaxDataFileLength;

                    return requestResult;
                }
            }

            /// <summary>
            /// 09h, P1h = 01h
            /// 
            /// Action
            /// Open CFS download session.
            /// </summary>
            public class OpenDownloadSessionCfsCommand : RamCfsCommand
            {
                public OpenDownloadSessionCfsCommand() : base(0x01, null) { }
            }

            /// <summary>
            /// 09h, P1h = 02h
            /// Close CFS download session.
            /// </summary>
            public class CloseDownloadSessionCfsCommand : RamCfsCommand
            {
                public CloseDownloadSessionCfsCommand() : base(0x02, null) { }
            }

            /// <summary>
            /// 09h, P1h = 03h
            /// 
            /// Action
            /// Request to start to write a file.
            /// 
            /// Request Data
            /// 1-byte file name length
            /// file name
            /// 2-byte or 4-byte file content length, depends on the P2 parameter
            /// </summary>
            public class RequestWriteFileCfsCommand : RamCfsCommand
            {
                public RequestWriteFileCfsCommand(byte[] data) : base(0x03, data) { }
            }

            /// <summary>
            /// 09h, P1h = 0Fh
            /// 
            /// Action
            /// Request to start to write a file. Allows a larger payload to be sent to the Cfs.
            /// 
            /// Request Data
            /// 1-byte file name length
            /// file name
            /// 4-byte file content length, depends on the P2 parameter
            /// </summary>
            public class RequestWriteFileTetraCfsCommand : RamCfsCommand
            {
                public static RequestWriteFileTetraCfsCommand Get(string filename, long length)
                {
                    List<byte> cmdbytes = new System.Collections.Generic.List<byte>();
                    var bytes = System.Text.Encoding.ASCII.GetBytes(filename);
                    cmdbytes.Add((byte)bytes.Length);
                    cmdbytes.AddRange(bytes);
                    cmdbytes.Add((byte)(length));
                    cmdbytes.Add((byte)(length >> 8));
                    cmdbytes.Add((byte)(length >> 16));
                    cmdbytes.Add((byte)(length >> 24));

                    return new RequestWriteFileTetraCfsCommand(cmdbytes.ToArray());
                }

                private RequestWriteFileTetraCfsCommand(byte[] data) : base(0x0F, data) { }
            }

            /// <summary>
            /// 09h, P1h = 04h
            /// 
            /// Action
            /// Write file block data to the CFS.
            /// 
            /// Request Data
            /// 2-byte or 4-byte start position of the block data, depends on the P2 parameter
            /// 3-byte block data length
            /// n-byte block data
            /// 
            /// Response Data
            /// 1-byte Status
            /// 00 - Successful
            ///     01 - Reboot required
            ///     02 - Write failed, incorrect file length
            /// </summary>
            public class WriteFileBlockCfsCommand : RamCfsCommand
            {
                public WriteFileBlockCfsCommand(byte[] data) : base(0x04, data) { }
            }

            /// <summary>
            /// 09h, P1h = 05h
            /// 
            /// Action
            /// Request to delete the specified file on CFS.
            /// 
            /// Request Data
            /// 1-byte file name length
            /// file name
            /// 
            /// Response Data
            /// 1-byte status
            /// 00 - Successful
            ///     01 - Delete file failed
            /// </summary>
            public class DeleteFileCfsCommand : RamCfsCommand
            {
                public DeleteFileCfsCommand(byte[] data) : base(0x05, data) { }
            }

            /// <summary>
            /// 09h, P1h = 10h
            /// 
            /// Action
            /// Request to delete the specified file on CFS. Allows extended length filenames.
            /// 
            /// Request Data
            /// 1-byte file name length
            /// file name
            /// 
            /// Response Data
            /// 1-byte status
            /// 00 - Successful
            ///     01 - Delete file failed
            /// </summary>
            public class DeleteFileTetraCfsCommand : RamCfsCommand
            {
                public DeleteFileTetraCfsCommand(byte[] data) : base(0x10, data) { }
            }

            /// <summary>
            /// 09h, P1h = 06h
            /// 
            /// Action
            /// Request to add the updated file to the CFS file list.
            /// 
            /// Response Data
            /// 1-byte Status
            /// </summary>
            public class AddFileCfsCommand : RamCfsCommand
            {
                public AddFileCfsCommand() : base(0x06, null) { }
            }

            /// <summary>
            /// 09h, P1h = 0Ah
            /// 
            /// Action
            /// Request to get the sart status of the file system.
            /// 
            /// Response Data
            /// 4-byte represent the remain flash memory (in hex form)
            /// 4-byte file number
            /// </summary>
            public class RequestCFSStatusCfsCommand : RamCfsCommand
            {
                public RequestCFSStatusCfsCommand() : base(0x0A, null) { }
            }

            /// <summary>
            /// 09h, P1h = 0Bh
            /// 
            /// Action
            /// Request to list the files stored in CFS.
            /// 
            /// Response Data
            /// 1-byte Length of file list
            /// N-byte contents of file list
            /// </summary>
            public class RequestListOfFilesCfsCommand : RamCfsCommand
            {
                public RequestListOfFilesCfsCommand() : base(0x0B, null) { }
            }

            /// <summary>
            /// 09h, P1h = 11h
            /// 
            /// Request to list the files stored in CFS. Allows 32 character filenames.
            /// 
            /// Response Data
            /// 1-byte Length of file list
            /// N-byte contents of file list
            /// </summary>
            public class RequestListOfFilesTetraCfsCommand : RamCfsCommand
            {
                public RequestListOfFilesTetraCfsCommand() : base(0x11, null) { }
            }

            /// <summary>
            /// 09h, P1h = 0Ch
            /// 
            /// Action
            /// Request to defragment the CFS.
            /// </summary>
            public class DeFragmentCFSCfsCommand : RamCfsCommand
            {
                public DeFragmentCFSCfsCommand() : base(0x0C, null) { }
            }

            /// <summary>
            /// 09h, P1h = 0Dh
            /// 
            /// Action
            /// Create a configuration file on the CFS.
            /// 
            /// Request Data
            /// 1-byte function code
            /// 01h - Backlight Setting
            /// 02h - Screen Saver Setting
            /// 03h - Audio Volume Setting
            /// If 01h
            /// 1-byte backlight flag
            /// 01h - Enable
            /// 00h - Disable
            /// 2-byte timeout value
            /// If 02h
            /// 1-byte display contrast value
            /// 2-byte timeout value
            /// If 03h
            /// 1-byte audio volume
            /// 
            /// Response Data
            /// 1-byte Status
            /// 00 - Successful
            ///     01 - File exists
            /// </summary>
            public class SWConfigurationFileCreationRequestCfsCommand : RamCfsCommand
            {
                public SWConfigurationFileCreationRequestCfsCommand(byte[] data) : base(0x0D, data) { }
            }

            /// <summary>
            /// 09h, P1h = 0Eh
            /// 
            /// Action
            /// Create a download script file.
            /// 
            /// Request Data
            /// 1-byte Number of DOWNLOAD script characters.
            /// nth – download script file data
            /// 
            /// Response Data
            /// 1-byte Status
            /// 00 - Successful
            ///     01 - Download script file exists
            ///     02 - Operation failed
            /// nth bytes - Remaining bytes free for download scripts
            /// </summary>
            public class DownloadScriptCreationRequestCfsCommand : RamCfsCommand
            {
                /// <param name="data">1-byte Number of DOWNLOAD script characters. nth – download script file data</param>
                public DownloadScriptCreationRequestCfsCommand(byte[] data) : base(0x0E, data) { }
            }

            

            /// <summary>
            /// 08h, P1h = 00h, P2h = 06h
            /// 
            /// Action
            /// Retrieves a PIN (ACCEL and has no MSR. No last 4 in display)
            /// 
            /// Request Data
            /// 2-byte Language Code (Follows ISO 639-1 standard.)
            /// 1-byte Function Code: 00 to Retrieve DUKPT (default)
            /// 4-byte Key Index
            /// 4-byte ATM: Present but not supported
            /// 6-byte PAN (12 BCD digits)
            /// 
            /// Response Data
            /// 8-byte length encrypted pin - block
            /// 10-byte initial key serial number (KSN) of encrypted Pin
            /// 4-byte MAC value to validate PIN-block integrity
            /// </summary>
            public class GetDukptPin : RamCommand
            {
                /// <summary>
                /// GET DUKPT PIN using PAN only decryption. Note that device requires 12 BCD digits.
                /// </summary>
                public static GetDukptPin Create(byte[] pan12bcd, string langCode, int key, bool allowPinBypass = false)
                {
                    var data = new List<byte>();
                    data.AddRange(new byte[] { (byte)langCode[0], (byte)langCode[1] });
                    data.Add(0x00);
                    data.AddRange(new byte[] { 0x00, 0x00, 0x00, (byte)key });
                    data.AddRange(new byte[4]); // Atm id not used (no MSR support so far).
                    data.AddRange(pan12bcd);
                    if (allowPinBypass)
                    {
                        data.AddRange(new byte[2]);
                        data.AddRange(new byte[] { 0xEA, 0x60 });
                        data.Add(0x01);
                    }

                    return new GetDukptPin(data.ToArray());
                }

                /// <summary>
                /// GET DUKPT PIN using track2e to derive PAN digits for decryption. Can exist in form ";=" or "%=".
                /// </summary>
                public static GetDukptPin Create(string track2e, string langCode, int key, bool allowPinBypass = false)
                {
                    var panBytes = new byte[6];
                    var iSeparator = track2e.IndexOf('=');
                    if (iSeparator > 0)
                    {
                        var pan = track2e.Substring(0, iSeparator - 1);
                        panBytes = HexUtil.HexToBytes(pan.Substring(pan.Length - 12));
                    }

                    return Create(panBytes, langCode, key, allowPinBypass);
                }

                private GetDukptPin(byte[] pan12bcd) : base((byte)0x08, (byte)0x00, (byte)0x06, pan12bcd) { }
            }

            public class OnlinePinResponse
            {
                public string PinBlock { get; }
                public string PinKsn { get; }
                public string Mac { get; }

                public OnlinePinResponse(IRamResponse response)
                {
                    int pinBlockBytes = 8;
                    int pinKeyBytes = 10;
                    int start = pinBlockBytes + pinKeyBytes;

                    this.PinBlock = HexUtil.HexFromBytes(response.Data, 0, pinBlockBytes).ToUpper();
                    this.PinKsn = HexUtil.HexFromBytes(response.Data, pinBlockBytes, pinKeyBytes).ToUpper();
                    this.Mac = HexUtil.HexFromBytes(response.Data, start, response.Data.Length - start).ToUpper();
                }
            }

            /// <summary>
            /// 81h, P1h = 09h
            /// 
            /// Action
            /// Destroy any and all valid BIN list entries.
            /// </summary>
            public class BinListClearCommand : RamDoubleByteLengthCommand
            {
                public BinListClearCommand() : base(0x81, 0x09, 0, new byte[0]) { }
            }

            /// <summary>
            /// 84h P1 0Dh
            /// 
            /// Identifies current EMV app selection state, provides index of BIN list.
            /// 
            /// No Request or Response Data
            /// </summary>
            public class GetBinListIndexCommand : RamCommand
            {
                public GetBinListIndexCommand() : base(0x84, 0x0D, 0x00) { }

                /// <summary>
                /// Get the BIN index options where the return bytes map to a state of the device invoking an EMV transaction.
                /// </summary>
                public static BinIndexOptions GetBinIndexOptions(IRamResponse response)
                {
                    var idx = BinIndexOptions.NotFound;
                    if(response == null || !response.IsSuccess || response.Data.Length < 2)
                    {
                        return idx;
                    }

                    if(response.Data[0] == 0xff && response.Data[1] == 0xff)
                    {
                        return idx;
                    }

                    idx = (BinIndexOptions)((response.Data[0] << 8) + response.Data[1]);

                    return idx;
                }
            }

            /// <summary>
            /// 81h, P1h = 08h
            /// </summary>
            public class SubmitBinRangesCommand : RamDoubleByteLengthCommand
            {
                public static IEnumerable<SubmitBinRangesCommand> CreateBinRangeCommands(IDictionary<string, string> bins)
                {
                    var commands = new List<SubmitBinRangesCommand>();

                    // Support 50 bins per command, post an extra command if necessary.
                    var data = new List<byte>();
                    data.Add(0);

                    int binsInCommand = 0;
                    foreach (var bin in bins)
                    {
                        if (binsInCommand == 50)
                        {
                            data[0] = (byte)binsInCommand;
                            commands.Add(new SubmitBinRangesCommand(data.ToArray()));
                            data = new List<byte>();
                            data.Add(0);
                            binsInCommand = 0;
                        }
                        
                        binsInCommand++;
                        var id = System.Text.Encoding.ASCII.GetBytes(bin.Key);
                        var idx = HexUtil.HexToBytes(bin.Value);

                        data.Add((byte)id.Length);
                        data.AddRange(id);
                        data.AddRange(idx);
                    }

                    if(binsInCommand > 0)
                    {
                        data[0] = (byte)binsInCommand;
                        commands.Add(new SubmitBinRangesCommand(data.ToArray()));
                    }

                    return commands;
                }

                /// <param name="data">1-byte number of BIN-Ranges being entered + BIN-ID/Index0 pairs</param>
                private SubmitBinRangesCommand(byte[] data) : base(0x81, 0x08, 0, data) { }
            }
            
            /// <summary>
            /// 84h, 00h, 00h
            /// </summary>
            public class GetEncryptedDataStatusE2ECommand : RamCommand
            {
                public GetEncryptedDataStatusE2ECommand() : base(0x84, 0x00, 0x00) { }
            }  

            /// <summary>
            /// 84h, 01h, P2h
            /// 
            /// Action
            /// Initiates a card data entry session
            /// 
            /// Request Data
            /// (2-byte field)
            /// 
            /// </summary>
            public class CardDataKeyEntryE2ECommand : RamCommand
            {
                public CardDataKeyEntryE2ECommand(byte p2) : base(0x84, 0x01, p2) { }
            }

            /// <summary>
            /// 84h, 0Ah, P2h
            /// </summary>
            public class CardDataKeyEntryExtendedE2ECommand : RamCommand
            {
                public static CardDataKeyEntryExtendedE2ECommand GetKeyedEntryPrompt(bool disableCvv)
                {
                    return new CardDataKeyEntryExtendedE2ECommand(P2, disableCvv ? new byte[] { NO_CVV, 0xff, 0xff, 0x00 } : new byte[] { CVV, 0xff, 0xff, 0x00 });
                }

                private CardDataKeyEntryExtendedE2ECommand(byte p2, byte[] data) : base(0x84, 0x0a, p2, data) { }

                private static byte P2 = 0x02, CVV = 0x08, NO_CVV = 0x09;
            }

            /// <summary>
            /// 84h, 02h, P2h
            /// 
            /// Action
            /// Terminal will verify project's RIP software configuration settings for date validation
            /// 
            /// Request Data
            /// 2-byte max length.
            /// 1-byte Min required (years), 1-byte Max allowed (years)
            /// 1-byte Min required (months), 1-byte Max allowed (months)
            /// 
            /// </summary>
            public class CheckDatesE2ECommand : RamCommand
            {
                public CheckDatesE2ECommand(byte p2, byte[] data) : base(0x84, 0x02, p2, data) { }
            }

            /// <summary>
            /// 84h, 03h, 00h
            /// 
            /// Action
            /// Terminal will check MSR reading Tracks 1&amp;2 to determine if valid service code is assigned
            /// 
            /// Request Data
            /// 1-byte length of array
            /// x-bytes of pre-programmed values, ordered least to most priority
            /// </summary>
            public class CheckServiceCodeE2ECommand : RamCommand
            {
                public CheckServiceCodeE2ECommand(byte[] data) : base(0x84, 0x03, 0x00, data) { }
            }

            /// <summary>
            /// 
            /// 84h, 05h, P2h
            /// 
            /// Action
            /// Terminal will decrypts all MSR reads for Tracks 1,2,and 3 using the TDES encryption protocol or no encryption.
            /// Data returned for Secure Key or Unencrypted will return string containing pair-wise digits representing each byte in hex.
            /// 
            /// Request Data
            /// 00h = 3DES - Triple Data Encryption Standard TDES
            /// 01h = 0 = Clear Text
            /// </summary>
            public class SelectEncryptionLevelE2ECommand : RamCommand
            {
                public SelectEncryptionLevelE2ECommand(byte p2) : base(0x84, 0x05, p2) { }
            }

            /// <summary>
            /// The Get Card Data 84 06 command returns encrypted or unencrypted MSR data.
            /// 
            /// 84h, 06h, P2h
            /// 
            /// Request Data
            /// Disables Masked PAN from being returned in the results from the MSR swipe of 3DES encrypted cards
            /// 00h - No Disable of Masked PAN
            /// 01h - Disable of Masked PAN (5Ah) for 3DES type cards read
            /// 
            /// </summary>
            public class GetCardDataE2ECommand : RamCommand
            {
                public GetCardDataE2ECommand(byte p2) : base(0x84, 0x06, p2) { }
            }

            /// <summary>
            /// 04 00 10 This command allows the ARC to go into a screen saver mode. It is acceptable (and preferable) to not send this command, as turning on screen saver mode has no effect on the normal ARC operation. It simply serves to save power by turning off the backlight
            /// </summary>
            public class TurnOnScreenSaverCommand : RamCommand
            {
                public TurnOnScreenSaverCommand() : base(0x04, 0x00, 0x10) { }
            }

            /// <summary>
            /// 04 00 11
            /// command turns off screen saver. It is relevant only if command 04 00 10 had been sent. A Mag-swipe or key press also turns screensaver off without touching the command otherwise.
            /// </summary>
            public class TurnOffScreenSaverCommand : RamCommand
            {
                public TurnOffScreenSaverCommand() : base(0x04, 0x00, 0x11) { }
            }

            /// <summary>
            /// 0E 00 00.
            /// </summary>
            public class PrinterStatusCommand : PrinterRamCommand
            {
                public PrinterStatusCommand() : base(0x0E, 0x00, 0x00) { }
            }

            /// <summary>
            /// 0E 01 00
            /// 
            /// Response: Byte 1: 0: OK; 1: error (other than no paper); 2: head too hot; 4: out of paper.
            /// </summary>
            public class PrinterSetJustificationCommand : PrinterRamCommand
            {
                public PrinterSetJustificationCommand() : base(0x0E, 0x01, 0x00) { }
            }

            /// <summary>
            /// 0E 02 00.
            /// </summary>
            public class PrinterSetFontStandardCommand : PrinterRamCommand
            {
                public PrinterSetFontStandardCommand() : base(0x0E, 0x02, 0x00) { }
            }

            /// <summary>
            /// 0E 02 01.
            /// </summary>
            public class PrinterSetFontDoubleWidthCommand : PrinterRamCommand
            {
                public PrinterSetFontDoubleWidthCommand() : base(0x0E, 0x02, 0x01) { }
            }

            /// <summary>
            /// 0E 02 02.
            /// </summary>
            public class PrinterSetFontDoubleHeightCommand : PrinterRamCommand
            {
                public PrinterSetFontDoubleHeightCommand() : base(0x0E, 0x02, 0x02) { }
            }

            /// <summary>
            /// 0E 02 03.
            /// </summary>
            public class PrinterSetFontDoubleSizeCommand : PrinterRamCommand
            {
                public PrinterSetFontDoubleSizeCommand() : base(0x0E, 0x02, 0x03) { }
            }


            /// <summary>
            /// 0E 02 04.
            /// </summary>
            public class PrinterSetFontQuadrupleSizeCommand : PrinterRamCommand
            {
                public PrinterSetFontQuadrupleSizeCommand() : base(0x0E, 0x02, 0x04) { }
            }

            /// <summary>
            /// 0E 02 05.
            /// </summary>
            public class PrinterSetFont48ColumnModeCommand : PrinterRamCommand
            {
                public PrinterSetFont48ColumnModeCommand() : base(0x0E, 0x02, 0x05) { }
            }

            /// <summary>
            /// 0E 02 06.
            /// </summary>
            public class PrinterSetFont42ColumnModeCommand : PrinterRamCommand
            {
                public PrinterSetFont42ColumnModeCommand() : base(0x0E, 0x02, 0x06) { }
            }

            /// <summary>
            /// 0E 03 00
            /// Response:
            /// Returns the data back on successful setting.
            /// Byte 1: 0: OK; 1: error (other than no paper); 2: head too hot; 4: out of paper.
            /// </summary>
            public class PrinterSetFormatCommand : PrinterRamCommand
            {
                public PrinterSetFormatCommand() : base(0x0E, 0x03, 0x00) { }
            }

            /// <summary>
            /// 0E 10 00
            /// </summary>
            public class PrinterPrintTextCommand : PrinterRamCommand
            {
                public PrinterPrintTextCommand(byte[] messageBytes) : base(0x0E, 0x10, 0x00, messageBytes)
                {
                }
            }

            /// <summary>
            /// 0E 20 00
            /// Response:
            /// Byte 1: 0: OK; 1: error (other than no paper); 2: head too hot; 4: out of paper.
            /// </summary>
            public class PrinterPaperFeedCommand : PrinterRamCommand
            {
                public PrinterPaperFeedCommand() : base(0x0E, 0x20, 0x00) { }
            }

            public class PrinterPaperFeedHalfLinesCommand : PrinterRamCommand
            {
                public PrinterPaperFeedHalfLinesCommand(int halfLines) : base(0x0E, 0x20, (byte)halfLines) { }
            }

            public class PrinterRamCommand : RamCommand
            {
                public PrinterRamCommand(byte ins, byte p1, byte p2) : base(ins, p1, p2) { }

                public PrinterRamCommand(byte ins, byte p1, byte p2, byte[] data) : base(ins, p1, p2, data) {}

                public override byte[] ToBytes()
                {
                    if (this.Data == null || this.Data.Length == 0)
                    {
                        return new byte[] { 0xFF, this.Instruction, this.Param1, this.Param2, 0x00, 0x00 };
                    }

                    // header word, 5 bytes + data length + trailer byte
                    int len = Data.Length;
                    byte[] cmd = new byte[len + 6];
                    cmd[0] = 0xFF;
                    cmd[1] = Instruction;
                    cmd[2] = Param1;
                    cmd[3] = Param2;
                    cmd[4] = (byte)len;

                    // copy data to within the command
                    Array.Copy(Data, 0, cmd, 5, len);
                    cmd[len + 5] = 0x00;

                    return cmd;
                }
            }

            /// <summary>
            /// 0E 20 FF.
            /// </summary>
            public class PrinterPaperEjectCommand : PrinterRamCommand
            {
                public PrinterPaperEjectCommand() : base(0x0E, 0x20, 0xFF) { }
            }
        }

        /// <summary>
        /// Compatbility facts for the device characteristics.
        /// </summary>
        public partial class Compatibility
        {
            /// <summary>
            /// Firmware version.
            /// </summary>
            public Version Version;
            /// <summary>
            /// Hardware abbreviation.
            /// </summary>
            public string Hardware;

            // N.B.: Arc-specific compatibility data.  See the ARC Software to Hardware Configuration Guide.
            private readonly bool _supportExtendedCardKeyEntry;
            private readonly bool _supportNonNumericTextPrompts;
            private readonly bool _supportEcrPrompts;
            private readonly bool _supportsUnionPay;
            private readonly bool _supportsJCB;
            private readonly bool _supportsAmExDrlSets;
            private readonly bool _supportsVisaTransactionRestarts;
            private readonly bool _supportsMarkupType;
            private readonly bool _supportsDirectConfigReport;
            private readonly bool _supportsBarcodeReads;
            private readonly bool _supportsVisaDrlSets;
            private readonly bool _supportsFastFileWrite;
            private readonly bool _supportsFirmwareWrite;
            private readonly bool _supportsDccConfirmationV2;
            private readonly bool _supportsDccConfirmationV3;
            private readonly bool _supportsMerchantChoiceRouting;
            private readonly bool _supportsStandalonePinRequestBypass;
            private readonly bool _supportsBinList;

            /// <param name="version">Firmware release without its three-character prefix, e.g. "2109".</param>
            /// <param name="hardware">Hardware identifier the terminal reports.</param>
            public Compatibility(string version, string hardware)
            {
                Version = RamVersion.GetComparableDotVersion(version);
                Hardware = hardware;

                _supportExtendedCardKeyEntry = RamVersion.SupportsExtendedKeyedEntry.IsCompatible(Version);
                _supportNonNumericTextPrompts = RamVersion.SupportsNonNumericKeypressPrompts.IsCompatible(Version);
                _supportEcrPrompts = RamVersion.SupportsEcrDisplay.IsCompatible(Version);
                _supportsUnionPay = RamVersion.SupportsUnionPay.IsCompatible(Version);
                _supportsJCB = RamVersion.SupportsJCB.IsCompatible(Version);
                _supportsAmExDrlSets = RamVersion.SupportsAmExExpressPayDrlSets.IsCompatible(Version);
                _supportsVisaTransactionRestarts = RamVersion.SupportsMobileDeviceRestart.IsCompatible(Version);
                _supportsMarkupType = RamVersion.SupportsMarkupType.IsCompatible(Version);
                _supportsDirectConfigReport = RamVersion.SupportsDirectConfigReport.IsCompatible(Version);
                _supportsBarcodeReads = RamVersion.SupportsBarCodeReads.IsCompatible(Version);
                _supportsVisaDrlSets = RamVersion.SupportsVisaDrlSets.IsCompatible(Version);
                _supportsFastFileWrite = RamVersion.SupportsFastFileWrite.IsCompatible(Version);
                _supportsFirmwareWrite = RamVersion.SupportsFirmwareWrite.IsCompatible(Version);
                _supportsDccConfirmationV2 = RamVersion.SupportsDccChoiceV2.IsCompatible(Version);
                _supportsDccConfirmationV3 = RamVersion.SupportsDccChoiceV3.IsCompatible(Version);
                _supportsMerchantChoiceRouting = RamVersion.SupportsMerchantChoiceRouting.IsCompatible(Version);
                _supportsStandalonePinRequestBypass = RamVersion.SupportsStandalonePinRequestBypass.IsCompatible(Version);
                _supportsBinList = RamVersion.SupportsBinList.IsCompatible(Version);
            }

            public bool CanSendExtendedCardKeyEntry { get { return _supportExtendedCardKeyEntry; } }
            public bool CanSendNonNumericTextPrompts { get { return _supportNonNumericTextPrompts; } }
            public bool CanDisplayEcrPrompts { get { return _supportEcrPrompts; } }
            public bool SupportsUnionPay { get { return _supportsUnionPay; } }
            public bool SupportsJCB { get { return _supportsJCB; } }
            public bool SupportsAmExDrlSets { get { return _supportsAmExDrlSets; } }
            public bool SupportsScaTransactionRestarts { get { return _supportsVisaTransactionRestarts; } }
            public bool SupportsMarkupType { get { return _supportsMarkupType; } }
            public bool SupportsDirectConfigReport { get { return _supportsDirectConfigReport; } }
            public bool SupportsBarcodeReads { get { return _supportsBarcodeReads; } }
            public bool SupportsVisaDrlSets { get { return _supportsVisaDrlSets; } }
            public bool SupportsFastFileWrite { get { return _supportsFastFileWrite; } }
            public bool SuportsFirmwareWrite { get { return _supportsFirmwareWrite; } }
            public bool SupportsDccConfirmationV2 { get { return _supportsDccConfirmationV2; } }
            public bool SupportsDccConfirmationV3 { get { return _supportsDccConfirmationV3; } }
            public bool SupportsMerchantChoiceRouting { get { return _supportsMerchantChoiceRouting; } }
            public bool SupportsBinList { get { return _supportsBinList; } }
        }
    }
}

