/*
 * Defines the exception used to carry an ErrorCode and copy it into a POSResponse, and InputBase,
 * which wraps one RequestProcessor built from the caller's HttpRequestContext and runs POS
 * requests through it, either as ordinary requests or as internal ones of a given type.
 */
using System;
using WelsaLor;
using WelsaLor.Utilities;
using System.ServiceModel;
using Atlas.Utilities;
using System.Configuration.Install;
using System.Data.SQLite;
using Atlas.Http;
using OperaServiceLibrary.Http;

namespace OperaServiceLibrary {
	#region FigaroException
	internal class FigaroException : Exception {
		internal ErrorCode errorCode ;

		internal FigaroException(ErrorCode code) : this(code, code.ToString()) {
			errorCode = code ;
		}
		
		/// <summary>
		/// The stored message is the code's CodeString, a space, then the text. The one-argument
		/// constructor uses code.ToString() as that text.
		/// </summary>
		internal FigaroException(ErrorCode code, string message) : base(code.CodeString + " " + message) {
			errorCode = code ;
		}
		
		internal bool IsSystemException() {
			return Error.IsSystemException(errorCode) ;
		}
		
		internal void ToPosResponse(POSResponse prsp, string decision) {
			prsp.ErrorCode = Error.ErrorNo(errorCode) ;
			// ToString() of an exception includes its type name and stack trace as well as the
			// message, so all of that reaches the response.
			prsp.Message = ToString() ;
			prsp.Decision = decision ;
		}
	}
	#endregion
  #region InputBase
  public class InputBase
  {
    public HttpRequestContext context;
    public RequestProcessor requestProcessor;

    ///<summary>
    ///Initializes a new instance of the <see cref='InputBase'/> class.
    ///</summary>
    internal InputBase(HttpRequestContext context)
    {
      this.context = context;
      requestProcessor = new RequestProcessor(context);
    }

    public POSResponse RunRequest(POSRequest preq) {
			return requestProcessor.RunRequest(preq, context, null);
		}

		/// <summary>
		/// Changes the caller's request in place. It is marked Internal and given the type's name
		/// before being run, so the processor receives both the flag and the typed argument.
		/// </summary>
		public POSResponse RunSpecialRequest(POSRequest preq, POSInternalRequestType requestType) {
			preq.RequestType = POSRequestType.Internal;
			preq.InternalRequestType = requestType.ToString();

			return requestProcessor.RunRequest(preq, context, requestType);
		}
  }
  #endregion
}
