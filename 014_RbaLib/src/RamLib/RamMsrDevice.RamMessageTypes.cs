/*
 * Builds RAM command frames, parses device replies and routes them between callers and the device
 * link. Synchronous callers use SendMessageWaitReply, which sends a command and blocks on an event
 * until a reply matched by a predicate arrives or the timeout passes. Asynchronous callers
 * register a ResponseHandler, and HandleMessage passes each incoming reply to it, first diverting
 * progress messages while an EMV command is pending. Both paths take _syncLock and share the
 * handler fields, so sends and reply handling on different threads take turns. StandardRamCommands
 * assembles the data bodies for beeps, card reads, display text, bitmaps and keypad prompts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using RbaLib;
using MsrLib;
using RbaLib.Ram;
using Level = MsrLib.Logging.MsrLogLevel;

namespace RamLib
{
	internal partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
	{
		#region support for nested operations
		
		/// <summary>
		/// Display operations created for this device are RAM-specific; the base driver calls this
		/// factory rather than constructing them itself.
		/// </summary>
		protected override MsrDeviceDisplayOperation CreateDisplayOperation(DisplayOptions options)
		{
			return new RamDisplayOperation(this, options);
		}
		
		/// <summary>
		/// Opens a user input operation that cancels this device's current
		/// operation.
		/// </summary>
		public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
		{
			// throw an exception of the device is already busy AND this
			// isn't a nested request.
			if (this.CurrentOperation != null && !_handlingCardReadEvent)
				throw new MsrDeviceBusyException();
			
			// Input is about to be shown, so the screen saver is switched off before the operation
			// is built and initialized.
			TurnOffScreenSaver();
			RamUserInputOperation result = new RamUserInputOperation(this, options, _ramConfig.DefaultLanguage);
			result.Initialize();
			// When a card-read event is being handled, the running operation stays current and the
			// new input operation is attached beneath it as a nested child.
			MsrDeviceOperationBase operation = this.CurrentOperation;
			if (operation != null)
			{
				// Nesting is enabled on the parent before attaching, so the child can be attached
				// while the parent is still active.
				operation.SetNestingEnabled(true);
				operation.AttachNestedOperation(result);
			}
			// Inside a card-read event the parent remains the current operation. Otherwise, at
			// this point there was no current operation, so the new one becomes current.
			if (!_handlingCardReadEvent)
				SetCurrentOperation(result);
			
			return result;
		}
		
		#endregion
		#region synchronous message dispatching
		
		/// <summary>
		/// Sends one command and blocks until the reply filter accepts a reply or timeoutMs
		/// elapses. It returns the parsed response, or null if the send failed or no reply arrived
		/// in time.
		/// </summary>
		public IRamResponse SendMessageWaitReply(IRamCommand cmd, Predicate<byte[]> replyFilter, int timeoutMs)
		{
			// The lock is held for the whole wait, so _SendAsyncCommand and HandleMessage on other
			// threads block until this call returns.
			lock (_syncLock)
			{
				// The previous reply is cleared first, so a stale reply cannot be mistaken for the
				// answer to this command.
				_syncReply_reply = null;
				SetSyncReplyPredicate(replyFilter);
				if (!dev.SendMessage(cmd.ToBytes(), _sendMessageOptions, cmd))
					return null;
				
				// The result of WaitOne is not checked. A timeout is detected below because
				// _syncReply_reply is still null.
				_syncReply_event.WaitOne(timeoutMs);
				// The synchronous handler is detached whether or not a reply came, so later
				// traffic is not routed to this finished call.
				dev.SynchronousHandler = null;
				if (_syncReply_reply == null)
					return null;
				
				// Each command type picks its own response class. For example, RamCfsCommand
				// yields a RamCfsResponse, and RawRamCommand yields a RawRamResponse that keeps
				// the bytes unchanged.
				IRamResponse resp = cmd.ParseResponse(_syncReply_reply);
				// An unsuccessful reply is only logged and is still returned, so callers must
				// check IsSuccess themselves.
				if (!resp.IsSuccess)
					LogMessage(Level.Information, "SendMessageWaitReply(): Received unsuccessful response message. ({0:X4}) Description: {1}", resp.ResponseCode, resp.ResponseDescription);
				return resp;
			}
		}
		
		/// <summary>
		/// Wraps the bytes unchanged in a RawRamCommand. The reply therefore comes back whole,
		/// status bytes included, and is never treated as unsuccessful.
		/// </summary>
		public byte[] SendRawMessage(byte[] message, Predicate<byte[]> replyFilter, int timeoutMs)
		{
			IRamCommand cmd = new RawRamCommand(message);
			IRamResponse resp = SendMessageWaitReply(cmd, replyFilter, timeoutMs);
			return resp == null ? null : resp.Data;
		}
		
		/// <summary>
		/// True from the moment an asynchronous command is sent until HandleMessage takes its
		/// handler out to run it.
		/// </summary>
		private bool IsAsyncCommandInProgress
		{
			get { return _asyncResponseHandler != null; }
		}
		
		#endregion
		
		#region asynchronous message dispatching
		
		private bool SendAsyncEmvCommand(IRamCommand cmd, ResponseHandler handler)
		{
			return _SendAsyncCommand(cmd, handler, true);
		}

		private bool SendAsyncSimpleCommand(IRamCommand cmd, ResponseHandler handler)
		{
			return _SendAsyncCommand(cmd, handler, false);
		}
		
		/// <summary>
		/// Registers the handler before sending, so a fast reply cannot arrive ahead of the
		/// handler. If the send fails, the handler is removed again and false is returned.
		/// </summary>
		private bool _SendAsyncCommand(IRamCommand cmd, ResponseHandler handler, bool isEmvCommand)
		{
			lock (_syncLock)
			{
				// Only one asynchronous handler slot exists. A second send before the first reply
				// replaces the earlier handler, and the earlier command's reply then goes to the
				// new one.
				if (_asyncResponseHandler != null)
					LogMessage(Level.Warning, "SendAsyncCommand(): Overwriting existing handler");
				_asyncResponseHandler = handler;
				_asyncCommandIsEmv = isEmvCommand;
				if (!dev.SendMessage(cmd.ToBytes(), SendMessageOptions.None, cmd))
				{
					LogMessage(Level.Warning, "SendAsyncCommand(): Failed to send command.");
					_asyncResponseHandler = null;
					return false;
				}
				return true;
			}
		}
		
		/// <summary>
		/// Progress messages are consumed here and do not reach the handler, which stays registered
		/// and waits for the final EMV reply.
		/// </summary>
		private bool TryHandleEmvProgressMessage(IRamResponse message)
		{
			if (RamUtil.IsProgressMessage(message))
			{
				ProcessEmvProgressMessage(message);
				return true;
			}
			return false;
		}
		
		private void HandleMessage(byte[] message)
		{
			// Empty messages are dropped. A one-byte message would make the RamResponse
			// constructor throw MsrFailureException.
			if (message.Length == 0)
				return;
			
			// The response is parsed before the lock is taken, so a too-short message throws
			// without holding _syncLock.
			IRamResponse resp = new RamResponse(message);
			lock (_syncLock)
			{
				if (_asyncResponseHandler != null)
				{
					// Only EMV commands receive intermediate progress messages. For simple
					// commands, every message is treated as the final reply.
					if (_asyncCommandIsEmv)
						if (TryHandleEmvProgressMessage(resp))
							return;

					// don't bother specifying _asyncCommandIsEmv for the new
					// command because we just processed an EMV command
					// response and wouldn't be here if we were still
					// processing EMV commands.
					
					ResponseHandler h = _asyncResponseHandler;
					// The slot is cleared before the handler runs, so the handler can send a
					// follow-up asynchronous command and register a new handler. The C# lock is
					// re-entrant on the same thread, so that call does not block.
					_asyncResponseHandler = null;
					bool ok = h(resp);
					if (!ok) // should never happen
					{
						LogMessage(Level.Warning, "*** WARNING *** response handler returned false");
						// If the handler returned false without registering a replacement, it is
						// restored so that the next message still reaches it.
						if (_asyncResponseHandler == null)
						{
							LogMessage(Level.Warning, "FAILSAFE ACTIVATED: You should never see this message.");
							_asyncResponseHandler = h;
						}
					}
				}
				else // no handler
				{
					// With no handler registered, the message is only logged and then discarded.
					if (resp.IsSuccess)
						LogMessage(Level.Warning, "HandleResponse() called with a success message but NO handler for {0} command specified!", resp.GetType().Name);
					else
					{
						LogMessage(Level.Debug2, "HandleResponse(): " + resp.ToString());
						LogMessage(Level.Warning, "HandleResponse(): Received unsuccessful response message with NO handler. ({0:X4}) Description: {1}", resp.ResponseCode, resp.ResponseDescription);
					}
				}
			}
		}
		#endregion

		#region common types for RAM messages
		
		/// <summary>
		/// Describes the base class for messages sent from the device driver to the device.
		/// </summary>
		public abstract class RamCommandBase : IRamCommand
		{
			/// <summary>
			/// RAM instruction byte.
			/// </summary>
			public readonly byte Instruction;
			
			/// <summary>
			/// RAM parameter 1 byte.
			/// </summary>
			public readonly byte Param1;
			
			/// <summary>
			/// RAM parameter 2 byte.
			/// </summary>
			public readonly byte Param2;
			
			/// <summary>
			/// RAM data for the message body.
			/// </summary>
			public readonly byte[] Data;

			/// <summary>
			/// RAM class byte that opens the frame: FF for the standard commands, 0F for the UI screens.
			/// </summary>
			public readonly byte Class = 255;
			
			/// <summary>
			/// Commands with no body get an empty array, so ToBytes takes its five-byte form.
			/// </summary>
			protected RamCommandBase(byte ins, byte p1, byte p2)
				: this(ins, p1, p2, new byte[0])
			{
			}

			protected RamCommandBase(byte ins, byte p1, byte p2, byte[] data)
			{
				Instruction = ins;
				Param1 = p1;
				Param2 = p2;
				Data = data;
			}

			/// <summary>
			/// The only constructor that sets Class; every other path keeps the default 255.
			/// Overrides that write 255 directly into the frame ignore this field.
			/// </summary>
			protected RamCommandBase(byte cla, byte ins, byte p1, byte p2, byte[] data)
				: this(ins, p1, p2, data)
			{
				Class = cla;
			}

			public abstract IRamResponse ParseResponse(byte[] data);
			
			public override string ToString()
			{
				return RamUtil.PrintableString.CreateRawString(ToBytes());
			}

			/// <summary>
			/// Without a body, the frame is Class, Instruction, P1, P2, 0. With a body, a one-byte
			/// length and a trailing 00 are added. For example, body {41 42} gives FF ins p1 p2 02
			/// 41 42 00, which is len + 6 = 8 bytes.
			/// </summary>
			public virtual byte[] ToBytes()
			{
				if (Data == null || Data.Length == 0)
				{
					return new byte[5] { Class, Instruction, Param1, Param2, 0 };
				}
				else
				{
					int len = Data.Length;
					byte[] buffer = new byte[len + 6];
					buffer[0] = Class;
					buffer[1] = Instruction;
					buffer[2] = Param1;
					buffer[3] = Param2;
					// The length fits in one byte, so bodies are expected to be at most 255 bytes
					// long.
					buffer[4] = (byte)len;
					Array.Copy(Data, 0, buffer, 5, len);
					buffer[len + 5] = 0;
					return buffer;
				}
			}
		}

		/// <summary>
		/// Command to the device driver.
		/// RESPONSE: RamResponse
		/// </summary>
		public class RamCommand : RamCommandBase
		{
			public RamCommand(byte ins, byte p1, byte p2)
				: base(ins, p1, p2, new byte[0])
			{
			}
			public RamCommand(byte ins, byte p1, byte p2, byte[] data)
				: base(ins, p1, p2, data)
			{
			}
			/// <summary>
			/// P2 comes after the data and defaults to 0, so callers that supply a class byte can
			/// omit it.
			/// </summary>
			public RamCommand(byte cla, byte ins, byte p1, byte[] data, byte p2 = 0)
				: base(cla, ins, p1, p2, data)
			{
			}

			public override IRamResponse ParseResponse(byte[] data)
			{
				return new RamResponse(data);
			}
		}

		public class RamExplicitLengthCommand : RamCommand
		{
			public RamExplicitLengthCommand(byte ins, byte p1, byte p2)
				: base(ins, p1, p2, new byte[] { })
			{
			}
			public RamExplicitLengthCommand(byte ins, byte p1, byte p2, byte[] data)
				: base(ins, p1, p2, data)
			{
			}

			public override IRamResponse ParseResponse(byte[] data)
			{
				return new RamResponse(data);
			}

			/// <summary>
			/// An empty body becomes FF ins p1 p2 00 00, one zero byte longer than the base form. A
			/// non-empty body uses the base layout unchanged.
			/// </summary>
			public override byte[] ToBytes()
			{
				if (Data == null || Data.Length == 0)
					return new byte[6] { 255, Instruction, Param1, Param2, 0, 0 };
				return base.ToBytes();
			}
		}
		
		/// <summary>
		/// Command to the device driver.
		/// RESPONSE: RamResponse
		/// </summary>
		public class RamDoubleByteLengthCommand : RamCommandBase
		{
			public RamDoubleByteLengthCommand(byte ins, byte p1, byte p2, byte[] data)
				: base(ins, p1, p2, data)
			{
			}
			/// <summary>
			/// Without a body, the frame is FF ins p1 p2 00 00 00. With a body, the length takes
			/// two bytes (from RamUtil.GetHighByte then GetLowByte) and a trailing 00 is added. For
			/// a 300-byte body, the frame is 307 bytes long.
			/// </summary>
			public override byte[] ToBytes()
			{
				if (Data == null || Data.Length == 0)
				{
					return new byte[7] { 255, Instruction, Param1, Param2, 0, 0, 0 };
				}
				else
				{
					int len = Data.Length;
					byte[] buffer = new byte[len + 7];
					// The first byte is written as 255 directly, so the Class field has no effect
					// on this frame.
					buffer[0] = 255;
					buffer[1] = Instruction;
					buffer[2] = Param1;
					buffer[3] = Param2;
					buffer[4] = RamUtil.GetHighByte(len);
					buffer[5] = RamUtil.GetLowByte(len);
					Array.Copy(Data, 0, buffer, 6, len);
					buffer[len + 6] = 0;
					return buffer;
				}
			}
			public override IRamResponse ParseResponse(byte[] data)
			{
				return new RamResponse(data);
			}
		}

		/// <summary>
		/// Command to the device driver for encrypted messages. Has double byte length.
		/// RESPONSE: RamResponse
		/// </summary>
		public class RamEmvCommand : RamDoubleByteLengthCommand
		{
			/// <summary>
			/// Every EMV command uses instruction 0x81 and the two-byte length layout of its base.
			/// </summary>
			public RamEmvCommand(byte p1, byte p2, byte[] data)
				: base(0x81, p1, p2, data)
			{
			}
		}
		
		/// <summary>
		/// Command to the device driver to operate on a File handle
		/// RESPONSE: RamResponse
		/// </summary>
		public abstract class RamFileCommandBase : RamCommandBase
		{
			/// <summary>
			/// The base constructor takes (ins, p1, p2), so Instruction becomes 0x80, Param1
			/// becomes the file-system byte and Param2 becomes the sub-command.
			/// </summary>
			protected RamFileCommandBase(byte fileByte, byte cmd, byte[] data)
				: base(0x80, fileByte, cmd, data)
			{
			}
			
			/// <summary>
			/// The length counts the sub-command byte plus the data and is stored low byte first at
			/// offsets 3 and 4. The sub-command follows, then the data, with no trailing zero.
			/// </summary>
			public override byte[] ToBytes()
			{
				if (Data == null || Data.Length == 0)
				{
					// An empty body still carries the sub-command, so the length is 1 and the
					// frame is FF 80 fs 01 00 sub.
					return new byte[6] { 255, Instruction, Param1, 1, 0, Param2 };
				}
				else
				{
					// Example: RamDfsCommand(0x05, {AA BB}) gives len 3 and the 8-byte frame FF 80
					// 08 03 00 05 AA BB.
					int len = Data.Length + 1;
					byte[] buffer = new byte[len + 5];
					buffer[0] = 255;
					buffer[1] = Instruction;
					buffer[2] = Param1;
					buffer[3] = (byte)len;
					buffer[4] = (byte)(len >> 8);
					buffer[5] = Param2;
					Array.Copy(Data, 0, buffer, 6, len - 1);
					return buffer;
				}
			}
		}

		/// <summary>
		/// 08h: command on the data file system (DFS); the sub-command is the P1 byte of the
		/// command descriptions.
		/// RESPONSE: RamResponse
		/// </summary>
		public class RamDfsCommand : RamFileCommandBase
		{
			/// <summary>
			/// 0x08 goes into Param1 through RamFileCommandBase, next to instruction 0x80.
			/// </summary>
			public RamDfsCommand(byte cmd, byte[] data)
				: base(0x08, cmd, data)
			{
			}

			public override IRamResponse ParseResponse(byte[] data)
			{
				return new RamResponse(data);
			}
		}

		/// <summary>
		/// 09h: command on the configuration file system (CFS); the sub-command is the P1 byte of
		/// the command descriptions.
		/// RESPONSE: RamCfsResponse
		/// </summary>
		public class RamCfsCommand : RamFileCommandBase
		{
			/// <summary>
			/// Same framing as the DFS command, but with 0x09 in Param1 and a RamCfsResponse parser
			/// that also checks the CFS status byte.
			/// </summary>
			public RamCfsCommand(byte cmd, byte[] data)
				: base(0x09, cmd, data)
			{
			}

			public override IRamResponse ParseResponse(byte[] data)
			{
				return new RamCfsResponse(data);
			}
		}

		/// <summary>
		/// Describes the RAM response from the device.
		/// </summary>
		public abstract class RamResponseBase : IRamResponse
		{
			/// <summary>
			/// Shared by all response subclasses and built once by the static constructor. It maps
			/// the combined SW1 SW2 code to text.
			/// </summary>
			private static readonly Dictionary<ushort, string> _baseResponseDescriptions;
			
			private byte[] _data;
			
			static RamResponseBase()
			{
				_baseResponseDescriptions = InitializeResponseDescriptions();
			}
			
			private static Dictionary<ushort, string> InitializeResponseDescriptions()
			{
				// 0x9000 is the success code; RamResponse.IsSuccess tests SW1 0x90 and SW2 0x00.
				const ushort RAM_STATUS_SUCCESS = 0x9000;
				return new Dictionary<ushort, string>()
				{
					{RAM_STATUS_SUCCESS, "Success"},
					{0x6383, "PIN Try limit already exceeded."},
					{0x6384, "PIN Try limit already exceeded."},
					{0x63C0, "PIN verification failed; no more retries are allowed."},
					{0x63C1, "PIN verification failed; 1 more retry allowed."},
					{0x63C2, "PIN verification failed; 2 more retries are allowed."},
					{0x63C3, "PIN verification failed; 3 more retries are allowed."},
					{0x63C4, "PIN verification failed; 4 more retries are allowed."},
					{0x63C5, "PIN verification failed; 5 more retries are allowed."},
					{0x63C6, "PIN verification failed; 6 more retries are allowed."},
					{0x63C7, "PIN verification failed; 7 more retries are allowed."},
					{0x63C8, "PIN verification failed; 8 more retries are allowed."},
					{0x63C9, "PIN verification failed; 9 more retries are allowed."},
					{0x63CA, "PIN verification failed; 10 more retries are allowed."},
					{0x63CB, "PIN verification failed; 11 more retries are allowed."},
					{0x63CC, "PIN verification failed; 12 more retries are allowed."},
					{0x63CD, "PIN verification failed; 13 more retries are allowed."},
					{0x63CE, "PIN verification failed; 14 more retries are allowed."},
					{0x63CF, "PIN verification failed; 15 more retries are allowed."},
					{0x8200, "Power could not be applied to the card"},
					{0x8201, "Card is drawing too much current."},
					{0x8E00, "Card Reader not responding"},
					{0x8E01, "Invalid Overall Command Length"},
					{0x8E02, "Invalid Transmitted Data Length"},
					{0x8E03, "Invalid Instruction"},
					{0x8E04, "Instruction not supported by this reader"},
					{0x8E05, "Invalid Parameters"},
					{0x8E06, "Transmitted Data Length does not match Lc"},
					{0x8E07, "Invalid Transmitted Data"},
					{0x8E08, "Last Transmitted byte is not ‘00’"},
					{0x8E09, "Command not valid at this point"},
					{0x8E0A, "Timeout has expired"},
					{(ushort)RAM_STATUS_CANCELED, "Command cancelled upon receipt of a Cancel Wait command"},
					{0x8E0C, "Background Magnetic Card reading is in the wrong state for the command that was issued"},
					{0x8E0D, "No background magnetic card data available"},
					{0x8E0E, "Unknown Track"},
					{0x8E0F, "The configuration report is unable to be created."},
					{0x8E81, "Card reader general error"},
					{0x8E82, "Card reader communications error"},
					{0x8E83, "Card reader rejected command"},
					{0x8E84, "Card not present or not fully inserted"},
					{0x8E85, "Card not powered up"},
					{0x8E86, "Card interface general error"},
					{0x8E90, "Card Expired"},
					{0x8E91, "Card not yet valid"},
					{0x8E92, "Invalid card data"},
					{0x8E93, "Command not valid"},
					{0x8E94, "Transfer Overflow"},
					{0x8E95, "Waiting for data"},
					{0x8E96, "Whitelist signature error"},
					{0x8E97, "RKD failed"},
					{0x8E98, "S1 Resource Error"},
					{0x8EA0, "P2PE failed"},
					{0x8EA1, "P2PE internal error"},
					{0x8EA2, "P2PE encrypt error"},
					{0x8EA3, "P2PE invalid cert"},
					{0x8EA4, "P2PE length mismatch"},
					{0x8EB0, "Storage Full (too many BIN ranges)"},
					{0x8EB1, "Duplicated BIN range "},
					{0x8EB2, "Invalid BIN (Bin includes non numeric characters)"},
					{0x8F01, "Fleet card PIN verification failed"},
					{0x8F02, "Fleet card encryption key not available"},
					{0x8F03, "TDES DUKPT key not found"},
					{0x8F04, "TDES DUKPT PIN encryption/MAC calculation failed"},
					{0x8F05, "TDES DUKPT Key Injection Failed"},
					{0x8F06, "TDES DUKPT PIN Change failed to complete successfully."},
					{0x8F07, "Secure Area already exists"},
					{0xC100, "Mandatory EMV TLV data missing"},
					{0xC101, "Storage Full (too many AIDs or RSA public keys)"},
					{0xC102, "Non EMV card or card error"},
					{0xC103, "No mutually supported AIDs"},
					{0xC104, "AID not in list of mutually supported AIDs"},
					{0xC105, "DOL not configured"},
					{0xC106, "RSA Key not found"},
					{0xC107, "No RSA Keys available"},
					{0xC108, "Duplicate RSA Key"},
					{0xC109, "Duplicate AID"},
					{0xC10A, "Application blocked"},
					{0xC10B, "Card Blocked"},
					{0xC10C, "Transaction cancelled after allowed number of insertion attempts exceeded"},
					{0xC180, "Timed out waiting for SSA handle to become available."},
					{0xC181, "Unable to obtain SSA handle."},
					{0xC182, "Timed out waiting for peripheral handle (e.g. smartcard)"},
					{0xC183, "Unable to obtain peripheral handle (e.g. smartcard)"},
					{0xC184, "Revert. Contactless transaction has failed but may be attempted over a contact interface."},
					{0xC185, "ICC has been inserted but insertion was disabled."},
					{0xC186, "Contactless Not Permitted (only the contactless interface was enabled, but the contactless transaction was not permitted to start)."},
					{0xC187, "Contactless Application Error (RAM.04.01 and later)"},
					{0xC188, "A payment device requested a return to discovery processing for Consumer CVM but the external device controls the PIN-Pad display – the external device should update the display and restart contactless processing."},
					{0xC189, "Errors (e.g. unhandled transaction type) exist in the risk parameter records submitted using tag DF6B. See Appendix D."},
					{0xC18A, "Revert. Contactless transaction has failed and may be attempted using contact ICC only but PIN-Pad ICC processing is not enabled."},
					{0xC18B, "Contactless transaction requires a fallback to present another card message. This would be returned where the POS manages the display"},
					{0xC1A0, "Battery too low"},
					{0xC300, "Command not registered"},
					{0xC400, "Printer out of paper"},
					{0xEF93, "Error Opening Bitmap File"},
					{0xEF96, "Path does not exist"},
					{0xEF97, "BMP too big. BMP larger than 384 x yyy"},
					{0xEF98, "Bad BMP format"},
					{0xEF99, "General Error Processing Bitmap"},
					{0xFFFE, "PIN entry cancelled."},
					{0xFFFF, "Command aborted by cardholder pressing the CANCEL key."}
				};
			}
			
			protected RamResponseBase()
			{
			}

			/// <summary>
			/// Gets the response message data, excluding the SW1 SW2 codes.
			/// </summary>
			public byte[] Data
			{
				get { return _data; }
				protected set { _data = value; }
			}

			/// <summary>
			/// Gets whether or not the combination of SW1 SW2 codes indicates success.
			/// </summary>
			public abstract bool IsSuccess { get; }

			/// <summary>
			/// Gets the combined SW1 SW2 codes from the device.
			/// </summary>
			public abstract ushort ResponseCode { get; }

			/// <summary>
			/// Gets a string describing the response code.
			/// </summary>
			public virtual string ResponseDescription
			{
				// Codes missing from the table read as "Undocumented". For example, SW1 0x63 and
				// SW2 0xC2 give 0x63C2, which maps to the two-retries PIN message.
				get { return BaseResponseDescriptions.ContainsKey(ResponseCode) ? BaseResponseDescriptions[ResponseCode] : "Undocumented"; }
			}

			private static Dictionary<ushort, string> BaseResponseDescriptions { get { return _baseResponseDescriptions; } }
		}

		/// <summary>
		/// Describes a RAM response from the device.
		/// </summary>
		public class RamResponse : RamResponseBase
		{
			private readonly byte SW1;
			private readonly byte SW2;

			/// <summary>
			/// Initializes a new instance of the RamResponse class by extracting
			/// the SW1 SW2 codes from a single-chunk response.
			/// </summary>
			public RamResponse(byte[] message)
			{
				// A null message or one shorter than two bytes throws, because the status word is
				// always taken from the last two bytes.
				if (message == null)
					throw new MsrFailureException("No RAM response");
				int msgLen = message.Length;
				if (msgLen < 2)
					throw new MsrFailureException("Too-short RAM response");
				if (msgLen == 2)
				{
					this.Data = new byte[] { };
					SW1 = message[0];
					SW2 = message[1];
				}
				else
				{
					// Example: {41 90 00} gives Data {41}, SW1 0x90 and SW2 0x00, so ResponseCode
					// is 0x9000 and IsSuccess is true.
					this.Data = new byte[msgLen - 2];
					Array.Copy(message, 0, this.Data, 0, msgLen - 2);
					SW1 = message[msgLen - 2];
					SW2 = message[msgLen - 1];
				}
			}

			/// <summary>
			/// Gets whether or not the combination of SW1 SW2 codes indicates success.
			/// </summary>
			public override bool IsSuccess { get { return ((SW1 == 0x90) && (SW2 == 0x00)); } }
			
			/// <summary>
			/// Gets the combined SW1 SW2 codes from the device.
			/// </summary>
			public override ushort ResponseCode { get { return (ushort)(((int)SW1 << 8) | ((int)SW2 & 0xFF)); } }

			public override string ToString()
			{
				return String.Format("{0}[{1:X2}{2:X2}]", RamUtil.PrintableString.CreatePrintableString(Data), SW1, SW2);
			}
		}

		/// <summary>
		/// A CFS reply: SW1 SW2 and the 1-byte status the CFS commands answer with (00 successful).
		/// </summary>
		public class RamCfsResponse : RamResponse
		{
			/// <summary>
			/// The write-block status 01: the block did not go in until the CFS is defragmented
			/// (and the terminal restarted).
			/// </summary>
			public const byte DeFragmentationRequired = 0x01;

			public RamCfsResponse(byte[] message)
				: base(message)
			{
			}

			/// <summary>
			/// The status byte; a reply without data has none and reads as successful (00).
			/// </summary>
			public byte ReturnCode { get { return Data.Length > 0 ? Data[0] : (byte)0; } }

			/// <summary>
			/// Both checks must pass. A 9000 reply whose first data byte is DeFragmentationRequired
			/// (01) still counts as unsuccessful.
			/// </summary>
			public override bool IsSuccess { get { return base.IsSuccess && ReturnCode == 0; } }
		}

		public class RawRamCommand : IRamCommand
		{
			private readonly byte[] _bytes;
			
			public RawRamCommand(byte[] bytes)
			{
				_bytes = bytes;
			}
			
			public IRamResponse ParseResponse(byte[] data)
			{
				return new RawRamResponse(data);
			}

			public byte[] ToBytes()
			{
				// Returns the caller's array itself, so later changes to that array change what is
				// sent.
				return _bytes;
			}
		}
		
		public class RawRamResponse : IRamResponse
		{
			private readonly byte[] _data;
			
			public RawRamResponse(byte[] data)
			{
				_data = data;
			}
			
			/// <summary>
			/// Raw responses always report success and code 0, so the caller must read the device
			/// status from the bytes in Data.
			/// </summary>
			public bool IsSuccess
			{
				get { return true; }
			}

			public ushort ResponseCode
			{
				get { return 0; }
			}

			public byte[] Data
			{
				get { return _data; }
			}

			public string CommandType
			{
				get { return "Raw"; }
			}

			public string ResponseDescription
			{
				get { return "Raw"; }
			}
		}
		#endregion
		#region common message types and builders
		public static partial class StandardRamCommands
		{
			/// <summary>
			/// Builds a command to beep the buzzer or an alarm to audibly tell the cardholder something.
			/// </summary>
			/// <param name="duration">Beep duration in milliseconds.</param>
			/// <param name="frequency">Beep tone in Hertz.</param>
			/// <returns>The assembled command.</returns>
			public static RamCommand Beep(ushort duration, ushort frequency)
			{
				// The body is four bytes: duration then frequency, each split by
				// RamUtil.GetHighByte then GetLowByte.
				return new GenerateBeepCommand(new byte[] {
				                               	RamUtil.GetHighByte(duration),
				                               	RamUtil.GetLowByte(duration),
				                               	RamUtil.GetHighByte(frequency),
				                               	RamUtil.GetLowByte(frequency)});
			}
			
			public static RamCommand CardReadSync()
			{
				return CardReadSync(null);
			}

			// Read Magnetic Stripe Command
			public static RamCommand CardReadSync(ushort? timeout)
			{
				// A missing timeout becomes ushort.MaxValue, which is 0xFFFF.
				if (!timeout.HasValue)
					timeout = ushort.MaxValue;
				
				// The body is the timeout high byte, the timeout low byte, then 00. For example,
				// 3000 ms is 0x0BB8 and gives 0B B8 00.
				return new ReadMagneticStripeCommand(0, new byte[] {
				                                     	(byte)(timeout >> 8),
				                                     	(byte)timeout,
				                                     	0x00 });
			}

			public static RamCommand CardReadAsyncBegin()
			{
				// The asynchronous begin, check and end steps differ only in the first constructor
				// argument (1, 2 or 3) and send no body.
				return new ReadMagneticStripeCommand(1, null);
			}
			public static RamCommand CardReadAsyncCheck()
			{
				return new ReadMagneticStripeCommand(2, null);
			}
			public static RamCommand CardReadAsyncEnd()
			{
				return new ReadMagneticStripeCommand(3, null);
			}

			public static RamCommand WaitforCardRemoval(ushort? timeout)
			{
				// A missing timeout becomes 0xFFFF, sent high byte first in a two-byte body.
				if (!timeout.HasValue)
					timeout = ushort.MaxValue;
				
				return new WaitforRemovalCommand(new byte[] {
				                                 	(byte)(timeout >> 8),
				                                 	(byte)timeout });
			}

			internal static IRamCommand DisplayText(bool useEcr, RamPrompt prompt, string currentLanguageCode, string defaultLanguageCode, RamMsrDevice owner)
			{
				string text = GetPromptText(prompt, currentLanguageCode, defaultLanguageCode, owner);
				return DisplayFormattedText(useEcr, text);
			}

			internal static string GetPromptText(RamPrompt prompt, string currentlanguageCode, string defaultLanguageCode, RamMsrDevice owner)
			{
				// note that the prompt number is the value of its enum
				return RamForm.GetPromptText(((int)prompt).ToString(), currentlanguageCode, defaultLanguageCode, String.Empty, owner);
			}

			public static IRamCommand DisplayTextOnSpecificLine(ushort row, string text)
			{
				// replace \n and insert hyphen where needed
				text = text.Replace("\\n", "\n");
				// Lines are cut to at most 16 characters, preferring a newline, hyphen or space as
				// the break point.
				text = SplitToLines(text, new[] { '\n', '-', ' ' }, 16);
				
				// hand-translate unicode charset to Byte Data : Permissible values are double byte Unicode values from 0 to d7ff or 06666
				byte[] byteValues = RbaLib.Ram.Encoding.Emvl1Fallback.Emvl1Encoder.GetBytes(text);

				// The command body is three header bytes (encoding mode, the fixed 0x01, row)
				// followed by the encoded text.
				byte[] cmd = new byte[byteValues.Length + 3];
				cmd[0] = 0x01;     // text encoded how - 0x00 = ASCII text centered, 0x01 = Unicode mixed on any line, 0x80 = ASCII left,
				//                     0x81 = Unicode left,
				cmd[1] = 0x01;	//Always EMV LI.
				// Only the low byte of row is sent.
				cmd[2] = (byte)row; // row
				System.Array.Copy(byteValues, 0, cmd, 3, byteValues.Length);
				return new DisplayFormattedTextCommand(cmd);
			}

			public static IRamCommand DisplayFormattedText(bool useEcr, string text)
			{
				// Devices that support ECR screens get a notification screen. All others get the
				// text placed on row 2.
				if (useEcr)
					return RbaLib.RamMsrDevice.Command.Ecr.NotificationEcrScreen.BuildNotificationEcrScreen(text);
				return DisplayTextOnSpecificLine(2, text);
			}

			/// <summary>
			/// Returns the text unchanged if it already fits. Otherwise each chunk is cut at the
			/// last split character within maxStringLength, trimmed, and the chunks are joined with
			/// newlines.
			/// </summary>
			public static string SplitToLines(string text, char[] splitOnCharacters, int maxStringLength)
			{
				// break text into maximum 16 char lines
				if (text.Length <= maxStringLength)
					return text;
				
				List<string> tokens = new List<string>();
				int start = 0;
				string line = String.Empty;
				while (text.Length > start) //Process the rest of the text in chunks of max width
				{
					// Each pass after the first stores the previous chunk. The last chunk is
					// stored after the loop.
					if (start != 0)
					{
						tokens.Add(line);
						line = String.Empty;
					}
					
					// is "maxStringLength" beyond the last character?
					int loopVar = start + maxStringLength <= text.Length
						? text.Substring(start, maxStringLength).LastIndexOfAny(splitOnCharacters) // no
						: text.Length - start; // yes
					
					// A split character at the chunk's first position (0), or none at all (-1),
					// forces a hard cut at maxStringLength. The chunk is then never empty, so
					// start always advances.
					loopVar = loopVar <= 0 ? maxStringLength : loopVar;
					// The split character itself begins the next chunk. Trim removes it if it is a
					// space or newline, but a hyphen stays at the start of the next line.
					line = line + text.Substring(start, loopVar).Trim();
					// Example: "HELLO WORLD TODAY" with max 16 cuts at index 11, giving "HELLO
					// WORLD". The remaining " TODAY" is shorter than 16 and becomes "TODAY", so
					// the result is "HELLO WORLD\nTODAY".
					start += loopVar;
				}
				if (!String.IsNullOrEmpty(line))
				{
					tokens.Add(line);
					line = String.Empty;
				}

				return String.Join("\n", tokens.ToArray());
			}

			/// <summary>
			/// Clears RAM display.
			/// </summary>
			public static RamCommand ClearDisplay()
			{
				return new DisplayControlCommand(4, null);
			}

			public static RamCommand DisplayBitmap(string path, ushort offsetX, ushort offsetY)
			{
				// The two-argument overload sends a height and width of 0.
				return DisplayBitmap(path, offsetX, offsetY, 0, 0);
			}

			/// <summary>
			/// The body is nine header bytes (height, width, offsetX, offsetY, each high byte
			/// first), then a one-byte path length, then the ASCII path. For example, "a.bmp" gives
			/// 9 + 5 = 14 bytes.
			/// </summary>
			public static RamCommand DisplayBitmap(string path, ushort offsetX, ushort offsetY, ushort bitmapHeight, ushort bitmapWidth)
			{
				byte[] cmd = new byte[(path.Length + 9)];
				cmd[0] = RamUtil.GetHighByte(bitmapHeight);
				cmd[1] = RamUtil.GetLowByte(bitmapHeight);
				cmd[2] = RamUtil.GetHighByte(bitmapWidth);
				cmd[3] = RamUtil.GetLowByte(bitmapWidth);
				cmd[4] = RamUtil.GetHighByte(offsetX);
				cmd[5] = RamUtil.GetLowByte(offsetX);
				cmd[6] = RamUtil.GetHighByte(offsetY);
				cmd[7] = RamUtil.GetLowByte(offsetY);
				// Only the low byte of the length is written, so the path length field covers 0 to
				// 255.
				cmd[8] = RamUtil.GetLowByte(path.Length);	// length of path string - limits the size
				// ASCII encoding gives one byte per character, so the copied byte count equals
				// path.Length.
				Array.Copy(Encoding.ASCII.GetBytes(path), 0, cmd, 9, path.Length);
				return new DisplayBitmapCommand(cmd);
			}

			internal static IRamCommand ReadKeypress(Compatibility compatibility, RamPrompt prompt, ushort? timeout, string currentlanguageCode, string defaultLanguageCode, string placeholder, string value, RamMsrDevice owner, params RbaLib.RamMsrDevice.Command.Ecr.Button[] defaultButtons)
			{
				// Wraps a single placeholder and its value in a dictionary, then continues with
				// the dictionary overload.
				Dictionary<string, string> placeHolders = new Dictionary<string, string>();
				placeHolders.Add(placeholder, value);
				return ReadKeypress(compatibility, prompt, timeout, currentlanguageCode, placeHolders, defaultLanguageCode, owner, defaultButtons);
			}

			internal static IRamCommand ReadKeypress(Compatibility compatibility, RamPrompt prompt, ushort? timeout, string currentlanguageCode, IDictionary<string, string> placeHolderValues, string defaultLanguageCode, RamMsrDevice owner, params RbaLib.RamMsrDevice.Command.Ecr.Button[] defaultButtons)
			{
				// parse prompts
				string[] lines = GetPromptText(prompt, currentlanguageCode, defaultLanguageCode, owner).Replace("\\n", "\n").Split(new char[] { '\n' });
				// Devices that can show ECR prompts get a confirmation screen with the default
				// buttons. The other paths ignore defaultButtons.
				if (compatibility.CanDisplayEcrPrompts)
					return RbaLib.RamMsrDevice.Command.Ecr.ConfirmationPromptEcrScreen.BuildConfirmationPromptEcrScreen(null,
				                                                                   lines, currentlanguageCode, defaultLanguageCode,
				                                                                   placeHolderValues, timeout, owner, defaultButtons);
				
				// The legacy prompt path is used when the device cannot receive non-numeric text
				// prompts.
				return ReadKeypress(!compatibility.CanSendNonNumericTextPrompts, lines, timeout, currentlanguageCode, defaultLanguageCode, placeHolderValues, owner);
			}

			internal static IRamCommand ReadKeypress(bool legacyRamPrompts, string[] displayLines, ushort? timeout, string currentlanguageCode, string defaultLanguageCode, IDictionary<string, string> placeHolderValues, RamMsrDevice owner)
			{
				return BuildNonNumericRequest(legacyRamPrompts, displayLines, placeHolderValues, timeout, currentlanguageCode, defaultLanguageCode, owner);
			}

			internal static IRamCommand ReadKeypress(Compatibility compatibility, RamPrompt prompt, ushort? timeout, string currentLanguageCode, string defaultLanguageCode, RamMsrDevice owner, params RbaLib.RamMsrDevice.Command.Ecr.Button[] defaultButtons)
			{
				// Passes null placeholders, so the prompt text is used without substitution.
				return ReadKeypress(compatibility, prompt, timeout, currentLanguageCode, null, defaultLanguageCode, owner, defaultButtons);
			}

			private static IRamCommand BuildNonNumericRequest(bool legacyRamPrompts, string[] lines, IDictionary<string, string> placeholders, ushort? timeout, string currentLanguageCode, string defaultLanguageCode, RamMsrDevice owner)
			{
				// In legacy mode, placeholders are resolved through RamForm and the plain lines go
				// to the ReadKeypress overload that takes lines and a timeout.
				if (legacyRamPrompts)
				{
					RamForm ramScreen = new RamForm(currentLanguageCode, defaultLanguageCode, owner);
					ramScreen.Load(lines, placeholders, true, false);
					lines = ramScreen.GetPlainTextLines();
					return ReadKeypress(lines, timeout);
				}
				// Otherwise a ReadKeypadCommand is built with first argument 3 and a body of
				// prompt lines plus timeout.
				return new ReadKeypadCommand(3, BuildPromptsForNonNumericReadKeypadCommand(lines, placeholders, timeout, currentLanguageCode, defaultLanguageCode, owner));
			}

			internal static byte[] BuildPromptsForNonNumericReadKeypadCommand(string[] texts, IDictionary<string, string> placeholders, ushort? timeout, string currentLanguageCode, string defaultLanguageCode, RamMsrDevice owner)
			{
				// A missing timeout becomes 0xFFFF.
				if (!timeout.HasValue)
					timeout = ushort.MaxValue;
				
				RamForm ramScreen = new RamForm(currentLanguageCode, defaultLanguageCode, owner);
				ramScreen.Load(texts, placeholders, true, false);
				texts = ramScreen.GetPlainTextLines();

				// Layout: line count, then a length byte and UTF-8 bytes for each line, then the
				// timeout high and low bytes. For example, {"OK?"} with timeout 30 gives 01 03 4F
				// 4B 3F 00 1E.
				List<byte> bytes = new List<byte>();
				AddArrayToCommandBytes(bytes, texts);
				bytes.Add(RamUtil.GetHighByte(timeout.Value));
				bytes.Add(RamUtil.GetLowByte(timeout.Value));
				return bytes.ToArray();
			}

			/// <summary>
			/// Layout: the prompts block, the texts block (each a count plus length-prefixed
			/// lines), the entry line byte, then the timeout high and low bytes.
			/// </summary>
			internal static byte[] BuildPromptsForReadKeypadCommand(string[] prompts, string[] texts, int entryLine, ushort timeout)
			{
				List<byte> bytes = new List<byte>();
				AddArrayToCommandBytes(bytes, prompts);
				AddArrayToCommandBytes(bytes, texts);
				bytes.Add((byte)entryLine);
				bytes.Add(RamUtil.GetHighByte(timeout));
				bytes.Add(RamUtil.GetLowByte(timeout));
				return bytes.ToArray();
			}

			private static void AddArrayToCommandBytes(List<byte> bytes, string[] lines)
			{
				// A null array is written as a single count byte of 0, so the receiver still finds
				// the field.
				if (lines != null)
				{
					bytes.Add((byte)lines.Length);
					foreach (string line in lines)
					{
						byte[] lineBytes = Encoding.UTF8.GetBytes(line);
						// A line longer than 16 UTF-8 bytes is shortened by TrimStringToMaxBytes
						// before its length byte is written.
						if (lineBytes.Length > 16)
							lineBytes = TrimStringToMaxBytes(line, 16, Encoding.UTF8);
						bytes.Add((byte)lineBytes.Length);
						bytes.AddRange(lineBytes);
					}
				}
				else
					bytes.Add(0);
			}
		}
		
		#endregion
	}
}
