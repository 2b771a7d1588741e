/*
 * Adapts the component's ISfcLogger to the Hermes ILogger interface, so the Hermes database
 * factory can log through the same logger. A null logger gives back null instead of an adapter.
 */
using Hermes;
using System;
using System.Diagnostics.CodeAnalysis;

namespace PellaRen.StoreAndForwardComponent
{
    public static class LoggerExtensionMethods
    {
        /// <summary>
        /// The attribute tells nullable analysis that the result is non-null whenever the logger
        /// argument is non-null, which matches the early null return.
        /// </summary>
        [return: NotNullIfNotNull("logger")]
        public static ILogger AsHermesLogger(this PellaRen.Components.OfflineTracker.ISfcLogger logger)
        {
            if (logger == null)
            {
                return null;
            }

            return new HermesAdapter(logger);
        }

        private sealed class HermesAdapter : ILogger
        {
            private readonly Components.OfflineTracker.ISfcLogger _logger;

            public HermesAdapter(Components.OfflineTracker.ISfcLogger logger)
            {
                // The adapter rejects a null logger itself, although AsHermesLogger never passes
                // one.
                _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            }

            [Obsolete]
            public void Log(string message)
            {
                _logger.Log(message);
            }

            [Obsolete]
            public void Log(string format, params object[] args)
            {
                _logger.Log(format, args);
            }
        }
    }
}
