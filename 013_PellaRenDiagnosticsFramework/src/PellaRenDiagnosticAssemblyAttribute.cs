/*
 * Marks an assembly so the engine's discovery scans it for diagnostic sets.
 */
using System;
using System.Reflection;

namespace PellaRen.Diagnostics.Framework
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class PellaRenDiagnosticAssemblyAttribute : Attribute
    {
        public PellaRenDiagnosticAssemblyAttribute() { }
    }
}
