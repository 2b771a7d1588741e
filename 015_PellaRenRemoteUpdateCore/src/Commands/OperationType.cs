namespace PellaRen.RemoteUpdateCore.Commands
{
    /// <summary>
    /// What is done with one downloaded file of a file set (FileRecord.Operation).
    /// </summary>
    public enum OperationType
    {
        Noop = 0,
        Unpack = 1,
        Execute = 2
    }
}
