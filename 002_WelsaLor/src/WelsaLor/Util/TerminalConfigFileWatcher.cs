/*
 * Turns user logons into terminal registrations: on a session logon or unlock it finds the
 * logged-on user's profile folder through WTS and WMI, then reads a workstation id from an INI
 * file under the configured path. Each id found is raised through the RegistrationAdded event to
 * the callback passed to Initialize. A single instance is built by Initialize, and all static
 * entry points work through it. Logons seen before Initialize finishes are recorded in
 * InitialSessionId and replayed at startup. When watching is enabled, a FileSystemWatcher re-reads
 * the file whenever it is created or changed. LogonCaptureLock serializes logon handling, watcher
 * callbacks and the Initialized flag.
 */
using MsrLib.Logging;
using WelsaLor.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace WelsaLor.Util
{
    public class TerminalConfigFileWatcher
    {
        /// <summary>
        /// Chooses how the workstation id is cut down when a read count is configured; None and
        /// Left both lead to the StringUtil.Left branch.
        /// </summary>
        private enum ReadDirection
        {
            None,
            Right,
            Left
        }

        /// <summary>
        /// Guards Initialized, InitialSessionId, the event subscription and all registration-file
        /// processing, so session events and watcher callbacks never run at the same time.
        /// </summary>
        private static object LogonCaptureLock = new object();

        /// <summary>
        /// Set by Initialize; HandleSessionChangeEvent and Dispose reach instance state only
        /// through this field.
        /// </summary>
        private static TerminalConfigFileWatcher Singleton;

        /// <summary>
        /// A logon session id seen before initialization finished; zero means none is pending, and
        /// ProcessLogonEvents resets it to zero after using it.
        /// </summary>
        public static Int32 InitialSessionId;

        //Private member variables
        private SusannaDaemon _susanna;

        /// <summary>
        /// May contain the %USERPROFILE% token, which is replaced per logon with the profile folder
        /// resolved for that session.
        /// </summary>
        private readonly string _operaTermIniPath = string.Empty;

        private readonly string _operaTermIniFileName = string.Empty;

        private readonly string _operaIniFileSection = "OperaTerminal";

        private readonly string _operaIniFileEntry = "OPERA_TERMINAL";

        /// <summary>
        /// Default recursion limit used when operaTermIniSearchDepth is not configured.
        /// </summary>
        private readonly int _operaTermIniSearchDepth = 6;

        private FileSystemWatcher _regtermChangeWatcher;

        private const string USER_PROFILE = "%USERPROFILE%";

        /// <summary>
        /// Logger interface
        /// </summary>
        readonly IMsrLogger _logger;

        /// <summary>
        /// Written only under LogonCaptureLock in Initialize; until it is true, logons are only
        /// recorded and logoffs are ignored.
        /// </summary>
        private static bool Initialized = false;

        #region Configuration properties

        private const string CONFIG_OPERA_TERMINI_ENABLED = "useOperaTermIni";

        private const string CONFIG_OPERA_TERMINI_PATH = "operaTermIniPath";

        private const string CONFIG_OPERA_TERMINI_FILENAME = "operaTermIniFileName";

        private const string CONFIG_OPERA_TERMINI_FILE_SECTION = "operaIniFileSection";

        private const string CONFIG_OPERA_TERMINI_FILE_ENTRY = "operaIniFileEntry";

        private const string CONFIG_OPERA_TERMINI_WATCH_ENABLED = "operaTermIniWatchEnabled";

        private readonly bool _operaTermIniWatchEnabled;

        private const string CONFIG_OPERA_TERMINI_WATCH_SEARCHENABLED = "operaTermIniSearchEnabled";

        private const string CONFIG_OPERA_TERMINI_WATCH_SEARCHDEPTH = "operaTermIniSearchDepth";

        private readonly bool _operaTermIniSearchEnabled;

        private const string CONFIG_OPERA_TERMINI_READ_COUNT = "operaIniReadCount";

        private const string CONFIG_OPERA_TERMINI_READ_DIRECTION = "operaIniReadDirection";

        /// <summary>
        /// Null when operaIniReadCount is absent, which leaves the workstation id untrimmed.
        /// </summary>
        private readonly int? _operaIniReadCount;

        private readonly ReadDirection _operaIniReadDirection;

        #endregion

        #region UnmanagedCalls

        //Function to query information (such as user and domain name) about a session using the Session ID
        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, Int32 sessionId, WtsInfoClass wtsInfoClass, out IntPtr ppBuffer, out Int32 pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pointer);

        /// <summary>
        /// Information classes passed to WTSQuerySessionInformation; only the user-name and
        /// domain-name classes are queried here.
        /// </summary>
        private enum WtsInfoClass
        {
            WTSSessionId = 4,

            WTSUserName = 5,

            WTSDomainName = 7
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised with the workstation id read from a registration file; the constructor subscribes
        /// the caller's callback.
        /// </summary>
        private event EventHandler<string> RegistrationAdded;

        /// <summary>
        /// Constructor, reads the configuration and subscribes the registration callback.
        /// </summary>
        private TerminalConfigFileWatcher(ConfigHelper cfg, SusannaDaemon susanna, IMsrLogger logger, EventHandler<string> registrationCallback)
        {
            // Each lookup falls back to the field's initializer when the setting is absent; the
            // bool settings therefore default to false, since those fields have no initializer.
            _operaIniFileSection = cfg.GetStringSetting(CONFIG_OPERA_TERMINI_FILE_SECTION) ?? _operaIniFileSection;
            _operaIniFileEntry = cfg.GetStringSetting(CONFIG_OPERA_TERMINI_FILE_ENTRY) ?? _operaIniFileEntry;
            _operaTermIniPath = cfg.GetStringSetting(CONFIG_OPERA_TERMINI_PATH) ?? _operaTermIniPath;
            _operaTermIniFileName = cfg.GetStringSetting(CONFIG_OPERA_TERMINI_FILENAME) ?? _operaTermIniFileName;
            _operaTermIniWatchEnabled = cfg.GetBoolSetting(CONFIG_OPERA_TERMINI_WATCH_ENABLED, _operaTermIniWatchEnabled);
            _operaTermIniSearchEnabled = cfg.GetBoolSetting(CONFIG_OPERA_TERMINI_WATCH_SEARCHENABLED, _operaTermIniSearchEnabled);
            _operaTermIniSearchDepth = cfg.GetIntSetting(CONFIG_OPERA_TERMINI_WATCH_SEARCHDEPTH, _operaTermIniSearchDepth);
            // Uses the nullable overload so an absent count stays null rather than defaulting to
            // zero.
            _operaIniReadCount = cfg.GetIntSetting(CONFIG_OPERA_TERMINI_READ_COUNT);
            _operaIniReadDirection = cfg.GetEnumSetting(CONFIG_OPERA_TERMINI_READ_DIRECTION, ReadDirection.None);
            _susanna = susanna;
            _logger = logger;

            lock (LogonCaptureLock)
            {
                RegistrationAdded += registrationCallback;
            }            
        }

        public static bool Enabled(ConfigHelper cfg)
        {
            return cfg.GetBoolSetting(CONFIG_OPERA_TERMINI_ENABLED, false);
        }

        public static void Initialize(ConfigHelper cfg, SusannaDaemon susanna, IMsrLogger logger, EventHandler<string> registrationCallback)
        {
            // The instance is built first so a logon event arriving now still sees Initialized
            // false and records its session id for ProcessLogonEvents to pick up.
            Singleton = new TerminalConfigFileWatcher(cfg, susanna, logger, registrationCallback);
            // Processing pending logons and setting Initialized under the same lock means no logon
            // event can fall between the startup scan and the switch to live handling.
            lock (LogonCaptureLock)
            {
                Singleton.ProcessLogonEvents();
                Initialized = true;
            }
        }
        #endregion

        #region Event processing

        /// <summary>
        /// Called with the service's session-change notifications; its cases run only what the
        /// current initialization state allows.
        /// </summary>
        public static void HandleSessionChangeEvent(SessionChangeDescription changeDescription)
        {
            if (Singleton != null && Singleton._logger != null)
                Singleton._logger.LogMessage(MsrLogLevel.Info, "Session changed: {0}", changeDescription.Reason.ToString());

            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:

                    lock (LogonCaptureLock)
                    {
                        // if the logon event occurs before we've been fully initialized,
                        // then just record the session ID.  The initialization process
                        // will scan the existing sessions.
                        if (!Initialized)
                        {
                            // Only the most recent early logon is kept; a second one before
                            // initialization overwrites the first.
                            TerminalConfigFileWatcher.InitialSessionId = changeDescription.SessionId;
                        }
                        else
                        {
                            // after we're initialized, our logon events
                            // are scanned once at initialization and then
                            // immediately afterwards
                            Singleton.ProcessLogonEvent(changeDescription.SessionId);
                        }
                    }

                    break;

                // Lock and logoff both tell the daemon to drop its existing connections, but only
                // once an instance exists.
                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.SessionLock:
                    // ignore logoff events before initialization
                    if (Initialized)
                    {
                        // force cleanup of any existing socket connections
                        Singleton._susanna.CleanupExistingConnections();
                    }
                    break;
            }
        }

        /// <summary>
        /// WTS session ids are Int32 and resolve through the user and domain names, while WMI logon
        /// ids are Int64 and resolve through a WMI association; both feed the same generic routine.
        /// </summary>
        private void ProcessLogonEvent(Int32 sessionId)
        {
            ProcessLogonEvent<Int32>(GetUserProfilePathFromSessionId, sessionId);
        }

        private void ProcessLogonEvent(Int64 sessionId)
        {
            ProcessLogonEvent<Int64>(GetUserProfilePathFromLongSessionId, sessionId);
        }

        private void ProcessLogonEvent<T>(Func<T, string> getUserProfilePathFromTypeSessionId, T sessionId)
        {
            lock (LogonCaptureLock)
            {
                var userProfilePath = string.Empty;

                // The profile folder is looked up only when the configured path needs it; if the
                // lookup yields nothing, the logon is dropped so no watcher is set up on a path
                // that still holds the token.
                if (_operaTermIniPath.Contains(USER_PROFILE))
                {
                    // if we need to resolute a per user profile path, use the sessionId
                    // to discover the SID of the logged on user, so that we can tell WMI
                    // to use that SID to locate the appropriate Win32_UserProfile class
                    // instance for the user so that we can get their LocalPath.
                    userProfilePath = getUserProfilePathFromTypeSessionId(sessionId);

                    // don't go any further if we couldn't resolve the local path to the user profile directory
                    if (string.IsNullOrWhiteSpace(userProfilePath))
                        return;
                }

                InitializeRegTermWatcher(userProfilePath);
            }
        }

        /// <summary>
        /// The recorded early logon takes priority; only if there is none are the current logon
        /// sessions queried from WMI.
        /// </summary>
        private void ProcessLogonEvents()
        {
            // after we're initialized, we need to
            // determine if there are any logged
            // in sessions already

            if (InitialSessionId > 0)
            {
                ProcessLogonEvent(InitialSessionId);
                InitialSessionId = 0;
                return;
            }

            var sessionIds = GetLoggedOnSessionIds();

            foreach (var logonSessionId in sessionIds)
            {
                // The loop stops after the first id, so only the first logon session returned is
                // processed.
                ProcessLogonEvent(logonSessionId);
                break;
            }
        }

        private void InitializeRegTermWatcher(string userProfilePath)
        {
            var operaTermIniPath = _operaTermIniPath;

            if (_operaTermIniPath.Contains(USER_PROFILE))
            {
                // if we have a user profile path to use, use it
                _logger.LogMessage(MsrLogLevel.Debug, "InitializeRegTermWatcher: using profilePath {0}", userProfilePath);

                // For example, a path of %USERPROFILE%\Opera with a profile of C:\Users\abc
                // becomes C:\Users\abc\Opera.
                operaTermIniPath = _operaTermIniPath.Replace(USER_PROFILE, userProfilePath);
            }

            var operaTermIniDir = new DirectoryInfo(operaTermIniPath);

            // Without a file name there is nothing to read or watch, so the setup stops here and
            // logs an error asking for a restart.
            if (string.IsNullOrWhiteSpace(_operaTermIniFileName))
            {
                _logger.LogMessage(MsrLogLevel.Error, "TermReg file name not configured.  Update config and restart.");
                return;
            }

            // change watching has been disabled, so just check the file
            if (!_operaTermIniWatchEnabled)
            {
                _logger.LogMessage(MsrLogLevel.Info, "TermReg ini change watching is disabled, the file will be checked immediately.");

                var filePath = Path.Combine(operaTermIniDir.FullName, _operaTermIniFileName);

                if (File.Exists(filePath))
                {
                    ProcessRegistrationFile(filePath);
                }
                return;
            }

            // watch mode is enabled, so process the file immediately if it exists
            // and start watching for file create/changes via FileSystemWatcher

            // we need to make sure we dispose any existing watcher or we run the risk that
            // loosely attached events will accumulate with each logon event...
            if (_regtermChangeWatcher != null)
            {
                // Each logon builds a fresh watcher, so the previous one is unhooked and disposed
                // first; otherwise every logon would add another live watcher and handler.
                Dispose();
            }

            // otherwise, create a new watcher.
            _regtermChangeWatcher = new FileSystemWatcher(
                operaTermIniDir.FullName,
                _operaTermIniFileName);

            // With search enabled the watcher also reports matching files in subfolders at any
            // depth; the depth limit applies only to the startup scan.
            _regtermChangeWatcher.IncludeSubdirectories = _operaTermIniSearchEnabled;
            // hook up the Changed event
            _regtermChangeWatcher.Changed += _regtermChangeWatcher_Changed;
            // Created and Changed share one handler, so a newly written file and an edited one are
            // handled alike.
            _regtermChangeWatcher.Created += _regtermChangeWatcher_Changed;

            // begin watching for events after the watcher is initialized.
            _regtermChangeWatcher.EnableRaisingEvents = true;

            // kick off an immediate search of all folders if search is enabled

            if (_operaTermIniSearchEnabled)
            {
                // The scan starts at depth 0 and reads every match already present, because the
                // watcher only reports later changes.
                RegisterMatchingFilesInFolder(operaTermIniDir.FullName, _operaTermIniFileName, 0);
                return;
            }

            // otherwise, load the file immediately...
            var onlyFilePath = Path.Combine(operaTermIniDir.FullName, _operaTermIniFileName);

            if (File.Exists(onlyFilePath))
            {
                ProcessRegistrationFile(onlyFilePath);
            }
        }

        /// <summary>
        /// Stops events before detaching the handlers and disposing, so no callback runs on a
        /// watcher being torn down; repeated calls do nothing once the field is null.
        /// </summary>
        internal static void Dispose()
        {
            if (Singleton == null || Singleton._regtermChangeWatcher == null)
                return;

            Singleton._regtermChangeWatcher.EnableRaisingEvents = false;

            Singleton._regtermChangeWatcher.Changed -= Singleton._regtermChangeWatcher_Changed;
            Singleton._regtermChangeWatcher.Created -= Singleton._regtermChangeWatcher_Changed;

            Singleton._regtermChangeWatcher.Dispose();
            Singleton._regtermChangeWatcher = null;
        }

        /// <summary>
        /// Depth-first scan: files in the folder are processed before the depth check. With a limit
        /// of 6, folders at depths 0 through 7 are searched for files.
        /// </summary>
        private void RegisterMatchingFilesInFolder(string folder, string file, int currentDepth)
        {
            try
            {
                var foundFiles = Directory.GetFiles(folder, file, SearchOption.TopDirectoryOnly);

                foreach (var foundFile in foundFiles)
                {
                    ProcessRegistrationFile(foundFile);
                }

                if (currentDepth > _operaTermIniSearchDepth)
                    return;

                var subdirs = Directory.GetDirectories(folder);

                foreach (var subdir in subdirs)
                {
                    RegisterMatchingFilesInFolder(subdir, file, currentDepth + 1);
                }
            }
            catch (Exception ex)
            {
                // The catch sits inside each recursive call, so an unreadable folder skips only
                // its own subtree while sibling folders are still scanned.
                _logger.LogMessage(MsrLogLevel.Debug, "Error searching for existing {0} files in {1}: {2}", file, folder, ex.Message);
            }
        }

        /// <summary>
        /// Runs on a watcher thread; taking the lock keeps it from overlapping logon processing or
        /// another change event.
        /// </summary>
        private void _regtermChangeWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (LogonCaptureLock)
            {
                ProcessRegistrationFile(e.FullPath);
            }
        }

        private void ProcessRegistrationFile(string filePath)
        {
            _logger.LogMessage(MsrLogLevel.Info, "Processing new or changed file for a workstationId: {0}", filePath);

            var workstationId = GetOperaWorkstationIdFromFile(filePath);

            // Files with no usable id raise no event; GetOperaWorkstationIdFromFile has already
            // logged why.
            if (string.IsNullOrWhiteSpace(workstationId))
                return;

            RegistrationAdded?.Invoke(this, workstationId);
        }

        /// <summary>
        /// Read the OPERA_TERMINAL value from the specified file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string GetOperaWorkstationIdFromFile(string file)
        {
            // Reads the configured entry from the configured section of the given file.
            var config = new INIConfigProvider(_operaIniFileSection, file);

            var operaWorkstationId = Convert.ToString(config.GetSetting(_operaIniFileEntry));

            if (string.IsNullOrEmpty(operaWorkstationId))
            {
                _logger.LogMessage(MsrLogLevel.Error, file + " failed to read Opera Workstation Id - Susanna will connect using default settings.");
                return null;
            }

            // check for use in LM integration where this value may contain a pipe indicating it contains a property
            // bag for display passing:
            if (operaWorkstationId != null && operaWorkstationId.IndexOf('|') != 0 && operaWorkstationId.Contains("|"))
                operaWorkstationId = operaWorkstationId.Substring(0, operaWorkstationId.IndexOf('|'));

            // With a read count set, Right sends the id to StringUtil.Right and returns it; None
            // or Left send it to StringUtil.Left.
            if (_operaIniReadCount.HasValue)
            {
                if (_operaIniReadDirection != ReadDirection.None && _operaIniReadDirection == ReadDirection.Right)
                    return StringUtil.Right(operaWorkstationId, _operaIniReadCount.Value);

                operaWorkstationId = StringUtil.Left(operaWorkstationId, _operaIniReadCount.Value);
            }

            return operaWorkstationId;
        }

        #endregion

        #region Utility functions, WMI and WTS

        private string GetUserProfilePathFromLongSessionId(long sessionId)
        {
            var userSid = this.GetUserSidFromSessionId(sessionId);

            return GetUserProfilePathFromSID(userSid);
        }

        /// <summary>
        /// Resolves the profile in three steps: WTS user and domain names, then the
        /// Win32_UserAccount SID, then the Win32_UserProfile LocalPath. A failed step yields an
        /// empty string that flows into the next query.
        /// </summary>
        private string GetUserProfilePathFromSessionId(Int32 sessionId)
        {
            // we use sessionId to get both userName and domainName
            // for the user whose logging in / unlocking their screen...
            var userName = GetStringValueFromWTSSessionInformation(WtsInfoClass.WTSUserName, sessionId);
            var domainName = GetStringValueFromWTSSessionInformation(WtsInfoClass.WTSDomainName, sessionId);

            var userSid = GetUserSidFromAccountInfo(userName, domainName);
            return GetUserProfilePathFromSID(userSid);
        }

        private string GetUserSidFromSessionId(long sessionId)
        {
            // Follows the Win32_LoggedOnUser association from a Win32_LogonSession to the account
            // and takes its SID; the braces are doubled because string.Format treats single braces
            // as placeholders.
            var query = string.Format("Associators of {{Win32_LogonSession.LogonId='{0}'}} Where AssocClass=Win32_LoggedOnUser Role=Dependent",
                sessionId);

            return GetFirstResultFromWMIQuery(query, "SID");
        }

        private string GetUserProfilePathFromSID(string sid)
        {
            //Microsoft prefers this query syntax for WMI queries 
            var query = string.Format("SELECT LocalPath FROM Win32_UserProfile WHERE SID = '{0}'", EscapeWqlString(sid));

            return GetFirstResultFromWMIQuery(query, "LocalPath");
        }

        private string GetUserSidFromAccountInfo(string userName, string domainName)
        {
            var query = string.Format("SELECT * FROM Win32_UserAccount WHERE Name = '{0}' AND Domain = '{1}'", EscapeWqlString(userName), EscapeWqlString(domainName));

            return GetFirstResultFromWMIQuery(query, "SID");
        }

        /// <summary>
        /// Backslashes are doubled first, then single quotes get a backslash, so a'b becomes a\'b;
        /// doing it in the other order would double the backslash just added.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            if (value == null)
                return null;

            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private IEnumerable<long> GetLoggedOnSessionIds()
        {
            var results = new List<long>();

            //Microsoft prefers this query syntax for WMI queries 
            var query = string.Format("SELECT LogonId FROM Win32_LogonSession WHERE LogonType = 2");

            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    using (var queryCollection = searcher.Get())
                    {
                        foreach (var mo in queryCollection)
                        {
                            // Each ManagementObject is disposed as soon as its LogonId has been
                            // read.
                            using (mo)
                            {
                                var logonId = long.Parse(mo.GetPropertyValue("LogonId").ToString());
                                results.Add(logonId);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On a WMI failure the ids read so far are returned and no error reaches the
                // caller.
                _logger.LogMessage(MsrLogLevel.Debug, "Error accessing WMI: {0} ({1})", ex.Message, query);
            }

            return results;
        }

        /// <summary>
        /// Returns the property of the single result, null if that property is null, and an empty
        /// string when nothing matched or the query failed. More than one result is treated as a
        /// failure and logged.
        /// </summary>
        private string GetFirstResultFromWMIQuery(string query, string property, bool errorOnMultipleResults = false)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    using (var queryCollection = searcher.Get())
                    {
                        // we're getting the first result, but throwing an error if multiple results are returned
                        // this is to simplify cases where we query for a single value associted with a one to one map
                        // for example, logged on username, or userprofile path for UserName + SID.
                        if (queryCollection.Count > 1)
                            throw new Exception("Multiple results");

                        foreach (var mo in queryCollection)
                        {
                            using (mo)
                            {
                                var propValue = mo.GetPropertyValue(property);
                                return (propValue != null) ? propValue.ToString() : null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Debug, "Error accessing WMI: {0} ({1})", ex.Message, query);
            }

            return string.Empty;
        }

        private string GetStringValueFromWTSSessionInformation(WtsInfoClass infoClass, Int32 sessionId)
        {
            var returnVal = string.Empty;

            IntPtr buffer;
            Int32 bufferLength;

            var sessionInfoQuery = WTSQuerySessionInformation(
                IntPtr.Zero,
                sessionId,
                infoClass,
                out buffer,
                out bufferLength);

            // A length of 1 or less is treated as no value.
            if (sessionInfoQuery && bufferLength > 1)
            {
                // The buffer is read as an ANSI string and then released with WTSFreeMemory.
                returnVal = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
            }

            return returnVal;
        }

        #endregion

        /// <summary>
        /// Calls to this method are removed by the compiler unless DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void LogDebugMessage(string message, params string[] args)
        {
            _logger.LogMessage(MsrLogLevel.Debug, message, args);
        }
    }
}
