using System;
using System.ComponentModel;
using System.Text;
using MsrLib;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	internal class EmvHeader
	{
		/// <summary>
		/// Five bytes are two status characters, the packet number digit, the packet type character
		/// and a trailing FS.
		/// </summary>
		public const int HeaderSize = 5;
		/// <summary>
		/// Eleven bytes are the six-byte "33.xx." prefix plus the five-byte header, which
		/// guarantees that bytes 6 to 9 can be read.
		/// </summary>
		public const int MinimumMessageSize = 11;

		public enum EmvPacketType
		{
			Unknown = 0,
			/// <summary>
			/// The values are the ASCII characters sent on the wire, so the enum value can be cast
			/// straight to and from the packet-type byte.
			/// </summary>
			FirstAndOnly = '0',
			FirstAndMoreToCome = '1',
			MoreToCome = '2',
			LastOne = '3'
		};

		/// <summary>
		/// EMV status codes.
		/// </summary>
		public enum EmvStatus
		{
			/// <summary>
			/// The Description text mirrors the two-character wire code. Serialize and ParseHeader
			/// hard-code the same mapping, so any change must be made in all three places.
			/// </summary>
			[Description( @"XX" )]
			Unknown = 0,
			/// <summary>
			/// Message was successfully processed.
			/// </summary>
			[Description( @"00" )]
			Success = 1,

			/// <summary>
			/// Message error other than those listed.
			/// </summary>
			[Description( @"01" )]
			Failure = 2,

			/// <summary>
			/// Invalid message header field.
			/// </summary>
			[Description( @"03" )]
			InvalidMessageHeader = 3,

			/// <summary>
			/// Update list request was invalid.
			/// </summary>
			[Description( @"04" )]
			UpdateListFail = 4,

			/// <summary>
			/// Invalid suspend request.
			/// </summary>
			[Description( @"05" )]
			SuspendListFail = 5,

			/// <summary>
			/// Invalid update to resend timer.
			/// </summary>
			[Description( @"06" )]
			UpdateTimerFail = 6,

			/// <summary>
			/// Invalid request to obtain tag data.
			/// </summary>
			[Description( @"07" )]
			TagListFail = 7,

			/// <summary>
			/// Invalid target for tags to set.
			/// </summary>
			[Description( @"08" )]
			InvalidTarget = 8,

			/// <summary>
			///  Invalid load source.
			/// </summary>
			[Description( @"09" )]
			InvalidLoadSrc = 9,

			/// <summary>
			/// Invalid filename.
			/// </summary>
			[Description( @"10" )]
			InvalidFilename = 10,

			/// <summary>
			/// File does not exist.
			/// </summary>
			[Description( @"11" )]
			FileNotFound = 11,

			/// <summary>
			/// Invalid command type.
			/// </summary>
			[Description( @"12" )]
			InvalidCommandType = 12
		}

		private readonly EmvStatus _status;

		/// <summary>
		/// Status code that is reported from UPP.
		/// </summary>
		public EmvStatus Status => _status;

		private readonly int _packetNumber;

		/// <summary>
		/// Packet number, PN, defined by the UPP (0..9);
		/// </summary>
		public int PacketNumber => _packetNumber;

		private readonly EmvPacketType _packetType;

		/// <summary>
		/// Packet type that is included in the message.
		/// </summary>
		public EmvPacketType PacketType => _packetType;

		/// <summary>
		/// Initializes the base class to passing state and a packet number of 0.
		/// </summary>
		public EmvHeader()
			: this( EmvStatus.Success, 0, EmvPacketType.FirstAndOnly )
		{
		}

		/// <summary>
		/// Initializes a header with the specified status/packet information.
		/// </summary>
		/// <param name="status">Overall status code being reported.</param>
		/// <param name="packetNumber">Packet number, PN, to be reported.</param>
		/// <param name="packetType">Packet type, MN, to be reported.</param>
		public EmvHeader( EmvStatus status, int packetNumber, EmvPacketType packetType )
		{
			// The constructor stores any values as given. Packet numbers outside 0 to 9 are not
			// checked here.
			_status = status;
			_packetNumber = packetNumber;
			_packetType = packetType;
		}

		/// <summary>
		/// Static function that returns a serialized EMV standard header.
		/// </summary>
		/// <param name="messageEncoding">Encoding to use for serializing.</param>
		/// <returns>Wire-format standard header.</returns>
		public static byte[] GetStandardHeader( Encoding messageEncoding )
		{
			// The standard header is "00", "0", "0", FS: success, packet 0, first and only packet.
			return new EmvHeader().Serialize( messageEncoding );
		}

		/// <summary>
		/// Serializes the header status in wire-format.
		/// </summary>
		/// <param name="messageEncoding">Encoding to use for serializing.</param>
		/// <returns>Wire-format representation of the EMV header status code.</returns>
		public byte[] Serialize( Encoding messageEncoding )
		{
			// HeaderSize is passed to the builder as a capacity for the five header bytes.
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding, HeaderSize );

			switch ( Status )
			{
				case EmvStatus.Success:
					builder.Append( @"00" );
					break;
				case EmvStatus.Failure:
					builder.Append( @"01" );
					break;
				case EmvStatus.InvalidMessageHeader:
					builder.Append( @"03" );
					break;
				case EmvStatus.UpdateListFail:
					builder.Append( @"04" );
					break;
				case EmvStatus.SuspendListFail:
					builder.Append( @"05" );
					break;
				case EmvStatus.UpdateTimerFail:
					builder.Append( @"06" );
					break;
				case EmvStatus.TagListFail:
					builder.Append( @"07" );
					break;
				case EmvStatus.InvalidTarget:
					builder.Append( @"08" );
					break;
				case EmvStatus.InvalidLoadSrc:
					builder.Append( @"09" );
					break;
				case EmvStatus.InvalidFilename:
					builder.Append( @"10" );
					break;
				case EmvStatus.FileNotFound:
					builder.Append( @"11" );
					break;
				case EmvStatus.InvalidCommandType:
					builder.Append( @"12" );
					break;
				// Unknown and any unlisted status are written as "XX" and are never omitted, so
				// the header keeps its width.
				default:
					builder.Append( @"XX" );
					break;
			}
			// "D1" only sets a minimum width. A packet number of 10 or more would add a digit and
			// shift the FS.
			builder.Append( PacketNumber.ToString( "D1" ) );
			// The enum value is the wire character. Unknown (0) would write a NUL byte.
			builder.Append( ( char )PacketType );
			builder.Append( '\u001C' );

			return builder.ToByteArray();
		}

		/// <summary>
		/// Parses header details from the raw message data, if present.
		/// </summary>
		/// <param name="messageEncoding">Encoding to use when decoding the incoming message.</param>
		/// <param name="data">Raw message data to be parsed.</param>
		/// <param name="prefix">Message prefix (type Id) that describes the message.</param>
		/// <param name="logger">Logger to use for outputting log messages.</param>
		public static EmvHeader ParseHeader( Encoding messageEncoding, byte[] data, byte[] prefix, IMsrLogger logger )
		{
			// Validate incoming parameters
			if ( data == null )
			{
				throw new ArgumentNullException( nameof( data ) );
			}
			// The length check comes before the reads at fixed offsets 6 to 9 so that they cannot
			// run past the array.
			if ( data.Length < MinimumMessageSize )
			{
				throw new ArgumentOutOfRangeException( string.Format( "EMV header must be at least {0} bytes", MinimumMessageSize ) );
			}
			if ( !data.StartsWith( prefix ) )
			{
				throw new ArgumentException( string.Format( "Message header is incorrect - require {0}", messageEncoding.GetString( prefix ) ), nameof( data ) );
			}

			// Parse the status of the message, which is a 2-character string
			const int offset = 6;
			// The status is the two characters right after the six-byte prefix. "02" and anything
			// unlisted fall to Unknown.
			string statusText = messageEncoding.GetString( data, offset, 2 );
			EmvStatus status;
			switch ( statusText )
			{
				case @"00":
					status = EmvStatus.Success;
					break;

				case @"01":
					status = EmvStatus.Failure;
					break;

				case @"03":
					status = EmvStatus.InvalidMessageHeader;
					break;

				case @"04":
					status = EmvStatus.UpdateListFail;
					break;

				case @"05":
					status = EmvStatus.SuspendListFail;
					break;

				case @"06":
					status = EmvStatus.UpdateTimerFail;
					break;

				case @"07":
					status = EmvStatus.TagListFail;
					break;

				case @"08":
					status = EmvStatus.InvalidTarget;
					break;

				case @"09":
					status = EmvStatus.InvalidLoadSrc;
					break;

				case @"10":
					status = EmvStatus.InvalidFilename;
					break;

				case @"11":
					status = EmvStatus.FileNotFound;
					break;

				case @"12":
					status = EmvStatus.InvalidCommandType;
					break;

				// An unrecognised status is logged and kept as Unknown instead of throwing, so the
				// caller still receives a message object.
				default:
					logger.LogMessage( MsrLogLevel.Warning, "Unknown EMV status: {0}", statusText );
					status = EmvStatus.Unknown;
					break;
			}

			// Byte 8 is the packet number character. An out-of-range value is only logged, never
			// rejected.
			char packetNumberByte = ( char )data[ 8 ];

			// The spec doesn't say what the range of values is that the UPP will supply, but I assume it must be 0-9
			if ( packetNumberByte < '0' || packetNumberByte > '9' )
			{
				logger.LogMessage( MsrLogLevel.Warning, "Warning: EMV packet number not within range of 0-9: {0}", packetNumberByte );
			}

			// The raw byte is cast to the enum and passed through Utils.GetEnumValue. Values that
			// are not defined are checked for as Unknown.
			EmvPacketType packetType = Utils.GetEnumValue<EmvPacketType>( ( EmvPacketType )data[ 9 ] );
			if ( packetType == EmvPacketType.Unknown )
			{
				logger.LogMessage( MsrLogLevel.Warning, "Warning: Unknown EMV packet type: {0}", ( char )data[ 9 ] );
			}

			// Return the message header even with the status being EmvStatus.Unknown.
			// Base classes could perform logic with whatever this ended up being.
			return new EmvHeader( status, packetNumberByte - '0', packetType );
		}
	}
}
