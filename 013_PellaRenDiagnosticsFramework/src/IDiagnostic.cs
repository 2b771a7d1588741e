namespace PellaRen.Diagnostics.Framework
{
    /// <summary>
    /// This interface requires that each implementing class provides a name and a method to check the status.
    /// 
    /// Optionally, also an array of strings can be returned to indicate actions which may be run on the diagnostic.
    /// </summary>
    public interface IDiagnostic
    {
        string Name { get; }
        DiagnosticResult Evaluate();
        /// <summary>
        /// Actions may depend on the last Evaluate call, so read them after evaluating.
        /// </summary>
        string[] Actions { get; }
        /// <summary>
        /// Act is expected to report an unsupported action as a Failed result instead of throwing.
        /// </summary>
        DiagnosticResult Act(string action);
    }
}
