/*
 * Triggers an immediate check through the shared PAL manager instance and reports the outcome as a
 * transaction response. When the manager exists, the response is an approval carrying the trigger
 * message; when it is null, the response is a failure with a not-enabled message.
 */
using WelsaLor.ResourceStrings;
using System;
using WelsaLor.SynolixPal;

namespace WelsaLor.Transactions
{
	internal static class ForceDeviceUpdateTransaction
	{
		internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
		{
			if (request == null) { throw new ArgumentNullException(nameof(request)); }
			if (lane == null) { throw new ArgumentNullException(nameof(lane)); }

			lane.StartHybridPosRequest();

			var transactionResponse = new TransactionResponse();
			// A null instance means no check is requested, and ErrorCode is left at its default.
			if (SusannaPalManager.Instance != null)
			{
				SusannaPalManager.Instance.ForceCheckNow(true, null, ResourceStrings.ResourceStrings.Request_Force_Write_Triggered);
				transactionResponse.Decision = TransactionDecision.Approval.ToShortString();
				transactionResponse.ErrorCode = ErrorCode.Approved;
				transactionResponse.Message = ResourceStrings.ResourceStrings.Request_Force_Write_Triggered;
			}
			else
			{
				transactionResponse.Decision = TransactionDecision.Failure.ToShortString();
				transactionResponse.Message = ResourceStrings.ResourceStrings.PAL_Is_Not_Enabled_Force_Write_Failed;
			}

			return transactionResponse;
		}
	}
}
