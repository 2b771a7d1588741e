/*
 * Moves messages between application code and a RAM device over a stream. A subclass supplies
 * FrameDecoder, which the pump feeds with incoming bytes. Each decoded message goes first to an
 * optional synchronous handler, and otherwise onto an event queue. That queue also carries
 * callbacks posted with ScheduleApc, so callbacks and messages are handled one at a time on the
 * queue's dispatch thread. Writes and Dispose share one lock, so a write cannot overlap disposal
 * of the stream.
 */
using System;
using System.Diagnostics;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using RbaLib;

namespace RamLib
{
	internal abstract class RamCommManager : IDisposable
	{
		// 64KByte (+ frame overhead)
		protected const int MAX_MESSAGE_SIZE = 65536;
		protected const int MAX_SEND_ATTEMPTS = 3;

		protected const bool TraceRawIO = false;
		protected const bool LogRawPackets = false;
		
		/// <remarks>Log level at which messages containing raw inbound and outbound message data should be logged</remarks>
		protected const MsrLogLevel RAW_MESSAGE_DEBUG_LEVEL = MsrLogLevel.Debug4;

		/// <summary>
		/// Serialized once and shared by every instance, then sent as is by SendCancelCommand.
		/// </summary>
		private static readonly byte[] CancelWaitCommand = new RamMsrDevice.RamCommand(11, 0, 0).ToBytes();

		public delegate void MessageReceivedCallback(byte[] message);
		protected readonly IGenericStreamDevice _stream;
		protected readonly IStreamPump _pump;
		protected LogShim _logger;
		
		public readonly EventQueue<RamMessageInfo> _eventQueue;

		public Predicate<byte[]> SynchronousHandler;
		/// <summary>Callback delegate that handles messages received from the RAM device</summary>
		public MessageReceivedCallback MessageReceived;

		private bool _disposed;

		public LogShim Logger
		{
			get => _logger;
			set => _logger = value;
		}

		public event EventHandler FatalReceiveError;

		/// <summary>
		/// Raised when the link is lost, e.g. the device drops off the bus.
		/// Expected to be used for user interface cues for the impending disconnect.
		/// </summary>
		public event EventHandler LinkLost;

		protected readonly object _writeLock = new object();

		public RamCommManager(IGenericStreamDevice stream, IStreamPump pump, LogShim logger)
		{
			_stream = stream;
			_pump = pump;
			_logger = logger ?? new LogShim();
			// The queue hands each entry to DispatchMessageEvent, and hands any exception thrown
			// there to HandleFatalError.
			_eventQueue = new EventQueue<RamMessageInfo>(DispatchMessageEvent, HandleFatalError);
		}

		protected void PassMessageToApplicationLayer(byte[] message)
		{
			// Empty frames are dropped, so they never reach the handler or the queue.
			if (message.Length == 0) return;

			// If the synchronous handler returns true, it has consumed the message and nothing is
			// queued. If there is no handler, or it returns false, the message is queued for
			// MessageReceived.
			if (!TryHandleSynchronously(message))
				_eventQueue.PostEvent(new RamMessageInfo(message));
		}

		private bool TryHandleSynchronously(byte[] message)
		{
			// The delegate is copied to a local first, so a reassignment on another thread between
			// the null check and the call cannot leave a null to invoke.
			var handler = this.SynchronousHandler;
			return handler != null && handler(message);
		}

		protected void WriteToDevice(byte[] buffer, int offset, int count)
		{
			// The same lock is held in Dispose, so a write never runs while the stream is being
			// disposed.
			lock (_writeLock)
			{
				_stream.Write(buffer, offset, count);
			}
		}

		public EventQueue.Lock SeizeDispatchThread()
		{
			return _eventQueue.SeizeDispatchThread();
		}

		/// <summary>
		/// With these Conditional attributes the call is compiled out of callers unless DEBUG or
		/// DEBUG_DISPATCH_THREADS is defined. The same holds for the two checks below.
		/// </summary>
		[Conditional("DEBUG")]
		[Conditional("DEBUG_DISPATCH_THREADS")]
		public void BeginDeviceInitialization()
		{
			_eventQueue.DangerousSetActiveThread();
		}

		[Conditional("DEBUG")]
		[Conditional("DEBUG_DISPATCH_THREADS")]
		public void EndDeviceInitialization()
		{
			_eventQueue.DangerousClearActiveThread();
		}

		[Conditional("DEBUG")]
		[Conditional("DEBUG_DISPATCH_THREADS")]
		public void VerifyRunningOnDeviceMessageThread()
		{
			_eventQueue.VerifyRunningOnQueueThread(_logger);
		}

		protected void DispatchMessageEvent(RamMessageInfo msg)
		{
			// An entry built with a callback is an APC: it runs with its state, and
			// MessageReceived is skipped.
			if (msg.ApcThunk != null)
			{
				msg.ApcThunk(msg.ApcArgument);
				return;
			}

			// This depends on StartReading having set MessageReceived before any device message is
			// queued.
			MessageReceived(msg.Message);
		}

		protected void HandleFatalError(RamMessageInfo msg, Exception ex, EventQueue<RamMessageInfo> queue)
		{
			LogMessage(MsrLogLevel.Error, "An unhandled exception occurred while processing {0}: {1}",
				msg.ApcThunk == null ? "a message from the device" : "a queued APC", ex);

			// Subscribers hear only that processing failed; the message and the exception are only
			// logged.
			if (FatalReceiveError != null)
				FatalReceiveError(this, EventArgs.Empty);
		}

		public void ScheduleApc(WaitCallback callback, object state)
		{
			if (callback == null) throw new ArgumentNullException(nameof(callback));
			// Posting to the message queue makes the callback run on the dispatch thread, after
			// entries already queued.
			_eventQueue.PostEvent(new RamMessageInfo(callback, state));
		}

		protected void LogMessage(MsrLogLevel logLevel, string message)
		{
			_logger.LogMessage(logLevel, message);
		}

		protected void LogMessage(MsrLogLevel logLevel, string format, params object[] args)
		{
			_logger.LogMessage(logLevel, format, args);
		}

		protected abstract bool FrameDecoder(byte[] buffer, int offset, int count);

		public void StartReading(MessageReceivedCallback cb)
		{
			if (cb == null) throw new ArgumentNullException(nameof(cb));
			// The callback is stored before pumping starts, so the first decoded frame already has
			// a handler.
			MessageReceived = cb;
			_pump.Pump(_logger, FrameDecoder);
		}

		public abstract bool SendMessage(byte[] buffer, SendMessageOptions opts, object description);

		/// <summary>Establishes a link with the device</summary>
		/// <returns>True if the link was successfully established</returns>
		public abstract bool EstablishLink();

		public bool SendCancelCommand()
		{
			return SendMessage(CancelWaitCommand, SendMessageOptions.None, "CancelWaitCommand");
		}

		/// <summary>
		/// A queue entry carries either a device message or a callback with its state. Which
		/// constructor was used decides how DispatchMessageEvent treats it.
		/// </summary>
		public class RamMessageInfo
		{
			public readonly byte[] Message;

			public readonly WaitCallback ApcThunk;
			public readonly object ApcArgument;

			public RamMessageInfo(byte[] message)
			{
				Message = message;
			}

			public RamMessageInfo(WaitCallback apcThunk, object apcState)
			{
				ApcThunk = apcThunk;
				ApcArgument = apcState;
			}
		}

		public virtual void Dispose()
		{
			lock (_writeLock)
			{
				_stream.Dispose();
				_disposed = true;
			}
		}

		protected void OnLinkLost()
		{
			LinkLost?.Invoke(this, EventArgs.Empty);
		}
	}
}
