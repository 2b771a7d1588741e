using System.Collections.Generic;
using PellaRen.RemoteUpdateCore.Commands.ConfigUpdate;

namespace PellaRen.RemoteUpdateCore.Logging
{
    /// <summary>
    /// Applies a config update to the target folder and tells which files it backed up first, so
    /// a failed update can be rolled back.
    /// </summary>
    public interface IRusConfigFileUpdater
    {
        void Execute();

        IEnumerable<BackupStatus> CreatedBackups { get; }
    }
}
