using System;
using System.Collections.Generic;
using PellaRen.Diagnostics.Framework;
using Xunit;

namespace Enterprise.Tests.DiagnosticsFramework
{
    public class DiagnosticEngineTests
    {
        class Check : IDiagnostic
        {
            private readonly DiagnosticStatus _status;
            public Check(string name, DiagnosticStatus status) { Name = name; _status = status; }
            public string Name { get; }
            public DiagnosticResult Evaluate() => new DiagnosticResult(Name, _status, _status.ToString(), "");
            public string[] Actions => new string[0];
            public DiagnosticResult Act(string action) => new DiagnosticResult(Name, false, "unsupported", action);
        }

        class Set : IDiagnosticSet
        {
            public string Name { get; set; }
            public int SortOrder => 0;
            public List<IDiagnostic> Diagnostics { get; set; }
        }

        [Fact]
        public void SetFailsWhenAnyChildFailsAndPassesOtherwise()
        {
            var results = DiagnosticEngine.ProcessDiagnostics(new[]
            {
                new Set { Name = "ok", Diagnostics = new List<IDiagnostic> { new Check("a", DiagnosticStatus.Passed), new Check("w", DiagnosticStatus.Warning) } },
                new Set { Name = "bad", Diagnostics = new List<IDiagnostic> { new Check("a", DiagnosticStatus.Passed), new Check("b", DiagnosticStatus.Failed) } },
            });

            Assert.Equal(DiagnosticStatus.Passed, results[0].Status);
            Assert.Equal(DiagnosticStatus.Failed, results[1].Status);
            Assert.Equal("Failed", results[1].Result);
            Assert.Equal(2, results[1].ChildResults.Count);
        }

        [Fact]
        public void ExceptionBecomesAFailedResult()
        {
            var result = DiagnosticResult.FromException("svc", new InvalidOperationException("down"));
            Assert.Equal(DiagnosticStatus.Failed, result.Status);
            Assert.Equal("Failed: down", result.Result);
        }
    }
}
