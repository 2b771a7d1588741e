/*
 * Adapts the IDTechSecureMag reader to the MOIR wire format. Outgoing commands are framed as 0x60,
 * a two-byte big-endian payload length, the payload, a check byte and 0x03. InitBuffer returns the
 * offset where payload bytes go, and EndBuffer, given the offset just past them, fills in the
 * length and appends the trailer. Replies read through feature reports are unpacked one byte at a
 * time by a state machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using MsrLib;
using MsrLib.Logging;
using MsrLib.IoKit;

namespace SimpleMsrLib {
	internal class IDTechMOIR : IDTechSecureMag {
		public IDTechMOIR(IHidDevice dev, bool startStripeRead, TextWriter debugWriter) : base(dev, startStripeRead, debugWriter) { }

		public static bool IsMOIRReader(IHidDevice dev) {
			// Accepts vendor ID 2765 with any product ID from 0x2500 to 0x25FF.
			return dev.VendorId == 2765 && (dev.ProductId & 0xFF00) == 0x2500;
		}

		protected override int InitBuffer(int payloadLength, out byte[] buffer) {
			buffer = new byte[5 + payloadLength];
			buffer[0] = 0x60;
			return 3;
		}

		protected override int EndBuffer(byte[] buffer, int payloadEnd) {
			// Example: a 4-byte payload occupies indexes 3 to 6, so payloadEnd is 7 and len is 4;
			// the check byte lands at 7, 0x03 at 8, and 9 is returned.
			var len = payloadEnd - 3;
			buffer[1] = (byte)(len >> 8);
			buffer[2] = (byte)(len & 0xFF);
			var lrc = GetLrc(buffer, 0, payloadEnd);
			buffer[payloadEnd++] = lrc;
			buffer[payloadEnd++] = 0x03;
			return payloadEnd;
		}

		protected override ReaderReply ReadFeatureReport(int reportId, ReadFeatureReportOptions options) {

			var buffer = new byte[dev.FeatureReportByteLength];
			var dataAccumulator = new MemoryStream(buffer.Length);
			var responseState = MoirResponseReadState.Wait60;
			var responseDataLength = 0;
			var statusCode = 0;
			// The deadline is 500 ms after the call starts, and it only applies while no reply has
			// begun.
			var startResponseReadTime = DateTime.UtcNow.AddMilliseconds(500);
			var response = new ReaderReply();
			var wereNoStatusBytesReturned = false;
			buffer[0] = (byte)reportId;
			int receivedLength;
			while (responseState != MoirResponseReadState.Halt && dev.GetFeatureReport(buffer, out receivedLength)) {
				// While still waiting for the start byte, a report whose first data byte is 0x00,
				// or that begins E0 00 00, counts as no reply yet and is polled again every 10 ms.
				if (responseState == MoirResponseReadState.Wait60 && (buffer[1] == 0x00 || (buffer[1] == 0xe0 && buffer[2] == 0x00 && buffer[3] == 0x00))) {
					if (DateTime.UtcNow >= startResponseReadTime) {
						throw new TimeoutException();
					}
					Thread.Sleep(10);
					continue;
				}

				if ((dataAccumulator.Capacity - dataAccumulator.Length) < buffer.Length)
					dataAccumulator.Capacity += buffer.Length;
				// Index 0 holds the report ID, so parsing starts at 1. Parser state carries across
				// reports, so a payload may span several of them.
				for (var i = 1; i < buffer.Length && responseState != MoirResponseReadState.Halt; ++i) {
					var b = buffer[i];
					switch (responseState) {
						case MoirResponseReadState.Wait60:
							if (b == 0x60 || b == 0xe0) {
								responseState = MoirResponseReadState.WaitLen1;
                                // Only a 0x60 start lets the NoStatusResponse option drop the
                                // trailing status word; an 0xE0 start always expects it.
                                if(b == 0x60)
                                    wereNoStatusBytesReturned = options.NoStatusResponse;
							} else
								responseState = MoirResponseReadState.Halt;
							break;

						case MoirResponseReadState.WaitLen1:
							responseDataLength = b;
							responseState = MoirResponseReadState.WaitLen2;
							break;

						case MoirResponseReadState.WaitLen2:
							responseDataLength = responseDataLength << 8 | b;
							if (!wereNoStatusBytesReturned)
								responseDataLength -= 2;
							if (responseDataLength > 0)
								responseState = MoirResponseReadState.ReadingPayload;
							else if (responseDataLength == 0 && wereNoStatusBytesReturned) {
								response.StatusCode = 0x9000;
								response.Success = true;
								responseState = MoirResponseReadState.WaitLrc;
							}
							else if (responseDataLength == 0)
								responseState = MoirResponseReadState.WaitStatus1;
							else
								responseState = MoirResponseReadState.Halt;
							break;

						case MoirResponseReadState.ReadingPayload:
							dataAccumulator.WriteByte(b);
							--responseDataLength;
							if (responseDataLength <= 0) {
								if (wereNoStatusBytesReturned) {
									response.StatusCode = 0x9000;
									response.Success = true;
									responseState = MoirResponseReadState.WaitLrc;
								}
								else
								    responseState = MoirResponseReadState.WaitStatus1;
							}
							break;

						case MoirResponseReadState.WaitStatus1:
							statusCode = b;
							responseState = MoirResponseReadState.WaitStatus2;
							break;

						case MoirResponseReadState.WaitStatus2:
							statusCode = statusCode << 8 | b;
							response.StatusCode = statusCode;
							// Success means 0x9000 or any code of the form 0xB0xx.
							response.Success = statusCode == 0x9000 || (statusCode & 0xFF00) == 0xB000;
							responseState = MoirResponseReadState.WaitLrc;
							break;

						// The check byte and the terminator only advance the state, and reading
						// stops after the terminator.
						case MoirResponseReadState.WaitLrc:
							responseState = MoirResponseReadState.WaitEtx;
							break;

						case MoirResponseReadState.WaitEtx:
							responseState = MoirResponseReadState.Halt;
							break;
					}
				}
			}
			// If reports stop before Halt, Data holds whatever payload arrived, and the status
			// fields keep whatever was set so far.
			dataAccumulator.SetLength(dataAccumulator.Position);
			response.Data = dataAccumulator.ToArray();
			return response;
		}

#pragma warning disable 1591
		private enum MoirResponseReadState {
			Wait60,
			WaitLen1,
			WaitLen2,
			ReadingPayload,
			WaitStatus1,
			WaitStatus2,
			WaitLrc,
			WaitEtx,
			Halt
		}
	}
#pragma warning restore 1591
}
