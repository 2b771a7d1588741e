/*
 * Exposes the shared resource strings under a receipt-specific type name, adding no members.
 */
using WelsaLor.ResourceStrings;

namespace WelsaLor
{
	public class ReceiptText : ResourceStrings.ResourceStrings
	{
	}
}
