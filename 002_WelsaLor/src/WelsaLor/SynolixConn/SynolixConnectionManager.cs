using Synolix;
using Synolix.Codec;
using WelsaLor.Exceptions;
using WelsaLor.Logging;
using WelsaLor.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using WelsaLor.Diagnostics;

namespace WelsaLor.SynolixConn
{
    /// <summary>
    /// This class represents a collection of <see cref="SynolixConnection"/> instances for
    /// a HydraPro server. At a high level you can think of this class as a one stop shop for the
    /// following: 
    /// 
    /// 
    /// 1) Keeping track of existing client connections based on a 'client id'.
    /// 
    /// 2) Additions, modifications, and removals (when disconnect occurs) of <see cref="SynolixConnection"/>
    /// instances.
    /// 
    /// 
    /// 
    /// </summary>
    /// <remarks>
    /// It is imperative that the instance of this class that is present in the host of the WCF service
    /// is the <b>SAME</b> instance that is utilized to store <see cref="SynolixConnection"/> instances 
    /// for the protocols that push messages into Hydra.
    /// </remarks>
    public class SynolixConnectionManager
    {
        /// <summary>
        /// Logging
        /// </summary>
        private Utilities.Logger logger;

        /// <summary>
        /// Keys compare case-insensitively. Every access locks the dictionary object itself.
        /// </summary>
        private Dictionary<string, SynolixConnection> synolixDict;

        private static readonly string STANDALONE_WSID = Environment.MachineName;

        /// <summary>
        /// These settings are read once, when the type is initialized. Changing the configuration
        /// later has no effect until restart.
        /// </summary>
        private static string operationMode = ConfigurationManagerEx.GetStringSetting("operationMode", OPERATION_MODE_STANDALONE);
        const string OPERATION_MODE_STANDALONE = "standalone";
        const string OPERATION_MODE_SERVER_AND_WORKSTATION = "serverAndWorkstation";

        private static string authenticationToken = ConfigurationManagerEx.GetStringSetting("synolixConnection.basicAuthToken", null);
        const bool USE_IP_AS_WORKSTATION_ID_FALSE = false;
        private static bool useIpAsWorkstationId = ConfigurationManagerEx.GetBooleanSetting("useIpAsWorkstationId", USE_IP_AS_WORKSTATION_ID_FALSE);

        static int _connectionSetupTimeout = 30000;

        /// <summary>
        /// With useIpAsWorkstationId the id is returned unchanged, even null. In standalone mode
        /// the machine name is always used. Otherwise a null id falls back to the machine name.
        /// </summary>
        private static string ResolveWsid(string wsid)
        {
            // Special case:  If the IP is used as workstation id, return the given id unchanged.
            if (useIpAsWorkstationId)
                return wsid;

            if (operationMode == OPERATION_MODE_STANDALONE)
                return STANDALONE_WSID;

            return wsid ?? STANDALONE_WSID;
        }

        const string POIPROXY_WSID_KEY = "workstationId";
        const string POIPROXY_LANE_KEY = "laneId";
        const string POIPROXY_AUTHTOKEN_KEY = "basicAuthToken";
        const string POIPROXY_RECEIPTCULTURE_KEY = "receiptCulture";
        const string POIPROXY_RECEIPTFORMAT_KEY = "receiptFormat";

        /// <summary>
        /// Example: "WS1" with lane 3 gives "WS1.3", while lane 0 or below gives "WS1". With a null
        /// id left unchanged and lane 3 the key is ".3".
        /// </summary>
        private static string GetConnectionKey(string workstationId, int laneId)
        {
            workstationId = ResolveWsid(workstationId);
            if (laneId > 0) { workstationId = workstationId + "." + laneId.ToString(); }
            return workstationId;
        }
        /// <summary>
        /// Constructor.  HydraPro should be initialiing this in the static constructor for the WCF
        /// service.
        /// </summary>
        public SynolixConnectionManager(Utilities.Logger logger)
        {
            synolixDict = new Dictionary<string, SynolixConnection>(StringComparer.OrdinalIgnoreCase);
            this.logger = logger;
        }

        /// <summary>
        /// Retrives an individual Synolix device connection.
        /// </summary>
        /// <param name="workstationId">
        /// The unique identifier of the workstation whose <see cref="SynolixConnection"/> instance is to be
        /// retrieved.
        /// </param>
        /// <param name="laneId">
        /// The lane assosicated with a pin pad device.
        /// </param>
        /// <returns>Returns a <see cref="SynolixConnection"/>.</returns>
        public SynolixConnection GetConnection(string workstationId, int laneId)
        {
            return GetConnection(workstationId, laneId, null);
        }

        /// <summary>
        /// Retrives an individual Synolix device connection.
        /// </summary>
        /// <param name="workstationId">
        /// The unique identifier of the workstation whose <see cref="SynolixConnection"/> instance is to be
        /// retrieved.
        /// </param>
        /// <param name="laneId">
        /// The lane assosicated with a pin pad device.
        /// </param>
        /// <param name="exceptionFormatter">
        /// Used to specify FaultException type/details thrown to the WCF caller if the MSR is not connected.
        /// </param>
        /// <returns>Returns a <see cref="SynolixConnection"/>.</returns>
        public SynolixConnection GetConnection(string workstationId, int laneId, Func<string, Exception> exceptionFormatter)
        {
            lock (synolixDict)
            {
                var connkey = GetConnectionKey(workstationId, laneId);
                // A null key arises only when a null id is kept as-is and the lane is 0 or below.
                // The formatter then receives null.
                if (connkey == null)
                {
                    if (exceptionFormatter != null)
                    {
                        throw exceptionFormatter(connkey);
                    }
                }

                if (connkey != null)
                {
                    SynolixConnection conn;
                    if (synolixDict.TryGetValue(connkey, out conn)) return conn;
                }

                // Without a formatter, a missing connection is reported as null instead of an
                // exception.
                if (exceptionFormatter == null) return null;

                throw exceptionFormatter(connkey);
            }
        }

        void RemoveConnection(SynolixConnection conn)
        {
            lock (synolixDict)
            {
                SynolixConnection current;
                // The reference check stops a late notification from a replaced connection from
                // removing its successor stored under the same key.
                if (!synolixDict.TryGetValue(conn.Name, out current) || !object.ReferenceEquals(current, conn))
                    logger.LogMessage(null, "Warning", $"Unexpected connection-lost notification for {conn} (not present in table)");
                else
                {
                    logger.LogMessage(null, "Debug", $"Removing {conn} from workstation map");
                    synolixDict.Remove(conn.Name);
                }
            }           
        }

        /// <summary>
        /// Processes a new incoming SocketConnection by adding it to the collection
        /// if it was authenticated, otherwise by disposing of the connection.
        /// </summary>
        /// <param name="socket">The SocketConnection to be processed</param>
        public void ProcessNewConnection(NetworkStreamEx socket)
        {
            ProcessNewConnection(socket.Stream, socket.RemoteEndPoint.ToString());
        }

        /// <summary>
        /// Processes a new incoming SocketConnection by adding it to the collection
        /// if it was authenticated, otherwise by disposing of the connection.
        /// </summary>
        /// <param name="socket">The SocketConnection to be processed</param>
        public void ProcessNewConnection(Stream socket, string endpointDesc)
        {
            bool adopted = false;
            try
            {
                PoiProxyClient client = new PoiProxyClient(logger, socket);
                client.Start();
                // Blocks the calling thread for up to 30 seconds while the initial message is
                // read.
                if (!client.WaitUntilReady(_connectionSetupTimeout))
                {
                    socket.Close();
                    throw new Exception("Timed out waiting for new request to be established");
                }

                if (!client.Success)
                {
                    throw new Exception("Failed to process the new connection request");
                }

                var conf = client.DeviceInfo;
                string workstationId = conf[POIPROXY_WSID_KEY];
                string laneIdStr = conf[POIPROXY_LANE_KEY];
                string authToken = conf[POIPROXY_AUTHTOKEN_KEY];
                // Empty values are normalized to null, so SynolixConnection sees only null or a
                // real value.
                string receiptCulture = string.IsNullOrEmpty(conf[POIPROXY_RECEIPTCULTURE_KEY]) ? null : conf[POIPROXY_RECEIPTCULTURE_KEY];
                string receiptFormat = string.IsNullOrEmpty(conf[POIPROXY_RECEIPTFORMAT_KEY]) ? null : conf[POIPROXY_RECEIPTFORMAT_KEY];

                // Convert.ToInt32 returns 0 for a missing lane, which gives a key without a lane
                // suffix. Non-numeric text throws and goes to the catch below, which closes the
                // socket.
                int laneNum = Convert.ToInt32(laneIdStr);
                var connkey = GetConnectionKey(workstationId, laneNum);

                // If the user configured a token in the device config file, match the connecting clients' token
                // Otherwise, assume no token was configured, and the client's connecting with a blank token (e.g. VM2380 Comm).
                if (authenticationToken != null && authToken != authenticationToken)
                {
                    throw new Exception("Authentication token mismatch");
                }

                var connType = "New connection to Workstation";

                // Holding the lock across the lookup, dispose and store keeps at most one
                // connection per key.
                lock (synolixDict)
                {
                    SynolixConnection sc;
                    if (synolixDict.TryGetValue(connkey, out sc))
                    {
                        // Make sure any legacy connections are closed
                        try
                        {
                            // Errors while disposing the old connection are ignored so that the
                            // replacement still goes ahead.
                            sc.Dispose();
                        }
                        catch
                        {
                        }
                        connType = "Replacing connection to Workstation";
                    }
                    sc = new SynolixConnection(socket, endpointDesc, logger, connkey, receiptCulture, receiptFormat, workstationId);
                    sc.ConnectionLost += RemoveConnection;
                    synolixDict[connkey] = sc;
                    // From here the socket belongs to the SynolixConnection, so the catch must not
                    // close it.
                    adopted = true;
                }

                logger?.LogMessage(null, "Info", string.Format("{0} '{1}' {2} (Total:{3})", connType, connkey, endpointDesc, synolixDict.Count));
                logger?.LogMessage(null, "Info", string.Format("Received client's receiptCulture: {0}", receiptCulture));
                logger?.LogMessage(null, "Info", string.Format("Received client's receiptFormat: {0}", receiptFormat));

            }
            catch (Exception ex)
            {
                // Failures are only logged and never rethrown to the caller.
                logger?.LogMessage(null, ex);
                if (!adopted)
                {
                    socket.Close();
                }
            }

        }

    }
}
