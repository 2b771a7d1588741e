using System;

namespace PellaRen.Windows
{
    /// <summary>
    /// A console control event (Ctrl+C or Ctrl+Break).
    /// </summary>
    public class ConsoleEventArgs : EventArgs
    {
        public ConsoleEventArgs(ConsoleSpecialKey key)
        {
            Key = key;
        }

        public ConsoleSpecialKey Key { get; }

        /// <summary>
        /// Set by a handler that takes care of the event, so the process is not ended at once.
        /// </summary>
        public bool Handled { get; set; }
    }
}
