namespace RamLib
{
	/// <summary>
	/// Status words (SW1 SW2) the terminal returns, grouped by the step that reports them. The
	/// values are the codes of the driver's own response table (RamResponseBase); which code
	/// stands for which name is chosen from that table's texts and the handlers' comments.
	/// </summary>
	internal static class RamStatus
	{
		internal static class UIError
		{
			// "Command aborted by cardholder pressing the CANCEL key."
			public const ushort Cancelled = 0xFFFF;
			// "Timeout has expired" (the handlers log it as 8E0A).
			public const ushort Timeout = 0x8E0A;
			// "Command not valid at this point": chosen, the start is refused while a session runs.
			public const ushort CommandRejected = 0x8E09;
		}

		internal static class CardProcessing
		{
			// "Invalid card data": chosen for a bad card read.
			public const ushort Incomplete = 0x8E92;
			// "Card not present or not fully inserted" (the EMV continuation handler's card removed).
			public const ushort CardRemoved = 0x8E84;
		}

		internal static class EmvCommands
		{
			// "Application blocked" (logged as C10A).
			public const ushort CDA_Failed = 0xC10A;
			// "Card Blocked" (logged as C10B).
			public const ushort CardBlocked = 0xC10B;
			// "Non EMV card or card error": chosen for the chip problem that ends the start.
			public const ushort ChipFallback = 0xC102;
			// "Transaction cancelled after allowed number of insertion attempts exceeded": chosen.
			public const ushort StopRequested = 0xC10C;
		}
	}
}
