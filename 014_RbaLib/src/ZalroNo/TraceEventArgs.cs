using System;

namespace ZalroNo
{
	#region TraceEventArgs
	internal class TraceEventArgs : EventArgs
	{
		#region public enum Mode
		/// <summary>
		/// Hidden (0) marks text that is not traced; Send and Receive give the direction of host
		/// traffic.
		/// </summary>
		public enum Mode
		{
			Hidden		= 0,	// not traced
			Title		= 1,	// title line
			Send		= 2,	// message sent to host
			Receive		= 3		// message returned by host
		}
		#endregion

		public Mode TraceMode;

		public string TraceText;

		public TraceEventArgs(Mode mode, string text)
		{
			this.TraceMode = mode;
			this.TraceText = text;
		}
	}
	#endregion
}
