using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PellaRen.AssetManagement.Client;
using PellaRen.RemoteUpdateCore;
using PellaRen.RemoteUpdateCore.Ama;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.Jobs;
using PellaRen.RemoteUpdateCore.Models;
using Xunit;
using RusClient = RemoteUpdateService.RusAssetManagementClient;

namespace Enterprise.Tests.RemoteUpdate
{
    /// <summary>
    /// Activation, the command channel and command outcomes against the asset-management stand-in,
    /// through the service's own client (RusAssetManagementClient) and processor.
    /// </summary>
    public class CommandChannelTests : IClassFixture<AmaFixture>
    {
        private readonly AmaFixture _ama;

        public CommandChannelTests(AmaFixture ama)
        {
            _ama = ama;
        }

        [Fact]
        public void Activation_StoresRegistration_RefusesUnknownKeyAndSecondActivation()
        {
            var unknown = Assert.Throws<ActivationException>(() =>
                AssetManagementClient.Activate(_ama.ActivationUrl, "NOT-A-KEY", 10000, true, null));
            Assert.Equal(ActivationError.InvalidActivationKey, unknown.ActivationError);

            // The fixture activated already, so without force the registration is kept.
            var again = Assert.Throws<ActivationException>(() =>
                AssetManagementClient.Activate(_ama.ActivationUrl, AmaFixture.ActivationKey, 10000, false, null));
            Assert.Equal(ActivationError.AlreadyActivated, again.ActivationError);
            Assert.True(AssetManagementClient.IsActivated(10000));
            Assert.Equal(_ama.ActivationUrl.ToString(), AssetManagementClient.GetActivationUrl(10000));
        }

        [Fact]
        public void ServiceStop_IsReportedAsEcosystemEvent()
        {
            // (The start report reads the entry assembly's version, which the xunit AppDomain does
            // not have; it is seen when the service runs.)
            var client = new RusClient(NullLogger<RusClient>.Instance);

            client.ReportServiceStop();

            var evnt = _ama.Server.EcosystemEvents.Last();
            Assert.Equal((int)EcosystemEvent.RemoteUpdateServiceStopped, (int)evnt["eventTypeId"]);
            Assert.Equal("RemoteUpdateService", (string)evnt["applicationName"]);
        }

        [Fact]
        public void CommandCheck_MakesJobsForKnownCommands_AndRejectsUnknownOnes()
        {
            _ama.Server.AddCommand(JObject.Parse("{commandIdentifier:'check-logs', commandType:1}"));
            _ama.Server.AddCommand(JObject.Parse("{commandIdentifier:'check-unknown', commandType:77}"));
            var client = new RusClient(NullLogger<RusClient>.Instance);
            var config = new RusConfiguration { DataDirectoryPath = Path.Combine(_ama.Root, "check") };
            var check = new CommandCheckJob(NullLogger.Instance, config, client, new FakeServiceInfo(), new NoEventLog(),
                new MemoryPersistedDataFactory(), new Version(1, 0));

            var jobs = check.Run(CancellationToken.None);

            var job = Assert.Single(jobs);
            Assert.Equal("check-logs", Assert.IsType<GetMiddlewareDataJob>(job).Command.Id);
            var report = Assert.Single(_ama.Server.GetCommandEvents("check-unknown"));
            Assert.Equal((int)CommandEvent.Rejected, (int)report["eventTypeId"]);
            Assert.Empty(_ama.Server.GetCommandEvents("check-logs"));
        }

        [Fact]
        public void GetMiddlewareLogFiles_CollectsLogsAndConfig_UploadsZip_ReportsSuccess()
        {
            // An installed RemoteUpdateService: exe, its .config naming the data folder, one log.
            var app = Directory.CreateDirectory(Path.Combine(_ama.Root, "app")).FullName;
            var data = Path.Combine(_ama.Root, "data");
            var logDir = Directory.CreateDirectory(Path.Combine(data, "log")).FullName;
            File.WriteAllText(Path.Combine(app, "RemoteUpdateService.exe.config"),
                $"<configuration><appSettings><add key=\"DataDirectoryPath\" value=\"{data}\" /><add key=\"LogDirectory\" value=\"log\" /></appSettings></configuration>");
            var logName = $"Rus_{DateTime.Now:yyyyMMdd}.log";
            File.WriteAllText(Path.Combine(logDir, logName), "service log line");
            File.WriteAllText(Path.Combine(logDir, "other.txt"), "not a log of the service");
            var serviceInfo = new FakeServiceInfo();
            serviceInfo.ServicePaths["FPRemoteUpdateSvc"] = Path.Combine(app, "RemoteUpdateService.exe");

            var command = JsonConvert.DeserializeObject<Command>(JsonConvert.SerializeObject(new
            {
                commandIdentifier = "logs-1",
                commandType = 1,
                commandParameters = new { flags = "AC", targets = new[] { CommandParser.Rus.ToString() } },
                response = new { location = _ama.Server.Prefix + "blob/logs-1.zip", storageType = 2 }
            }));
            var config = new RusConfiguration { DataDirectoryPath = Path.Combine(_ama.Root, "rus") };
            var job = new GetMiddlewareDataJob(config, serviceInfo, NullLogger.Instance, new NoEventLog(), new MemoryPersistedDataFactory(), command);

            var report = RunThroughProcessor(config, serviceInfo, job, "logs-1");

            Assert.Equal((int)CommandEvent.Success, (int)report["eventTypeId"]);
            using (var zip = ZipFile.OpenRead(Path.Combine(_ama.Server.BlobDirectory, "logs-1.zip")))
            {
                var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                Assert.Contains(names, n => n.EndsWith("FPRemoteUpdateSvc/RemoteUpdateService.exe.config"));
                var log = zip.Entries.Single(e => e.FullName.Replace('\\', '/').EndsWith("LogFiles/" + logName));
                using (var reader = new StreamReader(log.Open()))
                {
                    Assert.Equal("service log line", reader.ReadToEnd());
                }
                Assert.DoesNotContain(names, n => n.EndsWith("other.txt"));
            }
        }

        [Fact]
        public void UpdateMiddleware_WithBadSignature_IsReportedAsValidationFailure()
        {
            var payload = Encoding.UTF8.GetBytes("installer bytes");
            File.WriteAllBytes(Path.Combine(_ama.Server.BlobDirectory, "mw-1.exe"), payload);
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                hash = Convert.ToBase64String(sha.ComputeHash(payload));
            }
            _ama.Server.AddCommand(JObject.FromObject(new
            {
                commandIdentifier = "mw-1",
                commandType = (int)PellaRen.RemoteUpdateCore.Commands.CommandType.UpdateMW,
                request = new
                {
                    location = _ama.Server.Prefix + "blob/mw-1.exe",
                    hash,
                    signature = Convert.ToBase64String(Encoding.UTF8.GetBytes("not a signature")),
                    storageType = 2
                }
            }));
            var client = new RusClient(NullLogger<RusClient>.Instance);
            var config = new RusConfiguration { DataDirectoryPath = Path.Combine(_ama.Root, "mw") };
            var serviceInfo = new FakeServiceInfo();
            var job = Assert.Single(new CommandCheckJob(NullLogger.Instance, config, client, serviceInfo, new NoEventLog(),
                new MemoryPersistedDataFactory(), new Version(1, 0)).Run(CancellationToken.None));

            var report = RunThroughProcessor(config, serviceInfo, job, "mw-1");

            Assert.Equal((int)CommandEvent.ValidationFailure, (int)report["eventTypeId"]);
            Assert.Contains("Signature verification failed", (string)report["responseText"]);
        }

        /// <summary>The asset-management server while the network is down: every call fails.</summary>
        private sealed class UnreachableAma : IAmaEndpoint
        {
            private static System.Net.WebException Down() => new System.Net.WebException("Unable to connect to the remote server");
            public int CheckForCommands() => throw Down();
            public List<Command> GetCommands() => throw Down();
            public void ReportStarted(string commandId) => throw Down();
            public void ReportSuccess(string commandId) => throw Down();
            public void ReportFailure(string commandId, string message) => throw Down();
            public void ReportDownloadFailed(string commandId, string message) => throw Down();
            public void ReportValidationFailed(string commandId, string message) => throw Down();
            public void ReportCommandUnsupported(string commandId, string message) => throw Down();
            public void ReportServiceStart() => throw Down();
            public void ReportServiceStop() => throw Down();
        }

        private sealed class TestJob : ACommandJob
        {
            private readonly Exception _failure;
            public readonly ManualResetEventSlim Ran = new ManualResetEventSlim();

            public TestJob(string id, Exception failure) : base(new Command { Id = id })
            {
                _failure = failure;
            }

            public override IJob[] Run(CancellationToken tokenSource)
            {
                Ran.Set();
                if (_failure != null)
                    throw _failure;
                return null;
            }
        }

        [Fact]
        public void FailedCommandsThatCannotBeReported_LeaveTheProcessorRunningTheNextJobs()
        {
            var processor = (RemoteUpdateProcessor)FormatterServices.GetUninitializedObject(typeof(RemoteUpdateProcessor));
            void Set(string field, object value) =>
                typeof(RemoteUpdateProcessor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(processor, value);
            var cancel = new CancellationTokenSource();
            var jobs = new BlockingCollection<IJob>();
            var maintenanceJobs = new BlockingCollection<IJob>();
            Set("_cancelToken", cancel);
            Set("_logger", NullLogger<PellaRen.RemoteUpdateCore.RemoteUpdateService>.Instance);
            Set("_amaEndpoint", new UnreachableAma());
            Set("_jobs", jobs);
            Set("_maintenanceJobs", maintenanceJobs);
            Set("_priorityQueues", new[] { jobs, maintenanceJobs });
            jobs.Add(new TestJob("outage-1", new IOException("The disk is full")));
            jobs.Add(new TestJob("outage-2", new PayloadDownloadFailedException("Payload download failed for command outage-2", new IOException("timed out"))));
            var next = new TestJob("outage-3", null);
            jobs.Add(next);

            var processing = processor.RunAsync();

            Assert.True(next.Ran.Wait(10000), "the processor stopped after a report failed");
            cancel.Cancel();
            Assert.True(processing.Wait(10000));
        }

        /// <summary>
        /// Runs the job as the service's processor does (RunJob reports the command outcome) and
        /// returns the command's last status report. The processor's constructor reads the entry
        /// assembly, which the xunit AppDomain lacks, so only the fields RunJob uses are set here.
        /// </summary>
        private JObject RunThroughProcessor(RusConfiguration config, FakeServiceInfo serviceInfo, IJob job, string commandId)
        {
            var processor = (RemoteUpdateProcessor)FormatterServices.GetUninitializedObject(typeof(RemoteUpdateProcessor));
            void Set(string field, object value) =>
                typeof(RemoteUpdateProcessor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(processor, value);
            Set("_cancelToken", new CancellationTokenSource());
            Set("_logger", NullLogger<PellaRen.RemoteUpdateCore.RemoteUpdateService>.Instance);
            Set("_amaEndpoint", new RusClient(NullLogger<RusClient>.Instance));
            Set("_jobs", new BlockingCollection<IJob>());
            Set("_maintenanceJobs", new BlockingCollection<IJob>());

            typeof(RemoteUpdateProcessor).GetMethod("RunJob", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(processor, new object[] { job });

            return _ama.Server.GetCommandEvents(commandId).Last();
        }
    }
}
