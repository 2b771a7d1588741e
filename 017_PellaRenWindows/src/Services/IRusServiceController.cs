using System;
using System.Collections.Generic;

namespace PellaRen.Windows.Services
{
    /// <summary>
    /// One Windows service, controlled by name.
    /// </summary>
    public interface IRusServiceController : IDisposable
    {
        RusServiceStatus Status { get; }

        bool CanStop { get; }

        void Start(IReadOnlyList<string> arguments = null);

        void Stop();

        void WaitForStatus(RusServiceStatus desiredStatus, TimeSpan timeout);
    }
}
