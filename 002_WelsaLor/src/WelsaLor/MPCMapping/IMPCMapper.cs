using MsrLib.Logging;
using WelsaLor.Utilities;

namespace WelsaLor.MPCMapping
{
    /// <summary>
    /// Maps a site code to its store and terminal IDs through asset management, and keeps or drops
    /// the cached mapping by the host's answer.
    /// </summary>
    public interface IMPCMapper
    {
        IMarshaStateInfo GetMPCMapping(IMsrLogger logger, LogEntry logEntry, string siteCode, string deviceId = null, string workstationId = null);

        void HandleResponse(string errorCode, IMarshaStateInfo evtanorInfo);
    }
}
