/*
 * Input for a DCC prompt: amount, prompt style and the required rate data. The merchant currency
 * values are read from app settings on every access and fall back to an empty string. Timeout
 * defaults to infinite.
 */
using System;
using System.Configuration;
using System.Threading;

namespace WelsaLor
{
	public class DccPromptRequest
	{
		public CancellationToken CancellationToken;
		public string MerchantLocalCurrency => ConfigurationManager.AppSettings["dcc.LocalCurrencyCode"] ?? string.Empty;
		public string MerchantLocalCurrencyAlpha => ConfigurationManager.AppSettings["dcc.LocalCurrency"] ?? string.Empty;
		public DccRateResponseData RateResponseData;
		public decimal TransactionAmount { get; set; }
		public DccPromptStyle PromptStyle;
		public int Timeout = System.Threading.Timeout.Infinite;

		public DccPromptRequest(decimal transactionAmount, DccPromptStyle promptStyle, DccRateResponseData rateResponse)
		{
			if (rateResponse == null)
			{
				throw new ArgumentNullException(nameof(rateResponse));
			}
			TransactionAmount = transactionAmount;
			PromptStyle = promptStyle;
			RateResponseData = rateResponse;
		}
	}
}
