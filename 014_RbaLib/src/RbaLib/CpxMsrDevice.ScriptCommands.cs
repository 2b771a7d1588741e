using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using MsrLib;
using MsrLib.Logging;
using LorroTra;
using static RbaLib.RbaUtil;

using ZalroNo;
using static ZalroNo.Message;
namespace RbaLib
{
    internal partial class CpxMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IArgvBuilderVariableProvider
    {
        #region Driver-specific configuration

        /// <summary>
        /// Returns CustomDefaultConfiguration whenever it is set; otherwise builds a fresh
        /// DeviceConfiguration on every call, so a caller may change the returned object without
        /// affecting later calls. The only outside inputs are the terminalId and merchantId kernel
        /// settings and the embedded CA key text.
        /// </summary>
        public DeviceConfiguration GetDefaultConfiguration()
        {
            {
                // A custom default is returned as the same object, and none of the hardcoded
                // settings below are merged into it.
                var ccfg = CustomDefaultConfiguration;
                if (ccfg != null)
                    return ccfg;
            }

            var cfg = new DeviceConfiguration();
            cfg.Meta = new MetadataConfiguration {
                ConfigVersion = 0,
                Description = "Hardcoded default dev/test configuration",
            };
            cfg.MacCalculatorType = MacCalculatorType.GlobalEastEmv;
            cfg.HostSupportType = HostSupporType.GlobalEast;

            // The init script shows a message, then EMV.INIT runs DoEmvInit with the B2
            // configuration built below, and 6S.AE falls through ExecuteScriptCommand's default
            // branch to be sent as written.
            cfg.Init = new InitConfiguration {
                InitScript = new[] {
                    new CpxScriptCommand(0, "DISP.C\x1C\x1C" +
                        "Initializing\x1C\x1C"),
                    new CpxScriptCommand(0, "EMV.INIT"),
                    new CpxScriptCommand(0, "6S.AE"),
                },
            };
            // Each prompt pairs its display text with an index and a MAC string;
            // RegisterSecurePrompts sends them in this order as 56.x commands, writing the index
            // as two hex digits.
            cfg.SecurePrompts = new CpxRegisteredPrompt[] {
                
                new CpxRegisteredPrompt("TIP AMOUNT                      ", 0, "1A278C31"),
                new CpxRegisteredPrompt("MONTANT POURBOIR                ", 1, "A8AA7476"),
                new CpxRegisteredPrompt("AMOUNT CASH BACK                ", 2, "2B3ED1FA"),
                new CpxRegisteredPrompt("MONTANT A RENDRE                ", 3, "6FAF09A4"),
                new CpxRegisteredPrompt("ENTER TIP % & OK                ", 4, "8D10C4B2"),
                new CpxRegisteredPrompt("ENTR % POURB-OK                 ", 5, "1C2F432D"),
                new CpxRegisteredPrompt("ENTER TIP $ & OK                ", 6, "CCAF472E"),
                new CpxRegisteredPrompt("POURBOIRE $ + OK                ", 7, "A9AAB021"),
                new CpxRegisteredPrompt(" ENTER CASHBACK                 ", 8, "F5058E39"),
                new CpxRegisteredPrompt("INTR RETRAIT ESP                ", 9, "CC07F293"),
                new CpxRegisteredPrompt("ENTER TIP % & OK                ", 10, "8D10C4B2"),
                new CpxRegisteredPrompt("POURBOIRE % + OK                ", 11, "039DF091"),
                new CpxRegisteredPrompt("CARD NO  & OK                   ", 12, "B40A7341"),
                new CpxRegisteredPrompt("NO CARTE & OK                   ", 13, "28DF1B27"),
                new CpxRegisteredPrompt("EXPIRY MMYY & OK                ", 14, "3DFB2E7E"),
                new CpxRegisteredPrompt("EXPIRN MMAA & OK                ", 15, "3934420C"),
            };

            var debitCardType = new CardTypeDefinition {
                TypeName = "Interac",
                CardTypeCode = "A",
                Flags = CardTypeFlags.Interac,
            };
            var creditCardType = new CardTypeDefinition {
                TypeName = "Credit",
                CardTypeCode = "B",
                Flags = CardTypeFlags.None,
            };
            // Every entry spans the full 000000 to 999999 range, so the entries differ only in the
            // third code, the card type and the chip mode.
            cfg.BinMap = new BinMapTable {
                Entries = new List<BinMapEntry>() {
                    new BinMapEntry("000000", "999999", "120", debitCardType, ChipMode.NonChip),
                    new BinMapEntry("000000", "999999", "220", debitCardType, ChipMode.ChipCard),
                    new BinMapEntry("000000", "999999", "2xx", creditCardType, ChipMode.ChipCard),
                    new BinMapEntry("000000", "999999", "6xx", creditCardType, ChipMode.ChipCard),
                    new BinMapEntry("000000", "999999", "xxx", creditCardType, ChipMode.NonChip),
                    new BinMapEntry("000000", "999999", "xxx", creditCardType, ChipMode.NonChip),
                }.ToArray(),
            };

            cfg.Idle = new IdleConfiguration {
                IdleScript = new[] {
                    new CpxScriptCommand(-1, "DISP.C\x1C\x1C" +
                        "Have a\x1C" +
                        "nice day\x1C"),
                },
            };

            // This one NOP command instance is shared by several of the scripts below.
            var nopCommand = new CpxScriptCommand("NOP", -1);
            cfg.Read = new ReadConfiguration {
                Mode = ReadOperationMode.TryRetryFail,
                RetryLimit = 3,

                TryScript = new[] {
                    new CpxScriptCommand(0, "SC.07"),     // clear status register
                    new CpxScriptCommand(0, "READ.IS"),
                    nopCommand,
                },
                RequireInsertScript = new[] {
                    new CpxScriptCommand(0, "5B.20"),     // Mode = insert card
                    new CpxScriptCommand(0, "SC.07"),     // clear status register
                    new CpxScriptCommand(0, "READ.I"),
                    nopCommand,
                },
                RetryScript = new[] {
                    new CpxScriptCommand(0x2ee, "5B.51"), // Mode = cannot read card
                    new CpxScriptCommand(0, "READ.S"),
                    nopCommand,
                },
                FailScript = new[] {
                    new CpxScriptCommand(0, "SC.12"),     // cancel acquire
                    new CpxScriptCommand(0x1f4, "5B.20"), // Mode = insert card
                    new CpxScriptCommand(0x177, "5B.20"), // Mode = insert card (second time, for blink)
                    new CpxScriptCommand(0, "6K.6CARD NO  & OK                   0C" +
                                            "EXPIRY MMYY & OK                0E"),
                    nopCommand,
                },
                SuccessScript = new[] {
                    new CpxScriptCommand(-1, "DISP.C\x1C\x1C" +
                        "{PP.PLEASE_WAIT}\x1C\x1C"),
                },

                ClessFallbackScript = new[] {
                    new CpxScriptCommand(0, "EMV.CLOSE_SESSION"),
                    new CpxScriptCommand(0, "59.0"),      // Disable reader
                    new CpxScriptCommand(0, "READ.IS"),
                    nopCommand,
                },
                EmvStartScript = new[] {
                    new CpxScriptCommand(0, "EMV.CLOSE_SESSION"),
                    new CpxScriptCommand(0, "59.0"),      // Disable reader
                    new CpxScriptCommand(0, "EMV.OPEN_SESSION"),
                    new CpxScriptCommand(-1, "EMV.START"),
                    nopCommand,
                },
            };
            // FallbackScript refers to the same array as TryScript, so a change to that array's
            // elements shows in both scripts.
            cfg.Read.FallbackScript = cfg.Read.TryScript;

            // Each completion script displays its result and ends with ENDTRANS, which
            // ExecuteScriptCommand maps to TerminatePayment(null); appamount and remamount are
            // supplied by GetVariable.
            cfg.Completion = new CompletionConfiguration {
                ApprovalScript = new[] {
                    new CpxScriptCommand(3000, "DISP.C\x1C\x1C" +
                        "{PP.APPROVED}\x1C\x1C" +
                        "{appamount:C}"),
                    new CpxScriptCommand(0, "ENDTRANS."),
                },
                PartialScript = new[] {
                    new CpxScriptCommand(3000, "DISP.C\x1C" +
                        "{PP.APPROVED}\x1C" +
                        "{appamount:C}\x1C" +
                        "AMOUNT DUE\x1C" +
                        "{remamount:C}"),
                    new CpxScriptCommand(0, "ENDTRANS."),
                },
                DeclineScript = new[] {
                    new CpxScriptCommand(3000, "DISP.C\x1C\x1C" +
                        "{PP.DECLINED}\x1C\x1C"),
                    new CpxScriptCommand(0, "ENDTRANS."),
                },
            };

            // The B2 ConfigObject is stored on cfg.B2ConfigObject, and DoEmvInit later hands it to
            // PINPadVega to build the EMV init data, so these terminal, AID and key settings reach
            // the device through EMV.INIT.
            var b2Cfg = new ZalroNo.ConfigObject();
            var clessCfg = b2Cfg.Contactless = new ConfigObject.ContactlessProperties();
            clessCfg.ContactlessSupport = TxnObject.ContactlessSupportType.PINPad;
            clessCfg.TerminalCapabilities = "E02040";
            clessCfg.AddTerminalCapabilities = "6000F0B001";
            clessCfg.Visa.EnableMSD = true;
            clessCfg.MasterCard.EnableMChip = true;
            clessCfg.MasterCard.EnableMStripe = true;
            clessCfg.Amex.EnableExpressPayMSD = true;
            var termCfg = b2Cfg.Terminal = new ConfigObject.TerminalProperties();
            termCfg.MerchantLanguage = TxnObject.Language.English;
            termCfg.CardEntryTimeout = 60000;
            termCfg.PINEntryTimeout = 90000;
            termCfg.StandardEntryTimeout = 45000;
            termCfg.MerchantCatCode = "5735";
            termCfg.EnableDebitCashback = false;
            termCfg.EnableBranchTerminal = false;
            termCfg.EnableDebitCashback = true;
            termCfg.EnableDebitTip = true;
            var host = b2Cfg.Host = new ConfigObject.HostProperties();
            host.Type = "None";
            // A missing setting yields null and falls back to the default ID; a setting of another
            // type would fail the string cast.
            host.TerminalID = (string)_kernel.GetSetting("terminalId") ?? "12345";
            host.MerchantID = (string)_kernel.GetSetting("merchantId") ?? "67890";
            var emvCfg = b2Cfg.EMV = new ConfigObject.EMVProperties();
            emvCfg.EnableEMV = true;
            emvCfg.TerminalCapabilities = "E0B8C8";
            emvCfg.AdditionalTerminalCapabilities = "F000F0F001";
            emvCfg.CountryCode = "124";
            emvCfg.CurrencyCode = "124";
            emvCfg.TerminalType = "22";
            b2Cfg.RIDList = new List<ConfigObject.RIDProperties>();
            var visaRID = new ConfigObject.RIDProperties();
            visaRID.RID = "A000000003";
            visaRID.Name = "Visa";
            visaRID.AIDList = new List<ConfigObject.AIDProperties>();
            var aid1 = new ConfigObject.AIDProperties();
            aid1.AID = "A0000000031010";
            aid1.Name = "Visa Credit";
            aid1.EnablePartialSelection = true;
            aid1.EnableFallback = true;
            aid1.AppVersion = "008C";
            aid1.MaxTargetPercentage = 0;
            aid1.TargetPercentage = 0;
            aid1.Threshold = 0;
            aid1.FloorLimit = 0;
            aid1.TACDefault = "D84000A800";
            aid1.TACDenial = "0010000000";
            aid1.TACOnline = "D84004F800";
            aid1.DefaultTDOL = "9F020695055F2A029A039C019F3704";
            aid1.DefaultDDOL = "9F3704";
            visaRID.AIDList.Add(aid1);
            b2Cfg.RIDList.Add(visaRID);
            var intacRID = new ConfigObject.RIDProperties();
            intacRID.RID = "A000000277";
            intacRID.Name = "Interac";
            intacRID.AIDList = new List<ConfigObject.AIDProperties>();
            var aid2 = new ConfigObject.AIDProperties();
            aid2.AID = "A0000002771010";
            aid2.Name = "Interac Debit";
            aid2.EnablePartialSelection = true;
            aid2.EnableFallback = false;
            aid2.AppVersion = "0001";
            aid2.MaxTargetPercentage = 0;
            aid2.TargetPercentage = 0;
            aid2.Threshold = 0;
            aid2.FloorLimit = 0;
            aid2.TACDefault = "FC50F8A8F0";
            aid2.TACDenial = "1010580000";
            aid2.TACOnline = "FCF8E4B870";
            aid2.DefaultTDOL = "9F020695055F2A029A039C019F3704";
            aid2.DefaultDDOL = "9F3704";
            intacRID.AIDList.Add(aid2);
            b2Cfg.RIDList.Add(intacRID);
            // The CA key list is parsed from the embedded GP_CAKey_txt text through
            // ParseCAKeyFile.
            var cakeyReader = new StringReader(GP_CAKey_txt);
            b2Cfg.CAKeys = new List<ConfigObject.CAKey>(ParseCAKeyFile(cakeyReader));

            cfg.B2ConfigObject = b2Cfg;

            return cfg;
        }

        #endregion

        #region Script

        /// <summary>
        /// Fits s into exactly length characters: null or empty gives all spaces, 'C' centers, 'R'
        /// right-aligns and any other align value left-aligns, with too-long text trimmed on the
        /// side the alignment pushes it out of. For length 16 and "ABC" with 'C', xLen is 13 and
        /// pad is 6, giving six spaces, ABC and seven trailing spaces; a 20-character string with
        /// 'C' gets pad -2, so two characters are cut from the front and two from the end.
        /// </summary>
        private static string PadTo(string s, int length, char align)
        {
            if (s == null)
                return new string(' ', length);
            int xLen = length - s.Length;
            if (xLen == 0)
                return s;
            // Only an empty string reaches this test, since a non-null s makes xLen equal length
            // only when its length is zero.
            if (xLen == length)
                return new string(' ', length);
            int pad = 0;
            switch (align)
            {
                case 'C': pad = xLen / 2; break;
                case 'R': pad = xLen; break;
            }
            if (pad != 0)
            {
                // A negative pad means the text is too long, and dropping its first -pad
                // characters takes that share of the overflow from the left; xLen is then adjusted
                // so any overflow still left is cut from the end.
                if (pad < 0)
                    s = s.Substring(-pad);
                else if (pad > 0)
                    s = new StringBuilder(pad + s.Length)
                        .Append(' ', pad)
                        .Append(s)
                        .ToString();
                xLen -= pad;
            }
            // Whatever difference remains is settled on the right: extra characters are cut off
            // and missing ones are filled with spaces.
            if (xLen < 0)
                s = s.Substring(0, length);
            else if (xLen > 0)
                s = s.PadRight(length);
            return s;
        }

        /// <summary>
        /// Turns a DISP.&lt;modes&gt;&lt;FS&gt;line1&lt;FS&gt;... script string into 58.0041
        /// followed by four 16-character lines. Only the first character of the modes field is used
        /// as the default alignment, L when that field is empty; fields past the fourth line are
        /// ignored and unfilled lines stay SixteenSpaces. A line may start with one or more ESC
        /// pairs, where ESC followed by &lt;, | or &gt; sets that line's alignment to L, C or R;
        /// any other character after ESC is dropped without changing the mode.
        /// </summary>
        private static string BuildDispCommand(string dispcmd)
        {
            // The first five characters, the DISP. prefix, are skipped, so a shorter string would
            // throw here.
            var comps = dispcmd.Substring(5).Split(FS_array);
            string modes = comps[0];
            char defaultMode = 'L';
            if (modes.Length > 0)
                defaultMode = modes[0];
            var fixedLines = new[] { SixteenSpaces, SixteenSpaces, SixteenSpaces, SixteenSpaces };
            for (int i = 1; i < comps.Length && i < fixedLines.Length + 1; i++)
            {
                string comp = comps[i];
                char mode = defaultMode;
                while (comp.Length >= 2 && comp[0] == '\x1B')
                {
                    switch (comp[1])
                    {
                        case '<': mode = 'L'; break;
                        case '|': mode = 'C'; break;
                        case '>': mode = 'R'; break;
                    }
                    comp = comp.Substring(2);
                }
                fixedLines[i - 1] = PadTo(comp, 16, mode);
            }
            // 71 is the 7 characters of 58.0041 plus four lines of 16, a width PadTo guarantees.
            var sb = new StringBuilder(71);
            sb.Append("58.0041");
            for (int i = 0; i < fixedLines.Length; i++)
            {
                sb.Append(fixedLines[i]);
            }
            return sb.ToString();
        }

        #endregion

        #region Comm

        private static bool IsCancelResponse(byte[] x)
        {
            return StartsWith(x, "50.");
        }
        /// <summary>
        /// Sends 50. and waits up to 1500 ms for a reply starting with 50.; success means only that
        /// such a reply arrived, not what it contained.
        /// </summary>
        private bool CancelCurrentCommand()
        {
            byte[] response = SendMessageWaitReply("50.", 1500, IsCancelResponse);
            return (response != null);
        }

        /// <summary>
        /// Accepts a reply of at least six bytes that starts with F0. and has the value 7 at index
        /// 5; the length check keeps that index in range.
        /// </summary>
        private static bool IsSmartCardResponse(byte[] x)
        {
            return x.Length >= 6
                && StartsWith(x, "F0.")
                && x[5] == 7;
        }
        /// <summary>
        /// Writes an F0 smart card message with code 18, the same value as hex 12 used by SC.12; it
        /// reports only whether the write succeeded and waits for no reply.
        /// </summary>
        private bool CancelSmartCardCommand()
        {
            if (!dev.WriteF0Message(CpxCommManager.F0MessageType.SmartCard, 0, 18))
                return false;
            return true;
        }
        #endregion

        #region Script Commands

        /// <summary>
        /// Returns the text before the first '.', or the whole command when it has none; for
        /// example EMV.START gives EMV and DISP.C gives DISP.
        /// </summary>
        private static string GetCommandType(string cmd)
        {
            int idx = cmd.IndexOf('.');
            if (idx < 0)
                return cmd;
            return cmd.Substring(0, idx);
        }

        private bool ExecuteScriptCommand(CpxScriptCommand cmd)
        {
            return ExecuteScriptCommand(null, cmd);
        }
        /// <summary>
        /// The api argument is passed only to self-executing commands and to EMVCMD, and the
        /// overload above passes null; the return value tells whether the step succeeded.
        /// </summary>
        private bool ExecuteScriptCommand(IScriptCommandApi api, CpxScriptCommand cmd)
        {
            // The command is encoded and made printable only when Debug1 logging is on, so that
            // cost is skipped otherwise.
            if (log.WillLog(MsrLogLevel.Debug1))
            {
                var b = Encoding.GetBytes(cmd.Command);
                log.LogMessage(MsrLogLevel.Debug1, "Executing script command: {0}", PrintableString.CreatePrintableString(b, 0, b.Length, true));
            }

            // A command that can run itself bypasses the prefix routing entirely.
            if (cmd.CanSelfExecute)
                return cmd.SelfExecute(api);

            string ctype = GetCommandType(cmd.Command);
            string rawMessage = cmd.Command;
            switch (ctype)
            {
                // ENDTRANS and IDLE report success whatever TerminatePayment or RunIdleScript do.
                case "ENDTRANS":
                    TerminatePayment(null);
                    return true;
                case "IDLE":
                    RunIdleScript();
                    return true;
                // Placeholders are resolved before the text is split and padded, so a substituted
                // value counts toward the 16-character line width and may be cut by PadTo.
                case "DISP":
                    rawMessage = BuildDispCommand(ResolvePlaceholders(cmd.Command));
                    break;
                // SC, READ and EMV handlers receive the command with placeholders unresolved and
                // parse their own subcommand text.
                case "SC":
                    return RunScCommand(rawMessage);
                case "READ":
                    return RunReadCommand(rawMessage);
                case "REGPROMPTS":
                    return RegisterSecurePrompts();
                case "EMV":
                    return RunEmvCommand(rawMessage);
                case "EMVCMD":
                    return RunEmvSubcommand(api, cmd);
                // Any other prefix is sent to the device after placeholder resolution, which is
                // how codes like 5B.20, 59.0 and 6S.AE in the default scripts reach it.
                default:
                    rawMessage = ResolvePlaceholders(rawMessage);
                    break;
            }

            return SendMessage(rawMessage);
        }

        /// <summary>
        /// Registers the configured secure prompts, preferring _configuration.SecurePrompts over
        /// _promptsToRegister; having no prompts counts as success. Prompts are sent one at a time,
        /// each waiting up to 3000 ms for its reply, and a failure stops the loop with the earlier
        /// prompts already registered.
        /// </summary>
        private bool RegisterSecurePrompts()
        {
            var prompts = _configuration.SecurePrompts ?? _promptsToRegister;
            if (prompts == null || prompts.Length == 0)
                return true;
            log.LogMessage(MsrLogLevel.Verbose, "Registering {0} secure prompts", prompts.Length);
            foreach (CpxRegisteredPrompt prompt in prompts)
            {
                log.LogMessage(MsrLogLevel.Verbose, "Registering secure prompt #{0}: '{1}' ({2})", prompt.Index, prompt.Text, prompt.Mac);
                // Builds 56. plus two uppercase hex digits of the index, then the text and the
                // MAC; index 10, for example, becomes 56.0A.
                string reg56x = String.Format("56.{0:X2}{1}{2}", prompt.Index, prompt.Text, prompt.Mac);
                byte[] response = SendMessageWaitReply(reg56x, 3000, Is56Response);
                if (response == null)
                {
                    log.LogMessage(MsrLogLevel.Error, "Failed to send 56.x command!");
                    return false;
                }
                // Byte 3 is the first character after the 56. prefix and carries the status: 0
                // passes, 2 is logged as a MAC mismatch and passed over, and any other value
                // aborts.
                char code = (char)response[3];
                if (code == '2')
                {
                    log.LogMessage(MsrLogLevel.Warning, "56.x command failed with status 2 (MAC mismatch); forging on anyway...");
                }
                else if (code != '0')
                {
                    log.LogMessage(MsrLogLevel.Error, "56.x command failed with status {0}", code);
                    return false;
                }
            }

            return true;
        }

        private bool RunReadCommand(string cmd_str)
        {
            // Strips the five-character READ. prefix; the remainder must equal one of the
            // subcommands exactly, with no trailing text.
            cmd_str = cmd_str.Substring(5);
            switch (cmd_str)
            {
                // INIT starts TryScript through RunBackgroundScript and returns true at once,
                // without waiting for that script's outcome.
                case "INIT":
                    RunBackgroundScript("TryScript", _configuration.Read.TryScript);
                    return true;
                case "S":
                    return RunReadS();
                case "IST":
                    return RunReadIst();
                case "IS":
                    return RunReadIs();
                case "I":
                    return RunReadI();
                default:
                    log.LogMessage(MsrLogLevel.Error,
                        "Script contains invalid READ subcommand: {0}", cmd_str);
                    return false;
            }
        }

        /// <summary>
        /// Maps the payment mode to the PURCHASE or RETURN text; any other mode gives an empty
        /// string, which PadTo turns into a blank line.
        /// </summary>
        private string GetCpxTransactionDesc()
        {
            switch (this._paymentMode)
            {
                case PaymentMode.Purchase:
                    return GetCpxText(PINPadMessageID.PURCHASE);
                case PaymentMode.Return:
                    return GetCpxText(PINPadMessageID.RETURN);
            }
            return "";
        }

        /// <summary>
        /// Shows the insert-or-swipe prompt with the transaction text and amount. In E2EE mode the
        /// four lines go out as one 6I command; otherwise an F0 MSR message with code 3 is written
        /// first, and if that write fails no display command is sent. ToString("C") formats the
        /// amount with the current culture's currency symbol and separators.
        /// </summary>
        private bool RunReadIs()
        {
            if (_e2eeMode)
                return Run6ICommand(false, new[] {
                    GetCpxTransactionDesc(),
                    _origPaymentAmount.ToString("C"),
                    GetCpxText(PINPadMessageID.INSERT_OR),
                    GetCpxText(PINPadMessageID.SWIPE_CARD),
                });

            if (!dev.WriteF0Message(CpxCommManager.F0MessageType.Msr, 0, 0x03))
                return false;

            string cmd58 = BuildCpx58Mode01(
                GetCpxTransactionDesc(),
                _origPaymentAmount.ToString("C"),
                GetCpxText(PINPadMessageID.INSERT_OR),
                GetCpxText(PINPadMessageID.SWIPE_CARD), true);
            return dev.WriteMessage(cmd58);
        }

        /// <summary>
        /// Same flow as RunReadIs, with the INSERT_TAP_OR text in place of INSERT_OR.
        /// </summary>
        private bool RunReadIst()
        {
            if (_e2eeMode)
                return Run6ICommand(false, new[] {
                    GetCpxTransactionDesc(),
                    _origPaymentAmount.ToString("C"),
                    GetCpxText(PINPadMessageID.INSERT_TAP_OR),
                    GetCpxText(PINPadMessageID.SWIPE_CARD),
                });

            if (!dev.WriteF0Message(CpxCommManager.F0MessageType.Msr, 0, 0x03))
                return false;

            string cmd58 = BuildCpx58Mode01(
                GetCpxTransactionDesc(),
                _origPaymentAmount.ToString("C"),
                GetCpxText(PINPadMessageID.INSERT_TAP_OR),
                GetCpxText(PINPadMessageID.SWIPE_CARD), true);
            return dev.WriteMessage(cmd58);
        }
        /// <summary>
        /// Uses the 58 mode 0 display even in E2EE mode and succeeds only when Cpx58Mode0 reports
        /// CpxInputType.None.
        /// </summary>
        private bool RunReadI()
        {
            return Cpx58Mode0(
                GetCpxText(PINPadMessageID.USE_CHIP),
                CpxBlankLine,
                GetCpxText(PINPadMessageID.INSERT_CARD),
                CpxBlankLine
            ) == CpxInputType.None;
        }
        /// <summary>
        /// Same flow as RunReadIs but prompts only for a swipe, with a blank fourth line.
        /// </summary>
        private bool RunReadS()
        {
            if (_e2eeMode)
                return Run6ICommand(false, new[] {
                    GetCpxTransactionDesc(),
                    _origPaymentAmount.ToString("C"),
                    GetCpxText(PINPadMessageID.SWIPE_CARD),
                    CpxBlankLine,
                });

            if (!dev.WriteF0Message(CpxCommManager.F0MessageType.Msr, 0, 0x03))
                return false;

            string cmd58 = BuildCpx58Mode01(
                GetCpxTransactionDesc(),
                _origPaymentAmount.ToString("C"),
                GetCpxText(PINPadMessageID.SWIPE_CARD),
                CpxBlankLine, true);
            return dev.WriteMessage(cmd58);
        }

        /// <summary>
        /// Builds 6I.3001, then either 15 in cycle mode or the line count as one character followed
        /// by 1, then each line centered to 16 characters and followed by FS, and drops the
        /// separator after the last line before sending. With four lines and cycleMode false the
        /// header is 6I.300141; the count stays a single digit only for up to nine lines.
        /// </summary>
        private bool Run6ICommand(bool cycleMode, string[] lines)
        {
            // 9 covers the seven-character prefix and the two mode characters; each line adds 16
            // characters plus one separator.
            var sb = new StringBuilder(9 + (lines.Length * (16 + 1)));
            sb.Append("6I.3001");
            if (cycleMode)
                sb.Append("15");
            else
                sb.Append((char)('0' + lines.Length)).Append('1');
            foreach (var line in lines)
                sb.Append(PadTo(line, 16, 'C')).Append(FS);
            --sb.Length;
            return SendMessage(sb.ToString());
        }

        /// <summary>
        /// Builds the EMV init data from the B2 configuration and the device serial number, then
        /// runs EMV_INIT inside its own open and close of an EMV session. The session is closed
        /// even when the init fails; a close failure returns false even after a successful init,
        /// otherwise the init result is returned.
        /// </summary>
        private bool DoEmvInit()
        {
            var pinpad = new PINPadVega(_configuration.B2ConfigObject);
            byte[] initData = pinpad.BuildInitilizationData(null, GetDeviceSerialNumber());
            if (!OpenEmvSession())
            {
                log.LogMessage(MsrLogLevel.Error, "Unable to open EMV session");
                return false;
            }
            CpxEmvCommandStatus emvStatus;
            bool ret = dev.EmvInit(initData, initData.Length, out emvStatus);
            if (!ret)
                log.LogMessage(MsrLogLevel.Error, "EMV_INIT failed: " + emvStatus.ToString());
            if (!CloseEmvSession())
            {
                log.LogMessage(MsrLogLevel.Error, "Unable to close EMV session");
                return false;
            }
            return ret;
        }

        private bool RunEmvCommand(string cmd_str)
        {
            // Strips the four-character EMV. prefix and splits the rest on FS_array; the first
            // field selects the subcommand and later fields are its arguments, which
            // STOP_TRANSACTION reads.
            cmd_str = cmd_str.Substring(4);
            string[] cmd_args = cmd_str.Split(FS_array);
            switch (cmd_args[0])
            {
                case "INIT":
                    return DoEmvInit();
                case "OPEN_SESSION":
                    return OpenEmvSession();
                case "CLOSE_SESSION":
                    return CloseEmvSession();
                case "START":
                    return StartEmv();
                case "START_CONTACTLESS":
                    return StartEmvContactless();
                case "STOP_TRANSACTION":
                    return StopEmvTransaction(cmd_args);
                default:
                    log.LogMessage(MsrLogLevel.Error,
                        "Script contains invalid smart card subcommand: {0}", cmd_str);
                    return false;
            }
        }

        /// <summary>
        /// Expects args[1] to hold the reason code in hex, and a missing argument throws. After
        /// sending, it waits up to 3500 ms on _emvClosedSignal whether or not the send worked, and
        /// the result reflects only the send, not whether the signal arrived.
        /// </summary>
        private bool StopEmvTransaction(string[] args)
        {
            byte byte2 = (byte)int.Parse(args[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            CpxEmvCommandStatus emvStatus;
            var ok = dev.SendEmvAsyncCommand(VegaEmvService.EMV_STOP_TRANSACTION, (VegaEmvReason)byte2, null, out emvStatus);
            if (!ok)
            {
                log.LogMessage(MsrLogLevel.Error, "Error sending EMV_STOP_TRANSACTION request: " + emvStatus.ToString());
            }
            _emvClosedSignal.WaitOne(3500, false);
            return ok;
        }

        /// <summary>
        /// Sets _didEmvStart before anything can fail, then sends EMV_START with a payload of one
        /// leading 0xFF byte followed by TLV data: POS entry mode in 9F39, the transaction type in
        /// FF04 unless the mode has none, and the sequence counter as BCD in 9F41.
        /// </summary>
        private bool StartEmv()
        {
            _didEmvStart = true;

            var td = _termData;
            // seq is the counter's value after the increment, so a counter at 0 sends sequence 1.
            var seq = ++td.EmvSequenceCounter;
            var tlv = new List<ChipDataElement>();
            tlv.Add(new ChipDataElement(0x9F39, pos_entrymode_emv));
            var txnType = GetEmvTransactionType();
            if (txnType != PINPadVega.EmvTransactionType.EMV_TRANSACTION_NONE)
                tlv.Add(new ChipDataElement(0xFF04, new[] { (byte)txnType }));
            tlv.Add(ChipDataElement.CreateBcd(0x9F41, seq, 8));
            var stream = new MemoryStream();
            stream.WriteByte(0xFF);
            CpxTlvParser.EncodeTlvDataTo(stream, tlv);
            var emvData = stream.ToArray();

            return SendEmvAsyncReply(VegaEmvService.EMV_START, (VegaEmvReason)0xFF, emvData, true);
        }

        /// <summary>
        /// Maps Purchase to EMV_PURCHASE and Return to EMV_REFUND; other modes give
        /// EMV_TRANSACTION_NONE, which both EMV start methods treat as leaving the FF04 tag out.
        /// </summary>
        private PINPadVega.EmvTransactionType GetEmvTransactionType()
        {
            switch (this._paymentMode)
            {
                case PaymentMode.Purchase:
                    return PINPadVega.EmvTransactionType.EMV_PURCHASE;
                case PaymentMode.Return:
                    return PINPadVega.EmvTransactionType.EMV_REFUND;
            }
            return PINPadVega.EmvTransactionType.EMV_TRANSACTION_NONE;
        }

        /// <summary>
        /// Starts a contactless EMV transaction with TLV data for the transaction type, the amount
        /// in tag 81, a zero in 9F04 and a 9F5A flag that is 0 because proc_cvm stays false. It
        /// waits for the reply and sets _didClessStart only when one arrives with reason EMV_OK; a
        /// missing reply or any other reason returns false.
        /// </summary>
        private bool StartEmvContactless()
        {
            var tlvdata = new List<ChipDataElement>();
            bool proc_cvm = false;

            var txnType = GetEmvTransactionType();
            if (txnType != PINPadVega.EmvTransactionType.EMV_TRANSACTION_NONE)
                tlvdata.Add(new ChipDataElement(0xFF04, new[] { (byte)txnType }));

            // The amount is scaled to hundredths and the int cast drops any remaining fraction, so
            // 12.345 gives 1234.
            int amount = (int)(this._origPaymentAmount * 100);

            tlvdata.Add(new ChipDataElement(0x81, NetworkBitConverter.GetBytes(amount)));
            int balance = 0;
            tlvdata.Add(new ChipDataElement(0x9F04, NetworkBitConverter.GetBytes(balance)));
            tlvdata.Add(new ChipDataElement(0x9F5A, new[] { proc_cvm ? (byte)0x01 : (byte)0x00 }));

            var tlv = CpxTlvParser.EncodeTlvData(tlvdata);

            CpxEmvCommandStatus emvStatus;
            var reply = dev.SendEmvAsyncCommandAndWait(VegaEmvService.EMV_START_CONTACTLESS, (VegaEmvReason)0xFF, tlv, out emvStatus);
            if (reply == null)
            {
                log.LogMessage(MsrLogLevel.Error, "Error sending EMV_START_CONTACTLESS: Status = " + emvStatus.ToString());
                return false;
            }
            if (reply.Reason != VegaEmvReason.EMV_OK)
            {
                log.LogMessage(MsrLogLevel.Error, "EMV_START_CONTACTLESS error: Reason = " + reply.Reason.ToString());
                return false;
            }

            _didClessStart = true;
            return true;
        }

        #endregion

        #region Smart Card Commands

        private bool RunScCommand(string cmd_str)
        {
            // Strips the three-character SC. prefix; codes 04, 05, 07, 0B and 0C are parsed as hex
            // and written as the F0 smart card code, so 0B is sent as 11. Code 12 goes through
            // CancelSmartCardCommand, and any other text, including lowercase forms such as 0b, is
            // rejected.
            cmd_str = cmd_str.Substring(3);
            switch (cmd_str)
            {
                case "04":
                case "05":
                case "07":
                case "0B":
                case "0C":
                    return dev.WriteF0Message(CpxCommManager.F0MessageType.SmartCard, 0, Byte.Parse(cmd_str, NumberStyles.HexNumber));
                case "12":
                    return CancelSmartCardCommand();
                default:
                    log.LogMessage(MsrLogLevel.Error,
                        "Script contains invalid smart card subcommand: {0}", cmd_str);
                    return false;
            }
        }

        #endregion

        #region Placeholder Resolution

        /// <summary>
        /// Hands s to ArgvBuilder with this instance as the variable provider, so each placeholder
        /// name is looked up through GetVariable.
        /// </summary>
        private string ResolvePlaceholders(string s)
        {
            return ArgvBuilder.FormatArgument(s, this);
        }

        /// <summary>
        /// Resolves a placeholder name for ArgvBuilder without consulting varType. Names are tested
        /// in order: TRANSDESC and TMPR both give the transaction text, a PP. prefix looks up the
        /// rest of the name with GetCpxText, so PP.APPROVED asks for APPROVED, and amount and
        /// appamount return the stored amounts. Any other name goes to the configuration's
        /// ResolveString.
        /// </summary>
        public object GetVariable(ArgvBuilder.VarType varType, string name)
        {
            if (name == "TRANSDESC")
                return GetCpxTransactionDesc();
            if (name.StartsWith("PP."))
            {
                string key = name.Substring("PP.".Length);
                return GetCpxText(key);
            }
            if (name == "amount")
                return _origPaymentAmount;
            if (name == "appamount")
                return _approvedAmount;
            // The amount due minus the approved amount net of cashback and tip, with a null
            // cashback or tip counted as zero; due 50, approved 40 with cashback 5 and tip 2 gives
            // 50 - (40 - 5 - 2) = 17.
            if (name == "remamount")
                return _origAmountDue - (_approvedAmount - (_cashbackAmount ?? 0m) - (_tipAmount ?? 0m));
            if (name == "TMPR")
                return GetCpxTransactionDesc();
            return _configuration.ResolveString(0, name, name);
        }

        #endregion
    }
}
