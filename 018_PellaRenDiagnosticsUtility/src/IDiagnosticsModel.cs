using PellaRen.Diagnostics.Framework;
using System.Drawing;
using System.Threading.Tasks;

namespace PellaRen.Diagnostics.Utility
{
    /// <summary>
    /// One grid row: a check's display values, its possible actions and its result.
    /// </summary>
    public interface IDiagnosticsModel
    {
        /// <summary>
        /// Name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Status
        /// </summary>
        DiagnosticStatus Status { get; }

        /// <summary>
        /// StatusImage
        /// </summary>
        Bitmap StatusImage { get; }

        /// <summary>
        /// Result
        /// </summary>
        string Result { get; }

        /// <summary>
        /// Message
        /// </summary>
        string Message { get;  }

        /// <summary>
        /// Actions
        /// </summary>
        string[] Actions { get; }

        /// <summary>
        /// DiagnosticResult
        /// </summary>
        DiagnosticResult DiagnosticResult { get; }

        /// <summary>
        /// Run
        /// </summary>
        Task RunAsync();
    }
}
