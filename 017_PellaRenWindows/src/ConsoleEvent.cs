using System;

namespace PellaRen.Windows
{
    /// <summary>
    /// Raises ConsoleControl on Ctrl+C and Ctrl+Break, through Console.CancelKeyPress (which
    /// works on Windows and under Mono alike). The process keeps running when a handler sets
    /// Handled.
    /// </summary>
    public static class ConsoleEvent
    {
        private static readonly object _syncRoot = new object();
        private static EventHandler<ConsoleEventArgs> _consoleControl;

        public static event EventHandler<ConsoleEventArgs> ConsoleControl
        {
            add
            {
                lock (_syncRoot)
                {
                    if (_consoleControl == null)
                    {
                        Console.CancelKeyPress += OnCancelKeyPress;
                    }
                    _consoleControl += value;
                }
            }
            remove
            {
                lock (_syncRoot)
                {
                    _consoleControl -= value;
                    if (_consoleControl == null)
                    {
                        Console.CancelKeyPress -= OnCancelKeyPress;
                    }
                }
            }
        }

        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            EventHandler<ConsoleEventArgs> handlers;
            lock (_syncRoot)
            {
                handlers = _consoleControl;
            }

            var args = new ConsoleEventArgs(e.SpecialKey);
            handlers?.Invoke(null, args);
            e.Cancel = args.Handled;
        }
    }
}
