/*
 * Recognises and parses "33.04." authorization error messages from the device through the
 * inherited Filter and Parse helpers, with a constructor lambda.
 */
using System.Text;
using MsrLib.Logging;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates the response to an xEMV authorization error notification.
	/// </summary>
	internal class EmvAuthorizationErrorResponse : EmvTagMessage
	{
		/// <summary>
		/// EmvAuthorizationResponse.Serialize writes this same "33.04." prefix on outgoing
		/// messages.
		/// </summary>
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.04." );

		public EmvAuthorizationErrorResponse( EmvHeader header, RbaLib.Upp.Emv.EmvTagData emvTags )
			: base( UppMessageId.EmvAuthorizationResponse, header, emvTags )
		{
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		/// <summary>
		/// The lambda lets the shared parser build this concrete type from the header and tags it
		/// extracts.
		/// </summary>
		public static EmvAuthorizationErrorResponse Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			return Parse( messageEncoding, data, Prefix, logger,
				( header, emvTags ) => new EmvAuthorizationErrorResponse( header, emvTags )
			);
		}
	}
}
