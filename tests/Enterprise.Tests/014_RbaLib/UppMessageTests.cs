using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using RbaLib.Upp;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// UPP messages as the terminal sends them (payload of a frame, without STX/ETX/LRC) and as the
    /// driver builds them.
    /// </summary>
    public class UppMessageTests
    {
        private static readonly Encoding Enc = Utils.UppEncoding;

        private static byte[] Bytes(string payload) => Enc.GetBytes(payload);

        [Fact]
        public void SwipedCardReadResponseIsParsedIntoTracks()
        {
            // "23." + exit '0' (good read) + source 'M' (swiped) + track 1 FS track 2 FS track 3.
            byte[] msg = Bytes("23.0M%B4111111111111111^TEST/CARD^25121010000000000000?\x1C" +
                               ";4111111111111111=25121010000000000000?\x1C");

            var parsed = UppMessageParser.ParseMessage(Enc, msg, new LogShim());

            var response = Assert.IsType<CardReadResponse>(parsed);
            Assert.Equal(UppMessageId.CardReadRequest, response.MessageId);
            Assert.Equal(CardReadResponse.ExitType.GoodRead, response.Status);
            Assert.Equal(UppCardSource.MsdSwiped, response.CardSource);
            Assert.Equal("%B4111111111111111^TEST/CARD^25121010000000000000?", response.Track1.ToNativeString());
            Assert.Equal(";4111111111111111=25121010000000000000?", response.Track2.ToNativeString());
            Assert.Equal(string.Empty, response.Track3);
        }

        [Fact]
        public void CardReadResponseButtonAndUnknownExitCodes()
        {
            // A button press carries the button id where a read carries the card source.
            var button = CardReadResponse.Parse(Enc, Bytes("23.3B"), new LogShim());
            Assert.Equal(CardReadResponse.ExitType.ButtonPressed, button.Status);
            Assert.Equal('B', button.ButtonId);
            Assert.Null(button.Track2);

            // An exit code the driver does not know becomes Unknown rather than passing through.
            var unknown = CardReadResponse.Parse(Enc, Bytes("23.Z"), new LogShim());
            Assert.Equal(CardReadResponse.ExitType.Unknown, unknown.Status);
        }

        [Fact]
        public void StatusResponseGivesStatusTextAndForm()
        {
            var parsed = UppMessageParser.ParseMessage(Enc, Bytes("11.99Welcome\x1C" + "ADVERT.K3Z"), new LogShim());

            var status = Assert.IsType<StatusResponse>(parsed);
            Assert.Equal(StatusResponse.StatusCode.Idle, status.Status);
            Assert.Equal("Welcome", status.CurrentDisplayText);
            Assert.Equal("ADVERT.K3Z", status.CurrentFormName);
        }

        [Fact]
        public void CardReadRequestListsTheEnabledReaders()
        {
            byte[] request = CardReadRequest.Serialize(Enc, "Swipe or insert card", "CARD.K3Z",
                UppCardReader.EmvContact | UppCardReader.Magstripe | UppCardReader.ManualEntry);

            Assert.Equal("23.Swipe or insert card\x1C" + "CARD.K3Z\x1C\x1C" + "MSH", Enc.GetString(request));
        }

        /// <summary>Reads one STX payload ETX LRC frame and checks its LRC (XOR of payload and ETX).</summary>
        private static string ReadFrame(Stream s)
        {
            int b;
            while ((b = s.ReadByte()) != 0x02)
                Assert.NotEqual(-1, b);
            var payload = new MemoryStream();
            while ((b = s.ReadByte()) != 0x03)
            {
                Assert.NotEqual(-1, b);
                payload.WriteByte((byte)b);
            }
            byte lrc = payload.ToArray().Aggregate((byte)0x03, (x, y) => (byte)(x ^ y));
            Assert.Equal(lrc, (byte)s.ReadByte());
            return Enc.GetString(payload.ToArray());
        }

        private static void WriteFrame(Stream s, string payload)
        {
            byte[] body = Enc.GetBytes(payload + "\x03");
            byte lrc = body.Aggregate((byte)0, (x, y) => (byte)(x ^ y));
            s.WriteByte(0x02);
            s.Write(body, 0, body.Length);
            s.WriteByte(lrc);
        }

        [Fact]
        public void ConfigurationManagerReadsUnitDataFromTheTerminal()
        {
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = NullMsrLogger.NullLogger;
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            UppMsrDevice device = null;
            try
            {
                using (var terminal = new TcpClient())
                {
                    // A terminal dialled in: the listener hands its socket on as a "upp" socket device.
                    terminal.Connect((IPEndPoint)server.LocalEndpoint);
                    var cp = new MsrDeviceCreateParams
                    {
                        DeviceInfo = new EnumeratedSocketDevice("upp", new SocketDevice(server.AcceptSocket())),
                        Kernel = kernel,
                        Logger = NullMsrLogger.NullLogger,
                    };

                    MsrDeviceFactoryMethod create = new UppMsrDeviceFactory(kernel).GetFactoryMethod(cp, NullMsrLogger.NullLogger);
                    Assert.NotNull(create);
                    device = Assert.IsType<UppMsrDevice>(create(cp));

                    string request = null;
                    var link = terminal.GetStream();
                    var terminalThread = new Thread(() =>
                    {
                        request = ReadFrame(link);
                        link.WriteByte(0x06);
                        string[] fields = Enumerable.Repeat(string.Empty, 24).ToArray();
                        fields[0] = "INGNAR";
                        fields[1] = "LANE3000";
                        fields[2] = "12345678";
                        fields[8] = "8.1.2-0005";
                        WriteFrame(link, "07." + string.Join("\x1C", fields));
                        link.ReadByte();
                    });
                    terminalThread.Start();

                    // The driver's initialization runs on the caller's thread as its dispatch thread.
                    device.MessageQueue.DangerousSetActiveThread();
                    var unitData = device.ConfigurationManager.GetUnitData(true);
                    Assert.True(terminalThread.Join(5000));

                    Assert.Equal("07.", request);
                    Assert.Equal("12345678", unitData.UnitSerialNumber);
                    Assert.Equal("LANE3000", unitData.TerminalId);
                    Assert.Equal(new Version(8, 1, 2), unitData.GetUppVersion());
                    // Asked again without a refresh, the data read is kept and the terminal is not asked.
                    Assert.Same(unitData, device.ConfigurationManager.GetUnitData(false));
                }
            }
            finally
            {
                device?.Dispose();
                server.Stop();
            }
        }
    }
}
