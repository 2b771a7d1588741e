using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ConfigFileUpdates.CA;
using Microsoft.Extensions.Logging.Abstractions;
using PellaRen.Common;
using PellaRen.Common.CommandLine;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Jobs;
using PellaRen.RemoteUpdateCore.Logging;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using Xunit;

namespace Enterprise.Tests.RemoteUpdate
{
    /// <summary>
    /// Jobs that work on this machine only: config update with rollback, the clean-up age rules,
    /// and the command line of the service.
    /// </summary>
    public class LocalJobTests : IDisposable
    {
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rus-local-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private static string Config(string value) =>
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n    <add key=\"mode\" value=\"{value}\" />\n  </appSettings>\n</configuration>";

        private (FakeMiddleware handler, string target, IRusConfigFileUpdater updater) PrepareConfigUpdate(string newContent)
        {
            var installed = Directory.CreateDirectory(Path.Combine(_root, "installed")).FullName;
            var payload = Directory.CreateDirectory(Path.Combine(_root, "payload")).FullName;
            var target = Path.Combine(installed, "Fake.exe.config");
            File.WriteAllText(target, Config("old"));
            File.WriteAllText(Path.Combine(payload, "Fake.exe.config"), newContent);

            var handler = new FakeMiddleware
            {
                ConfigFilePath = target,
                ConfigFiles = new[] { new MiddlewareConfigFile("Fake.exe.config") { IsPrimary = true } }
            };
            // 'I' (IGNORE): the delivered file replaces the installed one.
            var files = UpdateConfigJob.BuildFilesToUpdate(
                new ConfigUpdateData(new ConfigUpdateParameters(new PellaRen.RemoteUpdateCore.Models.CommandParameter { CriticalFlags = "I" }).ConfigUpdateRule, null, null, null, null),
                Directory.GetFiles(payload).Select(Path.GetFileName).ToArray(),
                handler.ConfigFiles);
            return (handler, target, new RusConfigFileUpdater(NullLogger.Instance, payload, installed, files));
        }

        [Fact]
        public void UpdateConfig_ReplacesConfigBetweenStopAndStart_KeepingABackup()
        {
            var (handler, target, updater) = PrepareConfigUpdate(Config("new"));

            UpdateConfigJob.DoUpdate(NullLogger.Instance, handler, updater, FileSystem.Singleton);

            Assert.Contains("value=\"new\"", File.ReadAllText(target));
            Assert.Equal(new[] { "stop", "start" }, handler.Calls);
            var backup = Assert.Single(updater.CreatedBackups);
            Assert.Contains("value=\"old\"", File.ReadAllText(backup.BackupAbsolutePath));
        }

        [Fact]
        public void UpdateConfig_WithBrokenFile_RestoresTheInstalledConfig_AndFails()
        {
            var (handler, target, updater) = PrepareConfigUpdate("<configuration><appSettings>");

            Assert.ThrowsAny<Exception>(() => UpdateConfigJob.DoUpdate(NullLogger.Instance, handler, updater, FileSystem.Singleton));

            Assert.Equal(Config("old"), File.ReadAllText(target));
            var failed = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target), "*.failed-update.backup"));
            Assert.Equal("<configuration><appSettings>", File.ReadAllText(failed));
            Assert.Equal(new[] { "stop", "start" }, handler.Calls);
        }

        [Fact]
        public void BlobCleanup_DeletesWorkFoldersOlderThanTheLimitOnly()
        {
            var config = new RusConfiguration { DataDirectoryPath = _root, BlobDeleteInterval = 24 };
            var old = Directory.CreateDirectory(Path.Combine(config.BlobDirectoryPath, DateTime.UtcNow.AddHours(-25).Ticks.ToString()));
            var recent = Directory.CreateDirectory(Path.Combine(config.BlobDirectoryPath, DateTime.UtcNow.AddHours(-23).Ticks.ToString()));
            var foreign = Directory.CreateDirectory(Path.Combine(config.BlobDirectoryPath, "not-a-blob"));

            foreach (var job in new BlobCleanupJob(config, NullLogger.Instance).Run(CancellationToken.None))
            {
                job.Run(CancellationToken.None);
            }

            Assert.False(Directory.Exists(old.FullName));
            Assert.True(Directory.Exists(recent.FullName));
            Assert.True(Directory.Exists(foreign.FullName));
        }

        [Fact]
        public void LogCleanup_DeletesOldLogs_ZipsOldXmlLogs_KeepsRecentAndForeignFiles()
        {
            var config = new RusConfiguration { DataDirectoryPath = _root, LogDeleteInterval = 30, LogArchivalInterval = 7 };
            var logs = Directory.CreateDirectory(config.LogDirectoryPath).FullName;
            string Name(int daysAgo, string extension) => $"Rus_{DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.{extension}";
            var expired = Path.Combine(logs, Name(31, "log"));
            var oldXml = Path.Combine(logs, Name(8, "xml"));
            var recentXml = Path.Combine(logs, Name(6, "xml"));
            var recentLog = Path.Combine(logs, Name(29, "log"));
            var foreign = Path.Combine(logs, "notes.txt");
            foreach (var file in new[] { expired, oldXml, recentXml, recentLog, foreign })
            {
                File.WriteAllText(file, "x");
            }
            File.SetLastWriteTime(foreign, DateTime.Now.AddDays(-90));

            foreach (var job in new LogCleanupJob(config, NullLogger.Instance).Run(CancellationToken.None))
            {
                job.Run(CancellationToken.None);
            }

            Assert.False(File.Exists(expired));
            Assert.False(File.Exists(oldXml));
            Assert.Single(Directory.GetFiles(logs, Path.GetFileNameWithoutExtension(oldXml) + "*.zip"));
            Assert.True(File.Exists(recentXml));
            Assert.True(File.Exists(recentLog));
            Assert.True(File.Exists(foreign));
        }

        [Fact]
        public void CommandLine_ReadsActivateAndForce_AndRejectsUnknownOrIncompleteOptions()
        {
            var arguments = global::RemoteUpdateService.Program._availableAruments;

            var line = new CommandLineProcessor(new[] { "-a", "KEY-1", "/force" }, arguments);

            Assert.Equal("KEY-1", (string)line["activate"]);
            Assert.True((bool)line["force"]);
            Assert.False((bool)line["debug"]);
            Assert.Throws<InvalidProgramException>(() => new CommandLineProcessor(new[] { "-x" }, arguments));
            Assert.Throws<InvalidProgramException>(() => new CommandLineProcessor(new[] { "-activate" }, arguments));
        }
    }
}
