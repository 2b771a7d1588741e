using System;

namespace OperaServiceLibrary.PosiTouch
{
	/// <summary>
	/// Holds the data of an ISL message event.
	/// </summary>
	public sealed class ISLMessageEventArgs : EventArgs
	{
		/// <summary>
		/// Keeps the enum's default value until assigned when the parameterless constructor is
		/// used.
		/// </summary>
		private ISLMessageEventType _eventType;
		/// <summary>
		/// Null when built with the parameterless or type-only constructor, so handlers must check
		/// it before use.
		/// </summary>
		private IStreamMessage _message;

		/// <summary>
		/// Gets or sets the type of event that has occured.
		/// </summary>
		public ISLMessageEventType EventType
		{
			get { return _eventType; }
			set { _eventType = value; }
		}

		/// <summary>
		/// Gets or sets the message associated with the event being raised.
		/// </summary>
		public IStreamMessage Message
		{
			get { return _message; }
			set { _message = value; }
		}

		/// <summary>
	    /// Construct an empty ISL message event arguments container.
	    /// </summary>
	    public ISLMessageEventArgs()
	    {
	    }

	    /// <summary>
	    /// Construct an ISL message event arguments container.
	    /// </summary>
	    /// <param name="type">The type of event that has occured</param>
	    public ISLMessageEventArgs(ISLMessageEventType type) : this(type, null)
	    {
	    }

	    /// <summary>
	    /// Construct an ISL message event arguments container.
	    /// </summary>
	    /// <param name="type">The type of event that has occured</param>
	    /// <param name="message">The message associated with the event</param>
		public ISLMessageEventArgs(ISLMessageEventType type, IStreamMessage message)
		{
			_eventType = type;
			// A null message is accepted and stored as given.
			_message = message;
		}
	}
}
