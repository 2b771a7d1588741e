using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Atlas.MsrLibPal;
using Atlas.PalEngine;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Mock;
using Xunit;

namespace Enterprise.Tests.WelsaLorPal
{
    /// <summary>
    /// A device profile pushed to the kernel's mock terminal through the lane PAL manager, the
    /// profile and package engines, with the installed version kept in the registry.
    /// </summary>
    public class PalProfileTests
    {
        private sealed class TestLanePalManager : MsrLibLanePalManager
        {
            public TestLanePalManager(IMsrDeviceEndpoint lane, string profile, string deviceDir)
                : base(lane, 1, NullMsrLogger.NullLogger, profile, deviceDir)
            {
            }

            // Like the lane's own lock handle: owned until released.
            private sealed class HeldLock : ILaneLock
            {
                private bool _released;
                public bool IsOwner { get { return !_released; } }
                public void Dispose() { _released = true; }
            }

            protected override ILaneLock TryAcquireLaneLock(string name, int timeout) { return new HeldLock(); }
            protected override bool IsVerboseLoggingEnabled() { return true; }
            protected override bool IsServiceInterruptionAllowed() { return true; }
            protected override int GetPalCheckInterval() { return 0; }
            protected override IPalUiControl GetUiControl() { return null; }

            public readonly List<PackageNotWrittenEventArgs> NotWritten = new List<PackageNotWrittenEventArgs>();
            protected override void OnPackageNotWritten(PackageNotWrittenEventArgs eventArgs) { NotWritten.Add(eventArgs); }

            // Pushes that find another terminal on the lane as they start, as the adapter reports it.
            public int DeviceChanges;
            protected override void OnBeforeProfileExecute(IPalProfileExecutor exec)
            {
                if (DeviceChanges > 0)
                {
                    DeviceChanges--;
                    throw new PalDeviceChangedException("old", "new");
                }
            }
        }

        private static MockMsrDevice CreateTerminal(string serial, Dictionary<string, byte[]> written)
        {
            var props = new MsrDeviceProperties { DevicePath = "MOCKDEVICE", Driver = "garlerix", AppSerialNumber = serial };
            MockMsrDevice mock = MockMsrDevice.Create(1, props, NullMsrLogger.NullLogger);
            mock.OnIoctl = (code, arg) =>
            {
                var req = (IDictionary)arg;
                written[(string)req["filename"]] = (byte[])req["contents"];
                return null;
            };
            return mock;
        }

        private static void RunProfile(string packageDat, bool zipped, Action<MockMsrDevice, string, Dictionary<string, byte[]>, RegistryPalAgentDb> check)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "profile.txt"), "welcome\n");
            if (zipped)
            {
                using (var zip = ZipFile.Open(Path.Combine(dir, "welcome.palpkg"), ZipArchiveMode.Create))
                {
                    using (var w = new StreamWriter(zip.CreateEntry("manifest.dat").Open())) w.Write(packageDat);
                    using (var w = new StreamWriter(zip.CreateEntry("WELCOME.TXT").Open())) w.Write("hello");
                }
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(dir, "welcome"));
                File.WriteAllText(Path.Combine(dir, "welcome", "manifest.dat"), packageDat);
                File.WriteAllText(Path.Combine(dir, "welcome", "WELCOME.TXT"), "hello");
            }
            var written = new Dictionary<string, byte[]>();
            MockMsrDevice mock = CreateTerminal("PAL" + Guid.NewGuid().ToString("N").Substring(0, 8), written);
            string deviceId = MsrLibPalDeviceAdapterFactory.GetPoiDeviceIdentifier(mock.DeviceInstance);
            var db = new RegistryPalAgentDb();
            try
            {
                var manager = new TestLanePalManager(mock.DeviceEndpoint, Path.Combine(dir, "profile.txt"), Path.Combine(dir, "device"));
                Assert.True(manager.ForceCheckNow(true, true, "test"));
                check(mock, deviceId, written, db);
            }
            finally
            {
                db.DeleteDeviceData(deviceId);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ZippedPackageIsReadFromItsArchive()
        {
            RunProfile("NAME=welcome\nVERSION=1.0.0.3\nENDHEADER\nifile WELCOME.TXT\n", true, (mock, deviceId, written, db) =>
            {
                Assert.Equal("hello", Encoding.ASCII.GetString(written["WELCOME.TXT"]));
                Assert.Equal("1.0.0.3", db.GetInstalledVersion(deviceId, "welcome").Version.ToString());
            });
        }

        [Fact]
        public void PushCutShortByADeviceChangeIsRetriedUnderANewLock()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "welcome"));
            File.WriteAllText(Path.Combine(dir, "profile.txt"), "welcome\n");
            File.WriteAllText(Path.Combine(dir, "welcome", "manifest.dat"), "NAME=welcome\nVERSION=1.0.0.7\nENDHEADER\nifile WELCOME.TXT\n");
            File.WriteAllText(Path.Combine(dir, "welcome", "WELCOME.TXT"), "hello");
            var written = new Dictionary<string, byte[]>();
            MockMsrDevice mock = CreateTerminal("PAL" + Guid.NewGuid().ToString("N").Substring(0, 8), written);
            string deviceId = MsrLibPalDeviceAdapterFactory.GetPoiDeviceIdentifier(mock.DeviceInstance);
            var db = new RegistryPalAgentDb();
            try
            {
                var manager = new TestLanePalManager(mock.DeviceEndpoint, Path.Combine(dir, "profile.txt"), Path.Combine(dir, "device")) { DeviceChanges = 1 };

                Assert.True(manager.ForceCheckNow(true, true, "test"));

                Assert.Equal("hello", Encoding.ASCII.GetString(written["WELCOME.TXT"]));
                Assert.Equal("1.0.0.7", db.GetInstalledVersion(deviceId, "welcome").Version.ToString());
            }
            finally
            {
                db.DeleteDeviceData(deviceId);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RejectedDeviceGetsNothingAndNothingIsRecorded()
        {
            RunProfile("NAME=welcome\nVERSION=1.0.0.4\nENDHEADER\nbegin-device-check\nreject-device\nend-device-check\nifile WELCOME.TXT\n", false, (mock, deviceId, written, db) =>
            {
                Assert.Empty(written);
                Assert.Equal("not_installed", db.GetInstalledVersion(deviceId, "welcome").Variant);
            });
        }

        [Fact]
        public void MissingPackageIsReportedAsNotWrittenAndNothingIsWritten()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "profile.txt"), "nosuchpkg\n");
            try
            {
                var written = new Dictionary<string, byte[]>();
                MockMsrDevice mock = CreateTerminal("PAL" + Guid.NewGuid().ToString("N").Substring(0, 8), written);
                var manager = new TestLanePalManager(mock.DeviceEndpoint, Path.Combine(dir, "profile.txt"), Path.Combine(dir, "device"));

                Assert.True(manager.ForceCheckNow(true, true, "test"));

                Assert.Empty(written);
                PackageNotWrittenEventArgs report = Assert.Single(manager.NotWritten);
                Assert.Equal("nosuchpkg", report.PackageData.PackageName);
                Assert.Equal(MsrLibPalDeviceAdapterFactory.GetPoiDeviceIdentifier(mock.DeviceInstance), report.DeviceId);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FileTheTerminalFailsToWriteIsReportedAsNotWrittenAndNotRecorded()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "welcome"));
            File.WriteAllText(Path.Combine(dir, "profile.txt"), "welcome\n");
            File.WriteAllText(Path.Combine(dir, "welcome", "manifest.dat"), "NAME=welcome\nVERSION=1.0.0.6\nENDHEADER\nifile WELCOME.TXT\n");
            File.WriteAllText(Path.Combine(dir, "welcome", "WELCOME.TXT"), "hello");
            var props = new MsrDeviceProperties { DevicePath = "MOCKDEVICE", Driver = "rba", AppSerialNumber = "PAL" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            MockMsrDevice mock = MockMsrDevice.Create(1, props, NullMsrLogger.NullLogger);
            // The terminal answers the file write with a failed status (the driver then aborts the download).
            mock.OnIoctl = (code, arg) => new Hashtable { ["status"] = 9 };
            string deviceId = MsrLibPalDeviceAdapterFactory.GetPoiDeviceIdentifier(mock.DeviceInstance);
            var db = new RegistryPalAgentDb();
            try
            {
                var manager = new TestLanePalManager(mock.DeviceEndpoint, Path.Combine(dir, "profile.txt"), Path.Combine(dir, "device"));

                Assert.False(manager.ForceCheckNow(true, true, "test"));

                Assert.Equal("welcome", Assert.Single(manager.NotWritten).PackageData.PackageName);
                Assert.Equal("not_installed", db.GetInstalledVersion(deviceId, "welcome").Variant);
            }
            finally
            {
                db.DeleteDeviceData(deviceId);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PackageWritesItsFileRebootsTheTerminalAndIsRecordedAsInstalled()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "welcome"));
            File.WriteAllText(Path.Combine(dir, "profile.txt"), "welcome\n");
            File.WriteAllText(Path.Combine(dir, "welcome", "manifest.dat"), "NAME=welcome\nVERSION=1.0.0.2\nENDHEADER\nifile WELCOME.TXT\nreboot\n");
            File.WriteAllText(Path.Combine(dir, "welcome", "WELCOME.TXT"), "hello");
            string serial = "PAL" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var db = new RegistryPalAgentDb();
            try
            {
                var written = new Dictionary<string, byte[]>();
                MockMsrDevice mock = CreateTerminal(serial, written);
                string deviceId = MsrLibPalDeviceAdapterFactory.GetPoiDeviceIdentifier(mock.DeviceInstance);
                var manager = new TestLanePalManager(mock.DeviceEndpoint, Path.Combine(dir, "profile.txt"), Path.Combine(dir, "device"));

                Assert.True(manager.ForceCheckNow(true, true, "test"));

                Assert.Equal("hello", Encoding.ASCII.GetString(written["WELCOME.TXT"]));
                Assert.True(mock.DeviceInstance.Disconnected);
                Assert.Equal("1.0.0.2", db.GetInstalledVersion(deviceId, "welcome").Version.ToString());

                // The same package on the same terminal is up to date: nothing is written again.
                var writtenAgain = new Dictionary<string, byte[]>();
                MockMsrDevice again = CreateTerminal(serial, writtenAgain);
                var manager2 = new TestLanePalManager(again.DeviceEndpoint, Path.Combine(dir, "profile.txt"), Path.Combine(dir, "device"));
                Assert.True(manager2.ForceCheckNow(true, true, "test"));
                Assert.Empty(writtenAgain);
                Assert.False(again.DeviceInstance.Disconnected);

                db.DeleteDeviceData(deviceId);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
