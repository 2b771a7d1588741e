using System.Collections;

namespace MsrLib.Garlerix
{
    /// <summary>
    /// The caller's side of a package download (IOCTL_GARLERIX_WRITE_PACKAGE): for each file the
    /// terminal asks for, starting with PACKINGLIST, the file-write request (filename, contents,
    /// events...).
    /// </summary>
    public interface IGarlerixPackingListWriter
    {
        IDictionary CreateFileWriteRequest(string filename);
    }
}
