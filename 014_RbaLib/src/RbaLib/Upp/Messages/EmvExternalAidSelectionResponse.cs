using System.Text;
using MsrLib.Logging;

// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates an external AID Selection response. This message indicates whether
	/// the request that it responds to succeeded or not.
	/// </summary>
	internal class EmvExternalAidSelectionResponse : EmvMessage
	{
		/// <summary>
		/// Shares prefix "33.12." with the outgoing selection request. Only the header is read
		/// here, and any payload is ignored.
		/// </summary>
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.12." );

		public EmvExternalAidSelectionResponse( EmvHeader header )
			: base( UppMessageId.EmvExternalAidSelection, header )
		{
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		public static EmvExternalAidSelectionResponse Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			// Only the status in the header shows whether the selection was accepted.
			return new EmvExternalAidSelectionResponse( EmvHeader.ParseHeader( messageEncoding, data, Prefix, logger ) );
		}
	}
}
