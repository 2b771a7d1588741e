using System.Text;

using MsrLib;

namespace RbaLib.Upp.Messages
{
	internal static class HealthStatusRequest
	{
		/// <summary>
		/// The values are the ASCII codes of '0', '1' and '2', sent as the request-type character.
		/// </summary>
		public enum RequestType
		{
			/// <summary>
			/// No command will be issued, simply send back the requested information.
			/// </summary>
			Retrieve = 48,
			Reset = 49,
			BatteryLife = 50
		}

		public static byte[] Serialize(Encoding messageEncoding, RequestType requestType)
		{
			// The message is "08." followed by a single request-type character, 4 characters in
			// all.
			ByteArrayBuilder builder = new ByteArrayBuilder(messageEncoding, 4);
			builder.Append("08.").Append((char) requestType);
			return builder.ToByteArray();
		}
	}
}
