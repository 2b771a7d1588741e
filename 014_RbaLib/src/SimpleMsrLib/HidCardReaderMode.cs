namespace SimpleMsrLib
{
	/// <summary>
	/// How a card reader presents itself over USB. None: not a known reader; Unknown, as a filter:
	/// any known reader.
	/// </summary>
	public enum HidCardReaderMode
	{
		None = 0,
		Unknown,
		HID,
		Keyboard,
	}
}
