/*
 * Sets TCP keepalive timing on one socket through Socket.IOControl. A private struct holds the
 * enable flag, the idle time and the retry interval, and packs them as three little-endian 32-bit
 * integers into a 12-byte buffer. SetKeepAliveTimes builds that struct and passes its buffer with
 * the KeepAliveValues control code.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MsrLib {
    internal static class NetworkUtil {
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        private struct tcp_keepalive {
            private int on_off;
            private int keep_alive_time_ms;
            private int keep_alive_interval_ms;

            /// <param name="enabled">enable keepalive</param>
            /// <param name="keepAliveMs">keepalive time, MILLISECONDS! 1 hour is 3600000</param>
            /// <param name="keepAliveRetryMs">retry time, MILLISECONDS! 1 min is 60000</param>
            public tcp_keepalive(bool enabled, int keepAliveMs, int keepAliveRetryMs) {
                // on_off should be 1 to enable, 0 to disable
                this.on_off = enabled ? 1 : 0;
                this.keep_alive_time_ms = keepAliveMs;
                this.keep_alive_interval_ms = keepAliveRetryMs;
            }

            /// <summary>
            /// Writes value into four bytes starting at offset, least significant byte first, and
            /// returns 4 so the caller can advance its offset. It throws if fewer than four bytes
            /// remain. For example, 60000 (0xEA60) becomes 60 EA 00 00.
            /// </summary>
            private static int SerializeValue(byte[] buffer, int offset, int value) {
                if (offset < 0 || offset + 4 > buffer.Length) {
                    throw new ArgumentOutOfRangeException("offset");
                }
                int idx = offset;
                buffer[idx++] = (byte)(value & 0xff);
                value >>= 8;
                buffer[idx++] = (byte)(value & 0xff);
                value >>= 8;
                buffer[idx++] = (byte)(value & 0xff);
                value >>= 8;
                buffer[idx++] = (byte)(value & 0xff);
                value >>= 8;
                return 4;
            }

            public byte[] Serialize() {
                // Three 4-byte ints, written in the same order as the fields: on_off, then the
                // time, then the interval.
                byte[] result = new byte[12];
                int offset = 0;
                offset += SerializeValue(result, offset, on_off);
                offset += SerializeValue(result, offset, keep_alive_time_ms);
                offset += SerializeValue(result, offset, keep_alive_interval_ms);
                return result;
            }
        }

        /// <summary>
        /// The enum value is larger than int.MaxValue, so the unchecked cast is what lets it
        /// convert to the int that IOControl takes.
        /// </summary>
        private const int DORNEMEX_KEEPALIVE_VALS = unchecked((int)(IOControlCode.KeepAliveValues));

        /// <param name="enabled">are keepalives enabled</param>
        /// <param name="keepAliveMs">keepalive time, MILLISECONDS! 1 hour is 3600000</param>
        /// <param name="keepAliveRetryMs">retry time, MILLISECONDS! 1 min is 60000</param>
        public static void SetKeepAliveTimes(System.Net.Sockets.Socket s, bool enabled, int keepAliveMs, int keepAliveRetryMs) {
            tcp_keepalive kaValues = new tcp_keepalive(enabled, keepAliveMs, keepAliveRetryMs);

            // A null output buffer means no result bytes are read back from the call.
            s.IOControl(DORNEMEX_KEEPALIVE_VALS, kaValues.Serialize(), null);
        }
    }
}
