/*
 * Classifies transaction and POS responses as offline or not, and turns error codes and exceptions
 * into POS error responses. Every offline check ends in the string overload, which matches six
 * offline error codes and, when enabled, an "F" decision. The Response methods write codes listed
 * in systemErrors to the event log.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
	public class Error
	{
		internal  static bool WasApprovedOffline(RequestStateInfo rsi)
		{
            if (rsi.prsp.Decision != "A")
                return false;

            // With decision "A" the "F" term in the string overload cannot match, so this reduces
            // to the error code being one of the offline codes.
            if (!IsOfflineResponse(rsi.prsp.Decision, rsi.prsp.ErrorCode))
                return false;

            return true;
        }

        public static bool IsOfflineResponse(TransactionResponse trsp, bool isOfflineReplay = false)
        {
            // With the failsafe setting on (its default), an "F" decision with a three-character
            // code not starting with '1', such as "205", is not offline. A code of "105", or a
            // null code, falls through to the general check.
            if (trsp.Decision == "F"
                && trsp.ErrorCode != null
                && trsp.ErrorCode.Length == 3
                && trsp.ErrorCode[0] != '1'
                && ConfigurationManagerEx.GetBooleanSetting("dr9105Failsafe", true))
            {
                return false;
            }

            return (IsOfflineResponse(trsp.Decision, trsp.ErrorCode, isOfflineReplay));
        }

        internal static bool IsOfflineResponse(POSResponse prsp)
        {
            return IsOfflineResponse(prsp.Decision, prsp.ErrorCode);
        }

        /// <summary>
        /// Read once, when the class is first used, so a configuration change takes effect only in
        /// a new process.
        /// </summary>
        static bool offlineFailureEnabled = ConfigurationManagerEx.GetBooleanSetting("offlineFailureEnabled", true);

        public static bool IsOfflineResponse(string decisionCode, string errorCode, bool isOfflineReplay = false)
        {
            var result =    errorCode == (string)ErrorCode.OfflineAccept
                        ||  errorCode == (string)ErrorCode.OfflineDecline
                        ||  errorCode == (string)ErrorCode.RequestNotAllowedOffline
                        ||  errorCode == (string)ErrorCode.OfflineDeclineAmountExceeded
                        ||  errorCode == (string)ErrorCode.OfflineDeclineDaysExceeded
                        || errorCode == (string)ErrorCode.ForceOffline;

            // Example: decision "F" with an unlisted code counts as offline only if this setting
            // is on or the call is an offline replay.
            if (offlineFailureEnabled || isOfflineReplay)
                result |= (decisionCode == "F");

            return result;
        }

        public static string ErrorNo(ErrorCode ec)
		{
            return ec.CodeString;
		}
		internal static POSResponse Response(POSResponse prsp)
		{
			// The string code is cast to ErrorCode so that it can be looked up in systemErrors.
			// The response is returned unchanged.
			ErrorCode code = (ErrorCode)prsp.ErrorCode;
			
			if (IsSystemException(code))
			{
				Logger.WriteEventLog(code, prsp.Message);
			}
						
			return prsp;
		}

        internal static List<ErrorCode> systemErrors = new List<ErrorCode>(new ErrorCode[] 
        {
            ErrorCode.TimeoutReversalFailure,
            ErrorCode.NoWorkstationIdSpecified,
            ErrorCode.WorkstationIDUnknown,
            ErrorCode.UnsupportedOperaMessage,
            ErrorCode.TransactionIdNotFound,
            ErrorCode.DatabaseAccessFailure,
            ErrorCode.InternalError,
            ErrorCode.WppClientCommError,
            ErrorCode.OperaConnectionLost,
            ErrorCode.TokenDecryptionFailure,
            ErrorCode.MultipleWPPClientRequests,
            ErrorCode.InvoiceServiceCommError,
            ErrorCode.InvoiceServiceSumError
        });


        /// <summary>
        /// Captures the leading digits up to the first space. "1234 ABC X" gives "1234", while
        /// "1234" on its own or "Timeout" does not match and becomes GenericError.
        /// </summary>
        static readonly Regex MessageErrorExtractor = new Regex("^([0-9]+) ");
				

		/// <summary>
		//		Extract error code from a message of the form:
		//		XXXXXX YYY ZZZZ 
		//			where 'XXXXXX' is the error code
		//			      'YYY' is a class of error
		//			      'ZZZZ' is a miscellaneous code
		/// </summary>
		static ErrorCode ExtractErrorCodeFromMessage(string message)
		{
			Match m = MessageErrorExtractor.Match(message);
            if (!m.Success)
                return ErrorCode.GenericError;

            return (ErrorCode)m.Groups[1].Value;
		}

		internal static POSResponse Response(Exception ex)
		{
			ErrorCode ec;
			// Figaro exceptions carry their own code and are event-logged when they report
			// themselves as system exceptions. Any other exception gets its code parsed from its
			// message.
			if (ex is FigaroException)
			{
				FigaroException figex = (FigaroException)ex;
				ec = figex.errorCode;

				if (figex.IsSystemException())
				{
					Logger.WriteEventLog(ec, ex.ToString());
				}
			}
			else
			{
				ec = ExtractErrorCodeFromMessage(ex.Message);
			}

			// Every exception response uses decision "E" and keeps the exception message.
			return new POSResponse
			{
				Decision = "E",
				ErrorCode = ec.ToString(),
				Message = ex.Message
			};
		}

		internal static bool IsSystemException(ErrorCode errorCode)
		{
			return systemErrors.Contains(errorCode);
		}
	}


}
