using System;
using System.Collections.Generic;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using RbaLib;

namespace MelraRo
{
	/// <summary>
	/// Message link to a GARLERIX terminal over a stream device. A message travels as
	/// STX, data, ETX, LRC (XOR of the data and the ETX); the receiver answers ACK, or NAK on a bad
	/// LRC, and the sender repeats a message up to three times.
	/// Received messages, and the calls scheduled with ScheduleApc, run one after another on the
	/// link's dispatch thread. A SynchronousHandler sees each message first, on the reading
	/// thread, so a caller can wait for a reply while the dispatch thread is busy.
	/// </summary>
	internal sealed class GarlerixCommManager : IDisposable
	{
		private const byte Stx = 0x02;
		private const byte Etx = 0x03;
		private const byte Ack = 0x06;
		private const byte Nak = 0x15;
		private const int AckTimeout = 5000;
		private const int Retries = 3;

		private static readonly byte[] AckBuf = { Ack };
		private static readonly byte[] NakBuf = { Nak };

		private readonly IGenericStreamDevice _dev;
		private readonly IStreamPump _pump;
		private readonly LogShim _logger;

		private Action<byte[]> _callback;
		private volatile Predicate<byte[]> _synchronousHandler;

		private readonly object _writeLock = new object();
		private readonly object _ackLock = new object();
		private ManualResetEvent _ackEvent;
		private bool _wasAcked;

		private enum ReadState { WaitStx, WaitEtx, WaitLrc }
		private ReadState _readState;
		private readonly List<byte> _curMessage = new List<byte>();
		private byte _curLrc;

		private readonly Queue<Action> _dispatchQueue = new Queue<Action>();
		private Thread _dispatchThread;
		private bool _disposed;

		public GarlerixCommManager(IGenericStreamDevice device, IStreamPump pump, LogShim logger)
		{
			if (device == null)
				throw new ArgumentNullException("device");
			if (pump == null)
				throw new ArgumentNullException("pump");
			_dev = device;
			_pump = pump;
			_logger = logger ?? new LogShim();
		}

		/// <summary>
		/// Sees every received message on the reading thread before it is dispatched; returning
		/// true keeps the message from the StartReading callback.
		/// </summary>
		public Predicate<byte[]> SynchronousHandler
		{
			get { return _synchronousHandler; }
			set { _synchronousHandler = value; }
		}

		/// <summary>
		/// Starts reading the device; each received message is handed to the callback on the
		/// dispatch thread.
		/// </summary>
		public void StartReading(Action<byte[]> callback)
		{
			if (callback == null)
				throw new ArgumentNullException("callback");
			lock (_dispatchQueue)
			{
				if (_dispatchThread != null)
					throw new InvalidOperationException("Already reading");
				_callback = callback;
				_dispatchThread = new Thread(DispatchThreadProc);
				_dispatchThread.Name = "GARLERIX dispatch " + _dev.DevicePath;
				_dispatchThread.IsBackground = true;
				_dispatchThread.Start();
			}
			_pump.Pump(_logger, ProcessData);
		}

		/// <summary>
		/// Runs the call on the dispatch thread, after the messages already received.
		/// </summary>
		public void ScheduleApc(Action<object> apc, object state)
		{
			Enqueue(() => apc(state));
		}

		/// <summary>
		/// Sends one message and waits for the terminal's ACK; false when it was not acknowledged
		/// after three tries.
		/// </summary>
		public bool WriteMessage(byte[] buffer, int offset, int count, SendMessageOptions opts)
		{
			byte[] msg = new byte[count + 3];
			msg[0] = Stx;
			Array.Copy(buffer, offset, msg, 1, count);
			msg[count + 1] = Etx;
			byte lrc = Etx;
			for (int i = 1; i < count + 1; ++i)
				lrc ^= msg[i];
			msg[count + 2] = lrc;

			lock (_writeLock)
			{
				lock (_ackLock)
				{
					_wasAcked = false;
					_ackEvent = new ManualResetEvent(false);
				}
				try
				{
					for (int r = Retries; r > 0; --r)
					{
						if ((opts & SendMessageOptions.NoTrace) == 0 && _logger.WillLog(MsrLogLevel.Debug2))
							_logger.LogMessage(MsrLogLevel.Debug2, "Tx: {0}", GarlerixData.TextEncoding.GetString(msg, 1, count));
						_dev.Write(msg, 0, msg.Length);
						if (_ackEvent.WaitOne(AckTimeout, false))
						{
							if (_wasAcked)
								return true;
							_logger.LogMessage(MsrLogLevel.Debug2, "Got NAK, retransmitting");
							_ackEvent.Reset();
						}
						else
							_logger.LogMessage(MsrLogLevel.Debug2, "Timeout waiting for ACK, retransmitting");
					}
					return false;
				}
				finally
				{
					lock (_ackLock)
					{
						_ackEvent.Close();
						_ackEvent = null;
					}
				}
			}
		}

		private void ProcessAckNak(bool isAck)
		{
			lock (_ackLock)
			{
				_wasAcked = isAck;
				if (_ackEvent != null)
					_ackEvent.Set();
			}
		}

		/// <summary>
		/// Called by the pump with each chunk read; a null buffer ends the link.
		/// </summary>
		private bool ProcessData(byte[] buffer, int offset, int count)
		{
			if (buffer == null || count <= 0)
			{
				_logger.LogMessage(MsrLogLevel.Verbose, "GARLERIX link closed ({0})", count);
				return false;
			}
			for (int i = offset; i < offset + count; ++i)
			{
				byte b = buffer[i];
				switch (_readState)
				{
					case ReadState.WaitStx:
						if (b == Ack)
							ProcessAckNak(true);
						else if (b == Nak)
							ProcessAckNak(false);
						else if (b == Stx)
						{
							_curMessage.Clear();
							_curLrc = 0;
							_readState = ReadState.WaitEtx;
						}
						break;
					case ReadState.WaitEtx:
						_curLrc ^= b;
						if (b == Etx)
							_readState = ReadState.WaitLrc;
						else
							_curMessage.Add(b);
						break;
					case ReadState.WaitLrc:
						_readState = ReadState.WaitStx;
						if (b != _curLrc)
						{
							_logger.LogMessage(MsrLogLevel.Warning, "Bad LRC on received message, sending NAK");
							_dev.Write(NakBuf, 0, 1);
							break;
						}
						_dev.Write(AckBuf, 0, 1);
						MessageReceived(_curMessage.ToArray());
						break;
				}
			}
			return !_disposed;
		}

		private void MessageReceived(byte[] message)
		{
			// Received messages may carry card data, so only their kind and length are traced.
			if (_logger.WillLog(MsrLogLevel.Debug2) && message.Length > 0)
				_logger.LogMessage(MsrLogLevel.Debug2, "Rx: '{0}' message, {1} bytes", (char)message[0], message.Length);
			Predicate<byte[]> sync = _synchronousHandler;
			if (sync != null && sync(message))
				return;
			Action<byte[]> cb = _callback;
			Enqueue(() => cb(message));
		}

		private void Enqueue(Action a)
		{
			lock (_dispatchQueue)
			{
				if (_disposed)
					return;
				_dispatchQueue.Enqueue(a);
				Monitor.Pulse(_dispatchQueue);
			}
		}

		private void DispatchThreadProc()
		{
			for (;;)
			{
				Action a;
				lock (_dispatchQueue)
				{
					while (_dispatchQueue.Count == 0 && !_disposed)
						Monitor.Wait(_dispatchQueue);
					if (_disposed)
						return;
					a = _dispatchQueue.Dequeue();
				}
				try
				{
					a();
				}
				catch (Exception ex)
				{
					_logger.LogMessage(MsrLogLevel.Error, "Unhandled exception on the GARLERIX dispatch thread: {0}", ex);
				}
			}
		}

		public void Dispose()
		{
			lock (_dispatchQueue)
			{
				if (_disposed)
					return;
				_disposed = true;
				_dispatchQueue.Clear();
				Monitor.PulseAll(_dispatchQueue);
			}
			_dev.Dispose();
		}
	}
}
