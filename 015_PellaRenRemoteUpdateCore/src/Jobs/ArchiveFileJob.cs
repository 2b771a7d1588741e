/*
 * A maintenance job that passes one file to Compression.Zip, then deletes that file and returns no
 * follow-up jobs.
 */
using PellaRen.Common;
using System.IO;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class ArchiveFileJob : JobBase
    {
        internal readonly string _file;

        public override string FriendlyName => "Archive file (" + _file + ")";

        public override JobType JobType => JobType.Maintenance;

        public ArchiveFileJob(string file) { _file = file; }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            var fileToDelete = new FileInfo(_file);
            Compression.Zip(fileToDelete);
            // Runs only after Zip returns, so an exception while zipping leaves the file in place.
            fileToDelete.Delete();

            return null;
        }
    }
}
