/*
 * Logger wrapper that puts "[Lane n] " in front of every message so lines from different lanes can
 * be told apart; WillLog passes straight through.
 */
using MsrLib.Logging;

namespace WelsaLor
{
	internal sealed class SusannaLaneLogger : IMsrLogger
	{
		private readonly IMsrLogger _inner;
		private readonly string _logPrefix;

		public SusannaLaneLogger(int laneId, IMsrLogger inner)
		{
			_logPrefix = $"[Lane {laneId}] ";
			_inner = inner;
		}

		public void LogMessage(MsrLogLevel level, string format, params object[] args)
		{
			// The prefix is joined to the format string and holds no braces, so the argument
			// placeholders still line up.
			_inner.LogMessage(level, _logPrefix + format, args);
		}

		public void LogMessage(MsrLogLevel level, string message)
		{
			_inner.LogMessage(level, _logPrefix + message);
		}

		public bool WillLog(MsrLogLevel level)
		{
			return _inner.WillLog(level);
		}
	}
}
