/*
 * Builds the space-separated byte blocks whose MAC is computed for this host's transaction
 * requests, transaction responses and key-load responses. Each block starts with PAN, processing
 * code and a twelve-digit amount, with zero runs in those positions for key loads. Sequence-number
 * fields follow, and responses also carry a status code and any key material.
 */
using System.Globalization;
using MsrLib;

namespace MsrLib.HostSupport
{
	internal class FirstDataCanadaMacCalculator : MacCalculator
	{
		private FirstDataCanadaHostSupport _hs;

		public FirstDataCanadaMacCalculator(FirstDataCanadaHostSupport hs)
		{
			_hs = hs;
		}

		private ByteArrayBuilder AppendProcessingCode(ByteArrayBuilder sb, PaymentState bb)
		{
			// Returns use the 20xxxx forms and everything else the 00x000 forms; an account type
			// other than savings or checking maps to the all-zero variant for its direction.
			var acctType = bb.AccountType;
			if (bb.PaymentMode != PaymentMode.Return)
			{
				if (acctType == AccountType.Savings)
				{
					sb.Append("001000");
				}
				else if (acctType == AccountType.Checking)
				{
					sb.Append("002000");
				}
				else
				{
					sb.Append("000000");
				}
			}
			else
			{
				//refunds
				if (acctType == AccountType.Savings)
				{
					sb.Append("200010");
				}
				else if (acctType == AccountType.Checking)
				{
					sb.Append("200020");
				}
				else
				{
					sb.Append("200000");
				}
			}
			return sb;
		}
		
		// strings for the MAC calculation must be separated with a 0x20 character
		public override byte[] GetTransactionRequestMacBlock(PaymentState bb)
		{
			int panLength;
			byte[] pan = GetPanBytes(bb, out panLength);
			var sb = new ByteArrayBuilder(113);
			sb.Append(pan)
				.Append(' ');
			AppendProcessingCode(sb, bb).Append(' ');
			// FinalPaymentAmount must have a value; 12.34 becomes 1234 cents, written as
			// "000000001234".
			decimal amountInCents = (bb.FinalPaymentAmount.Value * 100M);
			sb.Append(amountInCents.ToString("000000000000", CultureInfo.InvariantCulture)).Append(' ');
			// Characters 6 to 11 of the sequence number come first, then the whole number, so the
			// string must be at least 12 characters long.
			sb.Append(bb.InteracSequenceNumber.Substring(6, 6)).Append(' ');
			sb.Append(bb.InteracSequenceNumber);
			return sb.ToByteArray();
		}

		private static void AppendKey(ByteArrayBuilder sb, string key)
		{
			if (key != null)
			{
				sb.Append(' ').Append(key);
			}
		}

		public override byte[] GetTransactionResponseMacBlock(PaymentState bb)
		{
			int panLength;
			byte[] pan = GetPanBytes(bb, out panLength);

			var sb = new ByteArrayBuilder(113);
			sb.Append(pan)
				.Append(' ');

			bool approved = (bb.HostAuthorizationStatus == HostAuthorizationStatus.OnlineApproval);

			AppendProcessingCode(sb, bb).Append(' ');
			// An online approval uses the approved amount with status 00; any other outcome uses
			// the requested amount with status 57.
			decimal amountInCents = (approved ? bb.ApprovedAmount : bb.FinalPaymentAmount.Value) * 100M;
			sb.Append(amountInCents.ToString("000000000000", CultureInfo.InvariantCulture)).Append(' ');
			sb.Append(bb.InteracSequenceNumber.Substring(6, 6)).Append(' ');
			sb.Append(bb.InteracSequenceNumber).Append(' ');
			if (approved)
			{
				sb.Append("00");
			}
			else
			{
				sb.Append("57");
			}

			//append the key material (if available)
			AppendKey(sb, bb.MacKey);
			AppendKey(sb, bb.FieldKey);
			AppendKey(sb, bb.PinKey);

			return sb.ToByteArray();
		}

		public override byte[] GetKeyLoadResponseMacBlock(PaymentState bb)
		{
			var cd = FirstDataCanadaHostSupport.ControlData.Parse(bb.HostControlData);

			var sb = new ByteArrayBuilder(113);
			// Key loads have no card or amount, so zero runs of 19, 6 and 12 characters fill those
			// positions; the trace number comes from the parsed host control data, and all three
			// keys are appended unconditionally.
			sb.Append('0', 19).Append(' ') // Primary Account Number
			  .Append('0', 6).Append(' ') // Processing Code
			  .Append('0', 12).Append(' '); // Transaction Amount

			// RRNO
			sb.Append(cd.TraceNumber).Append(' ');
			// Terminal ID (not provided)
			sb.Append('0', 12).Append(' ');
			// Status 00: Approved
			sb.Append("00").Append(' ');

			// Key material
			sb.Append(bb.MacKey).Append(' ').Append(bb.FieldKey).Append(' ').Append(bb.PinKey);
			return sb.ToByteArray();
		}
	}
}
