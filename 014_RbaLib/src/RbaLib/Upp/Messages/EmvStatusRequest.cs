using System.Text;
using MsrLib;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Serializes I33.01. request messages. This request allows the caller to set-up default
	/// values such as timeouts, move/suspend steps, etc. to be involved with the EMV interface.
	/// This message may also be used to flush the suspend/suspended list to recover from error
	/// conditions.
	/// </summary>
	internal static class EmvStatusRequest
	{
		/// <summary>
		/// Serializes the request data.
		/// </summary>
		/// <param name="messageEncoding">Encoding for serializing the message.</param>
		public static byte[] Serialize( Encoding messageEncoding )
		{
			// Empty step lists and a zero timer produce three empty FS-terminated fields after the
			// header.
			return Serialize( messageEncoding, string.Empty, string.Empty, 0 );
		}

		/// <summary>
		/// Serializes the request data.
		/// </summary>
		/// <param name="messageEncoding">Encoding for serializing the message.</param>
		/// <param name="updateStepList">What application will appear in each step of the transaction. See Table 20 of the UPP EMV spec.</param>
		/// <param name="suspendStepList">Points at which the host/terminal can suspend the transaction to reassume later. See Table 19 of the UPP EMV spec.</param>
		/// <param name="resendTimer">Time required to solicit a response from the host.</param>
		public static byte[] Serialize( Encoding messageEncoding, string updateStepList, string suspendStepList, int resendTimer )
		{
			// Same layout as the start-transaction request but without the tags field, so it ends
			// after the timer's FS.
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			builder.Append( "33.01." ).Append( EmvHeader.GetStandardHeader( messageEncoding ) )
					.Append( updateStepList ).Append( '\u001C' )
					.Append( suspendStepList ).Append( '\u001C' )
					.Append( resendTimer > 0 ? resendTimer.ToString() : string.Empty ).Append( '\u001C' );

			return builder.ToByteArray();
		}
	}
}
