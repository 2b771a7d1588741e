namespace MsrLib.Rba
{
    /// <summary>
    /// Progress of a file written to a terminal (the "events" entry of a file-write request). The
    /// receiver may set Cancel on the arguments.
    /// </summary>
    public interface IRbaFileWriteEvents
    {
        void FileWriteStatus(object sender, RbaFileWriteStatusEventArgs e);
    }
}
