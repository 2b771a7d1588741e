/*
 * Settings for a donation prompt: base amount, method, token, an infinite default timeout and
 * three preset options.
 */
using System.Threading;

namespace WelsaLor
{
	public struct DonationLabelAndValue
	{
		public string Text;
		public decimal Value;

		/// <summary>
		/// The label is the value formatted as currency; a default-constructed struct has a null
		/// Text and a zero Value.
		/// </summary>
		public DonationLabelAndValue(decimal value)
		{
			Text = ReceiptData.ReceiptUtil.FormatCurrency(value);
			Value = value;
		}
	}

	public class PromptForDonationRequest
	{
		public CancellationToken CancellationToken;
		public decimal BaseAmount;
		public DonationPromptMethod PromptMethod;
		public DonationLabelAndValue Value1;
		public DonationLabelAndValue Value2;
		public DonationLabelAndValue Value3;
		public int Timeout = System.Threading.Timeout.Infinite;

		public PromptForDonationRequest()
		{
		}
	}
}
