/*
 * A maintenance job, such as those BlobCleanupJob schedules, that deletes one folder and
 * everything in it.
 */
using System.IO;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class DeleteFolderJob : JobBase
    {
        internal readonly string _folder;

        public override string FriendlyName => "Delete folder (" + _folder + ")";

        public DeleteFolderJob(string folder) { _folder = folder; }

        public override JobType JobType => JobType.Maintenance;

        public override IJob[] Run(CancellationToken tokenSource)
        {
            // A missing folder throws DirectoryNotFoundException out of Run.
            Directory.Delete(_folder, recursive: true);

            return null;
        }
    }
}
