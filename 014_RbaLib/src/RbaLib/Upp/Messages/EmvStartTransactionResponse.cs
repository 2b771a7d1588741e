using System.Text;
using MsrLib.Logging;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates a response to the start EMV transaction message.
	/// </summary>
	internal class EmvStartTransactionResponse : EmvMessage
	{
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.00." );

		/// <summary>
		/// Only the header is kept, and its Status shows whether the transaction started.
		/// </summary>
		public EmvStartTransactionResponse( EmvHeader header )
			: base( UppMessageId.EmvStartTransaction, header )
		{
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		public static EmvStartTransactionResponse Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			// Parsing throws on data shorter than 11 bytes or on a prefix other than "33.00.".
			return new EmvStartTransactionResponse( EmvHeader.ParseHeader( messageEncoding, data, Prefix, logger ) );
		}
	}
}
