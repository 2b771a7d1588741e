namespace SimpleMsrLib
{
	/// <summary>
	/// Function IDs of the reader's settings, sent after 'S' (set) or 'R' (read) in a command
	/// frame. FirmwareVersion (0x22) is the ID the version read uses.
	/// </summary>
	public enum IDTechFields : byte
	{
		SendLrc = 0x19,
		LineTerminator = 0x21,
		FirmwareVersion = 0x22,
		MaskedPANPrefixLength = 0x49,
		EncryptMode = 0x4C,
		SerialNumber = 0x4E,
		HashSendOption = 0x5C,
		SecurityLevel = 0x7E,
		HexAlwaysUppercaseOption = 0x84,
		FormatControl = 0x85,
		MaskOptID = 0x86,
		EKey_LineLengthLimit = 0x8A,
		EKey_LineDelay = 0x8B,
		Preamble = 0xD2,
		Postamble = 0xD3,
	}
}
