/*
 * Carries one log entry's level, text and error flag to event handlers. The two-argument
 * constructor always marks the entry as not an error.
 */
using System;
using ZalroNo;

namespace ZalroNo
{
	#region EventLogArgs
	class EventLogArgs : EventArgs
	{
		#region public enum Level
		/// <summary>
		/// Numbering starts at 1, so default(Level), which is 0, matches no named member.
		/// </summary>
		public enum Level
		{
			TopLevel = 1,
			Level2   = 2,
			Level3   = 3,
			Level4   = 4
		}
		#endregion

		public Level EventLevel;

		public string EventText;    // The text of the event.

		public bool Error;          // Indicates an error text event.

		public EventLogArgs(EventLogArgs.Level level, string text, bool error)
		{
			this.EventLevel = level;
			this.EventText = text;
			this.Error = error;
		}

		public EventLogArgs(EventLogArgs.Level level, string text)
		{
			this.EventLevel = level;
			this.EventText = text;
			this.Error = false;
		}
	}
	#endregion
}
