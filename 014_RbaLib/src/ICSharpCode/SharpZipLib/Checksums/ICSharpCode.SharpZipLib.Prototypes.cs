/*
 * Declares contracts only. IChecksum exposes a running Value with Reset and three Update
 * overloads: single value, whole buffer and buffer slice. The Core namespace adds delegates for
 * scan progress, completion and failure events, plus name-transform and name-filter interfaces.
 */
namespace ICSharpCode.SharpZipLib.Checksums
{
    internal interface IChecksum
    {
        long Value { get; }

        void Reset();

        void Update(int value);

        void Update(byte[] buffer);

        void Update(byte[] buffer, int offset, int count);
    }
}

namespace ICSharpCode.SharpZipLib.Core
{
    internal delegate void CompletedFileHandler(object sender, ScanEventArgs e);

    internal delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);

    internal delegate void FileFailureHandler(object sender, ScanFailureEventArgs e);

    internal interface INameTransform
    {
        string TransformFile(string name);
        string TransformDirectory(string name);
    }

    internal interface IScanFilter
    {
        bool IsMatch(string name);
    }

    internal delegate void ProcessDirectoryHandler(object sender, DirectoryEventArgs e);

    internal delegate void ProcessFileHandler(object sender, ScanEventArgs e);

    internal delegate void ProgressHandler(object sender, ProgressEventArgs e);
}
