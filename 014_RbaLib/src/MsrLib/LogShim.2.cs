/*
 * Adapts an IMsrLogger to the I_rlLogger interface through explicit implementations. Log calls and
 * the ShouldLog check are forwarded to the inner logger. The app name is kept as UTF-8 bytes and
 * decoded again on read. A level given to SetLogLevel is kept in a local field, but get_log_level
 * reports the inner logger's threshold instead.
 */
using PellaRen.LorroTra.Logger;
using MsrLib.Logging;
using System.Text;

namespace MsrLib {
    internal class LogShim : I_rlLogger {

        private IMsrLogger inner;

        private byte[] appid;
        private int logLevel = -3999;

        public LogShim(IMsrLogger inner) {
            this.inner = inner;
        }

        void I_rlLogger.add_log(string appID, int m_lvl, string module, string function, string file, uint line, string format, params object[] parms) {
            // appID is dropped, and the uint line number is cast to int for the inner logger.
            inner.LogFormat(m_lvl, module, function, file, (int)line, format, parms);
        }

        void I_rlLogger.SetAppName(string newAppname) {
            appid = Encoding.UTF8.GetBytes(newAppname);
        }

        void I_rlLogger.SetLogLevel(int logLevel) {
            this.logLevel = logLevel;
        }

        bool I_rlLogger.ShouldLog(string app, int logLevel) {
            // The app argument is ignored, so the answer rests only on the inner logger's WillLog
            // for that level.
            return inner.WillLog(logLevel);
        }

        string I_rlLogger.get_app_name() {
            return Encoding.UTF8.GetString(appid);
        }

        int I_rlLogger.get_log_level() {
            return inner.LogLevelThreshold;
        }
    }
}
