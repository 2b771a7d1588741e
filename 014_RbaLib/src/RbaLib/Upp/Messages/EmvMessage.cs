using MsrLib;

// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Base class for "33.xx" messages, which all share the five-byte header. Status and packet
	/// details are exposed from that header.
	/// </summary>
	internal abstract class EmvMessage : UppMessage
	{
		private readonly EmvHeader _header;

		/// <summary>
		/// Status code that is reported from UPP.
		/// </summary>
		public EmvHeader.EmvStatus Status => _header.Status;

		/// <summary>
		/// Packet number, PN, defined by the UPP (0..9);
		/// </summary>
		public int PacketNumber => _header.PacketNumber;

		/// <summary>
		/// Packet type that is included in the message.
		/// </summary>
		public EmvHeader.EmvPacketType PacketType => _header.PacketType;

		protected EmvMessage( UppMessageId id, EmvHeader header )
			: base( id )
		{
			_header = header;
		}

		/// <summary>
		/// Finds the offset into the message data where the variable length payload includes.
		/// </summary>
		/// <param name="data">Data that represents this message.</param>
		/// <returns>-1 if no minimum header is found. Otherwise, the offset into the array where
		/// the data payload starts.</returns>
		protected static int FindDataOffset( byte[] data )
		{
			// The scan starts at 10, after the prefix and the status, packet number and packet
			// type bytes, and skips a run of one or more FS bytes.
			int offset = 10;
			bool found = false;
			for ( ; offset < data.Length; offset++ )
			{
				if ( data[ offset ] == 0x1C )
				{
					found = true;
				}
				else if ( found )
				{
					break;
				}
			}

			// Returns -1 when no FS appears or when the FS run reaches the end of the data,
			// meaning there is no payload.
			if ( !found || offset == data.Length )
			{
				return -1;
			}

			return offset;
		}
	}
}
