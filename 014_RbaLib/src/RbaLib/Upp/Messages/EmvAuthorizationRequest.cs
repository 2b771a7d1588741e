/*
 * Recognises and parses the device's "33.03." authorization request, which carries an EMV header
 * and tag data. Filter and Parse only bind this prefix and a constructor to the inherited
 * EmvTagMessage helpers.
 */
using System.Text;
using MsrLib.Logging;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates the xEMV Authorization Request message.
	/// </summary>
	internal class EmvAuthorizationRequest : EmvTagMessage
	{
		/// <summary>
		/// Six bytes long: EmvHeader.ParseHeader reads the two-character status at offset 6, right
		/// after a prefix of this size.
		/// </summary>
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.03." );

		public EmvAuthorizationRequest( EmvHeader header, RbaLib.Upp.Emv.EmvTagData emvTags )
			: base( UppMessageId.EmvAuthorizationRequest, header, emvTags )
		{
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		public static EmvAuthorizationRequest Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			return Parse( messageEncoding, data, Prefix, logger,
				( header, emvTags ) => new EmvAuthorizationRequest( header, emvTags )
			);
		}
	}
}
