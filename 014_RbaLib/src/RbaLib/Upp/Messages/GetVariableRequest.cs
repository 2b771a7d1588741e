using System.Text;

using MsrLib;

using RbaLib.Upp.Enums;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Encodes a request message that is used to request a resource variable from the UPP device.
	/// </summary>
	internal static class GetVariableRequest
	{
		/// <summary>
		/// 29. message prefix followed by 2 zero's (reserved).
		/// </summary>
		private const string BaseMessage = "29.00";

		/// <summary>
		/// Serialize a get variables request using a well-known variable identifier.
		/// </summary>
		public static byte[] Serialize(Encoding messageEncoding, UppVariableId id)
		{
			// "29.00" plus a six-digit id gives exactly 11 characters; for example, id 42 is sent
			// as "29.00000042".
			ByteArrayBuilder builder = new ByteArrayBuilder(messageEncoding, 11);
			builder.Append(BaseMessage).Append(((int) id).ToString("D6"));
			return builder.ToByteArray();
		}

		/// <summary>Serializes a get variable request using a user-defined variable identifier.</summary>
		/// <param name="messageEncoding"></param>
		/// <param name="id">The UPP device resource variable identifier.</param>
		public static byte[] Serialize(Encoding messageEncoding, int id)
		{
			ByteArrayBuilder builder = new ByteArrayBuilder(messageEncoding, 11);
			// An id above 999999, or a negative id, produces more than six characters, so the id
			// field would no longer have a fixed width.
			builder.Append(BaseMessage).Append(id.ToString("D6"));
			return builder.ToByteArray();
		}
	}
}
