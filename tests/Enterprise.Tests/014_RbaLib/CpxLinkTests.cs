using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using RbaLib;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// How the CPX link takes messages apart: STX ... ETX LRC frames, where a frame starting "F0."
    /// carries a 2-byte length and its payload may hold ETX.
    /// </summary>
    public class CpxLinkTests
    {
        private const byte Stx = 0x02, Etx = 0x03, Ack = 0x06, Nak = 0x15;

        private static byte[] Frame(byte[] payload, bool badLrc = false)
        {
            byte lrc = Etx;
            foreach (byte b in payload)
                lrc ^= b;
            var f = new List<byte> { Stx };
            f.AddRange(payload);
            f.Add(Etx);
            f.Add(badLrc ? (byte)(lrc ^ 0xFF) : lrc);
            return f.ToArray();
        }

        [Fact]
        public void LengthPrefixedF0MessageKeepsItsEtxBytesAndBadFramesAreNaked()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var terminal = new TcpClient())
            {
                terminal.Connect((IPEndPoint)listener.LocalEndpoint);
                var comm = new CpxCommManager(NullMsrLogger.NullLogger, new TeliumNetworkStream(new SocketDevice(listener.AcceptSocket())));
                listener.Stop();
                var received = new List<byte[]>();
                var got = new SemaphoreSlim(0);
                comm.MessageReceived = (sender, message) => { lock (received) received.Add(message); got.Release(); };
                var pump = new Thread(() => comm.PumpInput()) { IsBackground = true };
                pump.Start();

                // "F0." + length 4 + payload 07 03 00 90: the ETX inside the payload does not end the frame.
                byte[] f0 = { (byte)'F', (byte)'0', (byte)'.', 0x00, 0x04, 0x07, Etx, 0x00, 0x90 };
                byte[] text = { (byte)'5', (byte)'0', (byte)'.', (byte)'0' };
                NetworkStream wire = terminal.GetStream();
                wire.ReadTimeout = 5000;
                foreach (byte[] frame in new[] { Frame(text, badLrc: true), Frame(f0), Frame(text) })
                    wire.Write(frame, 0, frame.Length);

                Assert.True(got.Wait(5000));
                Assert.True(got.Wait(5000));
                lock (received)
                {
                    Assert.Equal(2, received.Count);
                    Assert.Equal(f0, received[0]);
                    Assert.Equal(text, received[1]);
                }
                var answers = new byte[3];
                for (int n = 0; n < 3; )
                    n += wire.Read(answers, n, 3 - n);
                Assert.Equal(new byte[] { Nak, Ack, Ack }, answers);
                terminal.Close();
                Assert.True(pump.Join(5000));
            }
        }

        [Fact]
        public void ReadEndingAfterTheF0HeaderKeepsTheMessage()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var terminal = new TcpClient())
            {
                terminal.Connect((IPEndPoint)listener.LocalEndpoint);
                var comm = new CpxCommManager(NullMsrLogger.NullLogger, new TeliumNetworkStream(new SocketDevice(listener.AcceptSocket())));
                listener.Stop();
                byte[] received = null;
                var got = new SemaphoreSlim(0);
                comm.MessageReceived = (sender, message) => { received = message; got.Release(); };
                new Thread(() => comm.PumpInput()) { IsBackground = true }.Start();

                byte[] f0 = { (byte)'F', (byte)'0', (byte)'.', 0x00, 0x01, 0x41 };
                byte[] frame = Frame(f0);
                NetworkStream wire = terminal.GetStream();
                wire.Write(frame, 0, 4);
                Thread.Sleep(200);
                wire.Write(frame, 4, frame.Length - 4);

                Assert.True(got.Wait(5000));
                Assert.Equal(f0, received);
            }
        }
    }
}
