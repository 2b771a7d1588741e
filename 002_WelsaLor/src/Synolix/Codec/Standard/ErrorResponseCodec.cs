/*
 * Maps an ErrorResponse message to and from four wire keys, with "ERROR" as the default function
 * code. The field table is static and is filled once by the static constructor before any instance
 * uses it.
 */
namespace Synolix.Codec.Standard
{
	public class ErrorResponseCodec: StandardMessageCodecBase
	{
		private static readonly StandardStructCodec<WelsaLor.ErrorResponse> _codec =
			new StandardStructCodec<WelsaLor.ErrorResponse>();

		static ErrorResponseCodec() {
			_codec.AddField("decision", "Decision");
			_codec.AddField("errorCode", "ErrorCode");
			_codec.AddField("message", "Message");
			// The key is "laneID", whereas POSResponseCodec registers "laneId" for its LaneId
			// field.
			_codec.AddField("laneID", "LaneId");
		}

        public ErrorResponseCodec()
			: base("ERROR")
		{
		}

        public ErrorResponseCodec(string functionCode)
			: base(functionCode )
		{
		}

		protected override object CreateMessage() {
			return new WelsaLor.ErrorResponse();
		}

		protected override StandardStructCodecBase GetStructCodec() {
			return _codec;
		}
	}
}
