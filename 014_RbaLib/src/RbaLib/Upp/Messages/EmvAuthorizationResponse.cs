/*
 * Builds an outgoing "33.04." authorization response from the prefix, then the standard header,
 * then the tags as formatted by RbaChipDataFormatter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MsrLib;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	internal static class EmvAuthorizationResponse
	{
		public static byte[] Serialize( Encoding messageEncoding, ICollection<ChipDataElement> emvTags )
		{
			if ( emvTags == null )
			{
				throw new ArgumentNullException( nameof( emvTags ) );
			}

			// Convert to wire-formatted message state
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			// The standard header is status "00", packet number "0", packet type '0' and a field
			// separator, so every message starts "33.04.0000" followed by 0x1C.
			builder.Append( "33.04." ).Append( EmvHeader.GetStandardHeader( messageEncoding ) )
				   .Append( RbaChipDataFormatter.FormatChipData( emvTags ) );

			return builder.ToByteArray();
		}
	}
}
