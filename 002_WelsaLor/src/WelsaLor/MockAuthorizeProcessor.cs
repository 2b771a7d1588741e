/*
 * Implements IAuthorizeProcessor with one working member: the request-only GetDCCInformation
 * overload returns a fixed accepting reply. Every other member, including the DidAuthorize
 * property, throws NotImplementedException.
 */
#region Namespaces

using Freeway.Clients.SoapWebReference;
using MsrLib;
using System;

#endregion

namespace WelsaLor
{
	public class MockAuthorizeProcessor : IAuthorizeProcessor
	{
		#region IAuthorizeProcessor Members

		public bool DidAuthorize => throw new NotImplementedException();

		public FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest ard, PaymentStateData psd, IMsrPaymentOperation op, MsrOperationEventArgs e, bool allowGen1ChipTc)
		{
			throw new NotImplementedException();
		}

		public FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest ard, PaymentStateData psd, CardSwipeEvents cse, bool allowGen1ChipTc)
		{
			throw new NotImplementedException();
		}

		public ReplyMessage GetDCCInformation(TransactionRequest ard, PaymentStateData psd, IMsrDeviceInstance dev, MsrOperationEventArgs e)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The reply sets neither supported nor rate. DccRateResponseData built from it therefore
		/// has supported null, and its GetDccInfo returns null unless an error flag is set and
		/// error reporting is enabled.
		/// </summary>
		public ReplyMessage GetDCCInformation(TransactionRequest ard)
		{
			return new ReplyMessage
			{
				decision = "ACCEPT",
				dccReply = new DccReply
				{
					foreignAmount = "12.34",
					foreignCurrency = "EUR",
					foreignCurrencyAlpha = "E",
					foreignCurrencyScale = "1.234"
				}
			};
		}

		public void PerformFollowupRequest(FollowupData followupData, bool forceOffline)
		{
			throw new NotImplementedException();
		}

		public HostResponseData RequestKeyExchange(IFreewayCredentials credentials, IMsrOperation op, MsrOperationEventArgs e, bool forceOffline)
		{
			throw new NotImplementedException();
		}

		public void ReverseAuthorization(PaymentStateData psd, MsrOperationEventArgs e)
		{
			throw new NotImplementedException();
		}

		public void VoidFailedTransaction(string voidReason, string comment, string chipData)
		{
			throw new NotImplementedException();
		}
		#endregion

	}
}
