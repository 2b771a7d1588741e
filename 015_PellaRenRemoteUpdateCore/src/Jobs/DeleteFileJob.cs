/*
 * A maintenance job that deletes one file and returns no follow-up jobs.
 */
using System.IO;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class DeleteFileJob : JobBase
    {
        internal readonly string _file;

        public override string FriendlyName => "Delete file (" + _file + ")";

        public DeleteFileJob(string file) { _file = file; }

        public override JobType JobType => JobType.Maintenance;

        public override IJob[] Run(CancellationToken tokenSource)
        {
            // File.Delete treats a missing file as no error, but throws when a directory in the
            // path is missing.
            File.Delete(_file);

            return null;
        }
    }
}
