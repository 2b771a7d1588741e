using System;
using System.Diagnostics.CodeAnalysis;

namespace PellaRen.Windows.Services
{
    /// <summary>
    /// One running process.
    /// </summary>
    public interface IRusProcessController : IDisposable
    {
        string Name { get; }

        int Id { get; }

        bool HasExited { get; }

        void Kill();

        bool TryGetExecutablePath([NotNullWhen(true)] out string path);
    }
}
