/*
 * Drives a HID magnetic-stripe reader over feature and input reports. Static helpers map a
 * device's vendor and product IDs to a reader mode and a secure-key flag. OpenReader uses checks
 * on the device to pick a concrete class, then probes the link by reading the serial number. Every
 * command is framed by InitBuffer and EndBuffer, split into feature reports by
 * SendAndWaitForResponse, and its reply decoded by the ReadFeatureReport state machine; the field
 * getters and setters, firmware lookup and configuration builders all use this path. Separately,
 * an asynchronous input-report read loop hands each swipe to ProcessInputReport, which parses it
 * by its format byte and raises card events, while _connected, _version and FieldCache carry state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using MsrLib;
using MsrLib.Logging;
using MsrLib.IoKit;
using static MsrLib.MsrLibUtil;

namespace SimpleMsrLib {
	internal partial class IDTechSecureMag : HidCardReader {
		/// <summary>
		/// Result of one command exchange: Success and StatusCode come from the first reply byte
		/// read by ReadFeatureReport, and Data holds the payload bytes the chosen parse mode kept,
		/// which GetField later trims to the field contents.
		/// </summary>
		public class ReaderReply {
			public bool Success;
			public int StatusCode;
			public Byte[] Data;
			public ReaderReply() { }
		}

		/// <summary>
		/// Constants for the parse mode of the ReadFeature
		/// </summary>
		protected class ReadFeatureReportOptions {
			/// <summary>
			/// Selects how ReadFeatureReport treats the bytes after the opening 0x02: ReadFeature
			/// keeps id, length and data records, SetFeature keeps every non-zero byte up to 0x03,
			/// and RawString keeps all bytes up to 0x03 unparsed.
			/// </summary>
			public FeatureReportFormat ParseMode;
			public bool NoStatusResponse;
			public ReadFeatureReportOptions() { }
			public ReadFeatureReportOptions(FeatureReportFormat parseMode, bool noStatusResponse) {
				ParseMode = parseMode;
				NoStatusResponse = noStatusResponse;
			}
			public static readonly ReadFeatureReportOptions ReadFeature = new ReadFeatureReportOptions(FeatureReportFormat.ReadFeature, true);
			public static readonly ReadFeatureReportOptions SetFeature = new ReadFeatureReportOptions(FeatureReportFormat.SetFeature, false);
			public static readonly ReadFeatureReportOptions RawString = new ReadFeatureReportOptions(FeatureReportFormat.RawString, true);
		}

		/// <summary>
		/// Layout of the flags byte in a 0x87-format swipe report: the low four bits
		/// (CipherModeMask) hold the cipher mode, which ParseInputReport_Level3_0x87 casts to
		/// EncryptionMode, and the higher bits say whether the two 20-byte hashes and the 10-byte
		/// KSN follow the encrypted data.
		/// </summary>
		[Flags]
		private enum EncryptionFlags : byte {
			CipherModeNone = 0,
			CipherModeTDES = 1,
			CipherModeAES = 2,
			CipherModeMask = 15,
			Track1HashPresent = 16,
			Track2HashPresent = 32,
			KSNPresent = 64
		}

		private enum ResponseReadState {
			Halt = 0, AckNak = 1, ReadStx = 2,
			ReadFuncId = 3, ReadFuncLen = 4, ReadFuncData = 5,
			ReadEtx = 6, ReadEtxRaw = 7, ReadLrc = 8
		}

		/// <summary>
		/// Per-device facts derived from vendor and product IDs: the mode listed for the product,
		/// and whether ProcessInputReport may use the enhanced secure-key parser for format bytes
		/// 0x80, 0xC0 and 0x83.
		/// </summary>
		private struct IDTechReaderMetadata {
			public readonly HidCardReaderMode Mode;
			public readonly bool IsSecureKey;
			public IDTechReaderMetadata(HidCardReaderMode mode, bool isSecureKey) {
				Mode = mode;
				IsSecureKey = isSecureKey;
			}
		}

		/// <summary>
		/// HID enumeration filter that accepts a device only when IsKnownReader matches it against
		/// the mode given at construction; the default Unknown accepts any recognized product in
		/// any mode.
		/// </summary>
		public class KnownReaderFilter : USB.HID.IHidDeviceFilter {
			private HidCardReaderMode _readerMode;

			public KnownReaderFilter(HidCardReaderMode readerMode = HidCardReaderMode.Unknown) {
				_readerMode = readerMode;
			}

			public bool IsDeviceAcceptable(SetupDeviceInstaller.DeviceInfo deviceInfo, SetupDeviceInstaller.DeviceInterface deviceInterface)
            {
				return true;
			}

            public bool IsDeviceAcceptable(USB.HID.HidDevice device)
            {
                return IsKnownReader(new HidDevWrapper(device), _readerMode);
            }
        }

		/// <summary>
		/// Set by ReadFeatureReport once a reply yields at least one data byte; until then Timeout
		/// uses the longer InitializeTimeout value.
		/// </summary>
		private bool _connected;
		private readonly IDTechReaderMetadata _metadata;

		protected virtual int InitializeTimeout() {
			return 2000;
		}

		/// <summary>
		/// Picks the empty-read budget for ReadFeatureReport: InitializeTimeout (2000 ms by
		/// default) while no reply has delivered data, then CommandTimeout (500 ms by default).
		/// </summary>
		private int Timeout() 
		{
			if (!_connected)
            {
				return InitializeTimeout();
			}
			return CommandTimeout();
		}

		protected virtual int CommandTimeout() 
		{
			return 500;
		}

		/// <summary>
		/// Pattern GetVersionNumber applies to the firmware string; its whole match must parse as a
		/// two-part Version, e.g. "2.07" inside a longer string becomes 2.7.
		/// </summary>
		protected virtual String VersionRegex() {
			return @"(\d+\.)(\d+)";
		}

		private bool _gotSecurityParams = false;
		private int _securityLevel;
		private IDTechEncryptMode _encryptMode;

		/// <summary>
		/// When true, ReadFeatureReport also treats a report whose first payload byte is 0 as empty
		/// while it waits for the status byte or a function id, so it sleeps and retries instead of
		/// parsing it.
		/// </summary>
		protected virtual bool SupportsNullReads() {
			return false;
		}

		/// <summary>
		/// Maps a product ID under vendor 0x0ACD to its mode and secure-key flag; any other vendor
		/// or unlisted product yields mode None, which IsKnownReader reads as not recognized.
		/// </summary>
		private static IDTechReaderMetadata GetReaderMetadata(IHidDeviceCommon dev) {
			if (dev.VendorId == 0x0ACD) {
				switch (dev.ProductId) {
					case 0x2010:
						return new IDTechReaderMetadata(HidCardReaderMode.HID, false);
					case 0x2030:
						return new IDTechReaderMetadata(HidCardReaderMode.Keyboard, false);
					case 0x2510:
						return new IDTechReaderMetadata(HidCardReaderMode.HID, false);
					case 0x2520:
						return new IDTechReaderMetadata(HidCardReaderMode.Keyboard, false);
					case 0x2610:
						return new IDTechReaderMetadata(HidCardReaderMode.HID, true);
					case 0x2620:
						return new IDTechReaderMetadata(HidCardReaderMode.Keyboard, true);
					case 0x2810:
						return new IDTechReaderMetadata(HidCardReaderMode.HID, true);
					case 0x4521:
						return new IDTechReaderMetadata(HidCardReaderMode.Keyboard, true);
					case 0x4520:
						return new IDTechReaderMetadata(HidCardReaderMode.HID, true);
					default:
						return new IDTechReaderMetadata(HidCardReaderMode.None, false);
				}
			}
            return new IDTechReaderMetadata(HidCardReaderMode.None, false);
        }

		public static HidCardReaderMode GetReaderMode(IHidDeviceCommon dev) {
			return GetReaderMetadata(dev).Mode;
		}

		/// <returns>True if the device is one of the known ID TECH Secure MAG+ product IDs and is
		/// configured in HID mode</returns>
		public static bool IsHidModeReader(IHidDeviceCommon dev) {
			return IsKnownReader(dev, HidCardReaderMode.HID);
		}

		public static bool IsKeyboardModeReader(IHidDeviceCommon dev) {
			return IsKnownReader(dev, HidCardReaderMode.Keyboard);
		}

		public static bool IsKnownReader(IHidDeviceCommon dev) 
		{
			return IsKnownReader(dev, HidCardReaderMode.Unknown);
		}

		/// <summary>
		/// Compares the mapped mode with the requested one; passing Unknown widens the check to any
		/// mode except None, so a Keyboard-mode product matches IsKnownReader(dev) but not
		/// IsHidModeReader.
		/// </summary>
		public static bool IsKnownReader(IHidDeviceCommon dev, HidCardReaderMode mode) {
			HidCardReaderMode readerMode = GetReaderMode(dev);

			if (mode == HidCardReaderMode.Unknown) return readerMode != HidCardReaderMode.None;
			return readerMode == mode;
		}

		#region Life Cycle

		public override void Dispose() {
			base.Dispose();
		}

		/// <summary>
		/// Probes the link by reading the serial number up to three times; any exception from a
		/// try, such as the TimeoutException from ReadFeatureReport or a NAK, is logged and counted
		/// as a failed attempt, and false is returned after the third.
		/// </summary>
		public override bool EstablishLink() {
			try {
				for (int tries = 3; tries > 0; tries--) {
					try {
						GetSerialNumber();
						return true;
					}
					catch {
						LogMessage(MsrLogLevel.Verbose, "Timeout waiting for link, {0}", ((tries > 1) ? "retransmitting" : "giving up"));
					}
				}
				return false;
			}
			catch {
				throw;
			}
		}

		/// <summary>
		/// Tries the MOIR check first, then the SredKey2 check, falling back to this class, then
		/// runs EstablishLink once; its result is not used, so the reader is returned whether or
		/// not the link came up.
		/// </summary>
		public static IDTechSecureMag OpenReader(IHidDevice dev, bool startStripeRead, TextWriter debugWriter) {
			IDTechSecureMag secureMag;
			if (IDTechMOIR.IsMOIRReader(dev)) {
				secureMag = new IDTechMOIR(dev, startStripeRead, debugWriter);
			}
			else if (IDTechSecureMagSredKey2.IsSredKey2Reader(dev)) {
				secureMag = new IDTechSecureMagSredKey2(dev, startStripeRead, debugWriter);
			}
			else {
				secureMag = new IDTechSecureMag(dev, startStripeRead, debugWriter);
			}
			secureMag.EstablishLink();
			return secureMag;
		}

		/// <summary>
		/// Carries the device and receive buffer through BeginReadInputReport so the completion
		/// callback can end the read and parse the same buffer.
		/// </summary>
		private class StripeReadAsyncState {
			public IHidDevice Dev;
			public Byte[] Buffer;
			public StripeReadAsyncState() { }
			public StripeReadAsyncState(IHidDevice dev, Byte[] buffer) {
				Dev = dev;
				Buffer = buffer;
			}
		}

		private IAsyncResult stripeReadAsyncResult;

		/// <summary>
		/// Metadata is resolved before any stripe read begins, because ProcessInputReport consults
		/// IsSecureKey for each report.
		/// </summary>
		protected IDTechSecureMag(IHidDevice dev, Boolean startStripeRead, TextWriter debugWriter) : base(dev, debugWriter) {
			_metadata = GetReaderMetadata(dev);
			if (startStripeRead) {
				StartStripeRead();
			}
		}

		/// <summary>
		/// Reads the encryption mode and security level once, then skips the reader round trips on
		/// later calls; the level keeps only the low four bits of the digit value, e.g. a stored
		/// '3' gives 3.
		/// </summary>
		private void EnsureSecurityParams() {
			if (!_gotSecurityParams) {
				DebugWriter.WriteLine("EnsureSecurityParams(): Getting encryption mode...");
				_encryptMode = (IDTechEncryptMode)GetNumericField(IDTechFields.EncryptMode);
				DebugWriter.WriteLine("EnsureSecurityParams(): Encryption mode is {0}. Getting security level...", _encryptMode);
				_securityLevel = GetNumericField(IDTechFields.SecurityLevel) & 0x0f;
				DebugWriter.WriteLine("EnsureSecurityParams(): Security level is {0}", _securityLevel);
				_gotSecurityParams = true;
			}
		}

		/// <summary>
		/// Starts one asynchronous input-report read sized to the device's input report;
		/// StripeReadCompleted restarts it, forming a loop that runs until the read is cancelled or
		/// the device disposed.
		/// </summary>
		private void StartStripeRead() {
			if (dev == null) return;
			Byte[] buffer = new Byte[dev.InputReportByteLength];
			StripeReadAsyncState stripeReadAsyncState = new StripeReadAsyncState(dev, buffer);
			this.stripeReadAsyncResult = dev.BeginReadInputReport(buffer, 0, buffer.Length, StripeReadCompleted, stripeReadAsyncState);
		}

		/// <summary>
		/// Ends the pending read and parses the buffer when bytes arrived, so card events are
		/// raised from inside this callback. Cancellation or disposal ends the loop by returning;
		/// any other exception, including one from parsing or an event handler, is swallowed and
		/// the next read is started.
		/// </summary>
		private void StripeReadCompleted(IAsyncResult _asyncResult) {
			this.stripeReadAsyncResult = null;
			IAsyncResult asyncResult = _asyncResult;
			StripeReadAsyncState stripeReadAsyncState = (StripeReadAsyncState)asyncResult.AsyncState;
			try {
				Int32 bytesRead = stripeReadAsyncState.Dev.EndReadInputReport(asyncResult);
				if (bytesRead > 0) {
					ProcessInputReport(stripeReadAsyncState.Buffer);
				}
			}
			catch (OperationCanceledException) {
				return;
			}
			catch (ObjectDisposedException) {
				return;
			}
			catch (Exception) {
			}
			StartStripeRead();
		}

		#endregion

		/// <summary>
		/// XOR of length bytes from start; e.g. bytes 02 52 1F 03 give 0x02^0x52=0x50, then
		/// ^0x1F=0x4F, then ^0x03=0x4C. Zero length returns 0.
		/// </summary>
		public static Byte GetLrc(Byte[] array, Int32 start, Int32 length) {
			Byte lrc = 0;
			while (length > 0) {
				lrc ^= array[start];
				start++;
				length--;
			}
			return lrc;
		}

		/// <summary>
		/// Polls feature reports and feeds each byte after the report ID through a state machine:
		/// status byte, 0x02, a payload shaped by the parse mode, then 0x03 and trailing bytes.
		/// Reading continues across reports until Halt or a failed GetFeatureReport; a failed read
		/// returns what was parsed so far, with Success false if no status byte arrived.
		/// </summary>
		protected virtual ReaderReply ReadFeatureReport(Int32 reportId, ReadFeatureReportOptions options) {
			Byte[] buffer = new Byte[dev.FeatureReportByteLength];
			MemoryStream ms = new MemoryStream(buffer.Length);

			ResponseReadState state = ResponseReadState.AckNak;
			ResponseReadState previousState = state;
			Int32 funcLen = 0;
			// The timeout counts total time since the call began, not time since the last data
			// arrived.
			Int32 start = Environment.TickCount;
			ReaderReply reply = new ReaderReply();
			FeatureReportFormat parseMode = options.ParseMode;

			buffer[0] = (byte)reportId;
            DebugWriter.WriteLine("Reading feature report...");
            
			while (state != ResponseReadState.Halt) {
				Int32 bytesRead;
				if (!dev.GetFeatureReport(buffer, out bytesRead)) {
					break;
				}

				// An empty report only waits: sleep 10 ms and poll again until Timeout() has
				// elapsed, then throw TimeoutException, which ReviewAll catches per field and
				// EstablishLink counts as a failed try.
				if (bytesRead == 0 || (SupportsNullReads() && 
					(state == ResponseReadState.AckNak || state == ResponseReadState.ReadFuncId) && buffer[1] == 0)) {
					if ((Environment.TickCount - start) > Timeout()) {
						throw new TimeoutException();
					}
					DebugWriter.WriteLine("Empty line read [{0}], waiting 10ms and trying again", BitConverter.ToString(buffer));
					Thread.Sleep(10);
                    continue;
				}

				// bytesRead counts payload bytes after the report ID, so indexes 1 through
				// bytesRead are scanned.
				int nBytes = bytesRead + 1;
				DebugWriter.WriteLine("({0}): {1}", bytesRead, BitConverter.ToString(buffer));

				if (ms.Capacity - ms.Length < nBytes) {
					ms.Capacity += buffer.Length;
				}

				for (int i = 1; i < nBytes && state != ResponseReadState.Halt; i++) {
					byte b = buffer[i];
					bool writeDataByte = false;
					switch (state) {
						// Any status byte other than 0x06 halts with Success false; StatusCode
						// keeps the byte for the error messages the callers build.
						case ResponseReadState.AckNak:
							reply.StatusCode = b;
							if (b == 0x06) {
								reply.Success = true;
								state = ResponseReadState.ReadStx;
							}
							else {
								reply.Success = false;
								state = ResponseReadState.Halt;
							}
							break;
						// A byte other than 0x02 here halts with nothing stored, leaving Data
						// empty while Success stays true.
						case ResponseReadState.ReadStx:
							if (b != 0x02) {
								state = ResponseReadState.Halt;
							}
							else if (parseMode == FeatureReportFormat.RawString) {
								state = ResponseReadState.ReadEtxRaw;
							}
							else {
								state = ResponseReadState.ReadFuncId;
							}
							break;
						// 0x03 ends the payload and 0x00 is skipped; in SetFeature mode every
						// other byte is kept as it comes, while the other modes treat it as a
						// field id followed by a length byte.
						case ResponseReadState.ReadFuncId:
							writeDataByte = true;
							if (b == 0x03) {
								state = ResponseReadState.ReadEtx;
								writeDataByte = false;
							}
							else if (b == 0x00) {
								state = ResponseReadState.ReadFuncId;
								writeDataByte = false;
							}
							else if (parseMode == FeatureReportFormat.SetFeature) {
								state = ResponseReadState.ReadFuncId;
							}
							else {
								state = ResponseReadState.ReadFuncLen;
							}
							break;
						// The length byte is stored too, which GetField depends on; a zero length
						// goes straight back to expecting the next id.
						case ResponseReadState.ReadFuncLen:
							writeDataByte = true;
							funcLen = b;
							if (b > 0) {
								state = ResponseReadState.ReadFuncData;
							}
							else {
								state = ResponseReadState.ReadFuncId;
							}
							break;
						// Counts down the stored length; e.g. length 3 keeps three bytes and then
						// returns to ReadFuncId.
						case ResponseReadState.ReadFuncData:
							writeDataByte = true;
							funcLen--;
							if (funcLen == 0) {
								state = ResponseReadState.ReadFuncId;
							}
							break;
						// After 0x03 from ReadFuncId, one byte is consumed here without being
						// kept; in raw mode bytes are kept as data until 0x03 itself appears. Both
						// then move to ReadLrc, whose byte halts the parse.
						case ResponseReadState.ReadEtx:
						case ResponseReadState.ReadEtxRaw:
							if (state == ResponseReadState.ReadEtx || b == 0x03) {
								state = ResponseReadState.ReadLrc;
							}
							else {
								writeDataByte = true;
							}
							break;
						case ResponseReadState.ReadLrc:
							state = ResponseReadState.Halt;
							break;
					}
					if (writeDataByte) {
						ms.WriteByte(b);
						// Caps the parsed payload at 1024 bytes, throwing rather than reading
						// further.
						if (ms.Length > 1024) {
							throw new InvalidOperationException("Too much data received from reader!");
						}
					}
					if (state != previousState) {
						DebugWriter.WriteLine("After {0}, state changed from {1} to {2}", i, previousState, state);
						previousState = state;
					}
				}
			}

			// Any stored data byte marks the link as up, switching Timeout to the shorter command
			// value for later reads.
			if (ms.Position != 0) {
				_connected = true;
			}

			DebugWriter.WriteLine("Input report read sequence completed");

			ms.SetLength(ms.Position);
			reply.Data = ms.ToArray();
			return reply;
		}

		#region Communication - General

		/// <summary>
		/// Allocates 0x02, the payload and room for 0x03 and the LRC, e.g. payload 2 gives five
		/// bytes, and returns 1 as the first payload index; subclasses may override the framing.
		/// </summary>
		protected virtual Int32 InitBuffer(Int32 payloadLength, out Byte[] buffer) {
			buffer = new byte[payloadLength + 3];
			buffer[0] = 0x02;
			return 1;
		}

		/// <summary>
		/// Writes 0x03 at payloadEnd and then the XOR of every byte before it, leading 0x02 and the
		/// 0x03 included; returns the total frame length, e.g. 5 for a two-byte payload.
		/// </summary>
		protected virtual Int32 EndBuffer(Byte[] buffer, Int32 payloadEnd) {
			int i = payloadEnd;
			buffer[i++] = 0x03;
			buffer[i] = GetLrc(buffer, 0, i);
			i++;
			return i;
		}

		/// <summary>
		/// Sends the frame in chunks of FeatureReportByteLength-1 bytes behind a zero report ID,
		/// then reads one reply. E.g. with 9-byte reports, a 12-byte frame goes as bytes 0-7 and
		/// then bytes 8-11 plus four zero bytes.
		/// </summary>
		private ReaderReply SendAndWaitForResponse(Byte[] msg, Int32 msglen, ReadFeatureReportOptions options) {
			int idx = 0;
			Byte[] outputBuffer = new Byte[dev.FeatureReportByteLength];
			
			while (idx < msglen) {

				// The last chunk is cleared first so bytes left from the previous chunk do not
				// trail after the frame.
				if (idx + outputBuffer.Length - 1 >= msglen) {
					Array.Clear(outputBuffer, 1, outputBuffer.Length - 1);
					Array.Copy(msg, idx, outputBuffer, 1, msglen - idx);
				}
				else {
					Array.Copy(msg, idx, outputBuffer, 1, outputBuffer.Length - 1);
				}
				
				DebugWriter.WriteLine("Writing feature report: {0}", BitConverter.ToString(outputBuffer));

                dev.FlushQueue();

				if (!dev.SetFeatureReport(outputBuffer)) {
					throw new ApplicationException("HidD_SetFeature failed!");
				}

				idx += outputBuffer.Length - 1;
			}

			return ReadFeatureReport(0, options);
		}

		#endregion

		#region Communication - Data Fields

		/// <summary>
		/// Last bytes acknowledged for each one-byte field id, used by SetFieldBytes to skip
		/// identical writes; an entry is null when not yet written or when a write may not have
		/// taken effect.
		/// </summary>
		Byte[][] FieldCache = new Byte[256][];

		/// <summary>
		/// Writes several fields in one 'S' command: bufLen starts at 1 for the command byte and
		/// each non-null setting adds its id byte, length byte and value, e.g. two one-byte
		/// settings give 1+3+3=7. Null entries are skipped, and the cache entries of written fields
		/// are cleared, not refilled.
		/// </summary>
		public void SetFields(params IDTechSetting[] settings) {
			int bufLen = 1;
			for (int i = 0; i < settings.Length; i++) {
				IDTechSetting setting = settings[i];
				if (setting != null) {
					FieldCache[(int)setting.Field] = null;
					bufLen += 2 + setting.GetByteCount();
				}
			}
			Byte[] buf;
			int p = InitBuffer(bufLen, out buf);
			buf[p++] = 0x53; // S
			for (int i = 0; i < settings.Length; i++) {
				IDTechSetting setting = settings[i];
				if (setting != null) {
					buf[p++] = (Byte)setting.Field;
					buf[p++] = (Byte)setting.GetByteCount();
					int cbCopied = setting.CopyTo(buf, p);
					p += cbCopied;
				}
			}
			bufLen = EndBuffer(buf, p);
			ReaderReply reply = SendAndWaitForResponse(buf, bufLen, ReadFeatureReportOptions.SetFeature);
			if (!reply.Success) {
				throw new ApplicationException($"Reader did not ACK request (0x{reply.StatusCode:x})");
			}
		}

		/// <summary>
		/// Writes one field as 'S', id, length, value, unless the value equals the cached one; the
		/// cache is refilled only after the reader acknowledges.
		/// </summary>
		public void SetFieldBytes(IDTechFields field, Byte[] bytes) {
			if (ArraysEqual(bytes, FieldCache[(int)field])) {
				Console.WriteLine("ID Tech MSR: Ignoring redundant write to field {0}", field);
				return;
			}
			Byte[] buf;
			int p = InitBuffer(3 + bytes.Length, out buf);
			buf[p++] = 0x53; // S
			buf[p++] = (byte)field;
			buf[p++] = (byte)bytes.Length;
			bytes.CopyTo(buf, p);
			p += bytes.Length;
			int bufLen = EndBuffer(buf, p);
			FieldCache[(int)field] = null; // So that if the SendAndWaitForResponse generates an exception, we will retry next time regardless of bytes
			ReaderReply reply = SendAndWaitForResponse(buf, bufLen, ReadFeatureReportOptions.SetFeature);
			if (!reply.Success) {
				throw new ApplicationException($"Reader did not ACK request (0x{reply.StatusCode:x})");
			}
			FieldCache[(int)field] = bytes;
		}

		/// <summary>
		/// Stores a small number as one ASCII digit, e.g. 3 becomes '3' (0x33); GetNumericField
		/// reverses it by subtracting '0'.
		/// </summary>
		public void SetNumericField(IDTechFields field, int value) {
			SetFieldBytes(field, new[] { (byte)('0' + (value & 0xff)) });
		}

		/// <summary>
		/// With a length prefix the value is preceded by its ASCII byte count, e.g. "AB" becomes 02
		/// 41 42; the count is cast to a byte.
		/// </summary>
		public void SetStringField(IDTechFields field, String value, bool hasLengthPrefix) {
			int byteLength = Encoding.ASCII.GetByteCount(value);
			Byte[] bytes;
			if (hasLengthPrefix) {
				bytes = new Byte[byteLength + 1];
				bytes[0] = (byte)byteLength;
				Encoding.ASCII.GetBytes(value, 0, value.Length, bytes, 1);
			}
			else {
				bytes = Encoding.ASCII.GetBytes(value);
			}
			SetFieldBytes(field, bytes);
		}

		/// <summary>
		/// Renders control characters visibly for the ReviewAll listing: \r, \n and \t as backslash
		/// escapes, others as \c plus the character ORed with '@', e.g. 0x1E becomes \c^ and 0x03
		/// becomes \cC.
		/// </summary>
		private static String CleanString(String s) {
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char ch in s) {
				if (!Char.IsControl(ch)) sb.Append(ch);
				else {
					sb.Append('\\');
					switch (ch) {
						case '\r':
							sb.Append('r');
							break;
						case '\n':
							sb.Append('n');
							break;
						case '\t':
							sb.Append('t');
							break;
						default:
							sb.Append('c').Append((char)(ch | '@'));
							break;
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Requests field 0x1F, whose ReadFeature-parsed reply is a run of id, length, value
		/// records, and writes one tab-separated row per record. With doubleCheck each field is
		/// also read on its own and compared, giving OK, Mismatch with the bytes read, an error
		/// status, or a no-response note on timeout.
		/// </summary>
		public void ReviewAll(Boolean doubleCheck, TextWriter output) {
			Byte[] buf;
			int p = InitBuffer(2, out buf);
			buf[p++] = 0x52; // R
			buf[p++] = 0x1f;
			int bufLen = EndBuffer(buf, p);
			ReaderReply reply = SendAndWaitForResponse(buf, bufLen, ReadFeatureReportOptions.ReadFeature);
			if (!reply.Success) {
				throw new ApplicationException($"Reader did not ACK request (0x{reply.StatusCode:x})");
			}
			MemoryStream ms = new MemoryStream(reply.Data, 0, reply.Data.Length, writable: false);
			StringBuilder sb = new StringBuilder("Field ID (Hex)\tField Name\tLength\tContents (Bytes)\tContents (String)");
			if (doubleCheck) {
				sb.Append("\tConfirmed");
			}
			output.WriteLine(sb.ToString());
			while (ms.Position < ms.Length) {
				sb.Length = 0;
				int fieldid = ms.ReadByte(); // Field ID
				// A record id of 0x03 ends the listing, as does running out of reply bytes.
				if (fieldid == 0x03) {
					break;
				}
				sb.AppendFormat("0x{0:x2}\t", fieldid);
				if (Enum.IsDefined(typeof(IDTechFields), fieldid)) {
					sb.Append(Enum.GetName(typeof(IDTechFields), fieldid));
				}
				else {
					sb.Append("Unknown");
				}
				sb.Append('\t');
				int cbBuf = ms.ReadByte();
				sb.Append(cbBuf).Append('\t');
				Byte[] buffer = new Byte[cbBuf];
				ms.Read(buffer, 0, buffer.Length);
				sb.Append(BitConverter.ToString(buffer).Replace('-', ' ')).Append('\t');
				sb.Append(CleanString(Encoding.ASCII.GetString(buffer)));
				if (doubleCheck) {
					try {
						ReaderReply fieldReply = GetField((IDTechFields)fieldid, false);
						if (!fieldReply.Success) {
							sb.AppendFormat("\tError 0x{0:x2}", fieldReply.StatusCode);
						}
						else if (ArraysEqual(fieldReply.Data, buffer)) {
							sb.Append("\tOK");
						}
						else {
							sb.Append("\tMismatch ").Append(BitConverter.ToString(fieldReply.Data).Replace('-', ' '));
						}
					}
					catch (TimeoutException) {
						sb.Append("\tNo response from reader?");
					}
				}
				output.WriteLine(sb.ToString());
			}
		}

		public Byte[] GetFieldBytes(IDTechFields field) {
			return GetField(field, true).Data;
		}

		/// <summary>
		/// Sends 'R' and the field id; the parsed reply starts with the echoed id and a length
		/// byte, e.g. Data [id, 02, 41, 42] is trimmed to 41 42. A non-ACK reply is returned
		/// untrimmed when throwOnError is false.
		/// </summary>
		public ReaderReply GetField(IDTechFields field, bool throwOnError) {
			Byte[] buf;
			int p = InitBuffer(2, out buf);
			buf[p++] = 0x52; // R
			buf[p++] = (byte)field;
			int bufLen = EndBuffer(buf, p);
			ReaderReply reply = SendAndWaitForResponse(buf, bufLen, ReadFeatureReportOptions.ReadFeature);
			if (!reply.Success) {
				if (!throwOnError) {
					return reply;
				}
				throw new ApplicationException($"Reader did not ACK request (0x{reply.StatusCode:x})");
			}
			Byte[] data = new Byte[(int)reply.Data[1]];
			Array.Copy(reply.Data, 2, data, 0, data.Length);
			reply.Data = data;
			return reply;
		}

		public int GetNumericField(IDTechFields field) {
			return GetFieldBytes(field)[0] - '0';
		}

		/// <summary>
		/// Cached by the first call that reaches the parsing overload; later calls return it
		/// without asking the reader, including a 0.0 fallback.
		/// </summary>
		private Version _version;

		public virtual Version GetVersionNumber(bool throwOnError = false) {
			if (_version != null) return _version;
			string firmwareVersion = GetFirmwareVersion(throwOnError);
			return GetVersionNumber(firmwareVersion, throwOnError);
		}

		/// <summary>
		/// A null firmware string is matched as empty; a missed match caches and returns 0.0, which
		/// falls below every version threshold in the configuration builders.
		/// </summary>
		public virtual Version GetVersionNumber(string firmwareVersion, bool throwOnError) {
			if (_version != null) return _version;
			Match regexMatch = Regex.Match(firmwareVersion ?? String.Empty, VersionRegex());
			if (regexMatch.Success) {
				_version = new Version(regexMatch.Groups[0].Value);
				return _version;
			}
			_version = new Version(0, 0);
			return _version;
		}

		/// <summary>
		/// Builds the base settings, adds the two options for 2.7 and later when the firmware
		/// allows, and appends the encryption mode last; the version check may query the reader
		/// once.
		/// </summary>
		public virtual List<IDTechSetting> GetReaderConfiguration() {
			List<IDTechSetting> settings = new List<IDTechSetting>();
			settings.AddRange(new IDTechSetting[] {
				new IDTechStringSetting(IDTechFields.Preamble, "\x1e"),
				new IDTechStringSetting(IDTechFields.Postamble, "\r"),
				new IDTechNumericSetting(IDTechFields.FormatControl, (byte)'='),
				new IDTechNumericSetting(IDTechFields.SendLrc, (byte)'1'),
				new IDTechNumericSetting(IDTechFields.MaskedPANPrefixLength, (byte)6)
			});
			if (GetVersionNumber() >= new Version(2, 7)) {
				settings.AddRange(new IDTechSetting[] {
					new IDTechNumericSetting(IDTechFields.HexAlwaysUppercaseOption, (byte)'0'),
					new IDTechNumericSetting(IDTechFields.HashSendOption, (byte)'0')
				});
			}
			settings.Add(new IDTechNumericSetting(IDTechFields.EncryptMode, (byte)'1'));

			return settings;
		}

		/// <summary>
		/// Builds keyboard-mode settings: ctrlMode picks the format control byte, eKey adds the
		/// line length limit and, when that limit is not zero, the line terminator and line delay,
		/// and the firmware version decides the hex and hash options. Unparseable or out-of-range
		/// length or delay text throws InvalidOperationException.
		/// </summary>
		public virtual List<IDTechSetting> GetKeyboardConfiguration(Boolean ctrlMode, Boolean eKey,
			String lineDelay, String lineLength, String lineTerminator, bool is206) {
			List<IDTechSetting> settings = new List<IDTechSetting>();
			byte formatControl = ctrlMode ? (byte)'5' : (byte)'=';
			settings.AddRange(new IDTechSetting[] {
				new IDTechStringSetting(IDTechFields.Preamble, "\x1e"),
				new IDTechNumericSetting(IDTechFields.FormatControl, formatControl),
				new IDTechNumericSetting(IDTechFields.SendLrc, (byte)'1'),
				new IDTechStringSetting(IDTechFields.Postamble, "\r"),
				new IDTechNumericSetting(IDTechFields.MaskedPANPrefixLength, (byte)6)
			});
			if (eKey) {
				if (!Int32.TryParse(lineLength, out int lineLengthAsInteger)) {
					throw new InvalidOperationException($"Error parsing Line Length value '{lineLength}' as an integer");
				}
				if (lineLengthAsInteger < 0 || lineLengthAsInteger > 254) {
					throw new InvalidOperationException($"Invalid line length limit (valid values are 0 or 1-254)");
				}
				/*
					0 or empty: Disable the setting.
					1~254: Limit the walkaway key length. 
				*/
				byte eKeyLineLengthLimit;
				if (lineLengthAsInteger == 0) {
					eKeyLineLengthLimit = 0;
				}
				else {
					// Stored as one more than the requested length, e.g. 16 becomes 17; 0 stays 0
					// to disable the limit.
					eKeyLineLengthLimit = (byte)(lineLengthAsInteger + 1);
				}
				settings.Add(new IDTechNumericSetting(IDTechFields.EKey_LineLengthLimit, eKeyLineLengthLimit));

				//Line delay is meaningless if the line length has been disabled
				if (eKeyLineLengthLimit != 0) {
					settings.Add(new IDTechStringSetting(IDTechFields.LineTerminator, lineTerminator));

					//Parse line delay value
					if (!Int32.TryParse(lineDelay, out lineLengthAsInteger)) {
						throw new InvalidOperationException($"Error parsing Line Delay value '{lineDelay}' as an integer");
					}
					if (lineLengthAsInteger < 0 || lineLengthAsInteger > 2550 || (lineLengthAsInteger % 10) != 0) {
						throw new InvalidOperationException($"Invalid line delay limit (valid values are 0 or 10-2550 in increments of 10)");
					}

					// The delay is sent in tens of milliseconds, e.g. 250 becomes 25 and 2550
					// becomes 255, which is why only multiples of 10 are accepted.
					byte eKeyLineDelay = (byte)(lineLengthAsInteger / 10);
					settings.Add(new IDTechNumericSetting(IDTechFields.EKey_LineDelay, eKeyLineDelay));
				}
			}

			// Only versions above 2.6 get these options: exactly 2.8, or any such version with
			// is206 set, gets '1' and '3'; other versions from 2.7 get '0' and '0'. An unknown
			// version parses as 0.0 and adds neither.
			if (GetVersionNumber(false) > new Version(2, 6)) {
				if ((GetVersionNumber(false) == new Version(2, 8)) || is206) {
					settings.AddRange(new IDTechSetting[] {
						new IDTechNumericSetting(IDTechFields.HexAlwaysUppercaseOption, (byte)'1'),
						new IDTechNumericSetting(IDTechFields.HashSendOption, (byte)'3')
					});
				}
				else if (GetVersionNumber(false) >= new Version(2, 7))
				{
					settings.AddRange(new IDTechSetting[] {
						new IDTechNumericSetting(IDTechFields.HexAlwaysUppercaseOption, (byte)'0'),
						new IDTechNumericSetting(IDTechFields.HashSendOption, (byte)'0')
					});
				}
			}
			return settings;
		}

		/// <summary>
		/// Sends 'R' 0x22 and reads the reply in RawString mode, so the text between 0x02 and 0x03
		/// comes back whole instead of as id and length records; a non-ACK reply gives null unless
		/// throwOnError is set.
		/// </summary>
		public virtual String GetFirmwareVersion(bool throwOnError) {
			Byte[] buf;
			int p = InitBuffer(2, out buf);
			buf[p++] = 0x52; // R
			buf[p++] = 0x22;
			int bufLen = EndBuffer(buf, p);
			ReaderReply reply = SendAndWaitForResponse(buf, bufLen, ReadFeatureReportOptions.RawString);
			if (!reply.Success) {
				if (!throwOnError) {
					return null;
				}
				throw new ApplicationException($"Reader did not ACK request (0x{reply.StatusCode:x})");
			}
			return Encoding.ASCII.GetString(reply.Data);
		}

		/// <summary>
		/// The firmware version goes through GetFirmwareVersion because its reply is not in record
		/// form; for other fields a leading length byte, when present, limits how many bytes are
		/// decoded.
		/// </summary>
		public String GetStringField(IDTechFields field, bool hasLengthPrefix) {
			if (field == IDTechFields.FirmwareVersion) return GetFirmwareVersion(true);
			Byte[] bytes = GetFieldBytes(field);
			if (hasLengthPrefix) {
				return Encoding.ASCII.GetString(bytes, 1, bytes[0]);
			}
			else {
				return Encoding.ASCII.GetString(bytes);
			}
		}
		
		#endregion

		/// <summary>
		/// Decodes a report whose byte 4 is 0x87: bytes 2-3 are a little-endian payload length, 5-6
		/// card type and track mask, 7-9 the three track lengths, 10 the flags, and track data from
		/// 11. Any exception, such as reading past a short buffer or an unsupported cipher mode, is
		/// swallowed and the partly filled result returned.
		/// </summary>
		public CardSwipedEventFields ParseInputReport_Level3_0x87(Byte[] data) {
			DebugWriter.WriteLine("Parsing 0x87-format input report");

			CardSwipedEventFields c = new CardSwipedEventFields();
			try {
				// E.g. data[2]=0x2C and data[3]=0x01 give 300, and RawData then spans 304 bytes
				// from index 1.
				Int32 payloadLength = data[3] * 256 + data[2];
				c.RawData = new ArraySegment<byte>(data, 1, payloadLength + 4);
				byte statusCode = data[4];
				int cardType = data[5];
				DebugWriter.WriteLine("cardType = 0x{0:x2}", cardType);
				int trackMask = data[6];
				DebugWriter.WriteLine("trackMask = 0x{0:x2}", trackMask);
				int tk1Length = data[7];
				int tk2Length = data[8];
				int tk3Length = data[9];
				EncryptionFlags flags = (EncryptionFlags)data[10];

				int ptr = 11;

				// Any non-zero flags byte, even one with only hash or KSN bits set, takes the
				// encrypted path, where a cipher mode other than TDES or AES throws.
				c.EncryptionMode = (EncryptionMode)((byte)flags & 0x0f);
				if ((byte)flags != 0) {
					c.Encrypted = true;
					int blockSize;
					switch (c.EncryptionMode) {
						case EncryptionMode.TripleDES:
							blockSize = 8;
							break;
						case EncryptionMode.AES:
							blockSize = 16;
							break;
						default:
							throw new NotSupportedException("Not supported: Encryption mode " + c.EncryptionMode);

					}
					if (tk1Length > 0) {
						c.Track1Masked = Encoding.ASCII.GetString(data, ptr, tk1Length);
						ptr += tk1Length;
					}
					if (tk2Length > 0) {
						c.Track2Masked = Encoding.ASCII.GetString(data, ptr, tk2Length);
						ptr += tk2Length;
					}
					if (tk3Length > 0) {
						c.Track3 = Encoding.ASCII.GetString(data, ptr, tk3Length);
						ptr += tk3Length;
					}
					// Tracks 1 and 2 are encrypted together after the masked copies and plain
					// track 3, padded up to the block size; e.g. 37+30=67 bytes becomes 72 with
					// 8-byte blocks or 80 with 16-byte blocks.
					int thEncryptedTkLength = tk1Length + tk2Length;
					// encrypted data is padded to next block of 8 or 16 bytes
					if (thEncryptedTkLength % blockSize != 0) {
						thEncryptedTkLength += (blockSize - thEncryptedTkLength % blockSize);
					}
					c.Track1PlaintextLength = tk1Length;
					c.Track2PlaintextLength = tk2Length;
					c.TrackBothEncrypted = HexUtil.HexFromBytes(data, ptr, thEncryptedTkLength);
					ptr += thEncryptedTkLength;
					// Each present hash is 20 bytes and is skipped; the KSN, if flagged, is the
					// next 10 bytes, kept as hex.
					if ((flags & EncryptionFlags.Track1HashPresent) != 0) {
						ptr += 20;
					}
					if ((flags & EncryptionFlags.Track2HashPresent) != 0) {
						ptr += 20;
					}
					if ((flags & EncryptionFlags.KSNPresent) != 0) {
						c.Ksn = HexUtil.HexFromBytes(data, ptr, 10);
						ptr += 10;
					}
					return c;
				}
				else {
					if (tk1Length > 0) {
						c.Track1 = Encoding.ASCII.GetString(data, ptr, tk1Length);
						ptr += tk1Length;
					}
					if (tk2Length > 0) {
						c.Track2 = Encoding.ASCII.GetString(data, ptr, tk2Length);
						ptr += tk2Length;
					}
					if (tk3Length > 0) {
						c.Track3 = Encoding.ASCII.GetString(data, ptr, tk3Length);
						ptr += tk3Length;
					}
				}
			}
			catch {
			}
			return c;
		}

		/// <summary>
		/// Decodes the layout whose byte 4 is below 0x80: there is no track mask or flags byte, so
		/// the track lengths sit at 6-8 and track data starts at 9. A zero status byte means
		/// encrypted data in the cipher given by encryptMode; any other status is read as plain
		/// tracks.
		/// </summary>
		public CardSwipedEventFields ParseInputReport_Level3_v206(Byte[] data, IDTechEncryptMode encryptMode) {
			CardSwipedEventFields c = new CardSwipedEventFields();
			try {
				Int32 payloadLength = data[3] * 256 + data[2];
				c.RawData = new ArraySegment<byte>(data, 1, payloadLength + 4);
				byte statusCode = data[4];
				int cardType = data[5];
				int tk1Length = data[6];
				int tk2Length = data[7];
				int tk3Length = data[8];
				int ptr = 9;

				if (statusCode == 0) {
					c.Encrypted = true;
					int blockSize;
					switch (encryptMode) {
						case IDTechEncryptMode.TDES:
							blockSize = 8;
							c.EncryptionMode = EncryptionMode.TripleDES;
							break;
						case IDTechEncryptMode.AES:
							blockSize = 16;
							c.EncryptionMode = EncryptionMode.AES;
							break;
						default:
							throw new NotImplementedException("Not supported: Encryption mode " + encryptMode);
					}
					if (tk1Length > 0) {
						c.Track1Masked = Encoding.ASCII.GetString(data, ptr, tk1Length);
						ptr += tk1Length;
					}
					if (tk2Length > 0) {
						c.Track2Masked = Encoding.ASCII.GetString(data, ptr, tk2Length);
						ptr += tk2Length;
					}
					if (tk3Length > 0) {
						c.Track3 = Encoding.ASCII.GetString(data, ptr, tk3Length);
						ptr += tk3Length;
					}
					int thEncryptedTkLength = tk1Length + tk2Length;
					// encrypted data is padded to next block of 8 or 16 bytes
					if (thEncryptedTkLength % blockSize != 0) {
						thEncryptedTkLength += (blockSize - thEncryptedTkLength % blockSize);
					}
					c.Track1PlaintextLength = tk1Length;
					c.Track2PlaintextLength = tk2Length;
					c.TrackBothEncrypted = HexUtil.HexFromBytes(data, ptr, thEncryptedTkLength);
					ptr += thEncryptedTkLength;
					// Here a hash is assumed for each non-empty track, and a 10-byte KSN is always
					// read after them.
					if (tk1Length > 0) {
						ptr += 20;      // skip 20-byte SHA-1 hash
					}
					if (tk2Length > 0) {
						ptr += 20;      // skip 20-byte SHA-1 hash
					}
					c.Ksn = HexUtil.HexFromBytes(data, ptr, 10);
					ptr += thEncryptedTkLength;
					return c;
				}
				else {
					if (tk1Length > 0) {
						c.Track1 = Encoding.ASCII.GetString(data, ptr, tk1Length);
						ptr += tk1Length;
					}
					if (tk2Length > 0) {
						c.Track2 = Encoding.ASCII.GetString(data, ptr, tk2Length);
						ptr += tk2Length;
					}
					if (tk3Length > 0) {
						c.Track3 = Encoding.ASCII.GetString(data, ptr, tk3Length);
						ptr += tk3Length;
					}
				}
			}
			catch {
			}
			return c;
		}

		private CardSwipedEventFields ParseInputReport_Level3_v206(Byte[] data) {
			DebugWriter.WriteLine("Parsing v2.06-format input report");
			return ParseInputReport_Level3_v206(data, IDTechEncryptMode.TDES);
		}

		/// <summary>
		/// Chooses a parser by byte 4 of the input report: below 0x80 the v2.06 layout with TDES,
		/// 0x87 and 0x88 their own parsers, and 0x80, 0xC0 or 0x83 the enhanced parser only for
		/// secure-key products. After a parse the same event arguments are raised as inserted,
		/// swiped and removed, in that order.
		/// </summary>
		private void ProcessInputReport(Byte[] data) {
			CardSwipedEventFields cardFields = null;

			if (data[4] < 0x80) {
				cardFields = ParseInputReport_Level3_v206(data);
			}
			else if (data[4] == 0x87) {
				cardFields = ParseInputReport_Level3_0x87(data);
			}
			else if (data[4] == 0x88) {
				IDTechSecureKeyParser parser = new IDTechSecureKeyParser(DebugWriter);
				cardFields = parser.ParseInputReport_Level3_0x88(data);
			}
			else if (this._metadata.IsSecureKey) {
				if (data[4] == 0x80 || data[4] == 0xc0 || data[4] == 0x83) {
					IDTechSecureKeyParser parser = new IDTechSecureKeyParser(DebugWriter);
					cardFields = parser.ParseInputReport_Level3_Enhanced(data);
				}
			}

			// Stays null when no branch matches, e.g. 0x80 on a product whose metadata is not
			// secure-key, and the report is then only logged.
			if (cardFields == null) {
				LogMessage(MsrLogLevel.Error, "Unable to parse input report! Version indicator = 0x{0:x2}", data[4]);
				return;
			}

			CardSwipedEventArgs eventArgs = new CardSwipedEventArgs(cardFields);
			OnCardInserted(eventArgs);
			OnCardSwiped(eventArgs);
			OnCardRemoved(eventArgs);
		}

		/// <summary>
		/// The serial field's value starts with its own length byte, e.g. 03 41 42 43 gives "ABC";
		/// a NAK throws, which EstablishLink counts as a failed attempt.
		/// </summary>
		public override string GetSerialNumber() 
		{
			ReaderReply reply = GetField(IDTechFields.SerialNumber, true);
			int cbSerial = reply.Data[0];
			return Encoding.ASCII.GetString(reply.Data, 1, cbSerial);
		}
	}
}
