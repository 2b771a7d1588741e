/*
 * Wraps a System.Diagnostics.Process behind IRusProcessController, forwarding its name, id, exit
 * state and Kill, and reading the executable path without throwing. Who owns the Process depends
 * on leaveOpen: by default Dispose disposes it, and with leaveOpen true the caller keeps it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace PellaRen.Windows.Services
{
    public sealed class RusProcessController :
        IRusProcessController,
        IDisposable
    {
        private readonly Process _process;
        private readonly bool _leaveOpen;

        public RusProcessController(Process process, bool leaveOpen = false)
        {
            _process = process ?? throw new ArgumentNullException(nameof(process));
            _leaveOpen = leaveOpen;
        }

        public string Name => _process.ProcessName;

        public int Id => _process.Id;

        public bool HasExited => _process.HasExited;

        public void Kill() => _process.Kill();

        /// <summary>
        /// Reading MainModule can fail for processes that have exited or cannot be inspected; those
        /// two exception types give false and a null path, and any other exception propagates.
        /// </summary>
        public bool TryGetExecutablePath([NotNullWhen(true)] out string path)
        {
            try
            {
                path = _process.MainModule.FileName;
                return true;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                path = null;
                return false;
            }
        }

        public void Dispose()
        {
            // With leaveOpen true the wrapped Process is left for its creator to dispose.
            if (!_leaveOpen)
            {
                _process.Dispose();
            }
        }
    }
}
