using System.Collections.Generic;
using System.Text;
using MsrLib;

// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Creates a request message that can be sent to the UPP device in order to set "tag" information
	/// that will be used by the kernel when processing EMV transactions. Other tag information
	/// can be fetched in response to the xEmvExternalAidSelection request/response sequence.
	/// </summary>
	internal static class EmvSetTagDataRequest
	{
		/// <summary>
		/// Same letters as the get-tag command types. Each value is written to the wire as its
		/// character.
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
		public static byte[] Serialize( Encoding messageEncoding, CommandType command )
		{
			// An empty list sends only the command, for example to resume or cancel without
			// setting tags.
			return Serialize( messageEncoding, command, new List<ChipDataElement>() );
		}

		/// <summary>
		/// Serializes the request data.
		/// </summary>
		/// <param name="messageEncoding">Encoding for serializing the message.</param>
		public static byte[] Serialize( Encoding messageEncoding, CommandType command, ICollection<ChipDataElement> emvTags )
		{
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			// Layout is "33.09.", the header, the command letter, an FS, then the formatted tags.
			// The tags are not followed by a closing FS.
			builder.Append( "33.09." ).Append( EmvHeader.GetStandardHeader( messageEncoding ) ).Append( (char)command ).Append( '\u001C' )
				   .Append( RbaChipDataFormatter.FormatChipData( emvTags ) );

			return builder.ToByteArray();
		}
	}
}
