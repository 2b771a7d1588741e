/*
 * Exposes the shared resource strings under a response-message type name, adding no members.
 */
using WelsaLor.ResourceStrings;

namespace WelsaLor
{
	public class ResponseMessages : ResourceStrings.ResourceStrings
	{

	}
}
