/*
 * Resolves a site code, optionally narrowed by device and workstation, to store and terminal
 * identifiers. A process-wide in-memory cache sits in front of a remote asset management lookup.
 * GetMPCMapping returns a cached entry when one exists. Otherwise it calls the service and turns
 * the HTTP status into either a new EvtanorStateInfo or a thrown exception. It never adds to the
 * cache itself; HandleResponse must be called with the outcome to store a good mapping or evict
 * one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using PellaRen.AssetManagement.Client;
using Synolix.Util;

using WelsaLor.Utilities;
using MsrLib.Logging;
using WelsaLor.ResourceStrings;

namespace WelsaLor.MPCMapping
{
    /// <summary>
    /// Immutable lookup result. CacheKey is the key HandleResponse stores it under, and MarshaCode
    /// holds the site code that was looked up.
    /// </summary>
    public class EvtanorStateInfo : IMarshaStateInfo
    {
        /// <summary>
        /// EvtanorStateInfo
        /// </summary>
        public EvtanorStateInfo(string cacheKey, string evtanorCode, string deviceId, string workstationId, string storeId, string terminalId)
        {
            this.CacheKey = cacheKey;
            this.MarshaCode = evtanorCode;
            this.DeviceId = deviceId;
            this.WorkstationId = workstationId;
            this.StoreId = storeId;
            this.TerminalId = terminalId;
        }
        public string CacheKey { get; }
        public string DeviceId { get; }
        public string StoreId { get; }
        public string TerminalId { get; }
        public string WorkstationId { get; }
        public string MarshaCode { get; }
    }

    /// <summary>
    /// Carries an ErrorCode in the public errorCode field. The message is the code's CodeString, a
    /// space, and then either the given text or the code's ToString().
    /// </summary>
    public class MPCException : Exception
    {
        public ErrorCode errorCode;

        public MPCException(ErrorCode code)
            : this(code, code.ToString())
        {
            errorCode = code;
        }

        public MPCException(ErrorCode code, string message)
            : base(code.CodeString + " " + message)
        {
            errorCode = code;
        }
    }

    public class MPCMapper : IMPCMapper
    {
        /// <summary>
        /// Static, so every MPCMapper in the process shares this cache for the life of the process.
        /// Keys compare case-insensitively, so site codes that differ only in case share an entry.
        /// </summary>
        private static Dictionary<string, IMarshaStateInfo> mpcCache = new Dictionary<string, IMarshaStateInfo>(StringComparer.OrdinalIgnoreCase);

        private static readonly object lockCache = new object();

        /// <summary>
        /// Joins the three parts with '|' after turning nulls into empty strings; site ABC with no
        /// device and workstation W1 gives ABC||W1.
        /// </summary>
        private static string GetCacheKey(string evtanorCode, string deviceId, string workstationId)
        {
            return string.Format("{0}|{1}|{2}", evtanorCode ?? string.Empty, deviceId ?? string.Empty, workstationId ?? string.Empty);
        }

        public IMarshaStateInfo GetMPCMapping(IMsrLogger logger, LogEntry logEntry, string siteCode, string deviceId = null, string workstationId = null)
        {
            IMarshaStateInfo info = null;

            var cacheKey = GetCacheKey(siteCode ,deviceId, workstationId);
            // The lock covers only the cache read. The remote call below runs outside it, so two
            // callers that miss at the same time may both query the service.
            lock (lockCache) {
                if (mpcCache.ContainsKey(cacheKey))
                {
                    string msg = "[MPCMapper] Fetching from cache Mpc mapping for siteCode "
                        + PrintableString2.MaskFields("siteCode=" + siteCode)
                        + " DeviceId " + deviceId + ", WorkstationId " + workstationId;

                    Log(MsrLib.Logging.MsrLogLevel.Trace, logger, logEntry, deviceId, workstationId, msg);
                    info = mpcCache[cacheKey];
                }
            }

            if (info == null)
            {
                MpcMapping response = null;
                // Exceptions from building the client or from the call are logged at Error and
                // rethrown unchanged by throw;.
                try {
                    response = new DeviceServiceAssetManagementClient(logger, RemoteApplication.DataFreedomOffLine, logEntry, false)
                        .GetMpcMapping(siteCode, deviceId, workstationId);
                } catch (Exception ex) {
                    Log(MsrLib.Logging.MsrLogLevel.Error, logger, logEntry, deviceId, workstationId, string.Format("[MPCMapper] Unable to create DeviceServiceAssetManagementClient: {0}", ex));
                    throw;
                }

                // A 200 status gives a new result that is not yet cached. 401 throws
                // EvtanorRejected, 404 throws EvtanorNotFound, and 504, 408 or 503 throw
                // EvtanorTimeout, each after logging. Any other status raises a plain Exception
                // with the resource-string message.
                if (response?.StatusCode == HttpStatusCode.OK) {
                    info = new EvtanorStateInfo(cacheKey, siteCode, deviceId, workstationId, response.StoreId, response.TerminalId);
                }
                else if (response?.StatusCode == HttpStatusCode.Unauthorized) {
                    var msg = String.Format("[AMA] [SiteCode Lookup error][Sitecode rejected]: Status {0} for {1}", response.StatusCode, PrintableString2.MaskFields("siteCode=" + siteCode));
                    Log(MsrLib.Logging.MsrLogLevel.Error, logger, logEntry, deviceId, workstationId, msg);
                    throw new MPCException(ErrorCode.EvtanorRejected, ResourceStrings.ResourceStrings.Sitecode_Rejected);
                }
                else if (response?.StatusCode == HttpStatusCode.NotFound) {
                    var msg = String.Format("[AMA] [SiteCode Lookup error][Sitecode Not found]: Status {0} for {1}", response.StatusCode, PrintableString2.MaskFields("siteCode=" + siteCode));
                    Log(MsrLib.Logging.MsrLogLevel.Error, logger, logEntry, deviceId, workstationId, msg);
                    throw new MPCException(ErrorCode.EvtanorNotFound, ResourceStrings.ResourceStrings.Sitecode_Not_Found);
                }
                else if (response?.StatusCode ==HttpStatusCode.GatewayTimeout || response?.StatusCode == HttpStatusCode.RequestTimeout || response?.StatusCode == HttpStatusCode.ServiceUnavailable) {
                    var msg = String.Format("[AMA] [SiteCode Lookup error][Sitecode Timeout]: Status {0} for {1}", response.StatusCode, PrintableString2.MaskFields("siteCode=" + siteCode));
                    Log(MsrLib.Logging.MsrLogLevel.Error, logger, logEntry, deviceId, workstationId, msg);
                    throw new MPCException(ErrorCode.EvtanorTimeout, ResourceStrings.ResourceStrings.Sitecode_Timeout);
                }
                else
                    throw new Exception (String.Format(ResourceStrings.ResourceStrings.AMA_SiteCode_Lookup_Error, response.StatusCode, PrintableString2.MaskFields("siteCode=" + siteCode)));
            }
            return info;

        }

        /// <summary>
        /// Call after the outcome is known. The literal code "234" or the string form of
        /// ErrorCode.EvtanorNotFound evicts the entry. Any other code adds the entry only if it is
        /// absent and MarshaCode, StoreId and TerminalId are all non-blank, so concurrent misses
        /// cannot cause a duplicate-key Add.
        /// </summary>
        public void HandleResponse(string errorCode, IMarshaStateInfo evtanorInfo)
        {

            lock (lockCache)
            {
                if (errorCode == "234" || errorCode == (string)ErrorCode.EvtanorNotFound)
                {
                    if (mpcCache.ContainsKey(evtanorInfo.CacheKey))
                    {
                        mpcCache.Remove(evtanorInfo.CacheKey);
                    }
                }
                else
                {
                    if (!mpcCache.ContainsKey(evtanorInfo.CacheKey) 
                        && !string.IsNullOrWhiteSpace(evtanorInfo.MarshaCode) 
                        && !string.IsNullOrWhiteSpace(evtanorInfo.StoreId) 
                        && !string.IsNullOrWhiteSpace(evtanorInfo.TerminalId))
                    {
                        mpcCache.Add(evtanorInfo.CacheKey, evtanorInfo);
                    }
                }
            }
        }

        /// <summary>
        /// With a LogEntry, the message goes to it with a &lt;mpclookup&gt; prefix and the level is
        /// not passed. Without one, it goes to the logger at the given level, with null text
        /// replaced by an empty string.
        /// </summary>
        private static void Log(MsrLogLevel level, IMsrLogger logger, LogEntry logEntry, string deviceId, string workstationId, string message)
        {
            if (logEntry != null)
            {
                logEntry.LogMessage("<mpclookup>" + message);
            }
            else
            {
                logger.LogMessage(level, message ?? "");
            }
        }
    }
}
