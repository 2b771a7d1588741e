using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PellaRen.Diagnostics.FccServer;
using PellaRen.Diagnostics.Framework;
using PellaRen.Diagnostics.Utility;
using Xunit;

namespace Enterprise.Tests.DiagnosticsUtility
{
    public class DiagnosticsUtilityTests
    {
        class Check : IDiagnostic
        {
            private readonly Func<DiagnosticResult> _evaluate;
            public Check(string name, Func<DiagnosticResult> evaluate) { Name = name; _evaluate = evaluate; }
            public string Name { get; }
            public DiagnosticResult Evaluate() => _evaluate();
            public string[] Actions => new string[0];
            public DiagnosticResult Act(string action) => new DiagnosticResult(Name, false, "unsupported", action);
        }

        class Set : IDiagnosticSet
        {
            public string Name { get; set; }
            public int SortOrder { get; set; }
            public List<IDiagnostic> Diagnostics { get; set; }
        }

        [Fact]
        public void LoadReportsFindsTheFccServerPlugIn()
        {
            var sets = DiagnosticEngine.LoadReports();

            var fccServer = sets.OfType<FccServerDiagnostics>().First();
            Assert.Equal("Server Service", fccServer.Name);
            Assert.Equal("FCC Server Service Check", fccServer.Diagnostics.Single().Name);
        }

        [Fact]
        public void UnreachableServiceIsReportedAsFailedNotThrown()
        {
            // FccServerSvc is not installed here (and Mono has no service control manager).
            var result = DiagnosticEngine.ProcessDiagnostics(new IDiagnosticSet[] { new FccServerDiagnostics() }).Single();

            Assert.Equal(DiagnosticStatus.Failed, result.Status);
            Assert.Equal(DiagnosticStatus.Failed, result.ChildResults.Single().Status);
            Assert.Contains("FCC Server Service Check", result.ChildResults.Single().Message);
        }

        [Fact]
        public void RunShowsTheResultInTheRowAndAThrowingCheckBecomesAFailedRow()
        {
            // DiagnosticsViewModel needs a DataGridView, which Mono cannot create without a
            // display; its RunAsync starts each row's run, tested here.
            var passing = new DiagnosticsModel(new Check("ok", () => new DiagnosticResult("ok", true, "Success", "fine")));
            var throwing = new DiagnosticsModel(new Check("throws", () => throw new InvalidOperationException("down")));
            var changed = 0;
            passing.PropertyChanged += (s, e) => changed++;

            Task.WaitAll(passing.RunAsync(), throwing.RunAsync());

            Assert.Equal(DiagnosticStatus.Passed, passing.Status);
            Assert.Equal("fine", passing.Message);
            Assert.Equal(2, changed);
            Assert.Equal(DiagnosticStatus.Failed, throwing.Status);
            Assert.Equal("Failed: down", throwing.Result);
            Assert.Equal(DiagnosticStatus.Failed, throwing.DiagnosticResult.Status);
        }
    }
}
