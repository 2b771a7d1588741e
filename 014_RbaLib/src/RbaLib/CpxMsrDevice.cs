/*
 * Drives a CPX-family PIN pad by building fixed-layout ASCII commands and parsing the device's
 * replies by fixed byte offsets. The commands cover 58.x display and keyed-input prompts, 6C.x
 * scroll menus, 40.x working-key loads, 64.x/66.x MAC calculation and verification, and 69./6L.
 * PIN entry. Blocking calls go through SendMessageWaitReplyHandler or SendMessageWaitReply, and
 * these can be aborted by the shared _cancelPayment event. Script steps such as PromptForPin and
 * SendInteracMacCalculateCommand only write a command; their replies arrive later through
 * ReadCardStateMessageHandler, which routes each reply by its three-character prefix. _language,
 * _configuration, _sredData and _paymentState supply the prompt language, timeouts, card data and
 * MAC state. A CA key text format is also read and written here, one comma-separated record per
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using Language = ZalroNo.TxnObject.Language;
using PINPadMessageID = ZalroNo.Message.PINPadMessageID;
using CAKey = ZalroNo.ConfigObject.CAKey;

namespace RbaLib
{
    /// <summary>
    /// Driver for the Crypto EMV-G2 (CPX) family.
    /// Non-specific driver infrastructure is inherited from the MsrDeviceDriverBase class
    /// </summary>
    internal partial class CpxMsrDevice : MsrDeviceDriverBase, IMsrDeviceDriver, IArgvBuilderVariableProvider
    {
        #region Secure prompt definitions


        /// <summary>
        /// Display texts for the secure prompts, with an English and a French constant for each
        /// prompt. Each text fits within 16 characters, which is the line width that the 58.x and
        /// PIN-entry builders pad their other lines to.
        /// </summary>
        private const string EnterPinStringEnglish =            "ENTER PIN & OK  ";
        private const string EnterPinStringFrench =             "ENTRER NIP & OK ";
        private const string REEnterPinStringEnglish =              "REENTER PIN & OK";
        private const string REEnterPinStringFrench =               "RETAPER NIP & OK";
        private const string TipAmountEnglish =                 "TIP AMOUNT";
        private const string TipAmountFrench =                  "MONTANT POURBOIR";
        private const string CashbackAmountEnglish =            "AMOUNT CASH BACK";
        private const string CashbackAmountFrench =             "MONTANT A RENDRE";
        private const string TipPercentEnglish =                "ENTER TIP % & OK";
        private const string TipPercentFrench =                 "ENTR % POURB-OK";
        
        private const string EnterCurrentPinStringEnglish =     "ENTER PIN & OK  ";
        private const string EnterCurrentPinStringFrench =      "ENTER PIN & OK  ";
        private const string EnterNewPinStringEnglish =         "ENTER PIN & OK  ";
        private const string EnterNewPinStringFrench =          "ENTRER NIP & OK ";
        private const string ConfirmNewPinStringEnglish =       "ENTER PIN & OK  ";
        private const string ConfirmNewPinStringFrench =        "ENTRER NIP & OK ";
        

        /// <summary>
        /// Slots of the registered secure prompts. Their order is English then French for each
        /// prompt.
        /// </summary>
        private const int PromptMacTipAmountEnglish = 0;
        /// <summary>
        /// Each French slot is its English slot plus one, so slot = 2 × prompt number, plus 1 for
        /// French. For example, cash back is prompt 1, so its French slot is 2 × 1 + 1 = 3.
        /// </summary>
        private const int PromptMacTipAmountFrench = 1;
        private const int PromptMacCashbackEnglish = 2;
        private const int PromptMacCashbackFrench = 3;
        private const int PromptMacTipPercentEnglish = 4;
        private const int PromptMacTipPercentFrench = 5;

        #endregion




        #region Helper class declarations


        #endregion

        #region Member variables

        /// <summary>
        /// Connection that every command goes through; the script steps write to it directly with
        /// WriteMessage.
        /// </summary>
        private CpxEmvCommManager dev;
        private System.Threading.ManualResetEvent _idleEnabled;
        private System.Threading.ManualResetEvent _idleDisabled;
        /// <summary>
        /// When set, PromptForPin sends the 6L. command, which can carry an encrypted PAN, instead
        /// of the 69. command, which needs the clear PAN.
        /// </summary>
        private bool _e2eeMode;
        private Mutex _deviceLock;
        private DeviceOwner _lastOwner;
        private string _devicePath;
        private Thread input_thread;
        private Thread idle_thread;
        private Thread script_thread;

        private bool _keysNeeded;
        private bool _tryToLoadPersistedSessionKeys;
        private HostResponseData _curKeyData;
        private bool _useKeyExchange;

        /// <summary>
        /// CalculateInteracMac and SendInteracMacCalculateCommand copy the Interac sequence number
        /// into this state before building the MAC block from it; CalculateInteracMac also stores
        /// the resulting MAC here.
        /// </summary>
        private PaymentState _paymentState;

        private bool _stripReadAttempted;
        private RemoveCardReason _removeCardReason;
        private FallbackMode _msrFallbackMode;
        private bool _langSelected;
        private bool _interacMode;

        private AIDPropertiesEx _aidProperties;

        #region Payment transient state

        //For Every Payment
        private bool _inReadState;
        private bool _cardInserted;
        private bool _didClessStart;
        private bool _didEmvStart;
        private bool _chipMode;
        private int _readAttempts;
        private decimal _origAmountDue;
        private decimal _origPaymentAmount;
        private decimal _finalPaymentAmount;
        private decimal? _cashbackAmount;
        private decimal? _tipAmount;
        private decimal _approvedAmount;
        private PaymentMode _paymentMode; //Looks irrelevant, except for telium-type devices
        /// <summary>
        /// GetSecurePrompt picks the French prompt only when this is French; every other value gets
        /// the English prompt.
        /// </summary>
        private Language _language;
        private AccountType _accountType;
        /// <summary>
        /// Card data for PIN entry: cryptflag, aespan and maskedpan feed the encrypted 6L. form,
        /// and GetClearPan feeds the clear-PAN forms.
        /// </summary>
        private TeliumSredData _sredData;
        private MsrInputEventFields _cardSwipeData; //for EMV decline fallback
        private MsrInputEventFields _emvGoOnlineData; //for 6F00 recovery
        private MsrInputEventFields _swipeFallbackFields; //easier to keep the one used.
        private bool _authorizing;
        private MsrInputEventFields _failureDuringAuthorization;
        private HostResponseData _authResponseData;

        #endregion

        //Other Stuff
        private string _deviceSerialNumber;
        private string _deviceSerialNumber2;
        /// <summary>
        /// Source of the standard entry and PIN entry timeouts used by the prompts in this class.
        /// </summary>
        private DeviceConfiguration _configuration;
        private MessageFilter _msgfilter;

        /// <summary>
        /// Single-letter card type codes for BIN map entries: "A" for debit and "B" for credit.
        /// </summary>
        public const string BinMap_CardType_Debit = "A";
        public const string BinMap_CardType_Credit = "B";
        private static DeviceConfiguration _customDefaultConfiguration;
        private static CpxRegisteredPrompt[] _promptsToRegister;
        private bool _emvSessionOpen;
        #endregion

        #region State machine messages

        /// <summary>
        /// Message handler used while reading a card. A script error ends the payment with an
        /// InternalError failure result. A standard message is routed to a reply handler by its
        /// prefix. result is set to Handled only when something acted on the message. Unknown
        /// prefixes and other message types leave result as the caller passed it.
        /// </summary>
        private void ReadCardStateMessageHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
        {
            switch (message.MessageType)
            {
                // A script error ends the whole payment at once, not just the current command.
                case CpxMessageType.ScriptError:
                    //Script ended in error (unexpected reply, etc.)
                    TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError));
                    result = CpxMessageResult.Handled;
                    break;

                case CpxMessageType.StandardMessage:
                    byte[] reply = message.Data;

                    // Routing is by the three-character prefix (command code plus "."). The first
                    // prefix that matches wins, so the order of these checks only matters if two
                    // prefixes overlap.
                    if (StartsWith(reply, "6I."))
                    {
                        Handle6IReply(reply);
                        result = CpxMessageResult.Handled;
                    }
                    else if (StartsWith(reply, "6K."))
                    {
                        Handle6KReply(reply);
                        result = CpxMessageResult.Handled;
                    }
                    else if (StartsWith(reply, "F0."))
                    {
                        HandleF0Reply(reply);
                        result = CpxMessageResult.Handled;
                    }
                    else if (StartsWith(reply, "58."))
                    {
                        Handle58Reply(reply);
                        result = CpxMessageResult.Handled;
                    }
                    else if (StartsWith(reply, "69."))
                    {
                        Handle69Reply(reply);
                        result = CpxMessageResult.Handled;
                    }
                    else if (StartsWith(reply, "6L."))
                    {
                        // 6L. replies go to the same handler as 69. replies, because both are
                        // answers to the PIN entry commands built by BuildCpx6LPinEntry and
                        // BuildCpx69PinEntry.
                        Handle69Reply(reply);
                        result = CpxMessageResult.Handled;
                    }
                    else if (StartsWith(reply, "64."))
                    {
                        //comm issues
                        Handle64Reply(reply);
                        // 64. replies are MAC calculation answers, written without waiting by
                        // SendInteracMacCalculateCommand.
                        result = CpxMessageResult.Handled;
                    }
                    else
                    {
                        //ignore unknown replies
                    }

                    return;
                default:
                    return;
            }
        }
        #endregion

        #region Command/response message

        /// <summary>
        /// Reply predicate given to the wait handlers, so that only a message starting with "58."
        /// completes a 58.x command.
        /// </summary>
        private static bool Is58Response(byte[] x)
        {
            return StartsWith(x, "58.");
        }

        /// <summary>
        /// Builds "58." followed by the mode digit ('1' waits for a key, '0' does not), option
        /// "041", and the four lines, each passed through PadTo at width 16. For four 16-character
        /// lines the result is 3 + 1 + 3 + 64 = 71 characters, which is the builder's initial
        /// capacity.
        /// </summary>
        private static string BuildCpx58Mode01(string line1, string line2,
                                               string line3, string line4,
                                               bool waitForKeypress)
        {
            var builder = new StringBuilder(71);
            builder.Append("58.");
            //  mode
            builder.Append(waitForKeypress ? '1' : '0');

            //  option 4: 1 line, words
            //  C_LEFT | C_RIGHT | C_MIDDLE
            builder.Append("041");

            builder.Append(PadTo(line1, 16, 'C'));
            builder.Append(PadTo(line2, 16, 'C'));
            builder.Append(PadTo(line3, 16, 'C'));
            builder.Append(PadTo(line4, 16, 'C'));

            return builder.ToString();
        }

        /// <summary>
        /// Shows four lines without waiting for a key. A completed send and reply gives None; a
        /// send failure or timeout is mapped to its own input type, and any other status gives
        /// UnknownError. Unlike Cpx58Mode1, a failed wait does not cancel the current device
        /// command.
        /// </summary>
        private CpxInputType Cpx58Mode0(string line1, string line2, string line3, string line4)
        {
            string command = BuildCpx58Mode01(line1, line2, line3, line4, false);
            SendMessageWaitReplyHandler handler = new SendMessageWaitReplyHandler(this, command, -1, Is58Response);
            
            // A true result means the 58. reply arrived before _cancelPayment was set or the wait
            // ended.
            if (handler.SendAndWait(_cancelPayment))
                return CpxInputType.None;

            switch (handler.Status)
            {
                case SendMessageWaitReplyStatus.SendFailed:
                    return CpxInputType.SendFailure;
                case SendMessageWaitReplyStatus.TimedOut:
                    return CpxInputType.Timeout;
            }
            return CpxInputType.UnknownError;
        }
        private const int InitialTimeout = 30000;
        private CpxInputType Cpx58Mode1(string line1, string line2,
                                        string line3, string line4,
											int timeout)
        {
            //  Send a command.  Data key presses will generate "enter line" events
            // until we get Clear/Cancel (or other Fn keys).
            //  Means:
            //      Mode 1
            //      Wait for data keys
            //      Terminate on Clear/Cancel or Fn key

            var command = BuildCpx58Mode01(line1, line2, line3, line4, true);

            // The wait ends on the first 58. reply, on timeout, on send failure, or when
            // _cancelPayment is signalled.
            var handler = new SendMessageWaitReplyHandler(this, command, timeout, Is58Response);
            if (!handler.SendAndWait(_cancelPayment))
            {
                // Cancels the pending prompt on the device, so it does not stay active after the
                // host has stopped waiting.
                CancelCurrentCommand();
                switch (handler.Status)
                {
                    case SendMessageWaitReplyStatus.SendFailed:
                        return CpxInputType.SendFailure;
                    case SendMessageWaitReplyStatus.TimedOut:
                        return CpxInputType.Timeout;
                }
                return CpxInputType.UnknownError;
            }
          
            return ParseCpx58Mode1Response(handler.Response);
        }
        
        /// <summary>
        /// Reads byte 3, the status right after "58.", and byte 4, the key that ended input. The
        /// reply must be at least 5 bytes long, or indexing throws.
        /// </summary>
        private static CpxInputType ParseCpx58Mode1Response(byte[] rsp)
        {
            if (rsp[3] != (byte) '0')
            {
                return CpxInputType.CommandFailed;
            }

            byte key = rsp[4];
            if (key >= (byte) 'A' && key <= (byte) 'F')
            {
                // Keys 'A' to 'F' map to CpxInputType values 10 to 15; for example, 'C' gives (67
                // - 65) + 10 = 12. Any other key byte gives UnknownResponse.
                return (CpxInputType) (key - 'A' + 10);
            }
            return CpxInputType.UnknownResponse;
        }

        #endregion

        #region Command/response prompt input with key input mode (for amount input)


        private static string BuildCpx58PromptInput(CpxSecurePrompt prompt, int timeout, 
            Cpx58PromptInputMode mode, int maxInputLength)
        {
            if (maxInputLength < 1 && maxInputLength > 31)
                throw new ArgumentOutOfRangeException("maxInputLength", maxInputLength, "maxInputLength must be between 1 and 31");
                
            // The command layout is "58.", the mode digit ('0' + mode, so mode 1 gives '1'),
            // option '6', line '0', the prompt text padded to 32 characters, the prompt index as
            // two hex digits, and the maximum input length as two hex digits. For example, index
            // 10 and length 12 append "0A0C". With a 32-character text the command is 42
            // characters.
            var builder = new StringBuilder(80);
            builder.Append("58.");
            // Mode ('0' - no correction; '1' - correction presets)
            builder.Append((char)('0' + (int) mode));
            // Prompt count:
            // Option '6' - LEFT justified, (reset fields and always start from the 1st position),
            //              last digit edited, acceptance key terminates operation
            builder.Append('6');
            // Prompt position:
            // Option '0' - 1st line of LCD
            builder.Append('0');

            //32 byte prompt:
            builder.Append(PadTo(prompt.Text, 32, 'L'));
            // The prompt index has to be two uppercase hex digits: index 5 gives "05", and index
            // 26 gives "1A".
            builder.Append(prompt.Index.ToString("X2"));
            // coerce (valid length): min 1, max 31
            builder.Append(maxInputLength.ToString("X2"));

            return builder.ToString();
        }


        private static CpxInputType ParseCpx58xPromptInputResponse(byte[] rsp, out string result)
        {
            result = null;
            // Byte 3 is the status digit after "58.", and the data starts at byte 4.
            var index = 3;
            // The status digit is cast straight to CpxInputType ('3' becomes value 3). Any status
            // other than Completed is returned with result left null.
            var mode = (CpxInputType) (rsp[index++]-'0');
            if (mode != CpxInputType.Completed)
                return mode;

            var response = Encoding.ASCII.GetString(rsp, index, rsp.Length - index);
            // On completion, two hex digits give the number of characters entered; for example,
            // "05" followed by "12345" yields "12345". A count larger than the remaining text
            // makes Substring throw.
            var actual = int.Parse(response.Substring(0, 2), 
                NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            result = response.Substring(2, actual);
            return mode;
        }

        /// <summary>
        /// Sends a secure amount prompt and waits for the typed value. It follows the same wait,
        /// cancel and status mapping as Cpx58Mode1, and result is set only when the device reports
        /// completion.
        /// </summary>
        private CpxInputType Cpx58xPromptInput(CpxSecurePrompt prompt, int timeout,
                                                Cpx58PromptInputMode mode, int maxInputLength, out string result)
        {
            result = null;
            string command = BuildCpx58PromptInput(prompt, timeout, mode, maxInputLength);

            SendMessageWaitReplyHandler handler = new SendMessageWaitReplyHandler(this, command, 
                timeout, Is58Response);
            if (!handler.SendAndWait(_cancelPayment))
            {
                CancelCurrentCommand();
                switch (handler.Status)
                {
                    case SendMessageWaitReplyStatus.SendFailed:
                        return CpxInputType.SendFailure;
                    case SendMessageWaitReplyStatus.TimedOut:
                        return CpxInputType.Timeout;
                }
                return CpxInputType.UnknownError;
            }
            return ParseCpx58xPromptInputResponse(handler.Response, out result);
        }


        /// <summary>
        /// Maps the cash back, tip and PIN message IDs to their registered secure prompt in the
        /// current language. Any other ID throws an ArgumentException.
        /// </summary>
        private CpxSecurePrompt GetSecurePrompt(ZalroNo.Message.PINPadMessageID messageId)
        {
            switch (messageId)
            {
                case PINPadMessageID.CASHBACK_AMOUNT:
                    return (_language == Language.French) ? CashbackAmountPromptFrench : CashbackAmountPromptEnglish;
                case PINPadMessageID.TIP_AMOUNT:
                    return (_language == Language.French) ? TipAmountPromptFrench : TipAmountPromptEnglish;
                case PINPadMessageID.ENTER_PIN:
                    return (_language == Language.French) ? EnterPinPromptFrench : EnterPinPromptEnglish;
                default:
                    throw new ArgumentException("messageId", "No secure prompt definition for message ID " + messageId.ToString());
            }
        }

        #endregion

        #region Command/response for 58.x with 2-line menu mode

        string GetYesNoLine(bool enable_correct)
        {
            // Starts from a copy of the blank line, so columns that no text covers stay blank.
            var yesno = CpxBlankLine.ToCharArray();
            var yes = GetCpxText(PINPadMessageID.YES);
            var no = GetCpxText(PINPadMessageID.NO);
            var corr = GetCpxText(PINPadMessageID.CORR);

            // Builds a 16-character line with YES at column 0, CORR at column 6 and NO at column
            // 13. Texts longer than the space left between these columns overlap.
            yes.CopyTo(0, yesno, 0, yes.Length);
            // String.CopyTo throws ArgumentOutOfRangeException if a text does not fit before the
            // end of the line, for example a NO text longer than 3 characters at column 13 of a
            // 16-character line.
            no.CopyTo(0, yesno, 13, no.Length);
            if (enable_correct)
            {
                // CORR is copied last, so wherever it overlaps YES or NO, its characters replace
                // theirs.
                corr.CopyTo(0, yesno, 6, corr.Length);
            }

            return new string(yesno);
        }

        /// <summary>
        /// Shows the account selection screen and returns the key that ended it. If _cancelPayment
        /// is already set, no screen is shown and None is returned. The outer loop body always
        /// returns, so it runs at most once.
        /// </summary>
        private CpxInputType DoSelectAccount()
        {
            while (!_cancelPayment.WaitOne(0))
            {
                // The account line is rebuilt from the localized CHEQ and SAV texts, using the
                // same blank-line copy approach as GetYesNoLine.
                var builder = CpxBlankLine.ToCharArray();
                var chequing = GetCpxText(PINPadMessageID.CHEQ);
                var savings = GetCpxText(PINPadMessageID.SAV);
                //place in builder
                chequing.CopyTo(0, builder, 0, chequing.Length);
                // Places the two account labels at column 0 and column 13 of a 16-character line,
                // matching the yes/no layout.
                savings.CopyTo(0, builder, 13, savings.Length);
                    
                var topline = GetCpxText(PINPadMessageID.SELECT_ACCOUNT);
                var line1 = CpxBlankLine;
                var line2 = CpxBlankLine;
                var line3 = new string(builder);
                CpxInputType choice;

                // Every result whose enum value is above Completed re-sends the same screen,
                // except F1Key and F4Key, which are returned at once. The first result at or below
                // Completed ends the loop and is returned.
                while ((choice = Cpx58Mode1(topline, line1, line2, line3, _configuration.B2ConfigObject.Terminal.StandardEntryTimeout)) > CpxInputType.Completed)
                {
                    if (choice == CpxInputType.F1Key || choice == CpxInputType.F4Key)
                        return choice;
                }

                return choice;
            }

            return CpxInputType.None;
        }

        #endregion

        #region Commands and responses for 6C.X - scroll select

        /// <summary>
        /// Reply predicate for 6C.x scroll-select commands.
        /// </summary>
        private static bool Is6CResponse(byte[] message)
        {
            return StartsWith(message, "6C.");
        }

        /// <summary>
        /// Builds a scroll menu command: a fixed header, a timeout digit, "001", a title line,
        /// three button label lines, and one record per option. Each record is the option text, FS,
        /// the option's zero-based index as four hex digits, and RS. A null options array throws.
        /// </summary>
        private static string BuildCpx6CScrollSelect(string title, string[] options, int timeoutMs)
        {
            if (options == null)
                throw new ArgumentNullException("options");

            var builder = new StringBuilder(200);

            builder.Append("6C.0131");
            // The timeout is in 5-second units, truncated and capped at 15. For example, 30000 ms
            // gives 6, 4000 ms gives 0, and 100000 ms gives 20, which is capped to 15.
            int timeoutSec = timeoutMs/5000;
            // coerce: at most 15
            timeoutSec = (timeoutSec > 15) ? 15 : timeoutSec;
            builder.Append(HexUtil.ToHexDigit(timeoutSec));

            //title option = 0x40 (bit 14): '1' = LEFT justified
            //driver option = 0x0: use font 1
            builder.Append("001");

            //title + NFBP buttons
            builder.Append(PadTo(title, 16, 'C')).Append(RS);
            // The three label lines are sent in this order: both Next and Prev, Prev only, then
            // Next only.
            builder.Append("Next        Prev").Append(RS); //NFBP (all available)
            builder.Append("            Prev").Append(RS);
            builder.Append("Next            ").Append(RS);

            // Option codes are hex, so the eleventh option (index 10) is sent as "000A".
            for (int i = 0; i < options.Length; ++i)
            {
                builder.Append(options[i])
                    .Append(FS)
                    .Append(i.ToString("X4"))
                    .Append(RS);
            }
            return builder.ToString();
        }

        private static CpxInputType ParseCpx6CScrollSelectResponse(byte[] message)
        {
            const int position = 3;
            // Byte 3 of the reply is the status character, as in the other reply parsers.
            var reply = Encoding.GetString(message, 0, message.Length);
            switch (reply[position])
            {
                case '0': //	Option selected (data return).
                    // The selection is read as two decimal digits and mapped to 100 + (n − 1). For
                    // example, "01" gives 100 and "03" gives 102, so the first menu entry
                    // corresponds to 100.
                    var param = int.Parse(reply.Substring(position + 1, 2),
                        NumberStyles.Integer, CultureInfo.InvariantCulture);
                    return (CpxInputType) (100 + (param-1));

                case '1': //	Error in structure of command. Timing out	
                    // A structure error and a busy device ('2') are both reported as
                    // CommandFailed, so callers cannot tell them apart.
                    return CpxInputType.CommandFailed;

                case '2':
                    //Device busy. Command is ignored – leaving	
                    //previous message unchanged.
                    return CpxInputType.CommandFailed;
                case '3':
                    //Cancel key hit
                    return CpxInputType.CancelKey;
                case '4':
                    //Corr key hit
                    return CpxInputType.CorrectKey;
                
                case '5':
                    //timeout, no selection made, not an error
                    return CpxInputType.Timeout;
            }

            // Any status character other than '0' to '5' gives UnknownResponse.
            return CpxInputType.UnknownResponse;
        }

        #endregion

        #region Command and response for 40.x - key load

        /// <summary>
        /// Builds the 40.x working-key load command. The key must be exactly 16 characters, or an
        /// exception is thrown. The key ID character is '0' bitwise-ORed with the key type value,
        /// so a value of 2 gives '2'.
        /// </summary>
        private static string BuildCpx40KeyLoad(SessionKeyType keyType, string key)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (key.Length != 16) throw new ArgumentException(
                string.Format("Key has invalid length {0}, expected length is 16", key.Length),
                "key");

            // The layout is "40." + key ID + '4' + 16-character key + 16 '0' characters for the
            // KCV + "00", which is 3 + 1 + 1 + 16 + 16 + 2 = 39 characters, matching the capacity.
            var builder = new StringBuilder(39);
            builder.Append("40.");

            // Session Key ID
            builder.Append((char)((int)'0' | (int)keyType));

            //mode flag ('4'), and local loading flag ('0')
            builder.Append('4');

            //16-byte key + 16-byte KCV
            builder.Append(key);
            builder.Append('0', 16);

            // I Bit Map, don't change final key, don't return anything
            builder.Append("00");

            return builder.ToString();
        }

        #endregion

        #region Commands and responses for 64.x - MAC calculation

        /// <summary>
        /// Builds the 64.x MAC request. The data must be 1 to 200 bytes, or an ArgumentException is
        /// thrown.
        /// </summary>
        private static byte[] BuildCpx64MacCalc(byte[] data)
        {
            if (data.Length < 1 || data.Length > 200)
                throw new ArgumentException(
                    string.Format(
                        "Data to be MACed has invalid length {0}, valid range is 1-200", data.Length),
                    "data");

            // The fixed header is "64.1" (4) + key ID (1) + 16-character zero IV = 21 bytes. A
            // 50-byte block therefore gives a 71-byte command.
            var builder = new ByteArrayBuilder(21 + data.Length);
            builder.Append("64.1");
            builder.Append('1');     // Key ID - 1 = ANSI X9.9
            builder.Append('0', 16); // Initial Vector

            builder.Append(data);

            return builder.ToByteArray();
        }

        #endregion

        #region Commands and responses for 66.1 - MAC verification

        /// <summary>
        /// Builds the 66.x MAC verification request. The MAC must have at least 8 characters; only
        /// its first 8 are sent, upper-cased.
        /// </summary>
        private static byte[] BuildCpx66MacVerify(byte[] data, string mac)
        {
            if (data.Length < 1 || data.Length > 200)
                throw new ArgumentException(
                    string.Format(
                        "Data to be MACed has invalid length {0}, valid range is 1-200", data.Length),
                    "data");
            if (mac.Length < 8)
                throw new ArgumentException(
                    string.Format("MAC has invalid length {0}, expected length is 8",
                        mac.Length),
                    "mac");

            // Size is the 21-byte header, plus the 8 MAC characters, plus the data. The MAC goes
            // in before the data.
            var builder = new ByteArrayBuilder(21 + 8 + data.Length);
            builder.Append("66.1");
            builder.Append('1');     // Key ID - 1 = ANSI X9.9
            builder.Append('0', 16); // Initial Vector

            // Append MAC value
            builder.Append(mac.ToUpperInvariant(), 0, 8);

            // Append data
            builder.Append(data);

            return builder.ToByteArray();
        }
        #endregion

        #region String constants

        // ASCII control codes
        private const char FS = '\x1c';
        private const char GS = '\x1d';
        private const char RS = '\x1e';
        private const char US = '\x1f';

        #endregion

        private CpxEmvAsyncMessage goOnlineMessage;

        #region Key Loading

        /// <summary>
        /// Loads a 16-character working key and waits up to 1500 for the 40. reply. No reply, or a
        /// status byte other than '0', throws MsrFailureException; nothing is returned on success.
        /// </summary>
        private void LoadWorkingKey(SessionKeyType keyType, string key)
        {
            string cmd = BuildCpx40KeyLoad(keyType, key);

            byte[] rsp = SendMessageWaitReply(cmd, 1500, Is40Response);

            if (rsp == null)
                throw new MsrFailureException("Device did not reply to 40.x command!");
            char status = (char)rsp[3];
            if (status != '0')
                throw new MsrFailureException("40.x command failed with status " + status);
        }
        #endregion

        #region MAC Calculation

        /// <summary>
        /// Blocking MAC calculation. It throws MsrFailureException if no 64. reply arrives within
        /// 1500 or if the status is not '0'.
        /// </summary>
        private string CalculateMac(byte[] data)
        {
            byte[] cmd = BuildCpx64MacCalc(data);
            byte[] rsp = SendMessageWaitReply(cmd, 1500, Is64Response);

            if (rsp == null)
                throw new MsrFailureException("Device did not reply to 64.x command!");

            char status = (char)rsp[3];
            if (status != '0')
                throw new MsrFailureException("64.x command failed with status code " + status);
            // The MAC is the 8 ASCII characters after the status byte, so the reply must be at
            // least 12 bytes long.
            return Encoding.ASCII.GetString(rsp, 4, 8);
        }

        /// <summary>
        /// Blocking MAC verification. A failed command throws MsrFailureException. Otherwise the
        /// character after the status byte is returned unchanged, and the caller decides what it
        /// means.
        /// </summary>
        private char VerifyMac(byte[] data, string mac)
        {
            byte[] cmd = BuildCpx66MacVerify(data, mac);
            byte[] rsp = SendMessageWaitReply(cmd, 1500, Is66Response);

            if (rsp == null)
                throw new MsrFailureException("Device did not reply to 66.x command!");

            char status = (char)rsp[3];
            if (status != '0')
                throw new MsrFailureException("66.x command failed with status code " + status);
            return (char)rsp[4];
        }
        #endregion


        #region Cpx Commands and Responses

        /// <summary>
        /// Script-step version of the Interac MAC calculation. It only writes the 64.x command and
        /// returns whether the write succeeded; the reply comes back later as a "64." message to
        /// ReadCardStateMessageHandler. A missing MAC calculator or host support object is logged
        /// and gives false.
        /// </summary>
        private bool SendInteracMacCalculateCommand(IScriptCommandApi api)
        {
            if (_macCalculator == null)
            {
                log.LogMessage(MsrLogLevel.Error, "CalculateInteracMac(): _macCalclator is null!");
                return false;
            }
            if (_hostSupport == null)
            {
                log.LogMessage(MsrLogLevel.Error, "CalculateInteracMac(): _hostSupport is null!");
                return false;
            }
            // The sequence number is copied into the payment state before the MAC block is built
            // from that state, so the block uses the current number.
            _paymentState.InteracSequenceNumber = _hostSupport.InteracSequenceNumber;
                
            byte[] msg = BuildCpx64MacCalc(
                _macCalculator.GetTransactionRequestMacBlock(_paymentState));

            return dev.WriteMessage(msg);
        }
        
        /// <summary>
        /// Blocking version: it computes the MAC at once and stores it in _paymentState.MacValue.
        /// The checks give false only for missing helpers. Device failures surface as the
        /// MsrFailureException thrown by CalculateMac, not as false.
        /// </summary>
        private bool CalculateInteracMac()
        {
            if (_macCalculator == null)
            {
                log.LogMessage(MsrLogLevel.Error, "CalculateInteracMac(): _macCalclator is null!");
                return false;
            }
            if (_hostSupport == null)
            {
                log.LogMessage(MsrLogLevel.Error, "CalculateInteracMac(): _hostSupport is null!");
                return false;
            }
            _paymentState.InteracSequenceNumber = _hostSupport.InteracSequenceNumber;

            byte[] data = _macCalculator.GetTransactionRequestMacBlock(_paymentState);
            _paymentState.MacValue = CalculateMac(data);
            return true;
        }

        private static string BuildCpx69PinEntry(int timeoutMs,
                                                            int pinEntryLineNum,
                                                            byte[] pan,
                                                            int mainPromptLineNum, CpxSecurePrompt mainPrompt,
                                                            string prompt2, string prompt3)
        {
            var builder = new StringBuilder();

            // A timeout of -1 sends 0. Otherwise the milliseconds are rounded up to 5-second units
            // and clamped to 1 to 15. For example, 30000 gives 6, 31000 gives 7, 0 gives 1, and
            // 100000 gives 15.
            int timeoutSec;
            if (timeoutMs == -1)
                timeoutSec = 0;
            else
            {
                var digits = (timeoutMs + 4999) / 5000; // ceil(timeout / 5000)
                if (digits < 1)
                    timeoutSec = 1;
                else if (digits > 15)
                    timeoutSec = 15;
                else
                    timeoutSec = digits;
            }
            
            builder.Append("69.").Append(HexUtil.ToHexDigitUpper(timeoutSec));
            // PIN entry line number as one hex digit.
            builder.Append(HexUtil.ToHexDigitUpper(pinEntryLineNum));

            builder.Append('0');
            // Four spaces, then the 12 PAN characters that come before the last one. For a 16-byte
            // PAN this is bytes 3 to 14. The PAN must have at least 13 bytes.
            builder.Append(' ', 4).Append(Encoding.ASCII.GetString(pan, pan.Length - 13, 12));
            builder.Append('S'); // key type (Session IPEK)
            builder.Append(' ', 16);

            builder.Append("PIN=");
            // A non-empty prompt3 counts as three lines even if prompt2 is empty. Otherwise a
            // non-empty prompt2 gives two lines, and anything else gives one.
            int promptLineCount;
            if (!string.IsNullOrEmpty(prompt3))
                promptLineCount = 3;
            else if (!string.IsNullOrEmpty(prompt2))
                promptLineCount = 2;
            else
                promptLineCount = 1;
            builder.Append(HexUtil.ToHexDigitUpper(promptLineCount));
            builder.Append(HexUtil.ToHexDigitUpper(mainPromptLineNum));

            // The main prompt is sent as its registered index in two hex digits, followed by its
            // text and FS; extra lines are padded to 16 and each ends with FS.
            builder.Append(mainPrompt.Index.ToString("X2"));
            builder.Append(mainPrompt.Text).Append(FS);
            if (promptLineCount >= 2)
            {
                builder.Append(PadTo(prompt2, 16, 'C')).Append(FS);
                if (promptLineCount >= 3)
                    builder.Append(PadTo(prompt3, 16, 'C')).Append(FS);
            }
  
            return builder.ToString();
        }

        /// <summary>
        /// Builds the 6L. PIN entry command. It uses the same timeout, line and prompt rules as
        /// BuildCpx69PinEntry, but it adds a key management letter and can carry the PAN either
        /// encrypted or in clear.
        /// </summary>
        private static string BuildCpx6LPinEntry(int timeoutMs,
                                                int pinEntryLineNum,
                                                KeyManagementMode keyType,
                                                TeliumSredData sredData,
                                                int mainPromptLineNum, CpxSecurePrompt mainPrompt,
                                                string prompt2, string prompt3)
        {
            var builder = new StringBuilder();

            int timeoutSec;
            if (timeoutMs == -1)
                timeoutSec = 0;
            else
            {
                var digits = (timeoutMs + 4999) / 5000; // ceil(timeout / 5000)
                if (digits < 1)
                    timeoutSec = 1;
                else if (digits > 15)
                    timeoutSec = 15;
                else
                    timeoutSec = digits;
            }
            
            // Timeout digit and PIN line digit are encoded exactly as in the 69. command.
            builder.Append("6L.").Append(HexUtil.ToHexDigitUpper(timeoutSec));
            builder.Append(HexUtil.ToHexDigitUpper(pinEntryLineNum));

            // Only DUKPT ('D') and Session ('S') key management are encoded; any other mode throws
            // NotSupportedException.
            switch (keyType)
            {
                case KeyManagementMode.DUKPT:
                    builder.Append('D');
                    break;
                case KeyManagementMode.Session:
                    builder.Append('S');
                    break;
                default:
                    throw new NotSupportedException("Cannot build 6L message for key type " + keyType);
            }

            // PIN bypass:
            builder.Append('0');
			// With cryptflag set, the command carries '1', the masked PAN length as two decimal
			// digits, and then the encrypted PAN. For example, a 16-character masked PAN gives
			// "16".
			if (sredData.cryptflag)
			{
                builder.Append('1');
                builder.Append(sredData.maskedpan.Length.ToString("00"));
				builder.Append(sredData.aespan);
			}
			else
			{
                builder.Append('0');

                // The clear PAN is held in a SecretString that is disposed when the block ends.
                // Its length is written as two decimal digits (9 gives "09"), followed by 20
                // spaces and the 12 characters before its last one.
                using (SecretString pan = sredData.GetClearPan())
                {
                    builder.Append(pan.Length.ToString("00"));
                    builder.Append(' ', 20).Append(pan.Substring(pan.Length - 13, 12));
                }
            }

            int promptLineCount;
            if (!string.IsNullOrEmpty(prompt3))
                promptLineCount = 3;
            else if (!string.IsNullOrEmpty(prompt2))
                promptLineCount = 2;
            else
                promptLineCount = 1;
            // Prompt count and main prompt line are written as one hex digit each, after the PAN
            // field.
            builder.Append(HexUtil.ToHexDigitUpper(promptLineCount));
            builder.Append(HexUtil.ToHexDigitUpper(mainPromptLineNum));

            builder.Append(mainPrompt.Index.ToString("X2"));
            builder.Append(mainPrompt.Text).Append(FS);
            if (promptLineCount >= 2)
            {
                builder.Append(PadTo(prompt2, 16, 'C')).Append(FS);
                if (promptLineCount >= 3)
                    builder.Append(PadTo(prompt3, 16, 'C')).Append(FS);
            }

            return builder.ToString();
        }

        #region PIN entry with encryption PIN block (cat. 69)

        private bool PromptForPin(IScriptCommandApi api)
        {
                                                                   string cmd;
                                                                   // In E2EE mode, the card data goes to the device as
                                                                   // it is, with Session key management.
                                                                   if (_e2eeMode)
                                                                   {
                                                                       cmd = BuildCpx6LPinEntry(
                                                                           _configuration.B2ConfigObject.Terminal.PINEntryTimeout,
                                                                           3,
                                                                           KeyManagementMode.Session,
                                                                           _sredData,
                                                                           1, GetSecurePrompt(PINPadMessageID.ENTER_PIN),
                                                                           null, null);
                                                                   }
                                                                   else
                                                                   {
                                                                       // Otherwise the clear PAN is extracted only for the
                                                                       // time it takes to build the 69. command, and it is
                                                                       // disposed when this block ends.
                                                                       using (SecretString pan = _sredData.GetClearPan())
                                                                       {
                                                                           cmd = BuildCpx69PinEntry(
                                                                               _configuration.B2ConfigObject.Terminal.PINEntryTimeout,
                                                                               3,
                                                                               (byte[])pan,
                                                                               1, GetSecurePrompt(PINPadMessageID.ENTER_PIN),
                                                                               null, null);
                                                                       }
                                                                   }
                                                                   if (!dev.WriteMessage(cmd))
                                                                   {
                                                                       return false;
                                                                   }
            return true;
        }

        #endregion
        #endregion

        // Make functions available without waiting for initialization.
        //  Initialization is predominantly *very* quiet.
        protected override void PostToDispatchThread(DispatchType dt, Action a)
        {
            // Runs the action at once on the calling thread, ignoring the dispatch type, so
            // callers block until it finishes.
            a();
        }

        #region GP_CAKey

        /// <summary>
        /// Converts a <see cref="CAKey"/> into a delimited line that can be written to GP_CAKey.txt.
        /// </summary>
        /// <param name="key">GP_CAKey object to be converted.</param>
        /// <returns>Delimited record suitable for the 06.0, 07.0 commands.</returns>
        private static string FormatGlobalCAKeyLine(CAKey key)
        {
            // This function does *not* escape "," or "{CR}{LF}".
            // Doesn't matter anyway - with 2-byte hex values, it *can't* be contained in an element.
            return string.Join(",", key.RID,key.Index,
                key.ExpiryDate, key.Modulus, key.Exponent, key.Hash);
        }

        /// <summary>
        /// Parses a line from GP_CAKey.txt into a key structure
        /// </summary>
        /// <param name="line">Line from file.  Newline should be ignored, EOF ignored.</param>
        /// <param name="error">If not null, error message for this line.</param>
        /// <returns>Key object, or null for various reasons (blank line, error).</returns>
        private static CAKey ParseGlobalCAKeyLine(string line, out string error)
        {
            error = null;
            // Trimming removes surrounding whitespace, including a stray CR, so a whitespace-only
            // line counts as blank and gives null with no error.
            line = line.Trim();
            if (line.Length == 0) return null;//empty line

            // Fields are not escaped within a record, so this is a simple split on ","'s.
            var parts = line.Split(new []{','});
            // Fewer than six fields is an error; any fields beyond the sixth are ignored.
            if (parts.Length < 6)
            {
                error = string.Format("Record contains only {0} fields instead of the expected 6",
                    parts.Length);
                return null;
            }

            // Fields are read by position, in the same order that FormatGlobalCAKeyLine writes
            // them. A line it produces therefore parses back to the same values, as long as no
            // field contains a comma.
            return new CAKey
            {
                RID = parts[0],
                Index = parts[1],
                ExpiryDate = parts[2],
                Modulus = parts[3],
                Exponent = parts[4],
                Hash = parts[5]
            };
        }

        /// <summary>
        /// Lazily yields one key for each non-blank line. Keys before a malformed line are yielded
        /// first, and the exception for the malformed line is raised only when enumeration reaches
        /// it. The reader is not disposed here.
        /// </summary>
        private static IEnumerable<CAKey> ParseCAKeyFile(TextReader r)
        {
            string line;
            while ((line = r.ReadLine()) != null)
            {
                string error;
                CAKey key = ParseGlobalCAKeyLine(line, out error);
                if (key != null)
                {
                    yield return key;
                }
                else if (error != null)
                {
                    throw new Exception(error);
                }
            }
        }
        #endregion
    }
}
