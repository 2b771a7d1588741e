/*
 * Connects a per-lane package and firmware update engine to Synolix lanes and feeds it settings
 * from configuration. SusannaPalManager.Initialize validates the profile and device-config paths
 * and records itself as the static instance. It then resets the registry update status and creates
 * one SynolixLanePalManager for each existing lane, plus one for every lane created later. Each
 * lane manager overrides base-class hooks: locks go through the lane's own lock, and package and
 * device events are forwarded to the DMP client when one exists. Busy and free state goes to the
 * lane, while interval, verbosity and off-hours questions are passed back to the owning
 * SusannaPalManager. ForceCheckNow reaches only managers attached by Initialize or by a later
 * lane-created event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Atlas.MsrLibPal;
using Atlas.PalEngine;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace WelsaLor.SynolixPal
{
    public class SynolixLanePalManager : MsrLibLanePalManager
    {
        private readonly SusannaPalManager _boss;

        /// <summary>
        /// The boss is kept so that every settings hook below asks SusannaPalManager again on each
        /// call; nothing is cached in the lane manager.
        /// </summary>
        public SynolixLanePalManager(SusannaPalManager boss, SynolixLane lane, string profileManifestLocation, string deviceDirectoryPath) : base(lane, profileManifestLocation, deviceDirectoryPath)
        {
            _boss = boss;
        }

        /// <summary>
        /// Hides the base property with a typed view; the constructor only ever hands a SynolixLane
        /// to the base.
        /// </summary>
        public new SynolixLane Lane { get { return (SynolixLane)base.Lane; } }



        /// <summary>
        /// Adapts the lane's lock handle to the base class's ILaneLock. Dispose nulls the handle
        /// after releasing it, so a second Dispose does nothing.
        /// </summary>
        class LaneLockWrapper : ILaneLock, IDisposable
        {
            public SusannaLaneLock.LockHandle handle;

            public bool IsOwner { get { return handle.IsOwner; } }

            public void Dispose()
            {
                if (handle != null)
                {
                    handle.Dispose();
                    handle = null;
                }
            }
        }
        /// <summary>
        /// The handle from TryLock is wrapped as returned; whether the lock was actually obtained
        /// is reported through IsOwner.
        /// </summary>
        protected override MsrLibLanePalManager.ILaneLock TryAcquireLaneLock(string name, int timeout)
        {
            return new LaneLockWrapper { handle = Lane.Lock.TryLock(name, timeout) };
        }
        protected override string GetCurrentLockOwnerName()
        {
            // Substitutes "(unknown)" when no owner name is recorded, so the caller always gets a
            // non-null string.
            return Lane.Lock.CurrentLockOwner ?? "(unknown)";
        }



        protected override void OnPackageWritten(PackageWrittenEventArgs eventArgs)
        {
            // The static instance is read once into a local, so the null check and the call use
            // the same reference even if Instance changes in between; with no DMP client the event
            // is dropped.
            var dmp = SusannaDmpClient.Instance;
            if (dmp != null) dmp.SendPalWriteSucceededNotification(eventArgs);
        }

        protected override void OnPackageNotWritten(PackageNotWrittenEventArgs eventArgs)
        {
            var dmp = SusannaDmpClient.Instance;
            if (dmp != null) dmp.SendPalWriteFailedNotification(eventArgs);
        }

        protected override void OnDeviceAttached(IMsrDeviceInstance device)
        {
            var dmp = SusannaDmpClient.Instance;
            if (dmp != null) dmp.SendDeviceAttachNotification(device);
        }

        protected override void OnDeviceRemoved(IMsrDeviceInstance device)
        {
            var dmp = SusannaDmpClient.Instance;
            if (dmp != null) dmp.SendDeviceDetachNotification(device);
        }

        protected override void OnDeviceBusy()
        {
            // The lane tracks device busy and free state itself; the PAL side only signals the
            // transitions.
            Lane.SetDeviceBusy();
        }

        protected override void OnDeviceFree()
        {
            Lane.SetDeviceFree();
        }

        protected override IPalUiControl GetUiControl()
        {
            // The lane itself implements IPalUiControl, so UI requests from the engine go straight
            // to it.
            return Lane;
        }



        protected override bool IsVerboseLoggingEnabled()
        {
            return _boss.IsVerboseLoggingEnabled();
        }

        protected override int GetPalCheckInterval()
        {
            return _boss.GetPalCheckInterval();
        }

        protected override bool IsServiceInterruptionAllowed()
        {
            return _boss.IsServiceInterruptionAllowed();
        }



        /// <summary>
        /// Always true, so package updates on every Synolix lane go through the lane lock above.
        /// </summary>
        protected override bool IsPackageUpdateLockEnabled { get { return true; } }



        protected override TimeSpan GetDeviceConfigCheckInterval()
        {
            return _boss.GetPalDeviceConfigCheckInterval();  // reuse the 12:00 AM config value from the PalManager level
        }
    }



    /// <summary>
    /// Owns all lane managers and answers their configuration questions by reading ConfigHelper on
    /// every call.
    /// </summary>
    public class SusannaPalManager
    {
        public SusannaPalManager(ConfigHelper config)
        {
            _cfg = config;
            _laneManagers = new List<SynolixLanePalManager>();
        }



        /// <summary>
        /// Stays null until Initialize gets past its path and URI checks.
        /// </summary>
        public static SusannaPalManager Instance { get { return _singleton; } }

        public SynolixLanePalManager[] GetLaneManagers()
        {
            return _laneManagers.ToArray();
        }



        /// <summary>
        /// Start the process to check and upgrade/restore device firmware.
        /// </summary>
        /// <param name="allowServiceInterruption">Set to true to indicate you don't care about off-hours rules. Set to <code>null</code> to defer to the manager's off-hours rules.</param>
        /// <param name="verbose">Set to true to enable verbose logging. Set to <code>null</code> to defer to the manager's verbose logging rules.</param>
        /// <param name="reason">A free-form string used for debug logs. Usually a code indicating how PAL got told to update, like "@opentime" or "@close"</param>
        public void ForceCheckNow(bool? allowServiceInterruption, bool? verbose, string reason)
        {
            foreach (var mgr in _laneManagers.ToArray())  // defend against "collection had been modified" exception
            {
                // Run each manager in a separate thread because ForceCheckNow may spend multiple
                // minutes talking to the device and updating as necessary.
                var localMgrCapture = mgr;
                // Each work item gets its own copy of the loop variable. The method returns as
                // soon as the items are queued, without waiting for any check to finish.
                ThreadPool.QueueUserWorkItem(delegate { localMgrCapture.ForceCheckNow(allowServiceInterruption, verbose, reason); });
            }
        }



        // Settings read "palCheckInterval", "palVerboseLogging", "getDeviceConfigCheckInterval"



        /// <summary>
        /// Reads settings from ConfigHelper and starts the PAL system for MSRConn.
        /// </summary>
        /// <remarks>MUST be called after <code>MsrKernel</code> is initialized and successfully detects devices.</remarks>
        public bool Initialize(IMsrLogger logger)
        {
            // Checks run in order: profile path, then device-config path, then URI form. Any
            // failure logs a warning and returns false before the singleton is set or any lane is
            // attached.
            var profilePath = _cfg.GetStringSetting(ConfigKey_deviceProfileLocation);
            if (string.IsNullOrEmpty(profilePath))
            {
                logger.LogMessage(MsrLogLevel.Warn, "No value defined for deviceProfileLocation");
                return false;
            }
            profilePath = Environment.ExpandEnvironmentVariables(profilePath);

            var deviceConfigsPath = _cfg.GetStringSetting(ConfigKey_deviceConfigLocation, @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\device");
            if (string.IsNullOrEmpty(deviceConfigsPath))
            {
                logger.LogMessage(MsrLogLevel.Warn, "No value defined for pal.deviceConfigLocation");
                return false;
            }
            deviceConfigsPath = Environment.ExpandEnvironmentVariables(deviceConfigsPath);

            // The environment variables are already expanded here, so a value such as
            // "%PROGRAMDATA%\x\manifest" is tested as a full local path, which Uri accepts as an
            // absolute file URI.
            if (!Uri.TryCreate(profilePath, UriKind.Absolute, out var uri))
            {
                logger.LogMessage(MsrLogLevel.Warn, "Cannot enable PAL, invalid value for configuration setting deviceProfileLocation");
                return false;
            }

            _singleton = this;

            logger.LogMessage(MsrLogLevel.Warn, "Initializing PAL subsystem (PAL v{0}, profile location = {1})", "4.0.2.9", PalEngineUtil.GetLocationName(uri));

            _profileManifestLocation = profilePath;
            _deviceConfigLocation = deviceConfigsPath;

            // Stores the directory of the expanded profile path, not of the URI.
            PalRegistry.DeviceProfileDirectory = Path.GetDirectoryName(profilePath);

            var indicator = PalRegistry.PackageUpdateStatus;
            // Resets the indicator when it is blank or a nonzero integer. For example "2" becomes
            // "0" with a fresh UTC round-trip timestamp, while "0" or non-numeric text such as "x"
            // is left as it is.
            if (string.IsNullOrWhiteSpace(indicator)
                || (int.TryParse(indicator, out var i) && i != 0))
            {
                PalRegistry.PackageUpdateStatus = "0";
                PalRegistry.PackageUpdateTimestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }

            // Lanes that already exist are attached first; the subscription then covers lanes
            // created afterwards.
            foreach (var lane in MsrLibKernel.GetAllLanes())
                AttachToLane((SynolixLane)lane);
            MsrLibKernel.LaneCreated += MsrLibKernel_LaneCreated;

            return true;
        }



        private void MsrLibKernel_LaneCreated(object sender, EventArgs e)
        {
            // The event sender is taken to be the new lane; a sender that is not a SynolixLane
            // makes the cast throw.
            AttachToLane((SynolixLane)sender);
        }



        private void AttachToLane(SynolixLane lane)
        {
            var mgr = new SynolixLanePalManager(this, lane, _profileManifestLocation, _deviceConfigLocation);
            // The timer is started before the manager is added to the list that ForceCheckNow
            // enumerates.
            mgr.StartTimer();
            _laneManagers.Add(mgr);
        }



        private TimeSpan GetOffHoursStart()
        {
            // TimeSpan.MaxValue marks offHoursStart as absent, which sends the lookup on to
            // rebootNeededStartTime, read with plain TimeSpan.Parse and defaulting to zero. When
            // both start and end fall back to zero, IsServiceInterruptionAllowed allows
            // interruption at any time.
            var value = _cfg.GetTypedSetting<TimeSpan>(ConfigKey_offHoursStart, ParseUtil.SmartParseTime, TimeSpan.MaxValue);
            if (value == TimeSpan.MaxValue)
            {
                value = _cfg.GetTypedSetting<TimeSpan>(ConfigKey_rebootNeededStartTime, TimeSpan.Parse, TimeSpan.Zero);
            }
            return value;
        }

        private TimeSpan GetDeviceConfigCheckInterval()
        {
            // The default "12:00 AM" parses to midnight, so its TimeOfDay is TimeSpan.Zero.
            return _cfg.GetTypedSetting<TimeSpan>(ConfigKey_getDeviceConfigCheckInterval, ParseUtil.SmartParseTime, DateTime.Parse("12:00 AM", CultureInfo.InvariantCulture).TimeOfDay);
        }



        private TimeSpan GetOffHoursEnd()
        {
            // Same fallback as the start time: MaxValue means offHoursEnd is absent, so
            // rebootNeededEndTime is read instead, defaulting to zero.
            var value = _cfg.GetTypedSetting<TimeSpan>(ConfigKey_offHoursEnd, ParseUtil.SmartParseTime, TimeSpan.MaxValue);
            if (value == TimeSpan.MaxValue)
            {
                value = _cfg.GetTypedSetting<TimeSpan>(ConfigKey_rebootNeededEndTime, TimeSpan.Parse, TimeSpan.Zero);
            }
            return value;
        }



        public int GetPalCheckInterval()
        {
            // Falls back from palCheckInterval to deviceUpdateTime, and then to 5 when neither
            // parses as an int.
            return _cfg.GetIntSetting(ConfigKey_palCheckInterval) ?? _cfg.GetIntSetting(ConfigKey_deviceUpdateTime) ?? 5;
        }

        public TimeSpan GetPalDeviceConfigCheckInterval()
        {
            return GetDeviceConfigCheckInterval();
        }

        public bool IsServiceInterruptionAllowed()
        {
            var startTS = GetOffHoursStart();
            var endTS = GetOffHoursEnd();

            // Compares against local time. With a 22:00–06:00 window the wrap branch applies:
            // 23:30 and 05:59 are allowed, 06:00 and 12:00 are not. With 01:00–04:00, 03:00 is
            // allowed and 04:00 is not, because the end is exclusive.
            if (startTS == endTS) return true; // both conditions false, allowed any time
            var now = DateTime.Now;
            var nowTS = now.TimeOfDay;
            if (startTS < endTS)
                return startTS <= nowTS && nowTS < endTS; // no day rollover, meets condition start <= now < end
            else
                return startTS <= nowTS || nowTS < endTS; // wraps around midnight, meets condition start <= now or now < end
        }



        public bool IsVerboseLoggingEnabled()
        {
            // Verbose logging is off unless the setting is present and true.
            return _cfg.GetBoolSetting(ConfigKey_palVerboseLogging, false);
        }



        private static SusannaPalManager _singleton;

        private readonly ConfigHelper _cfg;
        private readonly List<SynolixLanePalManager> _laneManagers;
        private string _profileManifestLocation, _deviceConfigLocation;

        /// <summary>
        /// The rebootNeeded and deviceUpdateTime keys are read only as fallbacks, when the newer
        /// keys yield nothing.
        /// </summary>
        const string ConfigKey_deviceProfileLocation = "deviceProfileLocation";
        const string ConfigKey_offHoursStart = "offHoursStart";
        const string ConfigKey_offHoursEnd = "offHoursEnd";
        const string ConfigKey_palCheckInterval = "palCheckInterval";
        const string ConfigKey_palVerboseLogging = "palVerboseLogging";
        const string ConfigKey_deviceConfigLocation = "pal.deviceConfigLocation";
        const string ConfigKey_getDeviceConfigCheckInterval = "getDeviceConfigCheckInterval";
        const string ConfigKey_rebootNeededStartTime = "rebootNeededStartTime";
        const string ConfigKey_rebootNeededEndTime = "rebootNeededEndTime";
        const string ConfigKey_deviceUpdateTime = "deviceUpdateTime";
    }
}
