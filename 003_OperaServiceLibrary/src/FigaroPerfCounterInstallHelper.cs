/*
 * Keeps the two Figaro performance counter categories, one service-level and one per-request,
 * registered through PerfCounterUtil. Each method acts on both categories, service category first,
 * and passes each category's name, help text, type and counter class.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using PerformanceCounterTools;

namespace OperaServiceLibrary
{
    public static class FigaroPerfCounterInstallHelper
    {
        public static void EnsureCountersRegistered()
        {
            // Called once for each category, so adding a category means adding a matching call
            // here and in each method below.
            PerfCounterUtil.EnsureRegistered(
                FigaroServicePerfCounters.CategoryName,
                FigaroServicePerfCounters.CategoryHelp,
                FigaroServicePerfCounters.CategoryType,
                typeof(FigaroServicePerfCounters));
            PerfCounterUtil.EnsureRegistered(
                FigaroRequestPerfCounters.CategoryName,
                FigaroRequestPerfCounters.CategoryHelp,
                FigaroRequestPerfCounters.CategoryType,
                typeof(FigaroRequestPerfCounters));
        }

        public static void UnregisterCounters()
        {
            // Removes the categories by name only, in the same order as registration.
            PerfCounterUtil.Unregister(FigaroServicePerfCounters.CategoryName);
            PerfCounterUtil.Unregister(FigaroRequestPerfCounters.CategoryName);
        }

        public static void ReregisterCounters()
        {
            // Uses the same arguments as EnsureCountersRegistered, but goes through ForceRegister.
            PerfCounterUtil.ForceRegister(
                FigaroServicePerfCounters.CategoryName,
                FigaroServicePerfCounters.CategoryHelp,
                FigaroServicePerfCounters.CategoryType,
                typeof(FigaroServicePerfCounters));
            PerfCounterUtil.ForceRegister(
                FigaroRequestPerfCounters.CategoryName,
                FigaroRequestPerfCounters.CategoryHelp,
                FigaroRequestPerfCounters.CategoryType,
                typeof(FigaroRequestPerfCounters));
        }

        public static PerformanceCounterInstaller[] CreateCounterInstallers(Installer parent)
        {
            // Returns two installers built for the given parent installer, in the same order, with
            // the service category first.
            return new List<PerformanceCounterInstaller>
            {
                PerfCounterUtil.CreateInstaller(
                    parent,
                    FigaroServicePerfCounters.CategoryName,
                    FigaroServicePerfCounters.CategoryHelp,
                    FigaroServicePerfCounters.CategoryType,
                    typeof(FigaroServicePerfCounters)),
                PerfCounterUtil.CreateInstaller(
                    parent,
                    FigaroRequestPerfCounters.CategoryName,
                    FigaroRequestPerfCounters.CategoryHelp,
                    FigaroRequestPerfCounters.CategoryType,
                    typeof(FigaroRequestPerfCounters)),
            }.ToArray();
        }
    }
}
