using System;
using System.IO;

using MsrLib;
using MsrLib.Logging;
using MsrLib.IoKit;

namespace SimpleMsrLib {
	/// <summary>
	/// Represents a USB HID based card reader. All HID-based card readers should be subclasses
	/// of this class.
	/// Delegates command support to an implemented device class, set in the
	/// subclass constructor.
	/// </summary>
	internal abstract class HidCardReader : IDisposable {
		protected IHidDevice dev;
		protected TextWriter _debugWriter;
		protected SimpleMsrDevice _owner;
		private bool _raisedRemoveEvent;
		private bool _wasRemoved;

		public abstract string GetSerialNumber();

		public SimpleMsrDevice Owner {
			get { return _owner; }
			set { _owner = value; }
		}
		protected IMsrLogger GetLogTarget() {
			return Owner?.LogTarget;
		}

		protected void LogMessage(MsrLogLevel logLevel, string message) {
			var logger = GetLogTarget();
			logger?.LogMessage(logLevel, message);
		}
		protected void LogMessage(MsrLogLevel logLevel, string format, params object[] args) {
			var logger = GetLogTarget();
			logger?.LogMessage(logLevel, format, args);
		}

		/// <summary>
		/// Returns the DebugTextWriter (this field is set in the constructor) or, if that field is
		/// null, then TextWriter.Null.
		/// </summary>
		protected TextWriter DebugWriter => _debugWriter ?? TextWriter.Null;

		protected bool HasDebugWriter => _debugWriter != null;

		[CLSCompliant(false)]
		public static bool IsAcceptableCardReader(IHidDeviceCommon dev) {
			return IsAcceptableCardReader(dev, HidCardReaderMode.HID);
		}

		[CLSCompliant(false)]
		public static bool IsAcceptableCardReader(IHidDeviceCommon dev, HidCardReaderMode mode) {
			if (MagtekReader.IsKnownReader(dev, mode))
				return true;
			if (IDTechSecureMag.IsKnownReader(dev, mode))
				return true;

			return false;
		}

		/// <summary>
		/// Gets the HID HidDevice object associated with this card reader.
		/// </summary>
		[CLSCompliant(false)]
		public IHidDevice HidDevice {
			get { return dev; }
		}


		/// <summary>
		/// Instantiate a new instance of the HidCardReader class, with the given HID HidDevice object.
		/// </summary>
		/// <param name="dev">HID HidDevice object, to build a card reader access class around.</param>
		/// <param name="debugWriter">TextWriter for debugging output. May be null if debugging<para/>
		/// output is to be discarded.</param>
		public HidCardReader(IHidDevice dev, TextWriter debugWriter) {
			if (dev == null)
				throw new ArgumentNullException("dev");
			_debugWriter = debugWriter;
			this.dev = dev;
			// This subscription routes device removal into OnReaderRemoved, which raises
			// ReaderRemoved at most once.
			dev.DeviceRemoved += dev_DeviceRemoved;
		}

		private void dev_DeviceRemoved(object sender, EventArgs e) {
			OnReaderRemoved(EventArgs.Empty);
		}

		#region Event handling considerations

		/// <summary>
		/// Occurs when a magnetic stripe card is removed
		/// </summary>
		public event EventHandler<CardSwipedEventArgs> CardRemoved;

		/// <summary>
		/// Occurs when a magnetic stripe card is inserted
		/// </summary>
		public event EventHandler<CardSwipedEventArgs> CardInserted;

		/// <summary>
		/// Occurs when a magnetic stripe card is swiped
		/// </summary>
		public event EventHandler<CardSwipedEventArgs> CardSwiped;

		/// <summary>
		/// Occurs when the card reader has been removed from the system
		/// </summary>
		public event EventHandler ReaderRemoved;

		/// <summary>
		/// Handlers are copied to a local first so an unsubscribe on another thread between the
		/// check and the call cannot cause a null invoke.
		/// </summary>
		protected virtual void OnCardInserted(CardSwipedEventArgs e) {
			var p = CardInserted;
			p?.Invoke(this, e);
		}

		protected virtual void OnCardRemoved(CardSwipedEventArgs e) {
			var p = CardRemoved;
			p?.Invoke(this, e);
		}

		protected virtual void OnCardSwiped(CardSwipedEventArgs e) {
			var p = CardSwiped;
			p?.Invoke(this, e);
		}

		/// <summary>
		/// Releases all resources used by this HidCardReader but not by its subclasses.
		/// </summary>
		public virtual void Dispose() {
			// Dispose nulls dev, so repeat calls do nothing. Members that use dev after disposal
			// will see null.
			if (dev != null) {
				dev.Dispose();
				dev = null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether teh ReaderRemoved event has already been raised.
		/// </summary>
		protected bool RaisedRemoveEvent => _raisedRemoveEvent;

		/// <summary>
		/// Gets or sets whether this reader device has been removed from the USB bus (or otherwise
		/// has disappeared).
		/// </summary>
		public bool ReaderWasRemoved {
			get { return _wasRemoved; }
			protected set { _wasRemoved = value; }
		}

		/// <summary>
		/// Raises the ReaderRemoved event.
		/// </summary>
		protected virtual void OnReaderRemoved(EventArgs e) {
			// This guard ensures ReaderRemoved fires at most once per instance, even when removal
			// is reported more than once. It does not set ReaderWasRemoved.
			if (!_raisedRemoveEvent) {
				_raisedRemoveEvent = true;
				var p = ReaderRemoved;
				p?.Invoke(this, e);
			}
		}
		#endregion
		/// <summary>
		/// Starts the full feature USB connection with the device, once it has been enumerated by
		/// the SimpleMsrFactory.
		/// </summary>
		/// <returns>True if the device was successfully connected to.</returns>
		public virtual bool EstablishLink() {
			return true;
		}
	}
}
