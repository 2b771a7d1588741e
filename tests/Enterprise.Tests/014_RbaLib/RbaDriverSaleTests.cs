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
    /// A sale through the RBA driver against the RBA terminal stand-in, which dials in over loopback
    /// to the kernel's NetworkDeviceListener.
    /// </summary>
    public class RbaDriverSaleTests
    {
        [Fact]
        public void SaleRunsThroughCardReadAuthorisationAndPaymentComplete()
        {
            string cards = Path.GetTempFileName();
            File.WriteAllText(cards, ";4111111111111111=29121010000012300000?\n");
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = NullMsrLogger.NullLogger;
            kernel.RegisterMsrDeviceFactory(new RbaMsrDeviceFactory(kernel));
            MsrDeviceLane lane = kernel.GetLane(0, true);
            lane.SetLaneOpen(true);
            var attached = new ManualResetEvent(false);
            lane.DeviceAttached += (s, e) => attached.Set();
            var listener = new NetworkDeviceListener(IPAddress.Loopback, 0, "rba");
            kernel.RegisterMsrDeviceEnumerator(listener);
            int port = ((IPEndPoint)listener.LocalEndPoint).Port;
            var terminal = new Thread(() => global::RbaTerminal.Program.Main(new[] { "127.0.0.1", port.ToString(), "--cards", cards, "--spin-the-bin", "--once" }));
            terminal.IsBackground = true;
            terminal.Start();
            try
            {
                Assert.True(attached.WaitOne(60000), "the terminal was not attached");
                IMsrDeviceInstance device = lane.GetCurrentDevice();
                var hrd = new HostResponseData { AuthorizationResult = AuthorizationStatus.OnlineApproval, ApprovedAmount = 12.34m, ApprovalCode = "123456" };
                var seen = new List<MsrEventType>();
                MsrOperationEventArgs complete = null, cardRead = null, authorize = null;
                var options = new PaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m, TenderAmount = 12.34m, EnableCardReadEvent = true };
                using (IMsrPaymentOperation op = device.OpenPaymentOperation(options))
                {
                    op.Event += (s, e) =>
                    {
                        // The terminal going idle after the sale is reported as well; it is no step of the sale.
                        if (e.EventType != MsrEventType.DeviceIdle)
                            lock (seen) seen.Add(e.EventType);
                        switch (e.EventType)
                        {
                            case MsrEventType.CardRead:
                                cardRead = e;
                                e.GetEventCallbacks<ICardReadEventCallbacks>().UpdatePaymentOptions(options);
                                break;
                            case MsrEventType.Authorize:
                                authorize = e;
                                e.GetEventCallbacks<IAuthorizeEventCallbacks>().ProcessAuthResponse(hrd);
                                break;
                            case MsrEventType.PaymentComplete:
                                complete = e;
                                break;
                        }
                    };
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 60000, true));
                    Assert.Equal(AuthorizationStatus.OnlineApproval, op.PaymentState.AuthorizationStatus);
                }
                Assert.Equal(new[] { MsrEventType.CardRead, MsrEventType.Authorize, MsrEventType.PaymentComplete }, seen.ToArray());
                Assert.Equal(MsrOperationResult.Success, complete.Result);
                Assert.Equal("411111******1111", cardRead.GetMaskedPan(6, 4));
                Assert.Equal("swiped", authorize.EntryMode);
                Assert.Equal(12.34m, authorize.TransactionAmount);
                Assert.Equal("credit", authorize.CardType);
            }
            finally
            {
                kernel.UnregisterMsrDeviceEnumerator(listener);
                lane.DetachDevice();
                terminal.Join(5000);
                File.Delete(cards);
            }
        }

        [Fact]
        public void HostReferralOnASwipedSaleRaisesTheReferralEventAndItsApprovalCompletesThePayment()
        {
            string cards = Path.GetTempFileName();
            File.WriteAllText(cards, ";4111111111111111=29121010000012300000?\n");
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = NullMsrLogger.NullLogger;
            kernel.RegisterMsrDeviceFactory(new RbaMsrDeviceFactory(kernel));
            MsrDeviceLane lane = kernel.GetLane(0, true);
            lane.SetLaneOpen(true);
            var attached = new ManualResetEvent(false);
            lane.DeviceAttached += (s, e) => attached.Set();
            var listener = new NetworkDeviceListener(IPAddress.Loopback, 0, "rba");
            kernel.RegisterMsrDeviceEnumerator(listener);
            int port = ((IPEndPoint)listener.LocalEndPoint).Port;
            var terminal = new Thread(() => global::RbaTerminal.Program.Main(new[] { "127.0.0.1", port.ToString(), "--cards", cards, "--spin-the-bin", "--once" }));
            terminal.IsBackground = true;
            terminal.Start();
            try
            {
                Assert.True(attached.WaitOne(60000), "the terminal was not attached");
                var seen = new List<MsrEventType>();
                var options = new PaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m, TenderAmount = 12.34m, EnableCardReadEvent = true, EnableReferralEvent = true };
                using (IMsrPaymentOperation op = lane.GetCurrentDevice().OpenPaymentOperation(options))
                {
                    op.Event += (s, e) =>
                    {
                        if (e.EventType != MsrEventType.DeviceIdle)
                            lock (seen) seen.Add(e.EventType);
                        if (e.EventType == MsrEventType.CardRead)
                            e.GetEventCallbacks<ICardReadEventCallbacks>().UpdatePaymentOptions(options);
                        else if (e.EventType == MsrEventType.Authorize)
                            e.GetEventCallbacks<IAuthorizeEventCallbacks>().ProcessAuthResponse(new HostResponseData { AuthorizationResult = AuthorizationStatus.OnlineReferral });
                        else if (e.EventType == MsrEventType.Referral)
                            e.GetEventCallbacks<IReferralEventCallbacks>().SetReferralResult(new HostResponseData { AuthorizationResult = AuthorizationStatus.OnlineApproval, ApprovedAmount = 12.34m, ApprovalCode = "654321" });
                    };
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 60000, true));
                    Assert.Equal(AuthorizationStatus.OnlineApproval, op.PaymentState.AuthorizationStatus);
                }
                Assert.Equal(new[] { MsrEventType.CardRead, MsrEventType.Authorize, MsrEventType.Referral, MsrEventType.PaymentComplete }, seen.ToArray());
            }
            finally
            {
                kernel.UnregisterMsrDeviceEnumerator(listener);
                lane.DetachDevice();
                terminal.Join(5000);
                File.Delete(cards);
            }
        }

        [Fact]
        public void SwipedCardWhoseBinTheCardTypeMapMarksAsChipIsSentBackToTheChipReader()
        {
            // The terminal's card type map (config 14/4) marks BIN 411111 as a chip card ('-').
            var state = new global::RbaTerminal.TerminalState();
            state.SetConfig("14", "4", "411111XXX-");
            var sentBack = new ManualResetEvent(false);
            Action<string> terminalLog = m => { if (m == "Rx: 87.100") sentBack.Set(); };
            var cards = new global::RbaTerminal.CardSource(new StringReader(";4111111111111111=29121010000012300000?\n"), terminalLog);
            var kernel = new MsrLibKernelImpl();
            kernel.Logger = NullMsrLogger.NullLogger;
            kernel.RegisterMsrDeviceFactory(new RbaMsrDeviceFactory(kernel));
            MsrDeviceLane lane = kernel.GetLane(0, true);
            lane.SetLaneOpen(true);
            var attached = new ManualResetEvent(false);
            lane.DeviceAttached += (s, e) => attached.Set();
            var listener = new NetworkDeviceListener(IPAddress.Loopback, 0, "rba");
            kernel.RegisterMsrDeviceEnumerator(listener);
            var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndPoint).Port) { NoDelay = true };
            var terminal = new Thread(() => new global::RbaTerminal.Terminal(state, cards, terminalLog).Run(new global::RbaTerminal.RbaLink(client.GetStream(), terminalLog)));
            terminal.IsBackground = true;
            terminal.Start();
            try
            {
                Assert.True(attached.WaitOne(60000), "the terminal was not attached");
                // A keyed-entry sale runs on the driver's own card read (87.), after which the driver checks the BIN.
                var options = new PaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 12.34m, TenderAmount = 12.34m, EnableCardReadEvent = true, ForcedEntryMode = "keyed" };
                using (IMsrPaymentOperation op = lane.GetCurrentDevice().OpenPaymentOperation(options))
                {
                    op.Begin();
                    Assert.True(sentBack.WaitOne(30000), "the swiped chip card was not sent back to the chip reader");
                }
            }
            finally
            {
                kernel.UnregisterMsrDeviceEnumerator(listener);
                lane.DetachDevice();
                client.Close();
                terminal.Join(5000);
            }
        }
    }
}
