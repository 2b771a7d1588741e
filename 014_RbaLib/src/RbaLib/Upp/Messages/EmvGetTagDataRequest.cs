using System.Text;
using MsrLib;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Serializes I33.10.E request messages. This message is used to request data from the
	/// EMV kernel, possibly in response to certain events that require host interaction like the
	/// AID selection prompt.
	/// </summary>
	internal static class EmvGetTagDataRequest
	{
		/// <summary>
		/// Each value is the ASCII command letter written straight into the message as a character,
		/// so a renumbered value changes the wire format.
		/// </summary>
		public enum CommandType
		{
			TagDataOnly = 'T',
			ResumeAndSkipBuiltInScreen = 'J',
			ResumeAndRunBuiltInScreen = 'R',
			/// <summary>
			/// Clears the suspend list, then resumes and runs the screen that corresponds to the suspend list step that caused the suspension.
			/// </summary>
			ClearSuspendListAndResume = 'G',
			CancelTransaction = 'C',
			RequestAac = 'A',
			Fallback = 'F'
		}

		/// <summary>
		/// Serializes the request data.
		/// </summary>
		/// <param name="messageEncoding">Encoding for serializing the message.</param>
		public static byte[] Serialize( Encoding messageEncoding, CommandType command, params int[] emvTags )
		{
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			// The command letter is followed by an FS, then a colon-separated list of hex tags,
			// then a closing FS.
			builder.Append( "33.10." ).Append( EmvHeader.GetStandardHeader( messageEncoding ) ).Append( (char)command ).Append( '\u001C' );

			// With no tags requested, the message ends in two adjacent FS characters.
			for ( int i = 0; i < emvTags.Length; i++ )
			{
				if ( i > 0 )
				{
					builder.Append( ':' );
				}

				// Determine the number of bytes that the tag is for (1-4)
				uint tag = ( uint )emvTags[ i ];
				string tagFormatted;
				// The width follows the magnitude: 0x9F -> "9F", 0x9F02 -> "9F02", and anything
				// above 0xFFFF, such as 0x1234567 -> "01234567", is padded to eight digits.
				// Three-byte tags therefore come out as four bytes.
				if ( tag <= 0xFF )
				{
					tagFormatted = tag.ToString( "X2" );
				}
				else if ( tag <= 0xFFFF )
				{
					tagFormatted = tag.ToString( "X4" );
				}
				else
				{
					tagFormatted = tag.ToString( "X8" );
				}

				builder.Append( tagFormatted );
			}
			builder.Append( '\u001C' );

			return builder.ToByteArray();
		}
	}
}
