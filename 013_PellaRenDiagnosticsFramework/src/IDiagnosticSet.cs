using System.Collections.Generic;

namespace PellaRen.Diagnostics.Framework
{
    /// <summary>
    /// This interface requires that each implementing class provides a name, a sort order,
    /// and a list of diagnostics to be evaluated.
    /// 
    /// Diagnostics is a list of all IDiagnostics which needs to be evaluated for this
    /// IDiagnosticSet.
    /// </summary>
    public interface IDiagnosticSet
    {
        string Name { get; }
        /// <summary>
        /// SortOrder is not read by the engine when loading or running sets.
        /// </summary>
        int SortOrder { get; }
        /// <summary>
        /// Each diagnostic is evaluated in list order, and any Failed child fails the whole set.
        /// </summary>
        List<IDiagnostic> Diagnostics { get; }
    }
}
