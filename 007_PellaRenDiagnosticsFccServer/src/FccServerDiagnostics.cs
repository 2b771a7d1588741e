/*
 * Exposes a diagnostic set with a fixed name, a fixed sort order and one service check, built from
 * the service name constant.
 */
using System.Collections.Generic;
using PellaRen.Diagnostics.Framework;

[assembly: PellaRenDiagnosticAssembly]

namespace PellaRen.Diagnostics.FccServer
{
    public class FccServerDiagnostics : IDiagnosticSet
    {
        private const string _serviceName = "FCCServerSvc";
        private const string _serviceDisplayName = "FCC Server Service";

        public string Name
        {
            get
            {
                return "Server Service";
            }
        }

        public List<IDiagnostic> Diagnostics
        {
            get
            {
                // A new list is built on every read, so a caller that changes it does not alter
                // later reads.
                return new List<IDiagnostic>
                {
                    new Framework.Generic.ServiceDiagnostic("FCC Server Service Check", _serviceName)
                };
            }
        }

        public int SortOrder
        {
            get{
                // The value is constant, so it is the same on every read.
                return 100;
            }
        }
    }
}
