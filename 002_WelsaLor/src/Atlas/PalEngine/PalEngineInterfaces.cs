/*
 * Defines the contracts the PAL package engine works through. They cover a per-device database of
 * installed package versions and a device adapter that writes, verifies, reboots and reports
 * validation results. They also cover a factory that creates adapters with a timeout, a logger,
 * readers for package content, and a profile executor that reports written and not-written
 * packages through events. The content reader and the executor are IDisposable, so whoever holds
 * one must dispose it.
 */
using MsrLib.Util;
using System;
using System.IO;

namespace Atlas.PalEngine
{
    public interface IPalAgentDatabase
    {
        void DeleteAllData();

        void DeleteDeviceData(string deviceId);

        void DeleteDeviceData(string deviceId, string type);

        void DeleteAllDeviceDataExcept(string deviceId, string type);

        void DeleteOldData(DateTime cutoff);

        PalPackageDbInfo GetInstalledVersion(string deviceId, string packageId);

        void OnDeviceWiped(string deviceId);

        void OnPackageWritten(string deviceId, string packageId, PalPackageDbInfo dbInfo);
    }

    public interface IPalDeviceAdapter
    {
        PalDeviceProperties GetDeviceProperties();

        bool IsDisconnected { get; }

        void Reboot();

        void CycleOffline();

        bool WaitForDisconnect(int timeout);

        /// <summary>
        /// Each write method also receives the PalPackageEngine, so an adapter can call back into
        /// the engine while it handles a command.
        /// </summary>
        void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine);

        void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine);

        void WriteConfig(ConfigWriteCommand cmd, PalPackageEngine engine);

        void ExecuteVerify();

        void ProcessVerifyConfig(VerifyConfigCommand cmd);

        void ProcessVerifyFile(VerifyFileCommand cmd);

        void ProcessVerifyVersion(VerifyVersionCommand cmd);

        DeviceConfiguration GetDeviceConfiguration();

        ValidationResult[] GetValidationResults();
    }

    public interface IPalDeviceAdapterFactory
    {
        string DeviceId { get; }

        /// <summary>
        /// The timeout is passed to the adapter being created. DeviceId names the device this
        /// factory is bound to.
        /// </summary>
        IPalDeviceAdapter CreateAdapter(int timeout);
    }

    public interface IPalLogger
    {
        void LogMessage(string component, string message);

        void LogMessage(string component, string format, params object[] args);
    }

    public interface IPalPackageContentReader : IDisposable
    {
        string LocationDescription { get; }

        Stream ReadFile(string name);

        string GetHash();

        string GetHashAlgorithm();

        bool Exists(string name);
    }

    public interface IPalPackageContentReaderFactory
    {
        IPalPackageContentReader GetPackageContentReader(string name);
    }

    public interface IPalProfileExecutor : IDisposable
    {
        bool Execute();

        /// <summary>
        /// Execute returns a bool, and these two events let a listener follow each package written
        /// or not written.
        /// </summary>
        event Action<PackageWrittenEventArgs> PackageWritten;

        event Action<PackageNotWrittenEventArgs> PackageNotWritten;
    }
}
