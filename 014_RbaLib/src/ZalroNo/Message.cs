/*
 * Looks up localized text for three audiences: operator messages, PIN pad prompts and receipt
 * lines. Each audience keeps an array of ResourceManager objects. A lookup uses the enum member's
 * name as the resource key and, for PIN pad and receipt text, the language cast to int as the
 * array index. The Set methods replace an array slot in static state, so a replacement affects
 * every later lookup in the process. Operator text has a single slot and ignores language.
 */
using System.Resources;
using System.Reflection;
using System.Text;

namespace ZalroNo
{
	internal static class Message
	{
		// operator message resource
		private static ResourceManager[] _operatorResource = new ResourceManager[] { new ResourceManager("ZalroNo.MessageOperator_EN", Assembly.GetExecutingAssembly()) };

		/// <summary>
		/// NONE is -1, so ACCOUNT_TYPE_INVALID becomes 0 and each later member takes the next
		/// value. Lookups key on the member name, not the number, so renaming a member needs a
		/// matching resource key.
		/// </summary>
		public enum OperatorMessageID
		{
			NONE = -1,
			ACCOUNT_TYPE_INVALID,
			ADDITIONAL_REQUEST_DATA_INVALID,
			ADJUSTMENT_ERROR,
			ADMIN_TRAN_TYPE_NOT_SUPPORTED,
			APPROVED,
			CALLBACK_DELEGATE_ERROR,
			CALLBACK_HANDLER_NOT_DEFINED,
			CAPK_LIST_EMPTY,
			CARD_CHECK_ERROR,
			CARD_DOESNT_MATCH_ORIGINAL_TRANSACTION,
			CARD_ENTRY,
			CARD_ENTRY_ERROR,
			CARD_ENTRY_METHOD_DOESNT_MATCH_ORIGINAL_TRANSACTION,
			CARD_ENTRY_METHOD_INVALID,
			CARD_NOT_SUPPORTED,
			COULD_NOT_OPEN_COMM_PORT,
			CHIP_REVERSAL_CLASS_NOT_SUPPORTED,
			CHIP_REVERSAL_ERROR,
			CHIP_REVERSAL_HOST_REVERSAL_PENDING,
			CHIP_REVERSAL_NO_RESPONSE_MSG,
			CHIP_REVERSAL_NO_HOST_APPROVAL,
			CHIP_REVERSAL_TYPE_INVALID,
			CREATE_OBJECT_ERROR,
			CREDIT_TRAN_TYPE_NOT_SUPPORTED,
			CURRENCY_CODE_INVALID,
			DEBIT_TRAN_TYPE_NOT_SUPPORTED,
			DOWNLOAD_FILE_ERROR,
			DRIVER_FILE_ERROR,
			DRIVER_FILE_NOT_WRITABLE,
			DRIVER_SETTINGS_FILE_ERROR,
			DRIVER_SETTINGS_FILE_NOT_WRITABLE,
			DRIVER_SETTINGS_FILE_WRITE_ERROR,
			DRIVER_SETTINGS_FOLDER_ERROR,
			DRIVER_SETTINGS_OBJECT_ERROR,
			EMPTY_HOST_MESSAGE,
			EMV_CONFIGURATION_ERROR,
			EMV_REQUEST_DATA_INVALID,
			EMV_TRANSACTION_ONLY,
			EXPIRY_DATE_MISMATCH,
			EVENTLOG_DELEGATE_ERROR,
			EVENTLOG_FILE_ERROR,
			EVENTLOG_FILE_NOT_WRITABLE,
			EVENTLOG_FOLDER_ERROR,
			EVENTLOG_WRITE_ERROR,
			FIDX_NOT_SUPPLIED,
			FORM_FILE_ERROR,
			FORM_NOT_CONFIGURED,
			FUNCTION_NOT_SUPPORTED,
			GENERATE_HOST_APPROVAL_TXNTYPE_INVALID,
			GET_OFFLINE_APPROVAL_ERROR,
			HOST_ADDRESS_INVALID,
			HOST_DRIVER_FILE_ERROR,
			HOST_DRIVER_FILE_INFO_INVALID,
			HOST_KEY_ERROR,
			HOST_KEY_EXCHANGE,
			HOST_NOT_CONNECTED,
			HOST_OBJECT_NOT_DEFINED,
			HOST_PARAMETER_DOWNLOAD,
			HOST_PORT_INVALID,
			HOST_PROCESSING,
			HOST_SETTLEMENT,
			HOST_TIMEOUT,
			INITIALIZING_READER,
			INITIALIZING_PINPAD,
			INVALID_CRYPTOGRAM_TYPE,
			INVALID_HOST_RESPONSE_DATA,
			INVALID_TRANSACTION_TYPE,
			KEY_MANAGEMENT_MODE_DOES_NOT_SUPPORT_THIS_FUNCTION,
			KEY_MANAGEMENT_MODE_NOT_SUPPORTED_BY_HOST,
			LOAD_BINTABLE_FILE_ERROR,
			LOAD_CAKEY_FILE_ERROR,
			LOAD_CONFIG_FILE_ERROR,
			MISSING_BASE24_FID_HANDLER,
			MISSING_DRIVER_OBJECT_CLASS,
			MISSING_HOST_ENGINE_HANDLER,
			MISSING_ISO8583_HANDLER,
			MISSING_MERCHANTID_TERMINALID,
			MISSING_OR_INVALID_DATA_ELEMENT,
			MISSING_ORIGINAL_TXN_BATCH_RECORD,
			MISSING_TXN_BATCH_RECORD,
			NO_COMM_PORT_SELECTED,
			NO_EMV_RIDS_DEFINED,
			NO_HOST_SELECTED,
			NO_PINPAD_SELECTED,
			NO_READER_SELECTED,
			NOT_COMPLETED,
			NOT_APPROVED,
			OPEN_SOCKET_FAILED,
			OPERATION_NOT_SUPPORTED,
			OPERATION_NOT_VALID_BRANCH_TERMINAL,
			OPERATION_NOT_VALID_NON_BRANCH_TERMINAL,
			PAN_MISMATCH,
			PIN_BLOCK_INVALID,
			PINPAD_DRIVER_FILE_ERROR,
			PINPAD_OBJECT_NOT_DEFINED,
			POINT_OF_SERVICE_DATA_INVALID,
			POS_DISPLAY_DELEGATE_ERROR,
			POS_PROCESSING,
			PROMPT_FILE_NOT_CONFIGURED,
			PTXENGINE_ERROR,
			RECEIPT_DELEGATE_ERROR,
			RECEIPT_FILE_ERROR,
			RECEIPT_FOLDER_ERROR,
			RECEIVE_BUFFER_OVERRUN,
			REVERSAL_TYPE_INVALID,
			REQUEST_MAC_FAILURE,
			SAVE_CONFIG_FILE_ERROR,
			SIMULATION_NOT_SUPPORTED,
			SSL_AUTHENTICATION_FAILED,
			SSL_NOT_SUPPORTED,
			SSL_REQUIRED,
			SSL_SERVER_NAME_INVALID,
			STATE_EXECUTION_ERROR,
			STATS_FILE_ERROR,
			TAGSOBJECT_DELEGATE_ERROR,
			TRACE_DELEGATE_ERROR,
			TRACE_FILE_ERROR,
			TRACE_FILE_NOT_WRITABLE,
			TRACE_FILE_WRITE_ERROR,
			TRACE_FOLDER_ERROR,
			TRACK2_INVALID,
			TRAN_CLASS_NOT_SUPPORTED,
			TRAN_TYPE_NOT_SUPPORTED_BY_HOST,
			TRAN_TYPE_NOT_SUPPORTED_BY_HOST_SIMULATOR,
			TRANSACTION_COMPLETION_INVALID,
			TRANSACTION_ERROR,
			TRANSACTION_VOID_PREAUTH_INVALID,
			TRANSACTION_VOID_PURCHASE_INVALID,
			TRANSACTION_VOID_RETURN_INVALID,
			TRANSMIT_FAILED,
			TRANSMIT_MESSAGE_NULL,
			TXN_BATCH_EMPTY,
			TXN_BATCH_ERROR,
			TXN_BATCH_FILE_ERROR,
			TXN_BATCH_FOLDER_ERROR,
			TXN_OBJECT_NOT_DEFINED,
			UNHANDLED_PROCESSING_CODE,
			UNSUPPORTED_CURRENCY_CODE,
			UNSUPPORTED_DEVICE_CONNECTION_TYPE,
			UNSUPPORTED_HOST,
			UNSUPPORTED_PINPAD,
			UNSUPPORTED_READER,
			USB_DEVICE_NOT_ATTACHED,
			VEGA_INIT_FILE_MISSING,
			WAITING_FOR_SIGNATURE,
			ORIGINAL_TRANSACTION_DATETIME_NOT_SET,
		}

		public static string GetOperatorText(OperatorMessageID id)
		{
			// Always reads slot 0. id.ToString() yields the member name, such as "APPROVED", and
			// GetString returns null when the resource holds no such key, which includes NONE
			// unless it is defined.
			return _operatorResource[0].GetString(id.ToString());
		}

		public static void SetOperatorMessageResource(ResourceManager operatorMessageResource)
		{
			// Replaces the only operator slot. The new manager must use keys that match the
			// OperatorMessageID member names.
			_operatorResource[0] = operatorMessageResource;
		}

		// pinpad message resource
		private static ResourceManager[] _pinpadResource = new ResourceManager[] { new ResourceManager("ZalroNo.MessagePINPad_EN", Assembly.GetExecutingAssembly()), new ResourceManager("ZalroNo.MessagePINPad_FR", Assembly.GetExecutingAssembly()) };

		/// <summary>
		/// Works like OperatorMessageID: the member names are the keys looked up in the PIN pad
		/// resources.
		/// </summary>
		public enum PINPadMessageID
		{
			NONE = -1,
			APP_BLOCKED,
			APPROVED,
			AUTHORIZATION,
			BALANCE,
			CARD_BLOCKED,
			CARD_ERROR,
			CARD_NOT_ACCEPTED,
			CARD_NOT_SUPPORTED,
			CARDHOLDER_BALANCE,
			CASH_ADVANCE,
			CASHBACK,
			CASHBACK_AMOUNT,
			CHEQ,
			CONFIRM_AMOUNT,
			CONFIRM_CURRENT_PIN,
			CONFIRM_NEW_PIN,
			CREDIT,
			DEBIT,
			DECLINED,
			DOWNLOADING_FILE,
			ENTER_CURRENT_PIN,
			ENTER_NEW_PIN,
			ENTER_PIN,
			INITIALIZING,
			INSERT_CARD,
			INSERT_OR,
			INSERT_OR_SWIPE_CARD,
			INSERT_TAP_OR,
			INVALID_PIN,
			LAST_PIN_TRY,
			NEW_PINS_DO_NOT_MATCH_RETRY,
			NOT_APPROVED,
			NOT_AVAILABLE,
			NOT_AVAILABLE_PLEASE_USE_MAG_STRIPE,
			NOT_COMPLETED,
			OK,
			PIN_ERROR_RETRY,
			PLEASE_ENTER_CARD_NUMBER,
			PLEASE_ENTER_CARD_VERIFICATION_CODE,
			PLEASE_ENTER_EXPIRY_DATE,
			PLEASE_SIGN,
			PLEASE_WAIT,
			PURCHASE,
			PURCHASE_VOID,
			RE_ENTER_PIN,
			REMOVE_CARD,
			RETURN,
			RETURN_VOID,
			SAV,
			SELECT_ACCOUNT,
			SELECT_APP,
			SELECT_CARD_TYPE,
			SELECT_LANGUAGE,
			SIGNATURE,
			SWIPE_CARD,
			TIP_AMOUNT,
			TOTAL_AMOUNT,
			USE_CHIP,
			USE_MAG_STRIPE,
			WELCOME,
			YES,
			NO,
			CORR,
			NOT_SUPPORTED,
			CONFIRM_APP,
		}

		public static string GetPINPadText(PINPadMessageID id, TxnObject.Language language)
		{
			// Index 0 was built from the MessagePINPad_EN base name and index 1 from
			// MessagePINPad_FR. A Language whose int value is outside 0 to 1 throws
			// IndexOutOfRangeException.
			return _pinpadResource[(int) language].GetString(id.ToString());
		}

		public static string GetPINPadText(string id, TxnObject.Language language)
		{
			// Passes the key through unchanged, so callers can fetch entries that have no
			// PINPadMessageID member.
			return _pinpadResource[(int) language].GetString(id);
		}

		public static void SetPINPadMessageResource(TxnObject.Language language, ResourceManager pinpadMessageResource)
		{
			// Swaps the manager for one language only and leaves the other slot as it was.
			_pinpadResource[(int) language] = pinpadMessageResource;
		}

		// receipt message resource
		private static ResourceManager[] _receiptResource = new ResourceManager[] { new ResourceManager("ZalroNo.MessageReceipt_EN", Assembly.GetExecutingAssembly()), new ResourceManager("ZalroNo.MessageReceipt_FR", Assembly.GetExecutingAssembly()) };

		/// <summary>
		/// Member names are the keys looked up in the receipt resources.
		/// </summary>
		public enum ReceiptMessageID
		{
			NONE = -1,
			ACI_ISO,
			AMOUNT,
			APPROVED,
			AUTH_ONLY,
			BATCH_NUM,
			CASH_ADVANCE,
			CASHBACK,
			CHIP_ABBREVIATION,
			CUSTOMER_COPY,
			DEBIT_ACCOUNT,
			DECLINED,
			DEFAULT,
			EMV_OFFLINE_DATA,
			EXP,
			FALLBACK_ABBREVIATION,
			MERCHANT_COPY,
			MERCHANT_ID,
			NO_SIGNATURE_REQUIRED,
			NOT_APPROVED,
			NOT_COMPLETED,
			PIN_ENTRY_LEGAL,
			PRE_AUTH,
			PRE_AUTH_COMPLETION,
			PROXIMITY_ABBREVIATION,
			PURCHASE,
			REFERENCE_NUM,
			RESPONSE_CODE,
			RETURN,
			SEQUENCE,
			SIGNATURE_CAPTURED,
			STATISTICS_REPORT,
			SWIPE_ABBREVIATION,
			TERMINAL_ID,
			THANK_YOU,
			TIP,
			TOTAL_CAD,
			TOTAL_MXN,
			TOTAL_USD,
			TRANSACTION_ID,
			TRY_AGAIN,
			TSI_LABEL,
			TVR_LABEL,
			TRACE_NUM,
			UNKNOWN_CARDTYPE,
			VALIDATION_CODE,
			VOID_PURCHASE,
			VOID_RETURN,
		}

		public static string GetReceiptText(ReceiptMessageID id, TxnObject.Language language)
		{
			// Uses the same language-to-index rule as GetPINPadText: index 0 is the _EN resource,
			// index 1 the _FR one.
			return _receiptResource[(int) language].GetString(id.ToString());
		}

		public static void SetReceiptMessageResource(TxnObject.Language language, ResourceManager receiptMessageResource)
		{
			// Replaces one language's receipt resource for all later lookups in the process.
			_receiptResource[(int) language] = receiptMessageResource;
		}
	}
}
