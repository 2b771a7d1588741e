/*
 * Holds a DCC rate inquiry result copied from a Freeway reply, plus flags for the cardholder's
 * choice and for failures, and turns them into a DccInfo. The ReplyMessage constructor first
 * copies the nested dccReply, trimming trailing zeros from rate and margin, then overwrites
 * reasonCode with the top-level reply's value.
 */
using Freeway.Clients.SoapWebReference;
using WelsaLor.Utilities;
using System.Configuration;

namespace WelsaLor
{
	public class DccRateResponseData
	{
		private bool _sendDccErrorToFreeway;

		public DccRateResponseData()
		{
			// A missing or unparsable setting leaves error reporting off.
			if (!bool.TryParse(ConfigurationManager.AppSettings["dcc.SendDccErrorToFw"], out _sendDccErrorToFreeway))
			{
				_sendDccErrorToFreeway = false;
			}
		}

		public DccRateResponseData(decimal? originalAmountValue, DccReply dccReply) : this()
		{
			// A null amount is stored as 0; a null dccReply leaves every rate field null.
			originalAmount = originalAmountValue ?? 0m;

			if(dccReply == null)
			{
				return;
			}

			foreignAmount = dccReply.foreignAmount;
			rate = ParseUtil.RemoveTrailingZero(dccReply.rate);
			margin = ParseUtil.RemoveTrailingZero(dccReply.margin);
			foreignCurrency = dccReply.foreignCurrency;
			foreignCurrencyAlpha = dccReply.foreignCurrencyAlpha;
			reasonCode = dccReply.reasonCode;
			foreignCurrencyScale = dccReply.foreignCurrencyScale;
			processorResponseCode = dccReply.processorResponseCode;
			rateLifetime = dccReply.rateLifetime;
			rateSource = dccReply.rateSource;
			rateTimestamp = dccReply.rateTimestamp;
			supported = dccReply.supported;
			hostData = dccReply.hostData;
		}

		public DccRateResponseData(decimal? originalAmount, ReplyMessage freewayReply) : this (originalAmount, freewayReply.dccReply)
		{
			requestID = freewayReply.requestID;
			decision = freewayReply.decision;
			reasonCode = freewayReply.reasonCode;
		}

		#region Dcc rates inquiry fields

		public string decision { get; set; }

		public string reasonCode { get; set; }

		public string requestID { get; set; }

		public string processorResponseCode { get; set; }

		public string supported { get; set; }

		public string margin { get; set; }

		public string marginType { get; set; }

		public string rate { get; set; }

		public string rateTimestamp { get; set; }

		public string foreignAmount { get; set; }

		public string foreignCurrency { get; set; }

		public string foreignCurrencyAlpha { get; set; }

		public string foreignCurrencyScale { get; set; }

		public string rateSource { get; set; }

		public string rateLifetime { get; set; }

		public string hostData { get; set; }

		public bool optedIn { get; set; }

		public bool deviceErrored { get; set; }	

		public bool rateRequestFailed { get; set; }

		public decimal originalAmount { get; set; }

		#endregion

		/// <summary>
		/// Returns null unless an error is being reported or the rate is supported. An error with
		/// reporting on gives enabled "E". Otherwise supported "Y" gives "Y" or "N" by optedIn; for
		/// example, supported "Y" with optedIn false and no errors gives "N". An error with
		/// reporting off gives null, even when the rate is supported.
		/// </summary>
		public DccInfo GetDccInfo()
		{
			bool error = rateRequestFailed || deviceErrored;
			if ((error && _sendDccErrorToFreeway) || (!error && supported == "Y"))
			{
				return new DccInfo
				{
					enabled = error ? "E" : optedIn ? "Y" : "N",
					foreignAmount = foreignAmount,
					foreignCurrency = foreignCurrency,
					exchangeRate = rate,
					hostData = hostData
				};
			}
			return null;
		}
	}
}
