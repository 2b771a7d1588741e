using System.Text;
using MsrLib;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	internal static class EmvStartTransactionRequest
	{
		/// <summary>
		/// Serializes the request data.
		/// </summary>
		/// <param name="messageEncoding">Encoding for serializing the message.</param>
		/// <param name="updateStepList">What application will appear in each step of the transaction. See Table 20 of the UPP EMV spec.</param>
		/// <param name="suspendStepList">Points at which the host/terminal can suspend the transaction to reassume later. See Table 19 of the UPP EMV spec.</param>
		/// <param name="resendTimer">Time required to solicit a response from the host.</param>
		/// <param name="emvTags">Additional EMV tags required for the processing of this transaction.</param>
		public static byte[] Serialize( Encoding messageEncoding, string updateStepList, string suspendStepList, int resendTimer, string emvTags )
		{
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			// Four FS-terminated fields follow the header: the update steps, suspend steps, resend
			// timer and tags. Empty values leave their field blank but keep the separator.
			builder.Append( "33.00." ).Append( EmvHeader.GetStandardHeader( messageEncoding ) )
					.Append( updateStepList ).Append( '\u001C' )
					.Append( suspendStepList ).Append( '\u001C' )
					.Append( resendTimer > 0 ? resendTimer.ToString() : "" ).Append( '\u001C' )
					.Append( emvTags ).Append( '\u001C' );

			return builder.ToByteArray();
		}
	
	}
}
