using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Logging;
using RbaLib.Upp;
using RbaLib.Upp.Barcode;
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
        public void EmvStatusResponseGivesTheCardAndAuthorisationStatus()
        {
            // "33.01." + header (status 00, packet 0, only packet, FS) + transaction code 00 (purchase)
            // + card status 'I' (inserted) + the other 32 status characters, '-' for none.
            var parsed = UppMessageParser.ParseMessage(Enc, Bytes("33.01.0000\x1C" + "00I" + new string('-', 32)), new LogShim());

            var status = Assert.IsType<EmvStatusResponse>(parsed);
            Assert.Equal(EmvStatusResponse.EmvCardStatus.Inserted, status.CardStatus);
            Assert.Equal(EmvStatusResponse.EmvAuthResponseSent.NotReceived, status.AuthResponseReceived);
            Assert.Equal(EmvStatusResponse.EmvConfirmationResponseSent.NotSent, status.ConfirmationResponseSent);
            Assert.Equal(EmvStatusResponse.EmvCardCannotRead.ValidOrUndetected, status.CardCannotRead);
        }

        [Fact]
        public void EmvSetVariablesResponseIsToldApartFromSetTagData()
        {
            var setVariables = EmvSetVariablesResponse.Parse(Enc, Bytes("33.08.0000\x1C"), new LogShim());
            var setTagData = EmvSetTagDataResponse.Parse(Enc, Bytes("33.09.0000\x1C"), new LogShim());

            Assert.NotEqual(setTagData.MessageId, setVariables.MessageId);
        }

        [Fact]
        public void TermsAndConditionsResponseGivesTheExitKey()
        {
            // "25." + signature status '0' (ok) + FS + exit key '@' (accept).
            var parsed = UppMessageParser.ParseMessage(Enc, Bytes("25.0\x1C@"), new LogShim());

            var response = Assert.IsType<TermsAndConditionsResponse>(parsed);
            Assert.Equal(TermsAndConditionsResponse.SignatureOnAcceptStatus.Ok, response.SignatureStatus);
            Assert.Equal(TermsAndConditionsResponse.ExitKeyId.Accept, response.KeyId);
        }

        [Fact]
        public void FirmwareVersionWithoutBuildGivesSemanticVersionAndKernel()
        {
            // Raw 7.82 with no build part: semantic 7.8, kernel id 2.
            var compatibility = new UppCompatibilityChecker(new Version(7, 82));

            Assert.Equal(new Version(7, 8), compatibility.SemanticVersion);
            Assert.Equal(2, compatibility.KernelId);
        }

        [Fact]
        public void ChipReadEventMasksTheCardNumber()
        {
            var card = new CardReadData { CardSource = UppCardSource.EmvContact };
            card.EmvTags.AddElement(ChipDataElement.CreateBcd(0x5A, "4761739001010119"));
            card.EmvTags.AddElement(ChipDataElement.CreateBcd(0x5F36, "02"));

            var fields = OperationEventUtils.BuildEmvEventFields(MsrOperationType.Payment, MsrEventType.CardRead,
                MsrEventNotificationType.Informational, MsrOperationResult.Unspecified, UppCardSource.EmvContact, string.Empty,
                new PaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m }, null, FallbackMode.None, card, FormFactor.Chip, null);

            Assert.Equal("476173XXXXXX0119", fields.PanMasked);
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

        /// <summary>
        /// A UPP driver made by its factory for a terminal that dialled in over loopback; the test
        /// is the terminal on the other end and the caller's thread is the driver's dispatch thread.
        /// </summary>
        private static void WithUppDevice(Action<UppMsrDevice, Stream> test)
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
                    device.MessageQueue.DangerousSetActiveThread();

                    test(device, terminal.GetStream());
                }
            }
            finally
            {
                device?.Dispose();
                server.Stop();
            }
        }

        /// <summary>Runs the terminal's side of one exchange: takes a request, ACKs it, answers and takes the ACK.</summary>
        private static Thread AnswerOnce(Stream link, Func<string, string> answer, Action<string> seen)
        {
            var thread = new Thread(() =>
            {
                string request = ReadFrame(link);
                link.WriteByte(0x06);
                seen(request);
                WriteFrame(link, answer(request));
                link.ReadByte();
            });
            thread.Start();
            return thread;
        }

        [Fact]
        public void ConfigurationManagerReadsUnitDataFromTheTerminal()
        {
            WithUppDevice((device, link) =>
            {
                string request = null;
                string[] fields = Enumerable.Repeat(string.Empty, 24).ToArray();
                fields[0] = "INGNAR";
                fields[1] = "LANE3000";
                fields[2] = "12345678";
                fields[8] = "8.1.2-0005";
                Thread terminal = AnswerOnce(link, r => "07." + string.Join("\x1C", fields), r => request = r);

                var unitData = device.ConfigurationManager.GetUnitData(true);
                Assert.True(terminal.Join(5000));

                Assert.Equal("07.", request);
                Assert.Equal("12345678", unitData.UnitSerialNumber);
                Assert.Equal("LANE3000", unitData.TerminalId);
                Assert.Equal(new Version(8, 1, 2), unitData.GetUppVersion());
                // Asked again without a refresh, the data read is kept and the terminal is not asked.
                Assert.Same(unitData, device.ConfigurationManager.GetUnitData(false));
            });
        }

        [Fact]
        public void ConfigurationWriteUpdatesTheSettingOnlyWhenTheTerminalTakesIt()
        {
            WithUppDevice((device, link) =>
            {
                UppConfigurationManager config = device.ConfigurationManager;
                var changed = new List<string>();
                config.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

                string request = null;
                Thread terminal = AnswerOnce(link, r => "60.2", r => request = r);
                Assert.True(config.SetConfigurationValue(UppConfigurationIds.BarcodeDeviceType, "3"));
                Assert.True(terminal.Join(5000));
                Assert.Equal("60.15\x1D" + "1\x1D" + "3\x1C", request);
                Assert.Equal(BarcodeDeviceType.Laser, config.BarcodeDeviceType);
                Assert.Equal(new[] { "BarcodeDeviceType" }, changed);

                // Refused (invalid id): false, and the setting and the listeners are left alone.
                terminal = AnswerOnce(link, r => "60.3", r => request = r);
                Assert.False(config.SetConfigurationValue(UppConfigurationIds.BarcodeDeviceType, "0"));
                Assert.True(terminal.Join(5000));
                Assert.Equal(BarcodeDeviceType.Laser, config.BarcodeDeviceType);
                Assert.Single(changed);
            });
        }

        /// <summary>The terminal's answers to the configuration load: unit data, health data, configuration ids.</summary>
        private static string ConfigurationLoadAnswer(string request)
        {
            switch (request.Substring(0, 3))
            {
                case "07.":
                    string[] unit = Enumerable.Repeat(string.Empty, 24).ToArray();
                    unit[2] = "12345678";
                    unit[8] = "8.1.2-0005";
                    return "07." + string.Join("\x1C", unit);
                case "08.":
                    string[] health = Enumerable.Repeat("0", 26).ToArray();
                    health[18] = "OK";
                    health[19] = "RBA-UPP";
                    health[24] = "NO";
                    return "08." + string.Join("\x1C", health);
                case "61.":
                    return "61.2" + string.Join("\x1C",
                        "19\x1D" + "7\x1D" + "1",
                        "2\x1D" + "1\x1D" + "2000",
                        "2\x1D" + "4\x1D" + "500",
                        "15\x1D" + "1\x1D" + "4",
                        "21\x1D" + "1\x1D" + "A0000000031010 00 1 02 0 0 0 0 1");
                case "29.":
                    return "29.20" + request.Substring(5, 6) + "KSN_0:FFFF9876543210E00001\nKCV_M0:1A2B3C\nKCV_M1:4D5E6F";
                default:
                    return "65.1";
            }
        }

        /// <summary>
        /// Answers the driver's configuration load like a terminal would, until the file read
        /// ("65.") that ends it; returns the requests seen.
        /// </summary>
        private static List<string> AnswerConfigurationLoad(Stream link)
        {
            var seen = new List<string>();
            while (true)
            {
                string request = ReadFrame(link);
                link.WriteByte(0x06);
                seen.Add(request);
                WriteFrame(link, ConfigurationLoadAnswer(request));
                link.ReadByte();
                if (request.StartsWith("65."))
                    return seen;
            }
        }

        [Fact]
        public void InitializeLoadsTheTerminalConfiguration()
        {
            WithUppDevice((device, link) =>
            {
                List<string> seen = null;
                var terminal = new Thread(() => seen = AnswerConfigurationLoad(link));
                terminal.Start();

                UppConfigurationManager config = device.ConfigurationManager;
                config.Initialize();
                Assert.True(terminal.Join(5000));

                Assert.Equal(new[] { "07.", "08.", "61.", "29.", "65." }, seen.Select(r => r.Substring(0, 3)));
                Assert.Equal("29.00000810", seen[3]);

                // Health data: application name, signature pen, no camera.
                Assert.Equal("RBA-UPP", config.ApplicationName);
                Assert.True(config.IsSigCapSupported);
                Assert.Equal(CameraSupportStatus.NoCameraInstalled, config.CameraStatus);

                // Configuration ids, and what the driver makes of them.
                Assert.True(config.IsInteracEnabled);
                Assert.True(config.CashBackOptions.Enabled);
                Assert.Equal(2000, config.CashBackOptions.MaxCashback);
                Assert.Equal(500, config.CashBackOptions.GetQuickSelectOption(1));
                Assert.Equal(BarcodeDeviceType.Imager, config.BarcodeDeviceType);
                Assert.False(config.IsEmvSupported);
                Assert.Equal(CardBrand.Visa, config.EmvAidConfigurations["A0000000031010"].CardBrand);

                // SMID status: PIN key 0 and both master keys.
                Assert.True(config.KeyTable.ContainsKey('0'));
                Assert.False(config.KeyTable.ContainsKey('1'));
                Assert.True(config.IsMasterKeyAvailable);

                // No configuration file on the terminal: the defaults apply.
                Assert.Equal(2, config.DefaultCurrencyExponent);
                Assert.True(config.EnableSwipeCashback);
            });
        }
    
        /// <summary>
        /// A terminal that answers the driver until the link closes: offline, status, unit and
        /// health data, configuration reads and writes, variables and file reads; other messages
        /// (forms) are only ACKed. Every request is recorded.
        /// </summary>
        private static Thread RunTerminal(Stream link, List<string> seen)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        string request = ReadFrame(link);
                        link.WriteByte(0x06);
                        lock (seen)
                            seen.Add(request);
                        string answer;
                        switch (request.Substring(0, 3))
                        {
                            case "00.": answer = "00.0000"; break;
                            case "11.": answer = "11.99Welcome\x1C" + "ADVERT.K3Z"; break;
                            case "60.": answer = "60.2"; break;
                            case "24.": answer = request.StartsWith("24.EACCOUNT") ? "24.06" : null; break;
                            case "23.": answer = "23.0M%B4111111111111111^TEST/CARD^29121010000000000000?\x1C" + ";4111111111111111=29121010000000000000?"; break;
                            case "65.": answer = "65.1"; break;
                            case "28.": answer = request[3] == '1' ? "28.20" + request.Substring(5, 6) : null; break;
                            case "29.": answer = "29.20" + request.Substring(5, 6) + (request.EndsWith("810") ? "KSN_0:FFFF9876543210E00001" : "1"); break;
                            case "07.":
                            case "08.":
                            case "61.": answer = ConfigurationLoadAnswer(request); break;
                            default: answer = null; break;
                        }
                        // The driver's ACK of the answer is skipped by the next read.
                        if (answer != null)
                            WriteFrame(link, answer);
                    }
                }
                catch (Exception)
                {
                    // The link closed at the end of the test.
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        [Fact]
        public void PreInitializeAndInitializeBringTheTerminalOnline()
        {
            WithUppDevice((device, link) =>
            {
                var seen = new List<string>();
                RunTerminal(link, seen);

                device.PreInitialize();
                device.Initialize(true);

                string[] order;
                lock (seen)
                    order = seen.Select(r => r.Substring(0, 3)).ToArray();
                Assert.Equal(new[] { "00.", "11.", "07.", "08.", "61.", "29.", "65." }, order.Take(7));
                Assert.Equal("11.01", seen[1]);
                // With the lane open the terminal is put into its advertising form.
                Assert.True(SpinWait.SpinUntil(() => { lock (seen) return seen.Any(r => r.Contains("AD1.K3Z")); }, 5000));
            });
        }
    
        /// <summary>
        /// A terminal over loopback, attached by the kernel to lane 1 through the UPP factory
        /// (PreInitialize, identity, Initialize) and answered by <see cref="RunTerminal"/>.
        /// </summary>
        private static void WithAttachedTerminal(Action<IMsrDeviceInstance, List<string>> test)
        {
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = NullMsrLogger.NullLogger;
            kernel.GetLane(1, true).SetLaneOpen(true);
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                using (var terminal = new TcpClient())
                {
                    terminal.Connect((IPEndPoint)server.LocalEndpoint);
                    var cp = new MsrDeviceCreateParams
                    {
                        DeviceInfo = new EnumeratedSocketDevice("upp", new SocketDevice(server.AcceptSocket())),
                        Kernel = kernel,
                        Logger = kernel.Logger,
                    };
                    MsrDeviceFactoryMethod create = new UppMsrDeviceFactory(kernel).GetFactoryMethod(cp, kernel.Logger);
                    var seen = new List<string>();
                    RunTerminal(terminal.GetStream(), seen);

                    IMsrDeviceEndpoint endpoint;
                    IMsrDeviceInstance instance = kernel.AttachToMockMsrDevice(1, kcp => create(cp), new MsrDeviceProperties { Driver = "upp", DevicePath = "UPPTEST" }, out endpoint);
                    Assert.NotNull(instance);

                    test(instance, seen);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SwipedCreditSaleThroughTheKernel()
        {
            WithAttachedTerminal((instance, seen) =>
            {
                var events = new List<MsrOperationEventArgs>();
                var options = new PaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m, TenderAmount = 12.34m };
                using (IMsrPaymentOperation op = instance.OpenPaymentOperation(options))
                {
                    op.Event += (s, e) =>
                    {
                        if (e.EventType == MsrEventType.ProgressReport)
                            return;
                        lock (events)
                            events.Add(e);
                        if (e.EventType == MsrEventType.Authorize)
                            e.GetEventCallbacks<IAuthorizeEventCallbacks>().ProcessAuthResponse(new HostResponseData
                            {
                                AuthorizationResult = AuthorizationStatus.OnlineApproval,
                                ApprovedAmount = 12.34m,
                                ApprovalCode = "123456",
                                SuppressSignaturePrompt = true,
                            });
                    };
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 15000, true));
                }

                lock (events)
                {
                    Assert.Equal(new[] { (int)MsrEventType.Authorize, (int)MsrEventType.PaymentComplete },
                        events.Where(e => e.EventType != MsrEventType.DeviceIdle).Select(e => (int)e.EventType).ToArray());
                    MsrOperationEventArgs authorize = events[0];
                    Assert.Equal("credit", authorize.CardType);
                    Assert.Equal(12.34m, authorize.TransactionAmount);
                    Assert.Equal(MsrOperationResult.Success, events[1].Result);
                }
                lock (seen)
                {
                    // Transaction type, amount, then the card read on the magstripe reader.
                    Assert.Contains("14.01", seen);
                    Assert.Contains("13.1234", seen);
                    Assert.Contains(seen, r => r.StartsWith("23.") && r.EndsWith("M"));
                }
            });
        }

        [Fact]
        public void CardReadOnlyReportsTheSwipedCard()
        {
            WithAttachedTerminal((instance, seen) =>
            {
                var events = new List<MsrOperationEventArgs>();
                using (IMsrCardReadOperation op = instance.OpenCardReadOperation(new CardReadOptions()))
                {
                    op.Event += (s, e) =>
                    {
                        if (e.EventType != MsrEventType.ProgressReport)
                            lock (events)
                                events.Add(e);
                    };
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 15000, true));
                }

                lock (events)
                {
                    MsrOperationEventArgs read = Assert.Single(events, e => e.EventType == MsrEventType.CardRead);
                    Assert.Equal(MsrOperationResult.Success, read.Result);
                    Assert.Equal("411111******1111", read.GetMaskedPan(6, 4));
                }
                lock (seen)
                    Assert.DoesNotContain(seen, r => r.StartsWith("14."));
            });
        }
    }
}
