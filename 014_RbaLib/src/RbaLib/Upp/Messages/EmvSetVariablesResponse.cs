using System.Text;
using MsrLib.Logging;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates a response the set variables command.
	/// </summary>
	internal class EmvSetVariablesResponse : EmvMessage
	{
		/// <summary>
		/// Shares prefix "33.08." with the set-variables request, and only the header status is
		/// read.
		/// </summary>
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.08." );

		public EmvSetVariablesResponse( EmvHeader header )
			: base( UppMessageId.EmvSetVariables, header )
		{
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		public static EmvSetVariablesResponse Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			// A status other than Success in the header signals that the file load failed.
			return new EmvSetVariablesResponse( EmvHeader.ParseHeader( messageEncoding, data, Prefix, logger ) );
		}
	}
}
