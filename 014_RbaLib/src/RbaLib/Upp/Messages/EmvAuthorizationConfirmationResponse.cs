/*
 * Wraps the device's "33.05." authorization confirmation message. Filter tests raw bytes against
 * the fixed prefix. Parse hands the bytes, the prefix and a constructor lambda to the inherited
 * EmvTagMessage parser, which supplies the header and tag data.
 */
using System.Text;
using MsrLib.Logging;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates the response to an xEMV authorization confirmation notification.
	/// </summary>
	internal class EmvAuthorizationConfirmationResponse : EmvTagMessage
	{
		/// <summary>
		/// Encoded once with UppEncoding, whatever messageEncoding is later passed to Parse.
		/// </summary>
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.05." );

		public EmvAuthorizationConfirmationResponse( EmvHeader header, RbaLib.Upp.Emv.EmvTagData emvTags )
			: base( UppMessageId.EmvAuthorizationConfirmation, header, emvTags )
		{
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		public static EmvAuthorizationConfirmationResponse Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			return Parse( messageEncoding, data, Prefix, logger,
				( header, emvTags ) => new EmvAuthorizationConfirmationResponse( header, emvTags )
			);
		}
	}
}
