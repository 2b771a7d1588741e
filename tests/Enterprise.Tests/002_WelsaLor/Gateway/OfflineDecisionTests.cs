using System;
using System.Collections.Generic;
using MsrLib;
using MsrLib.Logging;
using PellaRen.Components.OfflineTracker;
using PellaRen.StoreAndForwardComponent;
using PellaRen.StoreAndForwardComponent.Enums;
using WelsaLor.Offline;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.WelsaLorGateway
{
    // The forced-offline and store-and-forward decisions the gateway side makes before it calls
    // Freeway.
    public class OfflineDecisionTests
    {
        private sealed class SfcLog : ISfcLogger
        {
            public void Log(string message) { }
            public void Log(string format, params object[] args) { }
            public void LogMessage(Exception e) { }
            public void LogMessage(string message) { }
            public void LogMessage(string format, params object[] args) { }
            public void LogMessage(LogLevel level, string message) { }
            public void LogMessage(LogLevel level, string format, params object[] args) { }
        }

        private sealed class MsrLog : IMsrLogger
        {
            public bool WillLog(MsrLogLevel level) => false;
            public void LogMessage(MsrLogLevel level, string message) { }
            public void LogMessage(MsrLogLevel level, string format, params object[] args) { }
        }

        private sealed class Request : IRequest
        {
            public SafMode SafMode => SafMode.Forwardable;
            public decimal Amount => 10m;
            public string CardType => "credit";
            public string EntryMode => "swiped";
            public bool HasOnlinePin => false;
            public bool HasUnencryptedCardInfo => false;
            public decimal FloorLimit => 0m;
            public bool ApplyFloorLimit => false;
            public DateTime ExpiryDate { get; set; } = DateTime.Now.AddYears(2);
            public string RequestType => "Payment";
        }

        [Fact]
        public void SafRulesDeclineMacValidationAndCashbackBeforeTheBaseRules()
        {
            string reason;
            Assert.False(new SafRules(ValidationMode.None, false).DeclineOffline(new Request(), out reason));
            Assert.Null(reason);

            Assert.True(new SafRules(ValidationMode.FreewayMac, false).DeclineOffline(new Request(), out reason));
            Assert.Equal("FreewayMAC Validation not supported offline", reason);

            Assert.True(new SafRules(ValidationMode.None, true).DeclineOffline(new Request(), out reason));
            Assert.Equal("Request with Cashback not supported offline", reason);

            // Past its own checks a request gets the base rules.
            Assert.True(new SafRules(ValidationMode.None, false).DeclineOffline(new Request { ExpiryDate = DateTime.Now.AddDays(-40) }, out reason));
            Assert.Equal("Card expired", reason);
        }

        [Fact]
        public void ForceOfflineFollowsTheGoOfflineOverrideAndTheOfflineCounter()
        {
            var counter = new AtomicCounter(new SfcLog(), "test", 1);
            using (var tracker = new SAFForceOfflineTracker(new SfcLog(), new List<IForceOffline>()))
            {
                tracker.SetCounter(counter);
                FCCOfflineTrackerTool.SetOfflineTracker(tracker);
                try
                {
                    Assert.False(FCCOfflineTrackerTool.IsForceOffline(false, false));

                    FCCOfflineTrackerTool.SetOverrideOfflineStatus(true, new MsrLog());
                    Assert.True(FCCOfflineTrackerTool.IsForceOffline(false, false));
                    Assert.False(FCCOfflineTrackerTool.IsForceOffline(true, false));
                    FCCOfflineTrackerTool.SetOverrideOfflineStatus(false, new MsrLog());
                    Assert.False(FCCOfflineTrackerTool.IsForceOffline(false, false));

                    // Past its limit the counter forces offline, but not a replay or a forced-online call.
                    counter.Increment();
                    counter.Increment();
                    Assert.True(FCCOfflineTrackerTool.IsForceOffline(false, false));
                    Assert.False(FCCOfflineTrackerTool.IsForceOffline(false, true));
                    Assert.False(FCCOfflineTrackerTool.IsForceOffline(true, false));
                }
                finally
                {
                    FCCOfflineTrackerTool.SetOfflineTracker(null);
                }
            }
        }
    }
}
