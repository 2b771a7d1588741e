/*
 * Creates RusProcessController objects for running or newly started processes, through the single
 * shared Instance because the constructor is private. GetProcessesByPath finds candidates by file
 * name and then keeps only those whose main module path equals the given path, ignoring case.
 * Every candidate that does not match, including one whose path cannot be read, is disposed at
 * once, so the caller owns only the returned controllers. The explicit interface members forward
 * to the typed methods, so both interfaces behave the same.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PellaRen.Windows.Services
{
    public sealed class RusProcessControllerFactory :
        IRusProcessControllerFactory<RusProcessController>,
        IRusProcessControllerFactory
    {
        private RusProcessControllerFactory()
        {
        }

        public IReadOnlyList<RusProcessController> GetProcessesByPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // GetProcessesByName expects a name without directory or extension; for example,
            // C:\Tools\agent.exe becomes agent.
            var name = Path.GetFileNameWithoutExtension(path);
            var processes = new List<RusProcessController>();
            foreach (var p in Process.GetProcessesByName(name))
            {
                var controller = new RusProcessController(p);

                if (controller.TryGetExecutablePath(out var executablePath) &&
                    path.Equals(executablePath, StringComparison.OrdinalIgnoreCase))
                {
                    processes.Add(controller);
                }
                else
                {
                    // Releases the Process handle of a candidate that is not returned.
                    controller.Dispose();
                }
            }

            return processes;
        }

        public RusProcessController Start(string path, string arguments = null)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var psi = new ProcessStartInfo(path);
            if (arguments != null)
            {
                psi.Arguments = arguments;
            }

            // Process.Start can return null when no new process is started, and the constructor
            // then throws ArgumentNullException.
            return new RusProcessController(Process.Start(psi));
        }

        IReadOnlyList<IRusProcessController> IRusProcessControllerFactory.GetProcessesByPath(string path)
            => GetProcessesByPath(path);

        IRusProcessController IRusProcessControllerFactory.Start(string path, string arguments)
            => Start(path, arguments);

        public static RusProcessControllerFactory Instance { get; } = new RusProcessControllerFactory();
    }
}
