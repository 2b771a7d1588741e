/*
 * Turns log messages into timestamped console lines; LogMessage builds each line and queues it,
 * and ProcessWorkItem later writes it to standard output.
 */
using System;

namespace FreewaySusannaService
{
    class DebugConsoleLogger : MiscUtils.SerializedWorkQueue<string>, WelsaLor.Logging.IConsoleLogger
    {
        public void LogMessage(string subname, string message)
        {
            var now = DateTime.Now;
            // Example: subname "service" and message "ready" give "[2024-01-05 09:30:00] (service)
            // ready", using local time.
            var output = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] ({1}) {2}", now, subname, message);
            QueueWorkItem(output);
        }

        public void LogMessage(string format, params object[] args)
        {
            // Format-string calls always carry the subname "service".
            LogMessage("service", string.Format(format, args));
        }

        protected override void ProcessWorkItem(string item)
        {
            Console.WriteLine(item);
        }

        /// <summary>
        /// Write failures are reported on standard error, and any failure there is swallowed, so
        /// logging never throws from here.
        /// </summary>
        protected override void WorkItemFailed(string item, Exception ex)
        {
            try
            {
                Console.Error.WriteLine("ERROR: Unable to write to stdout! {0}", ex.ToString());
            }
            catch
            {
            }
        }
    }
}
