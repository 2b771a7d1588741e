namespace SimpleMsrLib
{
	/// <summary>
	/// Cipher of encrypted swipe data: the low nibble of the reader's encryption flags (see
	/// IDTechSecureMag.EncryptionFlags).
	/// </summary>
	public enum EncryptionMode : byte
	{
		None = 0,
		TripleDES = 1,
		AES = 2,
	}
}
