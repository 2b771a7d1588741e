using System.Collections.Generic;
using PellaRen.RemoteUpdateCore.Models;

namespace PellaRen.RemoteUpdateCore.Ama
{
    /// <summary>
    /// The asset-management server as the service uses it: pending commands, their status
    /// reports, and the service start and stop events.
    /// </summary>
    public interface IAmaEndpoint
    {
        int CheckForCommands();

        List<Command> GetCommands();

        void ReportStarted(string commandId);

        void ReportSuccess(string commandId);

        void ReportFailure(string commandId, string message);

        void ReportDownloadFailed(string commandId, string message);

        void ReportValidationFailed(string commandId, string message);

        void ReportCommandUnsupported(string commandId, string message);

        void ReportServiceStart();

        void ReportServiceStop();
    }
}
