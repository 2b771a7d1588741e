namespace RamLib
{
	/// <summary>
	/// First data byte of a successful EMV start reply: how the card was presented. The values are
	/// chosen (nothing in the tree fixes them), one per branch of HandleEmvInitialResponse.
	/// </summary>
	internal static class EmvInsertSwipeCommandStatus
	{
		public const byte ContactIccInserted = 0x01;
		public const byte TrackData = 0x02;
		public const byte ContactlessIccInserted = 0x03;
		public const byte ContactlessMsdInserted = 0x04;
		public const byte SelectApplications = 0x05;
	}
}
