using System.Diagnostics;
using OperaServiceLibrary;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary
{
    /// <summary>
    /// The counter categories the service registers at start (and with -perfreg), without which
    /// the logger's counters cannot be opened.
    /// </summary>
    public class PerfCounterTests
    {
        [Fact]
        public void RegisteredCategoriesLetTheServiceCountersOpen()
        {
            FigaroPerfCounterInstallHelper.EnsureCountersRegistered();

            Assert.True(PerformanceCounterCategory.Exists(FigaroServicePerfCounters.CategoryName));
            Assert.True(PerformanceCounterCategory.Exists(FigaroRequestPerfCounters.CategoryName));
            var counters = FigaroServicePerfCounterHelper.GetInstance();
            counters.LogEventQueued();
            counters.LogEventFinished(Stopwatch.StartNew());
        }
    }
}
