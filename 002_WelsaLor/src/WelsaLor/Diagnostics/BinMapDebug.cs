/*
 * Gates debug logging for the binmap area on the "logLevel.binmap" app setting, which the static
 * constructor reads once. Initialize keeps the logger only when that setting is on. Enabled, both
 * Debug overloads and TraceDownloadRequest all depend on whether a logger was stored, so before
 * Initialize, or while the setting is off, every call does nothing. Each message gets the
 * "[binmap] " prefix. TraceDownloadRequest writes one log line that describes a WebRequest and its
 * proxy.
 */
using MsrLib.Logging;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using Atlas.Utilities;

namespace WelsaLor.Diagnostics
{
    public static class BinMapDebug
    {
        /// <summary>
        /// Set only in the static constructor, so a change to the setting after the type is first
        /// used has no effect.
        /// </summary>
        private static readonly bool _enabled;
        private static IMsrLogger _logger;

        /// <summary>
        /// Reports whether a logger was stored, not the setting itself, so it stays false until
        /// Initialize runs with the setting on.
        /// </summary>
        public static bool Enabled => (_logger != null);

        static BinMapDebug()
        {
            // Exact, case-sensitive match: "Debug" or a missing key leaves logging off.
            _enabled = (ConfigurationManager.AppSettings["logLevel.binmap"] == "debug");
        }

        public static void Initialize(IMsrLogger logger)
        {
            if (_enabled)
            {
                // When logging is off the logger is dropped, and every later Debug call sees null
                // and returns.
                _logger = logger;
            }
        }

        public static void Debug(string message)
        {
            _logger?.LogMessage(MsrLogLevel.Debug, "[binmap] " + message);
        }

        public static void Debug(string format, params object[] args)
        {
            _logger?.LogMessage(MsrLogLevel.Debug, "[binmap] " + format, args);
        }

        /// <summary>
        /// Allows us to debug a WebRequest (and it's proxy, if present).
        /// </summary>
        /// <param name="req">The WebRequest object</param>
        public static void TraceDownloadRequest(WebRequest req)
        {
            // Reads the field once into a local so one null check covers the whole method.
            var logger = _logger;
            if (logger == null) return;

            // Formats through QuotingFormatProvider, which the {2:Q} specifier below depends on.
            var sw = new StringWriter(QuotingFormatProvider.Instance);
            sw.Write("[binmap] Downloading binmap");
            // Any exception from reading the request or its proxy is added to the text instead of
            // being thrown, and the partial line is still logged.
            try
            {
                sw.Write(" using {0}:", req.GetType().Name);
                sw.Write(" RequestUri={0}", req.RequestUri);
                sw.Write(" Timeout={0}", req.Timeout);
                sw.Write(" Proxy=");
                if (req.Proxy == null)
                {
                    sw.Write("(null)");
                }
                else
                {
                    sw.Write("{0} -> Bypass={1}, Address={2:Q}",
                        req.Proxy.GetType(),
                        req.Proxy.IsBypassed(req.RequestUri),
                        req.Proxy.GetProxy(req.RequestUri));
                }

                if (req is HttpWebRequest hreq)
                {
                    // ServicePoint exists only on HttpWebRequest, so other request types omit this
                    // field.
                    sw.Write(" ServicePoint={0}",
                        hreq.ServicePoint?.Address);
                }
            }
            catch (Exception ex)
            {
                sw.Write($" {ex.GetType().Name}: {ex.Message}");
            }
            logger.LogMessage(MsrLogLevel.Debug, sw.ToString());
        }
    }
}
