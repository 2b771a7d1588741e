/*
 * An exception that records the class, method and source line of the code that constructed it,
 * taken from the caller's stack frame. EnhancedMessage appends this location to the message, and
 * GetObjectData stores it during serialization.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace ZalroNo
{
	[Serializable]
	public class PTxEException : Exception
	{
		private int _lineNumber;
		private string _className = "";
		private string _methodName = "";
		private string _exceptionType = "";
		
		public PTxEException(string errorMessage) : base(errorMessage)
		{
			// Only this constructor sets HResult. The overload that takes an exception type keeps
			// the Exception default.
			HResult = -2147467259;	// E_FAIL HRESULT for COM+ interop
			// Frame 1 skips the constructor itself, so it is the method that executed new.
			// GetFileLineNumber returns 0 when no debug symbols are available.
			StackFrame sframe = new StackFrame(1, true);
			_className = sframe.GetMethod().DeclaringType.Name;
			_methodName = sframe.GetMethod().Name;
			_lineNumber = sframe.GetFileLineNumber();
		}
		
		public PTxEException(string errorMessage, string exceptionType) : base(errorMessage)
		{
			_exceptionType = exceptionType;
			StackFrame sframe = new StackFrame(1, true);
			_className = sframe.GetMethod().DeclaringType.Name;
			_methodName = sframe.GetMethod().Name;
			_lineNumber = sframe.GetFileLineNumber();
		}
		
		public string EnhancedMessage
		{
			get
			{
				if (_exceptionType.Length == 0)
					return Message + Environment.NewLine + "[" + _className + " - " + _methodName + "() - Line " + _lineNumber.ToString() + "]";
				else
					return Message + Environment.NewLine + "[" + _className + " - " + _methodName + "() - Line " + _lineNumber.ToString() + " - " + _exceptionType + "]";
				
			}
		}
		
		[SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter=true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The base call stores the standard exception fields first. The four added keys must
			// match whatever code reads them back.
			base.GetObjectData(info, context);
			info.AddValue("ClassName", _className);
			info.AddValue("MethodName", _methodName);
			info.AddValue("LineNumber", _lineNumber);
			info.AddValue("ExceptionType", _exceptionType);
		}
	}
}
