/*
 * Keeps the firmware and configuration of the device on one lane in step with a profile manifest,
 * and collects that device's configuration into a directory. Work starts from three places: a
 * periodic update timer, a daily one-shot config timer, and device-attach events that queue
 * validation on the thread pool. Each path runs the before-update hook, builds a device adapter,
 * loads and parses the manifest and package map, and runs the profile engine under a lane lock.
 * After every engine pass, a trigger file named after the device makes the manager read the device
 * configuration into a timestamped zip and delete the older files for that device. Subclasses
 * supply the lock, the config flags, the check interval and the UI control.
 */
using Atlas.PalEngine;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Atlas.MsrLibPal
{
    public abstract class MsrLibLanePalManager
    {
        /// <summary>
        /// A lane lock handle. Callers check IsOwner before touching the device and dispose the
        /// handle whether or not they own it.
        /// </summary>
        protected interface ILaneLock : IDisposable
        {
            bool IsOwner
            {
                get;
            }
        }
        /// <summary>
        /// Null-object lock whose IsOwner is false and whose Dispose does nothing, so one shared
        /// instance can stand for any failed acquisition.
        /// </summary>
        protected class FailedLock : ILaneLock
        {
            public static readonly ILaneLock Instance = new FailedLock();

            public bool IsOwner
            {
                get
                {
                    return false;
                }
            }

            void IDisposable.Dispose()
            {
            }
        }

        /// <summary>
        /// Picks what StartTimer does when today's config check time has already passed. Any other
        /// value is handled like CheckTomorrowIfMissedInterval.
        /// </summary>
        protected enum DeviceConfigCheckStartupBehavior
        {
            CheckImmediatelyIfMissedInterval = 1,
            CheckTomorrowIfMissedInterval = 2,
        }

        private const string ComponentName = "PAL Manager";

        /// <summary>
        /// Wraps the lane logger under a component name that carries the lane number, so messages
        /// from several lanes can be told apart.
        /// </summary>
        private readonly PalComponentLogger _logger;
        private readonly string _profileManifestLocation;
        private readonly IMsrDeviceEndpoint _lane;
        private readonly int _laneId;
        private readonly string _deviceDirectoryPath;
        /// <summary>
        /// Periodic timer for update checks. It is replaced each time StartTimer runs.
        /// </summary>
        private Timer _updateCheckTimer;
        /// <summary>
        /// One-shot timer for the daily config check. OnDeviceConfigCheck disposes it and arms a
        /// new one after every run.
        /// </summary>
        private Timer _configCheckTimer;
        /// <summary>
        /// True only while the profile executor runs. Device-attach events that arrive then are
        /// ignored, and a second Execute call on the lane throws.
        /// </summary>
        private bool _executing;

        public IMsrDeviceEndpoint Lane
        {
            get
            {
                return _lane;
            }
        }

        protected int LaneId
        {
            get
            {
                return _laneId;
            }
        }

        /// <summary>
        /// Takes the lane number and logger from the lane and hands them to the general
        /// constructor.
        /// </summary>
        public MsrLibLanePalManager(MsrDeviceLane lane, string profileManifestLocation, string deviceDirectoryPath)
            : this(lane, lane.LaneId, lane.GetLogger(), profileManifestLocation, deviceDirectoryPath)
        {
        }

        public MsrLibLanePalManager(IMsrDeviceEndpoint lane, int laneId, IMsrLogger laneLogger, string profileManifestLocation, string deviceDirectoryPath)
        {
            ThrowIfNull(lane, "lane");
            ThrowIfNull(laneLogger, "laneLogger");
            ThrowIfNullOrEmpty(profileManifestLocation, "profileManifestLocation");
            ThrowIfNullOrEmpty(deviceDirectoryPath, "deviceDirectoryPath");

            // Creates the device directory up front, so a path that cannot be created fails
            // construction with an ArgumentException.
            CreateDeviceDirectory(deviceDirectoryPath);

            _laneId = laneId;
            _lane = lane;
            _profileManifestLocation = profileManifestLocation;
            _deviceDirectoryPath = deviceDirectoryPath;

            IPalLogger palLogger = new MsrLibPalLogger(laneLogger);

            string compName = ComponentName;
            // Lane 0 keeps the bare component name. Lane 2, for example, logs as "PAL Manager #2".
            if (laneId != 0) compName += " #" + laneId;

            _logger = new PalComponentLogger(palLogger, compName);
            _logger.LogMessage(
                "Initializing (profile manifest location = '{0}')",
                profileManifestLocation);

            // The handlers are attached last, after every field the handlers read has been set.
            _lane.DeviceAttached += new EventHandler<DeviceChangeEventArgs>(_lane_DeviceAttached);
            _lane.DeviceRemoved += new EventHandler<DeviceChangeEventArgs>(_lane_DeviceRemoved);
        }

        /// <summary>
        /// Arms both timers. Any timers already running are disposed first, so calling this again
        /// restarts the schedule instead of doubling it.
        /// </summary>
        public void StartTimer()
        {
            if (_updateCheckTimer != null)
            {
                _updateCheckTimer.Dispose();
                _updateCheckTimer = null;
            }

            if (_configCheckTimer != null)
            {
                _configCheckTimer.Dispose();
                _configCheckTimer = null;
            }

            int checkMinutes = GetPalCheckInterval();
            // A zero or negative interval leaves updates to attach events and explicit calls only.
            if (checkMinutes <= 0)
            {
                _logger.LogMessage("*** WARNING *** Device update check not enabled");
            }
            else
            {
                _logger.LogMessage("Will check for updates every {0} minute(s)", checkMinutes);

                // Minutes become milliseconds, so 15 gives 900000. The same value is used as the
                // first delay and as the period, so the first check comes one interval after
                // start, not at once.
                int checkMilliseconds = checkMinutes * 60 * 1000;
                _updateCheckTimer = new Timer(
                    AutoUpdateCheck,
                    null,
                    checkMilliseconds,
                    checkMilliseconds);
            }

            //Restart device config timer with on system service restart
            var startupBehavior = GetDeviceConfigCheckStartupBehavior();

            // With fixTimeSpanInPast false, a check time already passed today gives a negative
            // wait, which triggers an immediate check below.
            bool fixTimeSpanInPast;
            switch (startupBehavior)
            {
                case DeviceConfigCheckStartupBehavior.CheckImmediatelyIfMissedInterval:
                    fixTimeSpanInPast = false;
                    break;
                case DeviceConfigCheckStartupBehavior.CheckTomorrowIfMissedInterval:
                default:
                    fixTimeSpanInPast = true;
                    break;
            }

            var waittime = TimeUntilNextGetDeviceConfig(DateTime.Now, fixTimeSpanInPast);
            if (waittime <= TimeSpan.Zero)
            {
                _logger.LogMessage("Checking config now");
                // This runs on the caller's thread, and OnDeviceConfigCheck arms the next one-shot
                // timer itself.
                OnDeviceConfigCheck(null);
            }
            else
            {
                _logger.LogMessage("Will check config in {0} minute(s)", waittime.TotalMinutes);

                // A period of -1 (Timeout.Infinite) makes the timer fire once. The next run is
                // scheduled by OnDeviceConfigCheck.
                _configCheckTimer = new Timer(
                OnDeviceConfigCheck,
                null,
                (int)waittime.TotalMilliseconds,
                -1);
            }
        }

        internal static void CreateDeviceDirectory(string deviceDirectoryPath)
        {
            try
            {
                // Environment variables in the path are expanded before the existence check, so a
                // path such as "%TEMP%\devices" resolves to the real folder.
                string expanded = Environment.ExpandEnvironmentVariables(deviceDirectoryPath);
                if (!Directory.Exists(expanded))
                    Directory.CreateDirectory(expanded);
            }
            catch (Exception)
            {
                throw new ArgumentException("Failed to create deviceDirectoryPath", deviceDirectoryPath);
            }
        }

        private void ThrowIfNull(object target, string targetName)
        {
            if (target == null)
                new ArgumentNullException(targetName);
        }

        private void ThrowIfNullOrEmpty(string target, string targetName)
        {
            // Whitespace-only text counts as empty. Null raises ArgumentNullException and any
            // other blank value raises ArgumentException.
            if (string.IsNullOrWhiteSpace(target)) throw target == null ? new ArgumentNullException(targetName) : new ArgumentException("Cannot be empty", targetName);
        }

        /// <summary>
        /// Used only in log messages that report who holds the lane when a lock attempt fails.
        /// </summary>
        protected virtual string GetCurrentLockOwnerName()
        {
            return "(unknown)";
        }

        /// <summary>
        /// The hook and the trigger-file check run first, even while the engine is executing. Only
        /// the validation pass is skipped during execution.
        /// </summary>
        private void _lane_DeviceAttached(object sender, DeviceChangeEventArgs e)
        {
            OnDeviceAttached(e.Device);
            GenerateTriggerIfNeeded();

            if (_executing)
            {
                _logger.LogMessage("Ignoring device attach notification during PAL engine execution (it was probably rebooted by a package)");
                return;
            }

            // A timeout of 0 means the attempt does not wait. If another user holds the lane, this
            // attach is logged and not validated.
            ILaneLock lockHandle = TryAcquireLaneLock("New device profile validation", 0);
            if (!lockHandle.IsOwner)
            {
                _logger.LogMessage(
                    "*** WARNING *** Got device attach notification, but was unable to acquire lock to validate the device. Current owner: {0}",
                    GetCurrentLockOwnerName());

                return;
            }

            // The owned lock moves to the worker item. ValidateNewDevice disposes it after the
            // pass, so this handler must not dispose it.
            ThreadPool.QueueUserWorkItem(
                ValidateNewDevice,
                new ValidateNewDeviceArgs(e, lockHandle));
        }

        /// <summary> Called when a device is physically attached, but not validated. Check GetCurrentDevice() to see if it is attached.</summary>
        protected virtual void OnDeviceAttached(IMsrDeviceInstance device)
        {
        }

        /// <summary>
        /// Called for every removal reported by the lane, before any other handling.
        /// </summary>
        protected virtual void OnDeviceRemoved(IMsrDeviceInstance device)
        {
        }

        private void _lane_DeviceRemoved(object sender, DeviceChangeEventArgs e)
        {
            OnDeviceRemoved(e.Device);
        }

        /// <summary>
        /// Override time to check for device changes on the daily cycle
        /// </summary>
        protected virtual TimeSpan GetDeviceConfigCheckInterval()
        {
            // Parsing "12am" gives midnight, so the default time of day is 00:00.
            return DateTime.Parse("12am", CultureInfo.InvariantCulture).TimeOfDay;
        }

        /// <summary>
        /// Override startup device config timer check beaviour inside the 24h window
        /// </summary>
        protected virtual DeviceConfigCheckStartupBehavior GetDeviceConfigCheckStartupBehavior()
        {
            return DeviceConfigCheckStartupBehavior.CheckTomorrowIfMissedInterval;
        }

        /// <summary>
        /// Thread-pool worker for an attach event. It passes the attach lock into Execute, so the
        /// lane stays locked across all retry passes.
        /// </summary>
        private void ValidateNewDevice(object _arg)
        {
            ILaneLock lockHandle = ((ValidateNewDeviceArgs)_arg).LockHandle;
            try
            {
                if (OnBeforePackageUpdate())
                {
                    try
                    {
                        bool verbose = IsVerboseLoggingEnabled();
                        Execute(lockHandle, true, verbose, "a new device was attached");
                    }
                    finally
                    {
                        OnAfterPackageUpdate();
                    }
                }
                else
                {
                    _logger.LogMessage("Skipping update check. OnBeforePackageUpdate returned false");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, because an exception escaping a thread-pool
                // item would end the process.
                _logger.LogMessage("ValidateNewDevice() error: {0}", ex);
            }
            finally
            {
                // The lock is released before DeviceAttached is raised, so handlers of that event
                // can take the lane themselves.
                lockHandle.Dispose();
            }

            // The event is copied to a local first, so a handler removed between the null check
            // and the call cannot cause a null call. It is raised whether validation succeeded or
            // failed.
            var devAttached = DeviceAttached;
            if (devAttached != null)
            {
                devAttached(_lane, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised with the lane as sender after each attach validation finishes.
        /// </summary>
        public event EventHandler DeviceAttached;

        /// <summary>
        /// Update timer callback. Passing null lets the config flags decide interruption and
        /// verbosity at the moment the check runs.
        /// </summary>
        private void AutoUpdateCheck(object unused)
        {
            TryCheckForUpdates(
                "AutoUpdateCheck",
                allowServiceInterruption: null,
                verbose: null,
                reason: "it's time to check for updates");
        }

        /// <summary>
        /// Writes the trigger before the update pass, so the device-config capture that runs after
        /// the pass reads a fresh configuration.
        /// </summary>
        private void OnDeviceConfigCheck(object unused)
        {
            GenerateTriggerFile();
            TryCheckForUpdates(
                "AutoConfigCheck",
                allowServiceInterruption: null,
                verbose: null,
                reason: "it's time to check for device config");

            if (_configCheckTimer != null)
            {
                _configCheckTimer.Dispose();
                _configCheckTimer = null;
            }
            // Passing true makes the next run fall on the following day. A run at 00:00:00.050
            // with the midnight default gives -50 ms, which becomes 23:59:59.950.
            TimeSpan waittime = TimeUntilNextGetDeviceConfig(DateTime.Now, true);
            _logger.LogMessage("Will check config in {0} minute(s)", waittime.TotalMinutes);

            _configCheckTimer = new Timer(
                OnDeviceConfigCheck,
                null,
                (int)waittime.TotalMilliseconds,
                -1);
        }

        /// <summary>
        /// Returns the time from now until today's check time, which may be negative. For example,
        /// with a check at 00:00 and now at 14:30, the result is -14:30. With fixTimeSpanInPast
        /// set, it becomes +9:30 until tomorrow's midnight.
        /// </summary>
        public virtual TimeSpan TimeUntilNextGetDeviceConfig(DateTime now, bool fixTimeSpanInPast)
        {
            TimeSpan timeToCheck = GetDeviceConfigCheckInterval();
            // The modulo keeps only the time of day, so an override returning 26 hours is treated
            // as 02:00.
            TimeSpan checkTimeOfDay = TimeSpan.FromTicks(timeToCheck.Ticks % TimeSpan.FromDays(1).Ticks);
            TimeSpan waittime = (now.Date + checkTimeOfDay) - now;
            // A wait of exactly zero also counts as passed, so a fixed result is always positive.
            if (fixTimeSpanInPast && waittime <= TimeSpan.Zero)
            {
                waittime += TimeSpan.FromDays(1);
            }
            return waittime;
        }

        /// <summary>
        /// Puts the reason into the method name used in error logs, so a forced check can be told
        /// apart from the timer checks.
        /// </summary>
        public bool ForceCheckNow(bool? allowServiceInterruption, bool? verbose, string reason)
        {
            return TryCheckForUpdates(
                "ForceCheckNow(" + reason + ")",
                allowServiceInterruption,
                verbose,
                reason);
        }

        /// <summary>
        /// Returns false only when an exception escapes. A check skipped by the before-update hook,
        /// or one that found nothing to do, still returns true.
        /// </summary>
        public bool TryCheckForUpdates(
            string methodNameForErrors,
            bool? allowServiceInterruption,
            bool? verbose,
            string reason)
        {
            try
            {
                if (OnBeforePackageUpdate())
                {
                    try
                    {
                        // Missing settings are read from configuration only after the
                        // before-update hook agrees, so skipped checks do not read config.
                        if (verbose == null)
                            verbose = IsVerboseLoggingEnabled();

                        if (allowServiceInterruption == null)
                            allowServiceInterruption = IsServiceInterruptionAllowed();

                        Execute(allowServiceInterruption.Value, verbose.Value, reason);
                    }
                    finally
                    {
                        // The after-update hook runs even when Execute throws, so the update
                        // counter that BeforePackageUpdate raised is lowered again.
                        OnAfterPackageUpdate();
                    }
                }
                else
                {
                    _logger.LogMessage("Skipping update check. OnBeforePackageUpdate returned false");
                }

                return true; // Successfully checked
            }
            catch (Exception ex)
            {
                _logger.LogMessage("{0} error: {1}", methodNameForErrors, ex);
                return false;
            }
        }

        /// <summary>
        /// Timer and forced checks have no lock of their own. Execute takes a short lane lock for
        /// each pass.
        /// </summary>
        private void Execute(bool allowServiceInterruption, bool verbose, string reason)
        {
            Execute(null, allowServiceInterruption, verbose, reason);
        }

        private string GetEffectiveProfileManifestLocation(IPalDeviceAdapter dev)
        {
            // A location without '{' is used as is, so the device properties are read only when
            // placeholders may be present.
            if (_profileManifestLocation.IndexOf('{') < 0)
            {
                return _profileManifestLocation;
            }

            IDictionary placeholders = GetProfileManifestPlaceholders(dev);
            return StringReplacer.Format(_profileManifestLocation, placeholders);
        }

        private IDictionary GetProfileManifestPlaceholders(IPalDeviceAdapter dev)
        {
            PalDeviceProperties deviceProps = dev.GetDeviceProperties();
            // Keys are case-insensitive, so "{Driver}" and "{driver}" find the same value. Keys
            // that subclasses add with different casing replace the built-in ones.
            Hashtable dict = new Hashtable(StringComparer.OrdinalIgnoreCase);
            dict["driver"] = deviceProps.DriverId;
            dict["devtype"] = deviceProps.FirmwareTypeCode;
            dict["segmentid"] = deviceProps.SegmentId;
            // A device without a segment id gets the text "0" here, while "segmentid" stays null.
            dict["segmentid_or_0"] = deviceProps.SegmentId ?? "0";

            AddProfileManifestPlaceholders(dict, dev, deviceProps);

            return dict;
        }

        protected virtual void AddProfileManifestPlaceholders(
            Hashtable dict,
            IPalDeviceAdapter dev,
            PalDeviceProperties props)
        {
        }

        protected virtual IPalDeviceAdapterFactory CreateDeviceAdapterFactory()
        {
            // The default factory may return null. Every caller checks for that and treats it as
            // no device.
            return MsrLibPalDeviceAdapterFactory.Create(_lane, GetUiControl(), _logger.Logger);
        }

        /// <summary>
        /// If the lock is enabled but not obtained within the timeout, BeforePackageUpdate is not
        /// called and the result stays true, so the update proceeds.
        /// </summary>
        private bool OnBeforePackageUpdate()
        {
            bool result = true;
            if (IsPackageUpdateLockEnabled)
            {
                // The process-wide update lock serializes the read-modify-write of the shared
                // counter and timestamp.
                using (var rlock = PalRegistry.PackageUpdateLock.AcquireLock(PackageUpdateLockWaitTimeout))
                {
                    if (rlock != null)
                    {
                        result = BeforePackageUpdate();
                    }
                }
            }

            return result;
        }

        private void OnAfterPackageUpdate()
        {
            if (IsPackageUpdateLockEnabled)
            {
                using (var rlock = PalRegistry.PackageUpdateLock.AcquireLock(PackageUpdateLockWaitTimeout))
                {
                    if (rlock != null)
                    {
                        AfterPackageUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Keeps a count of updates in progress plus the time of the last change. Each successful
        /// call raises the count by one, for example "2" becomes "3".
        /// </summary>
        protected virtual bool BeforePackageUpdate()
        {
            bool result = true;
            var now = DateTime.UtcNow;

            int count;
            // A timestamp is checked only when the count cannot be parsed. Then an update stamped
            // less than the threshold ago blocks this one. A timestamp in the future does not.
            if (!Int32.TryParse(PalRegistry.PackageUpdateStatus, out count))
            {
                count = 0;

                DateTime previousTs;
                if (DateTime.TryParse(PalRegistry.PackageUpdateTimestamp, null, DateTimeStyles.AdjustToUniversal, out previousTs) &&
                    now > previousTs &&
                    (now - previousTs) < PackageUpdateTimestampThreshold)
                {
                    // The previous package update hasn't timed out. Avoid running another package update for now.
                    result = false;
                }
            }

            if (result)
            {
                count++;
                PalRegistry.PackageUpdateStatus = count.ToString();
                // The "o" round-trip format keeps UTC and milliseconds, so the TryParse above
                // reads it back to the same instant.
                PalRegistry.PackageUpdateTimestamp = now.ToString("o", CultureInfo.InvariantCulture);
            }

            return result;
        }

        /// <summary>
        /// Lowers the count that BeforePackageUpdate raised. A missing, unparsable or zero count is
        /// left as it is, so the count never goes below zero.
        /// </summary>
        protected virtual void AfterPackageUpdate()
        {
            int count;
            if (Int32.TryParse(PalRegistry.PackageUpdateStatus, out count) && count > 0)
            {
                count--;
                PalRegistry.PackageUpdateStatus = count.ToString();
                PalRegistry.PackageUpdateTimestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Off by default, so neither update hook runs unless a subclass enables the lock.
        /// </summary>
        protected virtual bool IsPackageUpdateLockEnabled
        {
            get {
                return false;
            }
        }

        protected virtual int PackageUpdateLockWaitTimeout
        {
            // Wait for the package update lock, in milliseconds, which is ten seconds.
            get { return 10000; }
        }

        /// <summary>
        /// How long an update stamp keeps BeforePackageUpdate from starting another update when the
        /// count is unreadable: thirty minutes.
        /// </summary>
        protected virtual TimeSpan PackageUpdateTimestampThreshold
        {
            get { return new TimeSpan(0, 30, 0); }
        }

        /// <summary>
        /// Called just before the profile executor runs. OnDeviceFree always follows it, even when
        /// execution throws.
        /// </summary>
        protected virtual void OnDeviceBusy()
        {
        }

        protected virtual void OnDeviceFree()
        {
        }

        protected virtual void OnPackageWritten(PackageWrittenEventArgs eventArgs)
        {
        }

        /// <summary>
        /// The Execute pass that wrote the package then finds this trigger in its finally block, so
        /// the new configuration is captured in the same pass.
        /// </summary>
        protected void OnPackageWrittenTriggerCheck(PackageWrittenEventArgs eventArgs)
        {
            if (!IsServiceInterruptionAllowed())
                return;

            // Mark the device as changed for files to be expunged later for next
            // fingerprint check.

            // The next fingerprint check will expunge all these files and write
            // a new one.
            GenerateTriggerFile(eventArgs.DeviceId);
        }

        protected virtual void OnPackageNotWritten(PackageNotWrittenEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Last hook before the executor runs. The package events are already wired at this point.
        /// </summary>
        protected virtual void OnBeforeProfileExecute(IPalProfileExecutor exec)
        {
        }

        /// <summary>
        /// Must not return null, because callers read IsOwner at once. The code passes 0 or 100 as
        /// the timeout.
        /// </summary>
        protected abstract ILaneLock TryAcquireLaneLock(string name, int timeout);

        /// <summary>Load the verbose logging setting from Config.xml.</summary>
        protected abstract bool IsVerboseLoggingEnabled();

        /// <summary>Load the "LaneIdle" flag from Config.xml.</summary>
        protected abstract bool IsServiceInterruptionAllowed();

        /// <summary>
        /// Update check interval in minutes. Zero or less turns the periodic check off.
        /// </summary>
        protected abstract int GetPalCheckInterval();

        /// <summary>
        /// Writes a trigger for the attached device unless a config zip for it was written within
        /// the last 24 hours. Nothing happens while service interruption is not allowed.
        /// </summary>
        protected void GenerateTriggerIfNeeded()
        {
            if (!IsServiceInterruptionAllowed())
                return;

            IPalDeviceAdapterFactory factory = CreateDeviceAdapterFactory();
            if (factory != null)
            {
                const string dateFormat = "yyyy-MM-dd_HH-mm-ss-fff";

                // If the last write attempt was in the past 24-hours, don't bother
                // trying again, because we could end up in an infinite loop if the
                // files never write successfully (i.e. because processing the zip file
                // reboots the device).

                TimeSpan oneDay = TimeSpan.FromDays(1);
                // Matches names of the form "<id>.<timestamp>.zip" as written by
                // GenerateTimestampedFileName, after the same ':' to '-' change.
                string fileMask = GenerateFileSafeDeviceId(factory.DeviceId);
                fileMask += ".*.zip";

                DirectoryInfo di = new DirectoryInfo(_deviceDirectoryPath);
                bool triggerFound = false;
                if (di.Exists)
                {
                    foreach (FileInfo updateFile in di.GetFiles(fileMask))
                    {
                        string[] updateFileParts = updateFile.Name.Split('.');
                        DateTime dt;
                        // Only names that split into exactly three dot-separated parts count. The
                        // timestamp is compared with UtcNow because the names are written in UTC.
                        if (updateFileParts.Length == 3 &&
                            DateTime.TryParseExact(updateFileParts[1], dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) &&
                            ((DateTime.UtcNow - dt) < oneDay))
                        {
                            triggerFound = true;
                        }
                    }
                }

                if (!triggerFound)
                    GenerateTriggerFile(factory.DeviceId);
            }
        }

        protected void GenerateTriggerFile()
        {
            IPalDeviceAdapterFactory factory = CreateDeviceAdapterFactory();
            if (factory != null)
            {
                GenerateTriggerFile(factory.DeviceId);
            }
            else
            {
                _logger.LogMessage("Failed to write trigger file due to CreateDeviceAdapterFactory returning null");
            }
        }

        /// <summary>
        /// The trigger is an empty-looking marker file named exactly after the safe device id, with
        /// no extension. HandleDeviceConfigurationCheck looks only for it to exist.
        /// </summary>
        protected void GenerateTriggerFile(string deviceId)
        {
            string triggerFileName = Path.Combine(_deviceDirectoryPath, GenerateFileSafeDeviceId(deviceId));
            try
            {
                // The directory is created again in case it was removed after construction.
                // Failures are logged and not thrown.
                CreateDeviceDirectory(_deviceDirectoryPath);
                File.WriteAllText(triggerFileName, "trigger");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Failed to write trigger file for {0} at location {1}: {2}",
                    deviceId,
                    triggerFileName,
                    ex);
                return;
            }

            _logger.LogMessage("Trigger file for {0} generated at location {1}", deviceId, triggerFileName);
        }

        /// <summary>
        /// Reads the whole file into memory, then wraps it in a read-only stream decoded as UTF-8.
        /// The uri is passed by ref to PalEngineUtil, which may change it.
        /// </summary>
        protected virtual TextReader GetFileContents(ref Uri uri)
        {
            byte[] bytes = PalEngineUtil.GetFileContents(ref uri);
            return new StreamReader(new MemoryStream(bytes, writable: false), Encoding.UTF8);
        }

        protected virtual TextReader GetProfileContents(ref Uri profileManifestUri)
        {
            return GetFileContents(ref profileManifestUri);
        }

        /// <summary>
        /// Any read error becomes null, which LoadPackageMap reports as having no package map, so a
        /// missing map does not stop the check.
        /// </summary>
        protected virtual TextReader GetPackageMapContents(Uri packageMapUri)
        {
            try
            {
                return GetFileContents(ref packageMapUri);
            }
            catch
            {
                return null;
            }
        }

        protected virtual PalProfileParseContext GetProfileParseContext(
            Uri profileManifestUri,
            TextReader profileManifestContents,
            Dictionary<string, string> packageMap,
            IPalDeviceAdapter dev)
        {
#pragma warning disable 0612
            return new PalProfileParseContext
            {
                Location = profileManifestUri,
                Contents = profileManifestContents,
                Logger = _logger.Logger,
                PlaceholderValues = GetProfileManifestPlaceholders(dev),
                PackageLocationMap = packageMap,
            };
#pragma warning restore 612
        }

        private Dictionary<string, string> LoadPackageMap(Uri profileManifestUri, bool verbose)
        {
            Uri packageMapUri = new Uri(profileManifestUri, "packagemap.dat");

            TextReader packageMapReader = GetPackageMapContents(packageMapUri);
            if (packageMapReader == null)
            {
                if (verbose) _logger.LogMessage("No package map found");
                return null;
            }

            // The parser may return null, which callers pass on like a missing map.
            Dictionary<string, string> packageMap = PackageMapParser.ParsePackageMap(packageMapReader);
            if (verbose)
            {
                if (packageMap == null)
                {
                    _logger.LogMessage("Package map is empty");
                }
                else
                {
                    _logger.LogMessage("Package map contains {0} entries", packageMap.Count);
                }
            }

            return packageMap;
        }

        /// <summary>
        /// A new database object is created for every Execute pass.
        /// </summary>
        protected virtual IPalAgentDatabase CreatePalAgentDatabase()
        {
            return new RegistryPalAgentDb();
        }

        /// <summary>
        /// Runs up to three engine passes. Only PalDeviceChangedException leads to another pass.
        /// Success, a missing device or manifest, an up-to-date device and a lock failure all end
        /// the loop. Other exceptions propagate to the caller after the finally block runs.
        /// </summary>
        private void Execute(ILaneLock lockHandle, bool allowServiceInterruption, bool verbose, string reason)
        {
            if (_executing)
            {
                throw new Exception("Already running PAL on this lane");
            }

            // A caller's lock is held for every pass and released by the caller; a lock taken
            // here lasts one pass.
            ILaneLock callerLock = lockHandle;

            for (int tryNo = 0; tryNo < 3; tryNo++) // try executing at most 3 times
            {
                try
                {
                    if (verbose)
                        _logger.LogMessage("Checking for updates because {0} (allowServiceInterruption = {1})", reason, allowServiceInterruption);

                    var factory = CreateDeviceAdapterFactory();

                    // Adapter index 0 is the only device examined on the lane.
                    IPalDeviceAdapter dev = (factory == null) ? null : factory.CreateAdapter(0);
                    if (dev == null)
                    {
                        if (verbose)
                            _logger.LogMessage("No device is currently connected to lane {0}", _laneId);
                        break;
                    }

                    IPalAgentDatabase agentDb = CreatePalAgentDatabase();

                    Uri profileManifestUri = null;
                    PalProfileManifest manifest;

                    try
                    {
                        // The location must be an absolute URI. A relative path throws and is
                        // logged as a manifest error.
                        profileManifestUri = new Uri(GetEffectiveProfileManifestLocation(dev), UriKind.Absolute);
                        TextReader manifestReader = GetProfileContents(ref profileManifestUri);
                        Dictionary<string, string> packageMap = LoadPackageMap(profileManifestUri, verbose);

                        manifest = PalProfileManifestParser.ParseManifest(
                            GetProfileParseContext(profileManifestUri, manifestReader, packageMap, dev));
                        if (manifest == null)
                        {
                            // A manifest that parses to null ends the check without error.
                            break;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        _logger.LogMessage(
                            "Skipping update check (profile manifest {0} was not found)",
                            profileManifestUri.LocalPath);

                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error loading manifest: {0}", ex);

                        break;
                    }

                    PalExecutionContext palCtx = new PalExecutionContext();
                    palCtx.AgentDatabase = agentDb;
                    palCtx.DeviceFactory = factory;
                    palCtx.Logger = _logger.Logger;
                    // Package contents are read from the folder that holds the manifest.
                    palCtx.PackageContentReaderFactory =
                        new SimplePackageContentReaderFactory(Path.GetDirectoryName(profileManifestUri.LocalPath));
                    PalProfileEngine engine = new PalProfileEngine(palCtx);
                    using (var exec = engine.PrepareExecute(
                        manifest,
                        offSchedule: !allowServiceInterruption,
                        verbose: verbose))
                    {
                        if (exec == null)
                        {
                            // Up-to-date - do not attempt to connect.
                            //
                            // Note: If the device is disconnected and connected again,
                            //       this method must be called again to get an
                            //       executor that has an active action that can
                            //       initialize the profile.
                            break;
                        }

                        // Only a pass without a caller lock takes one, waiting at most 100 ms. The
                        // finally block disposes it whether or not it owns the lane.
                        if (lockHandle == null) lockHandle = TryAcquireLaneLock("File write", 100);
                        if (!lockHandle.IsOwner)
                        {
                            _logger.LogMessage(
                                "Could not lock device (lane in use by {0})",
                                GetCurrentLockOwnerName());

                            break;
                        }

                        bool success = false;
                        exec.PackageWritten += new Action<PackageWrittenEventArgs>(OnPackageWritten);
                        // Both handlers run for each written package. The second writes a trigger
                        // only when interruption is allowed.
                        exec.PackageWritten += new Action<PackageWrittenEventArgs>(OnPackageWrittenTriggerCheck);
                        exec.PackageNotWritten += new Action<PackageNotWrittenEventArgs>(OnPackageNotWritten);

                        try
                        {
                            _executing = true;
                            OnDeviceBusy();

                            OnBeforeProfileExecute(exec);
                            success = exec.Execute();
                            // A normal finish, even an unsuccessful one, ends the retries. Only a
                            // device change retries.
                            break;
                        }
                        catch (PalDeviceChangedException)
                        {
                            _logger.LogMessage("PAL pass #{0} failed due to device change.", tryNo);
                            // The retry count starts at 0, so the log shows passes #0, #1 and #2.
                            continue;
                        }
                        finally
                        {
                            _logger.LogMessage(
                                "Profile push {0}",
                                success ? "completed successfully" : "terminated with errors");

                            _executing = false;
                            OnDeviceFree();
                        }
                    }
                }
                finally
                {
                    //Generate device config on signal (trigger file)
                    ILaneLock acquired;
                    // Runs after every pass, including the ones that break early. It reuses the
                    // pass lock if it owns the lane and takes its own short lock otherwise.
                    HandleDeviceConfigurationCheck(lockHandle, out acquired, leaveOpen: false);

                    // Only a lock taken in this pass is disposed. Restoring callerLock lets the
                    // next pass take a fresh lock when the caller had none.
                    if (lockHandle != null && lockHandle != callerLock) lockHandle.Dispose();
                    lockHandle = callerLock;
                }
            }
        }

        /// <summary>
        /// Captures the device configuration only when a trigger file exists. It never throws:
        /// every failure is logged and the method returns.
        /// </summary>
        protected void HandleDeviceConfigurationCheck(ILaneLock lockHandle, out ILaneLock acquired, bool leaveOpen)
        {
            acquired = null;
            try
            {
                var factory = CreateDeviceAdapterFactory();
                if (factory == null)
                {
                    _logger.LogMessage("Failed to create device adapter for device config check");
                    return;
                }

                IPalDeviceAdapter dev = factory.CreateAdapter(0);
                if (dev == null)
                {
                    _logger.LogMessage("Failed to create device adapter for device config check");
                    return;
                }

                string devId = GenerateFileSafeDeviceId(factory.DeviceId);
                // The trigger file is the only signal. Without it, nothing is read or written.
                if (!File.Exists(Path.Combine(_deviceDirectoryPath, devId)))
                    return;      // NO TRIGGER; EXIT STRATEGY


                IMsrDeviceInstance currentDevice = _lane.GetCurrentDevice();
                if (currentDevice == null)
                {
                    _logger.LogMessage("Could not get current device for device config check");
                    return;
                }

                byte[] deviceData;
                // The configuration is read from the device only while the lane is locked. On
                // failure, the old files stay in place.
                if (!GuardedByLock(new Func<byte[]>(new DeviceConfigurationPackageGetter(currentDevice).Get),
                                   lockHandle, "File write", leaveOpen, out acquired, out deviceData))
                {
                    // Skip device
                    _logger.LogMessage("Failed to create internal lock for device config check");
                    return;
                }

                string[] oldfiles = null;
                try
                {
                    //Prepare file names
                    string tempFile = WriteDeviceDataToTempFile(deviceData);
                    // Files are listed before the move, so the new zip cannot match and only the
                    // trigger and older zips for the device are deleted.
                    string oldFilesPattern = devId + "*";
                    oldfiles = Directory.GetFiles(_deviceDirectoryPath, oldFilesPattern);

                    //Move new config from temp to upload folder
                    File.Move(tempFile, Path.Combine(_deviceDirectoryPath, GenerateTimestampedFileName(devId)));

                    //Delete Previous Configuration Files
                    DeleteDeviceConfigurationFiles(oldfiles);
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("Failed generating new configuration file: {0}", ex);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error while handling device configuration check: {0}", ex);
            }
        }

        /// <summary>
        /// The UTC time with milliseconds keeps the names of successive captures distinct.
        /// GenerateTriggerIfNeeded parses the middle part back.
        /// </summary>
        internal string GenerateTimestampedFileName(string prefix)
        {
            // <prefix>.YYYY-MM-DD_hh-mm-ss-fff.zip
            string dt = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff");
            return prefix + "." + dt + ".zip";
        }

        /// <summary>
        /// Only ':' is changed. For example, "01:02:0A" becomes "01-02-0A".
        /// </summary>
        internal static string GenerateFileSafeDeviceId(string deviceId)
        {
            // '-' is easier to discern on the console than ':'
            deviceId = deviceId.Replace(":", "-");
            return deviceId;
        }

        internal string WriteDeviceDataToTempFile(byte[] data)
        {
            // The tick count makes each temp name unique per write. FileMode.Create would
            // overwrite a file with the same name.
            string configFile = "temp" + DateTime.UtcNow.Ticks.ToString() + ".zip";
            configFile = Path.Combine(_deviceDirectoryPath, configFile);
            using (FileStream file_stream = File.Open(configFile, FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(file_stream, Encoding.UTF8))
                {
                    // BinaryWriter writes a byte array as raw bytes without a length prefix, so
                    // the file holds exactly the package.
                    writer.Write(data);
                }
            }

            return configFile;
        }

        /// <summary>
        /// Each file is deleted on its own. A failure is logged and the remaining files are still
        /// deleted.
        /// </summary>
        internal void DeleteDeviceConfigurationFiles(string[] oldfiles)
        {
            if (null != oldfiles)
            {
                foreach (string fileName in oldfiles)
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Failed to delete device configuration file {0}: {1}", fileName, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the action under the lane lock. An existing owned lock is reused without taking
        /// another. Otherwise the method waits up to 100 ms for a new one. When
        /// leaveNewlyAcquiredOpen is true, a new lock is handed back for the caller to dispose,
        /// even if it is not the owner. Otherwise it is released here. Returns false, with result
        /// set to default, only when the lock was not owned.
        /// </summary>
        private bool GuardedByLock<T>(Func<T> action, ILaneLock existingLock, string newLockName, bool leaveNewlyAcquiredOpen, out ILaneLock newlyAcquired, out T result)
        {
            newlyAcquired = null;
            if (existingLock == null || !existingLock.IsOwner)
            {
                newlyAcquired = TryAcquireLaneLock(newLockName, 100);
                if (!newlyAcquired.IsOwner)
                {
                    _logger.LogMessage("A lock was acquired, but we are not the owner");
                    if (!leaveNewlyAcquiredOpen)
                    {
                        _logger.LogMessage("[leaveNewlyAcquiredOpen] parameter was [false], releasing the lock even though we weren't the owner");
                        newlyAcquired.Dispose();
                        newlyAcquired = null;
                    }

                    result = default(T);
                    return false;
                }
            }

            try
            {
                result = action();
                return true;
            }
            finally
            {
                // Disposal happens in finally, so a throwing action still releases a lock taken
                // here, and the exception reaches the caller.
                if (newlyAcquired != null && !leaveNewlyAcquiredOpen)
                {
                    newlyAcquired.Dispose();
                    newlyAcquired = null;
                }
            }
        }

        protected abstract IPalUiControl GetUiControl();

        /// <summary>
        /// Carries the attach event and the owned lock to the thread-pool worker as a single state
        /// object.
        /// </summary>
        private class ValidateNewDeviceArgs
        {
            public readonly DeviceChangeEventArgs EventData;
            public readonly ILaneLock LockHandle;

            public ValidateNewDeviceArgs(DeviceChangeEventArgs eventData, ILaneLock lockHandle)
            {
                EventData = eventData;
                LockHandle = lockHandle;
            }
        }

        /// <summary>
        /// Binds a device instance to a parameterless method, so GuardedByLock can read its
        /// configuration package as a Func.
        /// </summary>
        private sealed class DeviceConfigurationPackageGetter
        {
            private readonly IMsrDeviceInstance _instance;
            public DeviceConfigurationPackageGetter(IMsrDeviceInstance deviceInstance)
            {
                _instance = deviceInstance;
            }

            public byte[] Get()
            {
                // Passes a null DeviceConfiguration when requesting the device configuration
                // package.
                return _instance.GetDeviceConfigurationPackage((DeviceConfiguration)null);
            }
        }
    }
}
