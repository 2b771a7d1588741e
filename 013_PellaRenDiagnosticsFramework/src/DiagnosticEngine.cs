using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PellaRen.Diagnostics.Framework
{
    /// <summary>
    /// This class contains all the main methods to facilitate the diagnostic engine for PellaRen.
    /// </summary>
    public static class DiagnosticEngine
    {
        /// <summary>
        /// Runs every set in the order given and returns one rolled-up result per set; an empty
        /// input gives an empty list.
        /// </summary>
        public static IList<DiagnosticResult> ProcessDiagnostics(IEnumerable<IDiagnosticSet> diagnosticSets)
        {
            List<DiagnosticResult> report = new List<DiagnosticResult>();

            foreach (var set in diagnosticSets)
            {
                var result = ProcessDiagnosticReport(set);
                report.Add(result);
            }

            return report;
        }

        /// <summary>
        /// The set passes unless at least one child reports Failed; Warning or Running children
        /// leave it Passed, and a set with no diagnostics passes.
        /// </summary>
        public static DiagnosticResult ProcessDiagnosticReport(IDiagnosticSet diagnosticSet)
        {
            List<DiagnosticResult> results = new List<DiagnosticResult>();

            DiagnosticStatus overallStatus = DiagnosticStatus.Passed;

            foreach (var diagnostic in diagnosticSet.Diagnostics)
            {
                // Evaluate is called directly, so an exception thrown by a diagnostic aborts the
                // whole set and every later set.
                var result = diagnostic.Evaluate();
                results.Add(result);

                if (result.Status == DiagnosticStatus.Failed)
                    overallStatus = DiagnosticStatus.Failed;
            }

            // The overall status text doubles as the Result string, e.g. "Failed", and the
            // children are attached as ChildResults.
            return new DiagnosticResult(diagnosticSet.Name, overallStatus, overallStatus.ToString(), string.Empty, results);
        }

        /// <summary>
        /// Gathers sets from assemblies already loaded, then from DLLs in the diagnostics folder
        /// that are not already loaded from the same path.
        /// </summary>
        public static IList<IDiagnosticSet> LoadReports()
        {
            List<IDiagnosticSet> reports = new List<IDiagnosticSet>();

            // assembly with interface is already loaded, fill the reports list with all
            // instances of the classes that implement this interface
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            var loadedPaths = new HashSet<string>(loadedAssemblies.Where(a => !a.IsDynamic).Select(a => a.Location), StringComparer.OrdinalIgnoreCase);
            foreach (var assembly in loadedAssemblies)
            {
                reports.AddRange(FillInterfaces<IDiagnosticSet>(assembly));
            }

            // check for an override to the diagnostics folder
            var diagnosticsFolder = ConfigurationManager.AppSettings["diagnosticsFolder"] ?? string.Empty;
            // An empty or relative setting is resolved against this assembly's folder; with no
            // setting the folder scanned is that folder itself.
            if (!Path.IsPathRooted(diagnosticsFolder))
                diagnosticsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), diagnosticsFolder);

            // load each assembly found directly in the diagnostics folder
            if (Directory.Exists(diagnosticsFolder))
            {
                var dllFiles = Directory.GetFiles(diagnosticsFolder, "*.dll", SearchOption.TopDirectoryOnly);
                foreach (var dllFile in dllFiles)
                {
                    // LoadFile loads each file by path; files already loaded or not managed
                    // assemblies are skipped.
                    if (loadedPaths.Contains(Path.GetFullPath(dllFile)))
                        continue;
                    Assembly assembly;
                    try
                    {
                        assembly = Assembly.LoadFile(dllFile);
                    }
                    catch (BadImageFormatException)
                    {
                        continue;
                    }
                    reports.AddRange(FillInterfaces<IDiagnosticSet>(assembly));
                }
            }

            return reports;
        }

        //look in the assembly for classes implementing an interface
        private static IEnumerable<T> FillInterfaces<T>(Assembly assembly)
        {
            Type[] exportedTypes;

            try
            {
                // Attribute lookup and GetExportedTypes can throw for assemblies that fail to
                // resolve or are dynamic; any such failure just contributes no sets.
                if (!assembly.GetCustomAttributes(typeof(PellaRenDiagnosticAssemblyAttribute), false).Cast<PellaRenDiagnosticAssemblyAttribute>().Any())
                    yield break;

                exportedTypes = assembly.GetExportedTypes();
            }
            catch (Exception)
            {
                yield break;
            }

            //extract just the classes from the assembly,which implement the given interface type
            var targetType = typeof(T);

            foreach (var type in exportedTypes)
            {
                // Abstract classes are skipped, and every match needs a public
                // parameterless constructor or CreateInstance throws.
                if (type.IsInterface || type.IsAbstract || !targetType.IsAssignableFrom(type))
                    continue;

                yield return (T)Activator.CreateInstance(type);
            }
        }
    }
}
