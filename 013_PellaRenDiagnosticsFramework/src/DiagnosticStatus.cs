/*
 * Status codes carried by DiagnosticResult; set results roll up Failed over Passed.
 */
namespace PellaRen.Diagnostics.Framework
{
    public enum DiagnosticStatus
    {
        Running = 0,
        Passed = 1,
        Warning = 2,
        Failed = 3
    }
}
