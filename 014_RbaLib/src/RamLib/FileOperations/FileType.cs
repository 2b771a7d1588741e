namespace RamLib.FileOperations
{
	/// <summary>
	/// Where a file of an update package goes: a terminal configuration file on the CFS, or a host
	/// file on the DFS.
	/// </summary>
	internal enum FileType
	{
		Host,
		Config,
	}
}
