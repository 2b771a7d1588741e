/*
 * Base class for adapters that pass package engine commands to an MsrLib device instance. Its
 * write and verify members throw or do nothing by default, and each device type overrides the ones
 * it supports. Verification runs in three steps on the configuration object that a subclass
 * returns from GetDeviceConfiguration. First the ProcessVerify methods record expected values in
 * it, then ExecuteVerify sends it to the device, and finally GetValidationResults reads the
 * device's answer, so callers must keep that order.
 */
using System;

using MsrLib;
using MsrLib.Util;
using Atlas.PalEngine;
using System.Threading;
using RbaLib;
using RbaLib.Ram;
using MsrLib.Logging;

namespace Atlas.MsrLibPal
{
    abstract class MsrLibPalDeviceAdapter : IPalDeviceAdapter
    {
        protected readonly IMsrDeviceInstance _device;
        protected readonly IPalUiControl _uiControl;
        /// <summary>
        /// Set by ProcessVerifyVersion and compared by subclasses against the version the device
        /// reports; null means no version check was requested.
        /// </summary>
        protected string _expectedversion;

        public MsrLibPalDeviceAdapter(IMsrDeviceInstance device, IPalUiControl uiControl)
        {
            _device = device;
            _uiControl = uiControl;
        }

        public bool IsDisconnected
        {
            get { return _device.Disconnected; }
        }

        public virtual void CycleOffline()
        {
            throw new NotSupportedException();
        }

        public Atlas.PalEngine.PalDeviceProperties GetDeviceProperties()
        {
            return MsrLibPalDeviceAdapterFactory.GetPalDeviceProperties(_device);
        }

        public virtual void Reboot()
        {
            _device.Reboot();
        }

        public bool WaitForDisconnect(int timeoutMs)
        {
            // A missing or already disconnected device counts as disconnected at once; otherwise a
            // zero or negative timeout returns false without waiting.
            if (_device == null || _device.Disconnected)
                return true;
            if (timeoutMs <= 0)
                return false;

            object lockobj = new object();
            ManualResetEvent evt = new ManualResetEvent(false);

            // The lock and null check let this callback fire after the wait has ended without
            // touching the event once it is closed.
            _device.AfterDisconnect((_,e_) =>
            {
                lock (lockobj)
                {
                    if (evt != null)
                        evt.Set();
                }
            });
            evt.WaitOne(timeoutMs, false);
            lock (lockobj)
            {
                evt.Close();
                evt = null;
            }

            // The state is read again after the wait, so a timed-out wait still returns true if
            // the device dropped in the meantime.
            return _device.Disconnected;
        }

        public virtual void WriteConfig(ConfigWriteCommand cmd, PalPackageEngine engine)
        {
            throw new PalUnsupportedCommandException("Command not supported: " + cmd.ToString());
        }

        public virtual void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine)
        {
            throw new NotSupportedException();
        }

        public virtual void ExecuteVerify()
        {   
        }
        public abstract void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine);

        public void ProcessVerifyFile(Atlas.PalEngine.VerifyFileCommand cmd)
        {
            var file = new global::MsrLib.Util.DeviceConfigurationElements.File();
            file.ExpectedChecksum = cmd.ExpectedChecksum;
            file.Name = cmd.LocalName;

            GetDeviceConfiguration().Files.Add(file);
        }

        public abstract void ProcessVerifyConfig(VerifyConfigCommand cmd);

        public virtual ValidationResult[] GetValidationResults()
        {
            return null;
        }

        public void ProcessVerifyVersion(VerifyVersionCommand  cmd)
        {
            _expectedversion = cmd.ExpectedVersion;

             GetDeviceConfiguration().DeviceDetails.Version = cmd.ExpectedVersion;
        }

        public abstract DeviceConfiguration GetDeviceConfiguration();
    }
}
