/*
 * Turns unhandled-exception events into a critical log entry. The event overload replaces null
 * arguments, a null exception object, or a thrown object that is not an Exception with a
 * descriptive Exception, then passes it to the Exception overload. That overload substitutes an
 * exception for null and logs only when Logger has been assigned, so Logger must be set before
 * unhandled exceptions are recorded.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.ExceptionServices;

namespace RemoteUpdateService
{
    static class UnhandledExceptionHandler
    {
        internal static ILogger Logger { get; set; }

        /// <summary>
        /// The attribute asks the runtime to deliver corrupted-state exceptions to this handler as
        /// well.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            if (eventArgs == null)
            {
                OnUnhandledException(new Exception("UnhandledException event raised but eventArgs is null!"));
                return;
            }

            var unhandledException = eventArgs.ExceptionObject as Exception;

            if (unhandledException == null)
            {
                if (eventArgs.ExceptionObject == null)
                {
                    unhandledException = new Exception("UnhandledException event raised but ExceptionObject is null!");
                }
                else
                {
                    // Non-Exception objects can be thrown from other languages; recording the
                    // assembly-qualified type name keeps some trace of what was thrown.
                    unhandledException = new Exception("The unhandled exception doesn't derive from Exception. Type: " + eventArgs.ExceptionObject.GetType().AssemblyQualifiedName);
                }
            }
            OnUnhandledException(unhandledException);
        }
        public static void OnUnhandledException(Exception unhandledException)
        {
            if (unhandledException == null)
            {
                unhandledException = new Exception("UnhandledExceptionHandler.OnUnhandledException called but unhandledException is null!");
            }
            // With no Logger set, nothing is recorded, not even on the console.
            if (Logger != null)
            {
                LogUnhandledException(unhandledException);
            }
        }

        private static void LogUnhandledException(Exception unhandledException)
        {
            try
            {
                Logger?.LogCritical($"Error: Unhandled exception in service: {unhandledException}");
            }
            catch(Exception ex)
            {
                // Falls back to the console so that a failing logger does not raise a new
                // exception from inside the handler.
                Console.WriteLine($"Error: Exception writing to service log: {ex}");
            }
        }
    }
}
