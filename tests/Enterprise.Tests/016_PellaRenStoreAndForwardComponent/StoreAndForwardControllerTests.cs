using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Hermes;
using PellaRen.Components.OfflineTracker;
using PellaRen.StoreAndForwardComponent;
using PellaRen.StoreAndForwardComponent.Configuration;
using PellaRen.StoreAndForwardComponent.Enums;
using Xunit;

namespace Enterprise.Tests.StoreAndForward
{
    public sealed class StoreAndForwardControllerTests : IDisposable
    {
        private const int Type = 3;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sfc-" + Guid.NewGuid().ToString("N"));
        private readonly Config _config;
        private readonly Handler _handler = new Handler();
        private readonly Logger _logger = new Logger();
        private readonly SafDatabase<string, string> _db;

        private sealed class Config : ISfcConfiguration, IOfflineLimitTrackerConfiguration
        {
            public DatabaseType DatabaseType => DatabaseType.Sqlite;
            public string ConnectionString { get; set; }
            public int ReplayFrequencyInSeconds => 300;
            public int ReplayFrequencyInSecondsMinimum => 300;
            public bool DeclineReplayForceKeyed => true;
            public int DeclineReplayForceKeyedCount => 2;
            public int DeclineReplayCount => 10;
            public int FailureReplayTimer => 5;
            public int RejectReplayTimer => 1440;
            public int OfflineFailurePurgeAge => 2;
            public int OfflineReplayDays => 0;
            public bool AllowErrorResultReplay => false;
            public int PoisonReplayLimit => int.MaxValue;
            public int PurgeTimeout => 30;
            public bool IAcknowledgeThisServerIsOffline => false;
            public int OfflineMaxDays => 3;
            public decimal OfflineMaxAmount => 100m;
        }

        // Requests are amounts as text; the host answer is chosen per test.
        private sealed class Handler : ISfcHandler<string, string>
        {
            public OnlineResult Answer = OnlineResult.Approved;
            public readonly List<string> Sent = new List<string>();
            public readonly SemaphoreSlim Replayed = new SemaphoreSlim(0);

            public override ReplayResult<string> RunTransaction(SafRequestRecord safRequest, string request, bool forceToKeyed, bool archive)
            {
                Sent.Add(request);
                return Answer == OnlineResult.NoResponse
                    ? ReplayResult<string>.NoResponse()
                    : ReplayResult<string>.Response(Answer, "REAL-" + safRequest.safRequestId, "answer " + request);
            }

            public override string DecodeRequest(byte[] request) => Encoding.UTF8.GetString(request);
            public override string DecodeResponse(byte[] request) => Encoding.UTF8.GetString(request);
            public override byte[] EncodeRequest(string request) => Encoding.UTF8.GetBytes(request);
            public override byte[] EncodeResponse(string request) => Encoding.UTF8.GetBytes(request);
            public override bool Lock() => true;
            public override bool Unlock() { Replayed.Release(); return true; }
            public override bool IsShuttingDown() => false;
            public override decimal GetApprovedAmount(string data) => decimal.Parse(data, CultureInfo.InvariantCulture);
        }

        private sealed class Logger : ISfcLogger
        {
            public void Log(string message) { }
            public void Log(string format, params object[] args) { }
            public void LogMessage(Exception e) { }
            public void LogMessage(string message) { }
            public void LogMessage(string format, params object[] args) { }
            public void LogMessage(LogLevel level, string message) { }
            public void LogMessage(LogLevel level, string format, params object[] args) { }
        }

        private sealed class Request : IRequest
        {
            public SafMode SafMode => SafMode.Forwardable;
            public decimal Amount { get; set; }
            public string CardType => "visa";
            public string EntryMode => "swiped";
            public bool HasOnlinePin => false;
            public bool HasUnencryptedCardInfo => false;
            public decimal FloorLimit => 0m;
            public bool ApplyFloorLimit => false;
            public DateTime ExpiryDate => DateTime.Today.AddYears(2);
            public string RequestType => "Sale";
        }

        private sealed class NoRules : IApprovalRules
        {
            public string[] OfflineDeclineCardTypes => new[] { "gift" };
            public string[] OfflineDeclineEntryModes => new string[0];
            public string[] OfflineDeclineRequestTypes => new string[0];
        }

        public StoreAndForwardControllerTests()
        {
            Directory.CreateDirectory(_dir);
            _config = new Config { ConnectionString = "Data Source=" + Path.Combine(_dir, "offline.db") };
            _db = new SafDatabase<string, string>(_config, _handler, _logger);
        }

        public void Dispose()
        {
            SfcDaemon<string, string>.Instance?.Stop();
            _db.Dispose();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private StoreAndForwardController<string, string> StartController(int maxConsecutiveOffline = 1)
        {
            return new StoreAndForwardController<string, string>(_config, _config, _handler, _db,
                new ForceOfflineOverride(_logger), maxConsecutiveOffline, _logger);
        }

        // Makes the replay timer the controller started fire now (its first tick is at least a
        // minute away), then waits until the handler has been released once per replayed record.
        private void ReplayOnce(int records = 1)
        {
            var timer = (Timer)typeof(SfcDaemon<string, string>)
                .GetField("_offlineTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(SfcDaemon<string, string>.Instance);
            timer.Change(0, Timeout.Infinite);
            for (int i = 0; i < records; ++i)
                Assert.True(_handler.Replayed.Wait(TimeSpan.FromSeconds(20)));
        }

        [Fact]
        public void StoresWhileOfflineAndReplaysThroughTheHandlerWhenTheTimerFires()
        {
            var controller = StartController();
            Assert.Equal(SafErrorCode.Ok, _db.AddRecord("60", Type, "S1", NoVoidCode.None, RequestIdType.None, null, out var id));
            Assert.Equal(SafErrorCode.Ok, _db.AddRecord("10", Type, "S2", NoVoidCode.None, RequestIdType.None, null, out _));
            Assert.True(controller.ConsecutiveOfflineEvents.LimitExceeded(false));
            Assert.False(controller.ConsecutiveOfflineEvents.LimitExceeded(true));

            ReplayOnce(2);

            Assert.Equal(new[] { "60", "10" }, _handler.Sent);
            var record = _db.GetDataBySafRequestId(Type, "S1");
            Assert.Equal((SafCompletionStatus.Complete, "REAL-S1"), (record.completionStatus, record.realRequestId));
            Assert.Equal("answer 60", _handler.DecodeResponse(record.responseData));
            Assert.NotNull(_db.GetLastNonOfflineDate());
            Assert.False(controller.ConsecutiveOfflineEvents.LimitExceeded(false));
            Assert.Equal(0, controller.ResetConsecutiveOfflineEvents());
        }

        [Fact]
        public void DeclinedAndUnansweredReplaysAreRetriedLater()
        {
            StartController();
            _db.AddRecord("5", Type, "S1", NoVoidCode.None, RequestIdType.None, null, out var id);

            _handler.Answer = OnlineResult.Declined;
            ReplayOnce();
            var record = _db.GetDataBySafRequestId(Type, "S1");
            Assert.Equal((SafCompletionStatus.Pending, 1), (record.completionStatus, record.rejectCount));
            Assert.True(record.retryAfter > DateTime.UtcNow.AddHours(23));

            Assert.Equal(SafErrorCode.Ok, _db.AddRecord("6", Type, "S2", NoVoidCode.None, RequestIdType.None, null, out _));
            _handler.Answer = OnlineResult.NoResponse;
            _handler.Sent.Clear();
            ReplayOnce();
            Assert.Equal(new[] { "6" }, _handler.Sent);
            Assert.Equal(SafCompletionStatus.Pending, _db.GetDataBySafRequestId(Type, "S2").completionStatus);
        }

        [Fact]
        public void RefusesOfflineApprovalPastItsOfflineLimits()
        {
            StartController();
            var rules = new StoreAndForwardRules(OfflineLimitTracker.Instance);

            // Never online: past the day limit.
            Assert.True(OfflineLimitTracker.Instance.ExceedsOfflineFailureHistory());
            Assert.Equal(SafResponse.Declined, rules.ApproveOffline(new Request { Amount = 1 }, new NoRules(), out var reason));
            Assert.Equal("Offline day limit exceeded", reason);

            _db.SetLastNonOfflineDate();
            Assert.False(OfflineLimitTracker.Instance.ExceedsOfflineFailureHistory());

            // 60 stored: 40 more reaches the 100 limit, 30 more does not.
            _db.AddRecord("60", Type, "S1", NoVoidCode.None, RequestIdType.None, null, out _);
            Assert.Equal(SafResponse.Declined, rules.ApproveOffline(new Request { Amount = 40 }, new NoRules(), out reason));
            Assert.Equal("Offline amount limit exceeded", reason);
            Assert.Equal(SafResponse.Approved, rules.ApproveOffline(new Request { Amount = 30 }, new NoRules(), out _));

            // Once replayed, the stored amount no longer counts.
            ReplayOnce();
            Assert.False(OfflineLimitTracker.Instance.ExceedsOfflineFailureAmount(40));
        }
    }
}
