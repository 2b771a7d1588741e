/*
 * Wraps the device's "33.10." reply to a get-tag-data request, whose tag values come back as EMV
 * tag data. Filter and Parse bind this prefix and a constructor lambda to the inherited
 * EmvTagMessage helpers.
 */
using System.Text;
using MsrLib.Logging;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates a response to get-tag requests.
	/// </summary>
	internal class EmvGetTagDataResponse : EmvTagMessage
	{
		/// <summary>
		/// EmvGetTagDataRequest.Serialize writes this same prefix, so request and reply share it.
		/// </summary>
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.10." );

		public EmvGetTagDataResponse( EmvHeader header, RbaLib.Upp.Emv.EmvTagData emvTags )
			: base( UppMessageId.EmvGetTagData, header, emvTags )
		{
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		public static EmvGetTagDataResponse Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			return Parse( messageEncoding, data, Prefix, logger,
				( header, emvTags ) => new EmvGetTagDataResponse( header, emvTags )
			);
		}
	}
}
