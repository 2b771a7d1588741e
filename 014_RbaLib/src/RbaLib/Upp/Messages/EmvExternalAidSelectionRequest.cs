using System.Collections.Generic;
using System.Text;
using MsrLib;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Builds "33.12." messages: the header, a "0" field, an FS, then the selected AID's chip data
	/// or nothing.
	/// </summary>
	internal static class EmvExternalAidSelectionRequest
	{
		/// <summary>
		/// Serializes an external AID selection request message where the host does not select the AID.
		/// </summary>
		public static byte[] Serialize( Encoding messageEncoding )
		{
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			// With no AID, two FS follow the "0" so the message still carries an empty AID field.
			builder.Append( "33.12." ).Append( EmvHeader.GetStandardHeader( messageEncoding ) ).Append( "0" )
				   .Append( '\u001C' )
				   .Append( '\u001C' );
			return builder.ToByteArray();
		}

		public static byte[] Serialize( Encoding messageEncoding, ChipDataElement selectedAid )
		{
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			builder.Append( "33.12." ).Append( EmvHeader.GetStandardHeader( messageEncoding ) ).Append( "0" )
				   .Append( '\u001C' )
				   .Append( RbaChipDataFormatter.FormatChipData( new List<ChipDataElement>() { selectedAid } ) );
			return builder.ToByteArray();
		}
	}
}
