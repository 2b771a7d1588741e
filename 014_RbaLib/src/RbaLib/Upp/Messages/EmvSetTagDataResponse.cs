using System.Text;
using MsrLib.Logging;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates a response the set tags command.
	/// </summary>
	internal class EmvSetTagDataResponse : EmvMessage
	{
		/// <summary>
		/// Only the header is parsed, and its Status tells whether the tags were accepted.
		/// </summary>
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.09." );

		public EmvSetTagDataResponse( EmvHeader header )
			: base( UppMessageId.EmvSetTagData, header )
		{
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		public static EmvSetTagDataResponse Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			// The shared header parser throws on short data or on a different prefix.
			return new EmvSetTagDataResponse( EmvHeader.ParseHeader( messageEncoding, data, Prefix, logger ) );
		}
	}
}
