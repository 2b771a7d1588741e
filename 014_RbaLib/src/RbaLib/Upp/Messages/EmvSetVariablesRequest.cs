using System;
using System.Text;
using MsrLib;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Serializes the I33.08. message, which is used to load the EMV library from a file
	/// located on either the host or the terminal disk.
	/// </summary>
	internal static class EmvSetVariablesRequest
	{
		/// <summary>
		/// Contact or Contactless EMV file.
		/// </summary>
		public enum TargetInterfaceType
		{
			/// <summary>
			/// The letters are the wire codes. Contact files use 'E' and contactless files use 'C'.
			/// </summary>
			Contact = 'E',
			Contactless = 'C'
		}

		/// <summary>
		/// Type of disk that the file is stored on.
		/// </summary>
		public enum TargetDiskType
		{
			/// <summary>
			/// Terminal disk.
			/// </summary>
			SystemDir = 'F',

			/// <summary>
			/// Host disk (ABSLOAD).
			/// </summary>
			HostDir = 'H'
		}

		/// <summary>
		/// Serializes the request data.
		/// </summary>
		/// <param name="messageEncoding">Encoding for serializing the message.</param>
		/// <param name="emvFileType">Contact or Contactless EMV file.</param>
		/// <param name="disk">Disk that the file is stored on.</param>
		/// <param name="filename">File name containing the EMV application information</param>
		public static byte[] Serialize( Encoding messageEncoding, TargetInterfaceType emvFileType, TargetDiskType disk, string filename )
		{
			// An empty name is rejected too, although the exception type reports it as null.
			if ( string.IsNullOrEmpty( filename ) )
			{
				throw new ArgumentNullException( nameof( filename ) );
			}

			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			builder.Append( "33.08." ).Append( EmvHeader.GetStandardHeader( messageEncoding ) ).Append( (char)emvFileType ).Append( '\u001C' )
				   .Append( ( byte )disk ).Append( ':' ).Append( filename ).Append( '\u001C' );

			return builder.ToByteArray();
		}
	}
}
