/*
 * Builds the byte blocks that are MACed for Chase Paymentech Canada transaction requests,
 * transaction responses and key load responses. The request block takes its terminal id from the
 * owning host support's PNS id when one is set and otherwise from the payment state. The response
 * block reads the reference and trace numbers from host control data in the format that
 * ChaseControlData parses.
 */
using System;

namespace MsrLib
{
	internal class ChasePaymentechMacCalculator : MacCalculator
	{
		private readonly ChasePaymentechCanadaHostSupport _hostSupport;

		public ChasePaymentechMacCalculator(ChasePaymentechCanadaHostSupport hostSupport)
		{
			if (hostSupport == null) throw new ArgumentNullException("hostSupport");
			_hostSupport = hostSupport;
		}

		/// <summary>
		/// Starts as "009700". A return sets the first digit ("209700"); otherwise cash back sets
		/// the second digit ("099700"). A return therefore never carries the cash back digit.
		/// </summary>
		private static string GetProcessingCode(PaymentState bb)
		{
			char[] code = { '0', '0', '9', '7', '0', '0' };
			if (bb.PaymentMode == PaymentMode.Return)
			{
				code[0] = '2';
			}
			else
			{
				if (bb.CashBackTransaction)
				{
					code[1] = '9';
				}
			}
			return new string(code);
		}

		private const string SIX_SPACES = "      ";

		/// <summary>
		/// Uses the real PAN when present, otherwise the PanSredMac surrogate, and throws when
		/// neither is available.
		/// </summary>
		private static byte[] GetPanData(PaymentState bb)
		{
			var realPAN = (byte[])bb.PAN;
			if (realPAN == null)
			{
				byte[] surrogatePAN = bb.PanSredMac;
				if (surrogatePAN == null)
				{
					throw new Exception("Neither the real PAN nor a surrogate PanSredMac is available");
				}
				return surrogatePAN;
			}
			else
			{
				return realPAN;
			}
		}

		// Here we need the ORIGINAL PAN length, because this method is being invoked on an instance of PaymentStateForMac, where
		// the PAN has already been masked since it was created.
		private static int GetPanLength(PaymentState bb)
		{
			var realPAN = (byte[])bb.PAN;
			if (realPAN != null)
			{
				return realPAN.Length;
			}
			else
			{
				var maskedPAN = bb.PANMasked;
				if (maskedPAN != null)
				{
					return maskedPAN.Length;
				}
				else
				{
					throw new Exception("Cannot determine length of original PAN");
				}
			}
		}

		public override byte[] GetTransactionRequestMacBlock(PaymentState bb)
		{
			int PAN_length;
			var PAN_data = GetPanBytes(bb, out PAN_length);

			// The PAN and its space padding fill 19 positions, e.g. a 16-digit PAN is followed by
			// 3 spaces.
			int pad_length = 19 - PAN_length;

			var terminalId = _hostSupport.GetMacTerminalId() ?? bb.TerminalId;
			if (string.IsNullOrEmpty(terminalId))
			{
				throw new Exception("bb.TerminalId is not set!");
			}
			
			var builder = new ByteArrayBuilder(21 + (pad_length + PAN_data.Length) + 12 + 12 + 1);
			builder.Append(terminalId);
			string processingCode = GetProcessingCode(bb);
			builder.Append(processingCode);
			builder.Append(PAN_data);
			builder.Append(' ', pad_length);
			var final_payment_amt = bb.FinalPaymentAmount;
			if (final_payment_amt == null)
			{
				throw new Exception("FinalPaymentAmount is not set!");
			}
			// The amount is written as twelve digits of cents, e.g. 12.34 becomes "000000001234".
			int amt = (int)(final_payment_amt * 100);
			builder.Append(amt.ToString("D12"));
			builder.Append(bb.InteracSequenceNumber);
			switch (bb.AccountType)
			{
				case AccountType.Checking:
					builder.Append('1');
					break;
				case AccountType.Savings:
					builder.Append('2');
					break;
				default:
					builder.Append('0');
					break;
			}
			return builder.ToByteArray();
		}

		public override byte[] GetTransactionResponseMacBlock(PaymentState bb)
		{
			string cs = bb.HostControlData;

			if (string.IsNullOrEmpty(cs))
			{
				throw new Exception("HostControlData is missing!");
			}
			var cc_info = ChasePaymentechCanadaHostSupport.ChaseControlData.Parse(cs);
			var builder = new ByteArrayBuilder(42 + (( bb.MacKey != null ) ? 32 : 0 ));
			builder.Append(cc_info.HostTransRefNum);
			builder.Append(bb.InteracSequenceNumber);
			// Six spaces keep the later fields at fixed offsets when there is no approval code.
			builder.Append(bb.ApprovalCode ?? SIX_SPACES);
			builder.Append(cc_info.TraceNumber);
			builder.Append(bb.PinKey);
			builder.Append(bb.MacKey);
			return builder.ToByteArray();
		}

		public override byte[] GetKeyLoadResponseMacBlock(PaymentState bb)
		{
			var builder = new ByteArrayBuilder(32);
			builder.Append(bb.PinKey);
			builder.Append(bb.MacKey);
			return builder.ToByteArray();
		}
	}
}
