using System;

using MsrLib.Logging;

using MsrLib.InternalUtil;

namespace MsrLib
{
	/// <summary>
	/// Wraps an optional logger so callers can log without a null check; with no target, every call
	/// does nothing and WillLog returns false.
	/// </summary>
	internal sealed class LogShim : IMsrLogger
	{
		public MsrLib.Logging.IMsrLogger _logTarget;

		public LogShim()
		{
		}

		public LogShim(IMsrLogger logTarget)
		{
			_logTarget = logTarget;
		}

		#region IMsrLogger Members

		public bool WillLog(MsrLogLevel level)
		{
			// The target is copied to a local because the public field can be replaced at any
			// time.
			IMsrLogger logger = _logTarget;
			return (logger != null) && logger.WillLog(level);
		}

		/// <summary>
		/// Write a message to the diagnostic device implementation (File, TextBox, etc).
		/// </summary>
		/// <param name="level"></param>
		/// <param name="message"></param>
		public void LogMessage(MsrLogLevel level, String message)
		{
			IMsrLogger logger = _logTarget;
			if (logger != null)
			{
				logger.LogMessage(level, message);
			}
		}

		/// <summary>
		/// Write a formatted message to the diagnostic device implementation (File, TextBox, etc).
		/// </summary>
		/// <param name="format">Template string for formatting</param>
		/// <param name="args">Parameters to be inserted to template string</param>
		public void LogMessage(MsrLogLevel level, string format, params Object[] args)
		{
			IMsrLogger logger = _logTarget;
			if (logger != null)
			{
				// Exception arguments are replaced with ExceptionFormatter in the caller's args
				// array itself, so the caller sees that change afterwards.
				for (int i = 0; i < args.Length; ++i)
				{
					if (args[i] is Exception)
					{
						args[i] = new ExceptionFormatter((Exception) args[i]);
					}
				}
				logger.LogMessage(level, format, args);
			}
		}

		/// <summary>
		/// Compatibility overload; the second parameter is ignored.
		/// </summary>
		/// <param name="level">MsrLogLevel level.</param>
		/// <param name="dummy">Ignored; kept for compatibility.</param>
		/// <param name="message">Message to be logged.</param>
		[Obsolete("Ditch the second parameter")]
		public void LogMessage(MsrLogLevel level, int dummy, string message)
		{
			LogMessage(level, message);
		}

		/// <summary>
		/// Compatibility overload; the second parameter is ignored.
		/// </summary>
		/// <param name="level">MsrLogLevel level.</param>
		/// <param name="dummy">Ignored; kept for compatibility.</param>
		/// <param name="format">The format of the message to be passed.</param>
		/// <param name="args">The arguments to be passed.</param>
		[Obsolete("Ditch the second parameter")]
		public void LogMessage(MsrLogLevel level, int dummy, string format, params Object[] args)
		{
			LogMessage(level, format, args);
		}

		#endregion
	}
}
