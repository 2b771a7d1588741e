/*
 * Produces the fixed "07." request, encoded with the caller's encoding and carrying no other
 * fields.
 */
namespace RbaLib.Upp.Messages
{
    internal static class UnitDataRequest
    {
        private const string DefaultRequest = "07.";

        public static byte[] Serialize(System.Text.Encoding messageEncoding)
        {
            return messageEncoding.GetBytes(DefaultRequest);
        }
    }
}
