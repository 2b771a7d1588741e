using System;
using System.Collections.Generic;
using System.IO;
using ConfigFileUpdates;
using ConfigFileUpdates.CA;
using Microsoft.Extensions.Logging;
using PellaRen.RemoteUpdateCore.Commands.ConfigUpdate;

namespace PellaRen.RemoteUpdateCore.Logging
{
    /// <summary>
    /// The config-file updater of the service: every installed file is backed up before it is
    /// touched, each step is logged, and any failing step fails the update (nothing is swallowed),
    /// so the caller can restore the backups.
    /// </summary>
    public class RusConfigFileUpdater : ConfigUpdater<IFileInfo>, IRusConfigFileUpdater
    {
        private readonly ILogger _logger;
        private readonly List<BackupStatus> _createdBackups = new List<BackupStatus>();

        public RusConfigFileUpdater(ILogger logger, string sourceDirectory, string targetDirectory, IReadOnlyList<IFileInfo> files)
            : base(sourceDirectory, targetDirectory, files)
        {
            _logger = logger;
        }

        public IEnumerable<BackupStatus> CreatedBackups => _createdBackups;

        void IRusConfigFileUpdater.Execute()
        {
            Execute(message => _logger?.LogInformation(message));
        }

        protected override bool ShouldBackup(IFileInfo file, out byte[] content)
        {
            var targetPath = Path.Combine(TargetDirectory, file.FileName);
            if (!File.Exists(targetPath))
            {
                content = null;
                return false;
            }

            content = File.ReadAllBytes(targetPath);
            return true;
        }

        protected override string Backup(IFileInfo file, byte[] content)
        {
            var backupPath = base.Backup(file, content);
            _createdBackups.Add(new BackupStatus(Path.GetFullPath(Path.Combine(TargetDirectory, file.FileName)), Path.GetFullPath(backupPath)));
            _logger?.LogInformation($"Backed up {file.FileName} to {backupPath}");
            return backupPath;
        }

        protected override IReadOnlyConfigUpdateRules GetInitialRules(IFileInfo file)
        {
            var targetPath = Path.Combine(TargetDirectory, file.FileName);
            return new ConfigUpdateRules(targetPath, targetPath + ".transform");
        }

        protected override bool HandleBackupFailure(IFileInfo file, Exception e, out string path)
        {
            LogFailure("back up", file, e);
            path = null;
            return false;
        }

        protected override bool HandleCreateDefaultBeforeCalculationFailure(IFileInfo file, FileStatus status, Exception e, out string path)
        {
            LogFailure("create the default of", file, e);
            path = null;
            return false;
        }

        protected override bool HandleCreateDefaultAfterCalculationFailure(IFileInfo file, FileStatus status, IReadOnlyConfigUpdateRules calculated, Exception e, out string path)
        {
            LogFailure("copy the new version of", file, e);
            path = null;
            return false;
        }

        protected override bool HandleGetFileStatusFailure(IFileInfo file, Exception e, out FileStatus status)
        {
            LogFailure("read the status of", file, e);
            status = null;
            return false;
        }

        protected override bool HandleCalculationFailure(IFileInfo file, FileStatus status, Exception e, out IReadOnlyConfigUpdateRules calculated)
        {
            LogFailure("calculate the update rules of", file, e);
            calculated = null;
            return false;
        }

        protected override bool HandleApplyUpdateFailure(IFileInfo file, IReadOnlyConfigUpdateRules rules, Exception e, out bool applied)
        {
            LogFailure("apply the update rules to", file, e);
            applied = false;
            return false;
        }

        private void LogFailure(string step, IFileInfo file, Exception e)
        {
            _logger?.LogError($"Failed to {step} {file.FileName}: {e.Message}");
        }
    }
}
