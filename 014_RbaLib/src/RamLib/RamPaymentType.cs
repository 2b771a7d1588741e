namespace RamLib
{
	/// <summary>
	/// P2 of the Submit AIDs command: which AID list the data is for. The values are chosen.
	/// </summary>
	internal static class RamPaymentType
	{
		public const byte Contact = 0x00;
		public const byte Contactless = 0x01;
	}
}
