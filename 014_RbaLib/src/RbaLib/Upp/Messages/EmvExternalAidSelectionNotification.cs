using System.Collections.ObjectModel;
using System.Text;
using MsrLib.Logging;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encapsulates an external AID selection notification message.
	/// </summary>
	internal class EmvExternalAidSelectionNotification : EmvMessage
	{
		private static readonly byte[] Prefix = RbaLib.Upp.Utilities.Utils.UppEncoding.GetBytes( "33.11." );
		/// <summary>
		/// Holds only the AID (tag 4F) elements found in the message, in the order FindAllByTagId
		/// returns them.
		/// </summary>
		private ReadOnlyCollection<MsrLib.ChipDataElement> _cardAids;

		public ReadOnlyCollection<MsrLib.ChipDataElement> CardAids => _cardAids;

		public EmvExternalAidSelectionNotification( EmvHeader header, ReadOnlyCollection<MsrLib.ChipDataElement> cardAids )
			: base( UppMessageId.EmvExternalAidSelectionNotification, header )
		{
			_cardAids = cardAids;
		}

		public static bool Filter( byte[] data )
		{
			return Filter( data, Prefix );
		}

		public static EmvExternalAidSelectionNotification Parse( Encoding messageEncoding, byte[] data, IMsrLogger logger )
		{
			// The header is parsed first so that a short message or one with the wrong prefix
			// throws before the tag parser runs.
			EmvHeader header = EmvHeader.ParseHeader( messageEncoding, data, Prefix, logger );

			// Parse the data element collection that is present in the message
			RbaChipDataParser parser = new RbaChipDataParser( logger );
			// The whole message, header included, is decoded and given to the tag parser, so that
			// parser must skip the non-tag header text itself.
			string fullMessage = messageEncoding.GetString( data );
			parser.ParseTagDataMessage( fullMessage );

			// In general the chip data responses are just a flat list of tags in any order,
			// so parse them all into a master collection for searching.
			MsrLib.ChipData cardData = new MsrLib.ChipData( parser.GetChipDataElements() );
			// A card can offer several applications, so every 4F element is kept. None found
			// yields whatever empty result FindAllByTagId returns.
			ReadOnlyCollection<MsrLib.ChipDataElement> cardAids = cardData.FindAllByTagId( 0x4F /* Application identifier (AID) */ );

			return new EmvExternalAidSelectionNotification( header, cardAids );
		}
	}
}
