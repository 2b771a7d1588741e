/*
 * Base for message-authentication block builders, with abstract builders for three message kinds.
 * It also has shared helpers that append a card number, or a surrogate for it, padded to a fixed
 * width.
 */
using System;

namespace MsrLib
{
	public abstract class MacCalculator
	{
		protected enum PadMode : int
		{
			LeftAlign,
			RightAlign,
		}

		public abstract byte[] GetTransactionRequestMacBlock(PaymentState bb);
		public abstract byte[] GetTransactionResponseMacBlock(PaymentState bb);
		public abstract byte[] GetKeyLoadResponseMacBlock(PaymentState bb);

		/// <summary>
		/// Uses the real PAN when present. Otherwise it uses PanSredMac in its place, taking the
		/// length from the masked PAN string, so pan_length need not equal the returned array's
		/// length.
		/// </summary>
		protected static byte[] GetPanBytes(PaymentState bb, out int pan_length)
		{
			byte[] pan = (byte[]) bb.PAN;
			if (pan != null)
			{
				pan_length = pan.Length;
				return pan;
			}
			
			byte[] sred_mac = bb.PanSredMac;
			if (sred_mac == null)
			{
				throw new Exception("Neither the real PAN nor a surrogate PanSredMac is available");
			}

			string masked_pan = bb.PANMasked;
			if (masked_pan == null)
			{
				throw new Exception("Cannot determine length of original PAN");
			}

			pan_length = masked_pan.Length;
			return sred_mac;
		}

		protected static ByteArrayBuilder AppendPan(ByteArrayBuilder bab, PaymentState bb, int pad_to_length, char pad_char, PadMode padMode)
		{
			int pan_length;
			byte[] pan = GetPanBytes(bb, out pan_length);
			
			// For example, pad_to_length 19 and pan_length 16 give three pad characters. They go
			// before the PAN for LeftAlign and after it otherwise. A PAN longer than the target
			// gets no padding and is not truncated.
			int padSize = pad_to_length - pan_length;
			if (padSize > 0 && padMode == PadMode.LeftAlign)
			{
				bab.Append(pad_char, padSize);
			}
			bab.Append( pan );
			if (padSize > 0 && padMode != PadMode.LeftAlign)
			{
				bab.Append(pad_char, padSize);
			}
			return bab;
		}
	}
}
