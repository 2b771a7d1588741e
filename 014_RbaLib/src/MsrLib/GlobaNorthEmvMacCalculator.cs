/*
 * Builds the byte blocks a MAC is computed over for transaction requests, transaction responses
 * and key-load responses. Each block opens with "00", the terminal id left-justified to 16
 * characters and a transaction code, followed by fields read from the PaymentState. Required
 * fields that are missing or malformed raise exceptions instead of producing a partial block.
 */
using System;
using System.Linq;
using System.Text;

namespace MsrLib {
	internal class GlobaNorthEmvMacCalculator : MacCalculator {
		/// <summary>
		/// Left-justifies s in totalWidth with trailing spaces; null or empty gives totalWidth
		/// spaces, and a longer s is appended uncut. "T1" at width 4 gives "T1  ".
		/// </summary>
		private static StringBuilder AppendPadLeft(StringBuilder sb, string s, int totalWidth) {
			if(string.IsNullOrEmpty(s)) {
				return sb.Append(' ', totalWidth);
			}
			sb.EnsureCapacity(sb.Length + totalWidth);
			sb.Append(s);
			if(s.Length < totalWidth) {
				sb.Append(' ', totalWidth - s.Length);
			}
			return sb;
		}

		/// <summary>
		/// Right-justifies instead, so "T1" at width 4 gives "  T1".
		/// </summary>
		private static StringBuilder AppendPadRight(StringBuilder sb, string s, int totalWidth) {
			if(string.IsNullOrEmpty(s)) {
				return sb.Append(' ', totalWidth);
			}
			sb.EnsureCapacity(sb.Length + totalWidth);
			if(s.Length < totalWidth) {
				sb.Append(' ', totalWidth - s.Length);
			}
			sb.Append(s);
			return sb;
		}

		/// <summary>
		/// Same layout as the StringBuilder version, written into a ByteArrayBuilder.
		/// </summary>
		private static ByteArrayBuilder AppendPadLeft(ByteArrayBuilder sb, string s, int totalWidth) {
			if(string.IsNullOrEmpty(s)) {
				return sb.Append(' ', totalWidth);
			}
			sb.Append(s);
			if(s.Length < totalWidth) {
				sb.Append(' ', totalWidth - s.Length);
			}
			return sb;
		}

		private static ByteArrayBuilder AppendPadRight(ByteArrayBuilder sb, string s, int totalWidth) {
			if(string.IsNullOrEmpty(s)) {
				return sb.Append(' ', totalWidth);
			}
			if(s.Length < totalWidth) {
				sb.Append(' ', totalWidth - s.Length);
			}
			sb.Append(s);
			return sb;
		}

		public override byte[] GetTransactionRequestMacBlock(PaymentState bb) {
			if(bb == null) {
				throw new ArgumentNullException("bb");
			}
			if(string.IsNullOrEmpty(bb.TerminalId)) {
				throw new Exception("bb.TerminalId is not set!");
			}
			// Scaled to minor units so F0 below writes digits only: 12.34 becomes "1234".
			decimal paymentAmount = bb.FinalPaymentAmount ?? throw new Exception("FinalPaymentAmount is not set!");
			paymentAmount *= 100;
			string transtype;
			// Cash and Credit share "00", Return uses "04"; other modes throw.
			switch(bb.PaymentMode) {
				case PaymentMode.Cash:
				case PaymentMode.Credit:
					transtype = "00";
					break;
				case PaymentMode.Return:
					transtype = "04";
					break;
				default:
					throw new Exception("Don't know transaction code for PaymentMode " + bb.PaymentMode.ToString() + "!");
			}

			string InteracSequenceNumber = bb.InteracSequenceNumber ?? throw new Exception("InteracSequenceNumber is not set!");

			// Only the last ten characters are appended below.
			if(InteracSequenceNumber.Length < 10) {
				throw new Exception("InteracSequenceNumber is invalid (must be at least 10 digits)");
			}
			byte[] track2;
			int startindex;
			int dataend;
			// Raw Track2 wins over Track2SredMac; its ';' and '?' sentinels are trimmed here and
			// re-added around the data below.
			if((track2 = (byte[])bb.Track2) != null) {
				if(track2.Length < 3) {
					throw new Exception("I am 99% sure that the value stored in the Track2 field is not correct.");
				}
				startindex = 0;
				dataend = track2.Length;
				if(track2[0] == ';') {
					startindex++;
				}
				// A '?' second to last drops it and the byte after it: ";1234=56?X" keeps
				// "1234=56".
				if(track2[dataend - 2] == '?') {
					dataend -= 2;
				} else if(track2[dataend - 1] == '?') {
					dataend -= 1;
				}
			} else if((track2 = bb.Track2SredMac) != null) {
				// Might wind up doing an "early" SRED sale (e.g. if EMV chip can't complete)
				startindex = 0;
				// SRED data is copied whole, untrimmed.
				dataend = track2.Length;
			} else {
				throw new Exception("Neither Track2 nor Track2SredMac is available");
			}
			
			ByteArrayBuilder tmr = new ByteArrayBuilder(38 + dataend - startindex);
			tmr.Append("00");
			AppendPadLeft(tmr, bb.TerminalId, 16);
			tmr.Append(transtype);
			tmr.Append(paymentAmount.ToString("F0"));
			// Sequence number "12345678901" contributes "001" then "2345678901".
			tmr.Append("001").Append(InteracSequenceNumber, InteracSequenceNumber.Length - 10, 10);

			tmr.Append(';');
			tmr.Append(track2, startindex, dataend - startindex);
			tmr.Append('?');

			return tmr.ToByteArray();
		}

		/// <summary>
		/// After the header come the three-character bank response code, the approval code padded
		/// to 8, then each non-empty MAC, field and PIN key padded to 16.
		/// </summary>
		public override byte[] GetTransactionResponseMacBlock(PaymentState bb) {
			if(bb == null) {
				throw new ArgumentNullException("bb");
			}
			if(string.IsNullOrEmpty(bb.TerminalId)) {
				throw new Exception("bb.TerminalId is not set!");
			}
			string transtype;
			switch(bb.PaymentMode) {
				case PaymentMode.Cash:
				case PaymentMode.Credit:
					transtype = "00";
					break;
				case PaymentMode.Return:
					transtype = "04";
					break;
				default:
					throw new Exception("Don't know transaction code for PaymentMode " + bb.PaymentMode.ToString() + "!");
			}
			string HostControlData = bb.HostControlData;
			if(string.IsNullOrEmpty(HostControlData)) {
				throw new Exception("HostControlData is missing!");
			}
			// Expects "GPEH,<code>,..."; Split always returns at least one element, so hcda[0] is
			// safe before the length check.
			string[] hcda = HostControlData.Split(',');
			if(hcda[0] != "GPEH") {
				throw new Exception("Unexpected HostControlData format code: " + hcda[0]);
			}
			if(hcda.Length < 2) {
				throw new Exception("Error parsing HostControlData (too few fields)");
			}

			string BankResponseCode = hcda[1];
			if(BankResponseCode.Length != 3) {
				throw new Exception("Error parsing HostControlData (BankResponseCode '" + BankResponseCode + "' wrong length)");
			}

			StringBuilder tmr = new StringBuilder();
			tmr.Append("00");
			AppendPadLeft(tmr, bb.TerminalId, 16);
			tmr.Append(transtype);
			tmr.Append(BankResponseCode);
			AppendPadLeft(tmr, bb.ApprovalCode, 8);

			// Empty keys are left out here, not blank-filled as in the key-load block.
			if(! string.IsNullOrEmpty(bb.MacKey)) {
				AppendPadLeft(tmr, bb.MacKey, 16);
			}

			if(! string.IsNullOrEmpty(bb.FieldKey)) {
				AppendPadLeft(tmr, bb.FieldKey, 16);
			}

			if(! string.IsNullOrEmpty(bb.PinKey)) {
				AppendPadLeft(tmr, bb.PinKey, 16);
			}

			return System.Text.Encoding.ASCII.GetBytes(tmr.ToString());
		}

		/// <summary>
		/// Fixed codes "95" and "007", then all three keys; an empty key becomes 16 spaces.
		/// </summary>
		public override byte[] GetKeyLoadResponseMacBlock(PaymentState bb) {
			if(bb == null) {
				throw new ArgumentNullException("bb");
			}
			if(string.IsNullOrEmpty(bb.TerminalId)) {
				throw new Exception("bb.TerminalId is not set!");
			}
			StringBuilder tmr = new StringBuilder();
			tmr.Append("00");
			AppendPadLeft(tmr, bb.TerminalId, 16);
			tmr.Append("95");
			tmr.Append("007");

			AppendPadLeft(tmr, bb.MacKey,16);
			AppendPadLeft(tmr, bb.FieldKey, 16);
			AppendPadLeft(tmr, bb.PinKey, 16);

			return System.Text.Encoding.ASCII.GetBytes(tmr.ToString());
		}
	}
}
