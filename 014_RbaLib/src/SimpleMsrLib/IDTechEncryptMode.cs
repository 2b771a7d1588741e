namespace SimpleMsrLib
{
	/// <summary>
	/// The reader's encryption setting (IDTechFields.EncryptMode, read as a digit).
	/// </summary>
	public enum IDTechEncryptMode
	{
		None = 0,
		TDES = 1,
		AES = 2,
	}
}
