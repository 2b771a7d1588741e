using System;
using System.Text;

namespace MsrLib.InternalUtil
{
	/// <summary>
	/// Formats an exception for the log: type, message and stack trace of the exception and of
	/// each inner exception. Passed as a log argument, the report is built only when the message
	/// is formatted.
	/// </summary>
	internal sealed class ExceptionFormatter
	{
		private readonly Exception _exception;

		public ExceptionFormatter(Exception exception)
		{
			_exception = exception;
		}

		public override string ToString()
		{
			return GetExceptionReport(_exception);
		}

		public static string GetExceptionReport(Exception ex)
		{
			if (ex == null)
				return string.Empty;

			StringBuilder sb = new StringBuilder();
			int depth = 0;
			for (Exception e = ex; e != null; e = e.InnerException, ++depth)
			{
				if (depth > 0)
					sb.AppendLine().Append("---> Inner exception ").Append(depth).Append(": ");
				sb.Append(e.GetType().FullName).Append(": ").Append(e.Message);
				if (e.StackTrace != null)
					sb.AppendLine().Append(e.StackTrace);
			}
			return sb.ToString();
		}
	}
}
