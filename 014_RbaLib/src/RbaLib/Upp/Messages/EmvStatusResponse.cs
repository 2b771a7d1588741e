/*
 * Decodes a fixed-layout EMV status reply into an immutable object that holds one value per status
 * position. Filter checks for the 33.01. prefix. Parse requires at least 46 bytes and reads the
 * header through EmvHeader.ParseHeader. It then decodes a two-character transaction code from
 * offsets 11–12 and one byte per field from offsets 13 to 45, and passes everything to the
 * constructor. Most nested enums give each member the character code of its status letter, so a
 * raw byte can be cast straight to the enum. ToString renders the stored values as labelled lines.
 */
using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;
using System;
using System.Text;

namespace RbaLib.Upp.Messages
{
    internal class EmvStatusResponse : EmvMessage
    {
        /// <summary>
        /// The same six bytes go to UppMessage.Filter and to EmvHeader.ParseHeader, so changing the
        /// prefix affects both the filter check and header parsing.
        /// </summary>
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("33.01.");
        /// <summary>
        /// Equals 45, the last offset Parse reads, plus one. A field added after offset 45 needs
        /// this value raised, or its index can run past the end of the array.
        /// </summary>
        private const int MinimumSize = 46;

        public EmvTransactionCode TransactionCode { get { return _transactionCode; } }
        /// <summary>
        /// Not character-valued: the code is two characters wide, so Parse maps it with a switch
        /// instead of a cast, and any unmatched text becomes Unknown.
        /// </summary>
        public enum EmvTransactionCode
        {
            Unknown,
            NotStarted,
            Purchase,
            Refund,
            Void,
            VoidRefund
        }

        public EmvCardStatus CardStatus { get { return _cardStatus; } }
        /// <summary>
        /// Unknown is left unassigned, so it is 0, which none of the status characters equals.
        /// Every other member's value is the code of its character: 'I' is 73, so a byte of 73 cast
        /// to this type is Inserted. The later character-valued enums follow the same scheme.
        /// </summary>
        public enum EmvCardStatus
        {
            Unknown,
            NotInserted = '-',
            Inserted = 'I',
            Removed = 'R'
        }

        /// <summary>
        /// True only when byte 14 is 'S'. Any other byte, '-' included, reads as false, so this
        /// flag cannot tell an unexpected byte from a not-started state.
        /// </summary>
        public bool EmvStarted { get { return _emvStarted; } }

        public EmvCompletionStatus EmvCompleted { get { return _emvCompleted; } }

        public enum EmvCompletionStatus
        {
            Unknown,
            Incomplete = '-',
            Completed = 'C',
            CompletedWithApproval = 'A',
            CompletedWithDecline = 'D',
            ErrorOrIncompleteData = 'E',
            FallbackToMsr = 'F'
        }

        public EmvLanguageSelected LanguageSelected { get { return _languageSelected; } }
        public enum EmvLanguageSelected
        {
            Unknown,
            NotSelected = '-',
            Manual = 'M',
            Automatic = 'A'
        }

        public EmvApplicationSelected ApplicationSelected { get { return _applicationSelected; } }
        public enum EmvApplicationSelected
        {
            Unknown,
            NotSelected = '-',
            Manual = 'M',
            Automatic = 'A'
        }

        public EmvApplicationConfirmed ApplicationConfirmed { get { return _applicationConfirmed; } }
        public enum EmvApplicationConfirmed
        {
            Unknown,
            NotConfirmed = '-',
            Accepted = 'A',
            Rejected = 'R'
        }

        public EmvRewardRequestReceived RewardRequestReceived { get { return _rewardRequestReceived; } }
        public enum EmvRewardRequestReceived
        {
            Unknown,
            RequestNotReceived = '-',
            RequestReceived = 'R',
            ResponseSent = 'S'
        }

        public EmvPaymentTypeReceived PaymentTypeReceived { get { return _paymentTypeReceived; } }
        public enum EmvPaymentTypeReceived
        {
            Unknown,
            RequestNotReceived = '-',
            RequestReceived = 'R',
            ResponseSent = 'S'
        }

        public EmvAmountConfirmed AmountConfirmed { get { return _amountConfirmed; } }
        public enum EmvAmountConfirmed
        {
            Unknown,
            NotConfirmed = '-',
            Accepted = 'A',
            Rejected = 'R'
        }

        public EmvLastPinTry LastPinTry { get { return _lastPinTry; } }
        public enum EmvLastPinTry
        {
            Unknown,
            NotLastPinTry = '-',
            LastPinTry = 'L'
        }

        public EmvOfflinePinEntered OfflinePinEntered { get { return _offlinePinEntered; } }
        public enum EmvOfflinePinEntered
        {
            Unknown,
            NotEntered = '-',
            Entered = 'P',
            Bypassed = 'B'
        }

        public EmvAccountTypeSelected AccountTypeSelected { get { return _accountTypeSelected; } }
        public enum EmvAccountTypeSelected
        {
            Unknown,
            NotSelected = '-',
            Checking = 'C',
            Savings = 'S'
        }

        public EmvAuthRequestSent AuthRequestSent { get { return _authRequestSent; } }
        public enum EmvAuthRequestSent
        {
            Unknown,
            NotSent = '-',
            Sent = 'S',
            Failed = 'F'
        }

        public EmvAuthResponseSent AuthResponseReceived { get { return _authResponseReceived; } }
        public enum EmvAuthResponseSent
        {
            Unknown,
            NotReceived = '-',
            Received = 'R',
            TerminalTimeout = 'T',
            HotNotAvailable = 'H'
        }

        public EmvConfirmationResponseSent ConfirmationResponseSent { get { return _confirmationResponseSent; } }
        public enum EmvConfirmationResponseSent
        {
            Unknown,
            NotSent = '-',
            Sent = 'S',
            FailedToSend = 'F'
        }

        /// <summary>
        /// Set only when byte 28 is 'C'; every other byte gives false.
        /// </summary>
        public bool TransactionCancelled { get { return _transactionCancelled; } }

        public EmvCardCannotRead CardCannotRead { get { return _cardCannotRead; } }
        public enum EmvCardCannotRead
        {
            Unknown,
            ValidOrUndetected = '-',
            InvalidFallbackPermitted = 'I',
            InvalidNoFallback = 'N'
        }

        public EmvCardOrAppBlocked CardOrApplicationBlocked { get { return _cardOrApplicationBlocked; } }
        public enum EmvCardOrAppBlocked
        {
            Unknown,
            NoBlockDetected = 1,
            ApplicationBlocked = 2,
            CardBlocked = 3
        }

        public EmvErrorDetected ErrorDetected { get { return _errorDetected; } }
        public enum EmvErrorDetected
        {
            Unknown,
            NoError = '-',
            Fatal = 'F',
            Track2ConsistencyError = 'K',
            UiTimeout = 'O',
            EmvCardApplicationExpired = 'X',
            CashbackError = 'C',
            CashbackPinBypassed = 'B'
        }

        /// <summary>
        /// Read from byte 32, true only for 'R'. CardNotSupported below works the same way with
        /// byte 33 and 'N'.
        /// </summary>
        public bool PrematureCardRemoval { get { return _prematureCardRemoval; } }

        public bool CardNotSupported { get { return _cardNotSupported; } }

        public EmvMacVerification MacVerification { get { return _macVerification; } }
        public enum EmvMacVerification
        {
            Unknown,
            NotPerformed = '-',
            Passed = 'P',
            Failed = 'F'
        }

        public bool PostConfirmStartToWait { get { return _postConfirmStartToWait; } }

        public EmvSignatureRequest SignatureRequest { get { return _signatureRequest; } }
        public enum EmvSignatureRequest
        {
            Unknown,
            None = '-',
            Started = 'S',
            Complete = 'E',
            PaperRequested = 'R'
        }

        public EmvTransactionPreparationSent TransactionPreparationSent { get { return _transactionPreparationSent; } }
        public enum EmvTransactionPreparationSent
        {
            Unknown,
            NotSent = '-',
            Sent = 'S',
            Failed = 'F'
        }

        public EmvFlowSuspended FlowSuspended { get { return _flowSuspended; } }
        /// <summary>
        /// Suspended and Resumed hold the digit characters, so their values are 49 and 48, not 1
        /// and 0. A byte has to match the character, not the number.
        /// </summary>
        public enum EmvFlowSuspended
        {
            Unknown,
            NotSuspended = '-',
            Suspended = '1',
            Resumed = '0'
        }

        public EmvOnlinePinRequested OnlinePinRequested { get { return _onlinePinRequested; } }
        /// <summary>
        /// Several letters differ from their member's initial, e.g. Failed is 'E' and NoVerified is
        /// 'D'. When adding a member, take the value from the character, not from the name.
        /// </summary>
        public enum EmvOnlinePinRequested
        {
            Unknown,
            Initialized = '-',
            Request = 'R',
            Canceled = 'C',
            Accepted = 'A',
            Bypassed = 'B',
            Failed = 'E',
            Invalid = 'I',
            NoVerified = 'D'
        }

        /// <summary>
        /// Its enum is declared outside this class. Parse folds lowercase letters to uppercase
        /// before casting to it.
        /// </summary>
        internal UppEmvTransactionStep CurrentEmvStep { get { return _currentEmvStep; } }
        /// <summary>
        /// Bytes 41 and 42 are kept as raw characters with no mapping, so any byte value survives
        /// as it arrived.
        /// </summary>
        public char Reserved1 { get { return _reserved1; } }
        public char Reserved2 { get { return _reserved2; } }

        public EmvCashback Cashback { get { return _cashback; } }
        public enum EmvCashback
        {
            Unknown,
            Initialized = '-',
            Requested = 'R',
            Accepted = 'C'
        }

        public EmvContactlessStatus ContactlessStatus { get { return _contactlessStatus; } }
        /// <summary>
        /// Like EmvFlowSuspended, Started and Stopped hold digit character codes, 49 and 48.
        /// </summary>
        public enum EmvContactlessStatus
        {
            Unknown,
            NotStarted = '-',
            Started = '1',
            Stopped = '0'
        }

        public EmvContactlessError ContactlessError { get { return _contactlessError; } }
        public enum EmvContactlessError
        {
            Unknown,
            NoError = '-',
            CollisionDetected = 'C',
            RetapRequired = 'R'
        }

        /// <summary>
        /// The backing fields are readonly and set only in the constructor, so an instance never
        /// changes after it is built.
        /// </summary>
        private readonly EmvTransactionCode _transactionCode;
        private readonly EmvCardStatus _cardStatus;
        private readonly bool _emvStarted;
        private readonly EmvCompletionStatus _emvCompleted;
        private readonly EmvLanguageSelected _languageSelected;
        private readonly EmvApplicationSelected _applicationSelected;
        private readonly EmvApplicationConfirmed _applicationConfirmed;
        private readonly EmvRewardRequestReceived _rewardRequestReceived;
        private readonly EmvPaymentTypeReceived _paymentTypeReceived;
        private readonly EmvAmountConfirmed _amountConfirmed;
        private readonly EmvLastPinTry _lastPinTry;
        private readonly EmvOfflinePinEntered _offlinePinEntered;
        private readonly EmvAccountTypeSelected _accountTypeSelected;
        private readonly EmvAuthRequestSent _authRequestSent;
        private readonly EmvAuthResponseSent _authResponseReceived;
        private readonly EmvConfirmationResponseSent _confirmationResponseSent;
        private readonly bool _transactionCancelled;
        private readonly EmvCardCannotRead _cardCannotRead;
        private readonly EmvCardOrAppBlocked _cardOrApplicationBlocked;
        private readonly EmvErrorDetected _errorDetected;
        private readonly bool _prematureCardRemoval;
        private readonly bool _cardNotSupported;
        private readonly EmvMacVerification _macVerification;
        private readonly bool _postConfirmStartToWait;
        private readonly EmvSignatureRequest _signatureRequest;
        private readonly EmvTransactionPreparationSent _transactionPreparationSent;
        private readonly EmvFlowSuspended _flowSuspended;
        private readonly EmvOnlinePinRequested _onlinePinRequested;
        private readonly UppEmvTransactionStep _currentEmvStep;
        private readonly char _reserved1;
        private readonly char _reserved2;
        private readonly EmvCashback _cashback;
        private readonly EmvContactlessStatus _contactlessStatus;
        private readonly EmvContactlessError _contactlessError;

        /// <summary>
        /// Copies each argument into its field with no checks. Parse passes the values positionally
        /// in exactly this order, so adding, removing or reordering a parameter needs the same
        /// change in the call inside Parse.
        /// </summary>
        public EmvStatusResponse(EmvHeader header,
            EmvTransactionCode transactionCode,
            EmvCardStatus cardStatus,
            bool emvStarted,
            EmvCompletionStatus emvCompleted,
            EmvLanguageSelected languageSelected,
            EmvApplicationSelected applicationSelected,
            EmvApplicationConfirmed applicationConfirmed,
            EmvRewardRequestReceived rewardRequestReceived,
            EmvPaymentTypeReceived paymentTypeReceived,
            EmvAmountConfirmed amountConfirmed,
            EmvLastPinTry lastPinTry,
            EmvOfflinePinEntered offlinePinEntered,
            EmvAccountTypeSelected accountTypeSelected,
            EmvAuthRequestSent authRequestSent,
            EmvAuthResponseSent authResponseReceived,
            EmvConfirmationResponseSent confirmationResponseSent,
            bool transactionCancelled,
            EmvCardCannotRead cardCannotRead,
            EmvCardOrAppBlocked cardOrApplicationBlocked,
            EmvErrorDetected errorDetected,
            bool prematureCardRemoval,
            bool cardNotSupported,
            EmvMacVerification macVerification,
            bool postConfirmStartToWait,
            EmvSignatureRequest signatureRequest,
            EmvTransactionPreparationSent transactionPreparationSent,
            EmvFlowSuspended flowSuspended,
            EmvOnlinePinRequested onlinePinRequested,
            UppEmvTransactionStep currentEmvStep,
            char reserved1,
            char reserved2,
            EmvCashback cashback,
            EmvContactlessStatus contactlessStatus,
            EmvContactlessError contactlessError) : base(UppMessageId.EmvStatus, header)
        {
            _transactionCode = transactionCode;
            _cardStatus = cardStatus;
            _emvStarted = emvStarted;
            _emvCompleted = emvCompleted;
            _languageSelected = languageSelected;
            _applicationSelected = applicationSelected;
            _applicationConfirmed = applicationConfirmed;
            _rewardRequestReceived = rewardRequestReceived;
            _paymentTypeReceived = paymentTypeReceived;
            _amountConfirmed = amountConfirmed;
            _lastPinTry = lastPinTry;
            _offlinePinEntered = offlinePinEntered;
            _accountTypeSelected = accountTypeSelected;
            _authRequestSent = authRequestSent;
            _authResponseReceived = authResponseReceived;
            _confirmationResponseSent = confirmationResponseSent;
            _transactionCancelled = transactionCancelled;
            _cardCannotRead = cardCannotRead;
            _cardOrApplicationBlocked = cardOrApplicationBlocked;
            _errorDetected = errorDetected;
            _prematureCardRemoval = prematureCardRemoval;
            _cardNotSupported = cardNotSupported;
            _macVerification = macVerification;
            _postConfirmStartToWait = postConfirmStartToWait;
            _signatureRequest = signatureRequest;
            _transactionPreparationSent = transactionPreparationSent;
            _flowSuspended = flowSuspended;
            _onlinePinRequested = onlinePinRequested;
            _currentEmvStep = currentEmvStep;
            _reserved1 = reserved1;
            _reserved2 = reserved2;
            _cashback = cashback;
            _contactlessStatus = contactlessStatus;
            _contactlessError = contactlessError;
        }

        /// <summary>
        /// Delegates to the shared UppMessage.Filter with this message's prefix.
        /// EmvTrack2Equivalent does the same with its own prefix.
        /// </summary>
        public static bool Filter(byte[] data)
        {
            return UppMessage.Filter(data, Prefix);
        }

        /// <summary>
        /// Reads from fixed byte offsets; the header result does not move any of them. A null array
        /// throws NullReferenceException at the length check. Single-byte fields are compared as
        /// raw bytes without messageEncoding; only the header and the transaction code are decoded
        /// through it.
        /// </summary>
        public static EmvStatusResponse Parse(
            Encoding messageEncoding,
            byte[] data,
            MsrLib.Logging.IMsrLogger logger)
        {
            // Checked first so that every fixed index below, up to 45, is in range. Bytes past
            // offset 45 are accepted and ignored.
            if (data.Length < MinimumSize)
                throw new ArgumentOutOfRangeException($"EMV status response must be at least {MinimumSize} bytes");

            // The header is decoded first and only stored. The body offsets below are constants
            // and do not depend on it.
            var header = EmvHeader.ParseHeader(messageEncoding, data, Prefix, logger);

            // Two characters at offsets 11 and 12, decoded with the message encoding. For example,
            // the bytes '0' and '1' give "01", which the switch maps to Refund.
            var transactionCodeString = messageEncoding.GetString(data, 11, 2);
            EmvTransactionCode transactionCode = EmvTransactionCode.Unknown;
            switch (transactionCodeString)
            {
                case "--":
                    transactionCode = EmvTransactionCode.NotStarted;
                    break;
                case "00":
                    transactionCode = EmvTransactionCode.Purchase;
                    break;
                case "01":
                    transactionCode = EmvTransactionCode.Refund;
                    break;
                case "02":
                    transactionCode = EmvTransactionCode.Void;
                    break;
                case "03":
                    transactionCode = EmvTransactionCode.VoidRefund;
                    break;
                // An unrecognised code is logged as a warning and kept as Unknown instead of
                // failing the whole parse.
                default:
                    logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "Unknown transaction code: {0}", transactionCodeString);
                    transactionCode = EmvTransactionCode.Unknown;
                    break;
            }

            // Each cast turns the raw byte into the member carrying that character code; data[13]
            // = '-' (45) gives NotInserted. The cast value is then passed through
            // Utils.GetEnumValue before being stored.
            var cardStatus = Utils.GetEnumValue<EmvCardStatus>((EmvCardStatus)data[13]);
            // Boolean fields compare the byte with one status character's code: 'S' here means
            // byte 83, and anything else is false.
            var emvStarted = data[14] == 'S';
            var emvCompleted = Utils.GetEnumValue<EmvCompletionStatus>((EmvCompletionStatus)data[15]);
            var languageSelected = Utils.GetEnumValue<EmvLanguageSelected>((EmvLanguageSelected)data[16]);
            var applicationSelected = Utils.GetEnumValue<EmvApplicationSelected>((EmvApplicationSelected)data[17]);
            var applicationConfirmed = Utils.GetEnumValue<EmvApplicationConfirmed>((EmvApplicationConfirmed)data[18]);
            var rewardRequestReceived = Utils.GetEnumValue<EmvRewardRequestReceived>((EmvRewardRequestReceived)data[19]);
            var paymentTypeReceived = Utils.GetEnumValue<EmvPaymentTypeReceived>((EmvPaymentTypeReceived)data[20]);
            var amountConfirmed = Utils.GetEnumValue<EmvAmountConfirmed>((EmvAmountConfirmed)data[21]);
            var lastPinTry = Utils.GetEnumValue<EmvLastPinTry>((EmvLastPinTry)data[22]);
            var offlinePinEntered = Utils.GetEnumValue<EmvOfflinePinEntered>((EmvOfflinePinEntered)data[23]);
            var accountTypeSelected = Utils.GetEnumValue<EmvAccountTypeSelected>((EmvAccountTypeSelected)data[24]);
            var authRequestSent = Utils.GetEnumValue<EmvAuthRequestSent>((EmvAuthRequestSent)data[25]);
            var authResponseReceived = Utils.GetEnumValue<EmvAuthResponseSent>((EmvAuthResponseSent)data[26]);
            var confirmationResponseSent = Utils.GetEnumValue<EmvConfirmationResponseSent>((EmvConfirmationResponseSent)data[27]);
            var transactionCancelled = data[28] == 'C';
            var cardCannotRead = Utils.GetEnumValue<EmvCardCannotRead>((EmvCardCannotRead)data[29]);
            var cardOrApplicationBlocked = Utils.GetEnumValue<EmvCardOrAppBlocked>((EmvCardOrAppBlocked)data[30]);
            var errorDetected = Utils.GetEnumValue<EmvErrorDetected>((EmvErrorDetected)data[31]);
            var prematureCardRemoval = data[32] == 'R';
            var cardNotSupported = data[33] == 'N';
            var macVerification = Utils.GetEnumValue<EmvMacVerification>((EmvMacVerification)data[34]);
            var postConfirmStartToWait = data[35] == 'S';
            var signatureRequest = Utils.GetEnumValue<EmvSignatureRequest>((EmvSignatureRequest)data[36]);
            var transactionPreparationSent = Utils.GetEnumValue<EmvTransactionPreparationSent>((EmvTransactionPreparationSent)data[37]);
            var flowSuspended = Utils.GetEnumValue<EmvFlowSuspended>((EmvFlowSuspended)data[38]);
            var onlinePinRequested = Utils.GetEnumValue<EmvOnlinePinRequested>((EmvOnlinePinRequested)data[39]);
            UppEmvTransactionStep currentEmvStep;
            // Lowercase step letters are shifted to uppercase by subtracting 32, the ASCII gap
            // between the cases. For example, 'd' (100) becomes 'D' (68), so both spellings give
            // the same step value.
            if (data[40] >= 'a' && data[40] <= 'z')
            {
                currentEmvStep = Utils.GetEnumValue<UppEmvTransactionStep>((UppEmvTransactionStep)(data[40] - 32));
            }
            else
            {
                // Uppercase letters, digits and any other byte are cast unchanged.
                currentEmvStep = Utils.GetEnumValue<UppEmvTransactionStep>((UppEmvTransactionStep)data[40]);
            }
            // Casting a byte to char keeps its numeric value, so byte 45 becomes '-'.
            var reserved1 = (char)data[41];
            var reserved2 = (char)data[42];
            // The last three status bytes, 43 to 45, follow the reserved pair. Offset 45 is the
            // reason MinimumSize is 46.
            var cashback = Utils.GetEnumValue<EmvCashback>((EmvCashback)data[43]);
            var contactlessStatus = Utils.GetEnumValue<EmvContactlessStatus>((EmvContactlessStatus)data[44]);
            var contactlessError = Utils.GetEnumValue<EmvContactlessError>((EmvContactlessError)data[45]);

            // Arguments are positional in constructor order. Swapping two enum arguments of
            // different types fails to compile, but swapping two of the bool arguments, or the two
            // reserved chars, compiles without any error.
            return new EmvStatusResponse(header,
                transactionCode,
                cardStatus,
                emvStarted,
                emvCompleted,
                languageSelected,
                applicationSelected,
                applicationConfirmed,
                rewardRequestReceived,
                paymentTypeReceived,
                amountConfirmed,
                lastPinTry,
                offlinePinEntered,
                accountTypeSelected,
                authRequestSent,
                authResponseReceived,
                confirmationResponseSent,
                transactionCancelled,
                cardCannotRead,
                cardOrApplicationBlocked,
                errorDetected,
                prematureCardRemoval,
                cardNotSupported,
                macVerification,
                postConfirmStartToWait,
                signatureRequest,
                transactionPreparationSent,
                flowSuspended,
                onlinePinRequested,
                currentEmvStep,
                reserved1,
                reserved2,
                cashback,
                contactlessStatus,
                contactlessError);
        }

        /// <summary>
        /// Builds one "Label: value" line per listed value, in the order of the byte layout. Enums
        /// print their member names, or a number when the stored value matches no member, and
        /// booleans print True or False.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendFormat("Transaction Code: {0}", TransactionCode).AppendLine();
            sb.AppendFormat("Card Status: {0}", CardStatus).AppendLine();
            sb.AppendFormat("EMV Started: {0}", EmvStarted).AppendLine();
            sb.AppendFormat("EMV Completed: {0}", EmvCompleted).AppendLine();
            sb.AppendFormat("Language Selected: {0}", LanguageSelected).AppendLine();
            sb.AppendFormat("Application Selected: {0}", ApplicationSelected).AppendLine();
            sb.AppendFormat("Application Confirmed: {0}", ApplicationConfirmed).AppendLine();
            sb.AppendFormat("Reward Request Received: {0}", RewardRequestReceived).AppendLine();
            sb.AppendFormat("Payment Type Received: {0}", PaymentTypeReceived).AppendLine();
            sb.AppendFormat("Amount Confirmed: {0}", AmountConfirmed).AppendLine();
            sb.AppendFormat("Last PIN Try: {0}", LastPinTry).AppendLine();
            sb.AppendFormat("Offline PIN Entered: {0}", OfflinePinEntered).AppendLine();
            sb.AppendFormat("Account Type Selected: {0}", AccountTypeSelected).AppendLine();
            sb.AppendFormat("Authorization Response Sent: {0}", AuthRequestSent).AppendLine();
            sb.AppendFormat("Authorization Response Received: {0}", AuthResponseReceived).AppendLine();
            sb.AppendFormat("Confirmation Response Sent: {0}", ConfirmationResponseSent).AppendLine();
            sb.AppendFormat("Transaction Cancelled: {0}", TransactionCancelled).AppendLine();
            sb.AppendFormat("Card Cannot Read: {0}", CardCannotRead).AppendLine();
            sb.AppendFormat("Card or Application Blocked: {0}", CardOrApplicationBlocked).AppendLine();
            sb.AppendFormat("Error Detected: {0}", ErrorDetected).AppendLine();
            sb.AppendFormat("Premature Card Removal: {0}", PrematureCardRemoval).AppendLine();
            sb.AppendFormat("Card Not Supported: {0}", CardNotSupported).AppendLine();
            sb.AppendFormat("MAC Verification: {0}", MacVerification).AppendLine();
            sb.AppendFormat("Post Confirm Start To Wait: {0}", PostConfirmStartToWait).AppendLine();
            sb.AppendFormat("Signature Request: {0}", SignatureRequest).AppendLine();
            sb.AppendFormat("Transaction Preparation Sent: {0}", TransactionPreparationSent).AppendLine();
            sb.AppendFormat("Flow Suspended: {0}", FlowSuspended).AppendLine();
            sb.AppendFormat("Online PIN Requested: {0}", OnlinePinRequested).AppendLine();
            sb.AppendFormat("Current EMV Step: {0}", CurrentEmvStep).AppendLine();
            sb.AppendFormat("Reserved 1: {0}", Reserved1).AppendLine();
            sb.AppendFormat("Reserved 2: {0}", Reserved2).AppendLine();
            sb.AppendFormat("Contactless Status: {0}", ContactlessStatus).AppendLine();
            sb.AppendFormat("Contactless Error: {0}", ContactlessError).AppendLine();

            // The text ends with a newline, because every line, the last included, is followed by
            // AppendLine.
            return sb.ToString();
        }
    }
}
