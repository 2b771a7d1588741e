using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LorroTra;
using LorroTra.Data.Ioctl;
using LorroTra.Data.Transaction;
using LorroTra.Handlers;
using melmelor;
using MsrLib;
using MsrLib.Logging;
using Xunit;

namespace Enterprise.Tests.LorroTra
{
    /// <summary>
    /// The kernel finds the Roam reader through RoamMsrLibDeviceFactory, attaches and initialises
    /// the driver, and a card read on it gives the swiped card (the reader stand-in of
    /// stubs/RUANative) as the kernel's card-read event. A firmware write that fails partway
    /// reports false, and the reader's prompts set which card readers the driver counts as active.
    /// </summary>
    public class RoamDriverCardReadTests
    {
        private const string Track1 = "B4761739001010010^TEST/CARD^28121010000000000000";
        private const string Track2 = "4761739001010010=28121010000000000";
        // The reader's HID path (MI_00), as the USB enumerator reports it.
        private const string ReaderPath = @"\\?\hid#vid_26f1&pid_56b0&mi_00#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

        // Reports the reader the way the USB enumerator does: its ids and its HID path.
        private class ReaderEnumerator : IMsrDeviceEnumerator
        {
            private IMsrDeviceEnumeratorCallbacks _callbacks;
            public bool Attached;

            public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks) { _callbacks = callbacks; }

            public void Start()
            {
                var props = new MsrDeviceProperties
                {
                    DevicePath = ReaderPath,
                    Transport = MsrDeviceTransport.USB,
                    UsbVid = "26F1",
                    UsbPid = "56B0",
                };
                Attached = _callbacks.DeviceAttachedSync(new EnumeratedDevice(props, new object()));
            }

            public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered) { return null; }
            public void Stop() { }
        }

        // The kernel finds and attaches the reader holding the card of cardText, and hands it to
        // use.
        private static void WithReader(string cardText, Action<IMsrDeviceInstance> use)
        {
            string cardFile = Path.GetTempFileName();
            var kernel = new MsrLibKernelImpl();
            try
            {
                File.WriteAllText(cardFile, cardText);
                Environment.SetEnvironmentVariable("RUANATIVE_CARD", cardFile);
                Assert.True(RoamMsrLibDeviceFactory.IsRoamInstalled);

                kernel.Logger = NullMsrLogger.NullLogger;
                kernel.GetLane(1, true).SetLaneOpen(true);
                kernel.RegisterMsrDeviceFactory(new RoamMsrLibDeviceFactory());
                var enumerator = new ReaderEnumerator();
                kernel.RegisterMsrDeviceEnumerator(enumerator, 1);
                Assert.True(enumerator.Attached, "the kernel did not attach the Roam reader");

                use(kernel.GetLane(1, true).GetCurrentDevice());
            }
            finally
            {
                kernel.Uninitialize();
                File.Delete(cardFile);
            }
        }

        // Runs one card read on the attached reader; the events the operation posted come back.
        private static List<MsrOperationEventArgs> ReadCard(string cardText)
        {
            var events = new List<MsrOperationEventArgs>();
            WithReader(cardText, reader =>
            {
                using (IMsrCardReadOperation op = reader.OpenCardReadOperation(new CardReadOptions()))
                {
                    op.Event += (s, e) => events.Add(e);
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 10000, true));
                }
            });
            return events;
        }

        [Fact]
        public void KernelAttachesTheRoamReaderAndASwipedCardComesBackAsTheCardReadEvent()
        {
            var events = ReadCard("serial=RP75012345678\nversion=RP750x 4.2.3\ntrack1=" + Track1 + "\ntrack2=" + Track2 + "\n");

            MsrOperationEventArgs cardRead = events.Single(e => e.EventType == MsrEventType.CardRead);
            Assert.Equal(MsrOperationResult.Success, cardRead.Result);
            Assert.Equal("swiped", cardRead.EntryMode);
            Assert.Equal(Track2, cardRead.GetTrack2String());
            Assert.Equal("TEST/CARD", cardRead.NameOnCard);
            Assert.Equal("476173******0010", cardRead.GetMaskedPan(6, 4, '*'));
        }

        [Fact]
        public void CardReadWithNoCardPresentedEndsWithUserTimeout()
        {
            var events = ReadCard("serial=RP75012345678\nversion=RP750x 4.2.3\n");

            Assert.DoesNotContain(events, e => e.EventType == MsrEventType.CardRead);
            Assert.Equal(MsrOperationResult.UserTimeout, events.Single(e => e.EventType == MsrEventType.OperationFailed).Result);
        }

        [Fact]
        public void ApprovedSwipedPaymentAsksForASignature()
        {
            MsrOperationEventArgs done = null;
            WithReader("serial=RP75012345678\nversion=RP750x 4.2.3\ntrack1=" + Track1 + "\ntrack2=" + Track2 + "\n", reader =>
            {
                using (IMsrPaymentOperation op = reader.OpenPaymentOperation(new PaymentOptions { PaymentMode = PaymentMode.Purchase, Amount = 1m, TenderAmount = 1m }))
                {
                    op.Event += (s, e) =>
                    {
                        if (e.EventType == MsrEventType.Authorize)
                            e.GetEventCallbacks<IAuthorizeEventCallbacks>().ProcessAuthResponse(new HostResponseData { AuthorizationResult = AuthorizationStatus.OnlineApproval, ApprovedAmount = 1m });
                        else if (e.EventType == MsrEventType.PaymentComplete)
                            done = e;
                    };
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 10000, true));
                }
            });

            Assert.True(done.SignatureRequired);
        }

        [Fact]
        public void FirmwareWriteThatFailsPartwayIsNotReportedAsDone()
        {
            // The stand-in's version report has no boot file entry, so the update throws in its
            // version check.
            object result = null;
            WithReader("serial=RP75012345678\nversion=RP750x 4.2.3\n", reader =>
                result = reader.Ioctl(RoamIoctls.IOCTL_ROAM_WRITE_FILE,
                    new Hashtable { ["filename"] = "RP750x_4.2.4.uns", ["contents"] = new byte[] { 1, 2, 3 } }));

            Assert.Equal(false, result);
        }

        [Fact]
        public void EmvSettingsUpdateLoadsTheXmlFileNamed()
        {
            var storage = new FolderStorage();
            var device = NewDevice();
            device.LocalStorageHelper = new LocalStorageHelper(storage, null, "roam");
            string file = Path.Combine(storage.Folder, "EMVCONTACT.xml");
            File.WriteAllText(file, "<tlvtree />");

            Assert.Equal(true, device.Ioctl(RoamIoctls.IOCTL_ROAM_UPDATE_EMV_SETTINGS, file));
            Directory.Delete(storage.Folder, true);
        }

        [Fact]
        public void FileWrittenToLocalStorageHoldsItsDataOnReturn()
        {
            var storage = new FolderStorage();
            var device = NewDevice();
            device.LocalStorageHelper = new LocalStorageHelper(storage, null, "roam");

            Assert.True(device.LocalStorageHelperWriteFile("config.dat", new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(storage.Folder, "config.dat")));
            Directory.Delete(storage.Folder, true);
        }

        // The driver on the reader stand-in, not attached to a kernel.
        private static RoamMsrLibDevice NewDevice()
        {
            var props = new MsrDeviceProperties { DevicePath = ReaderPath };
            return new RoamMsrLibDevice(new MsrDeviceCreateParams { DeviceInfo = new EnumeratedDevice(props, new object()), Logger = NullMsrLogger.NullLogger });
        }

        // Local storage kept as files in a new temp folder.
        private sealed class FolderStorage : ILocalStorageService
        {
            public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

            public Stream OpenFile(OpenFileParameters p) { return new FileStream(Path.Combine(Folder, p.Path), p.Mode, p.Access); }
            public KeyValuePair<string, string>[] GetAllLaneConfigSettings(MsrDeviceLane lane) { throw new NotSupportedException(); }
            public KeyValuePair<string, string>[] GetLaneConfigSettings(MsrDeviceLane lane, string[] keys) { throw new NotSupportedException(); }
            public void StoreLaneConfigSettings(MsrDeviceLane lane, KeyValuePair<string, string>[] settings) { throw new NotSupportedException(); }
            public KeyValuePair<string, string>[] GetAllDeviceConfigSettings(string deviceId) { throw new NotSupportedException(); }
            public KeyValuePair<string, string>[] GetDeviceConfigSettings(string deviceId, string[] keys) { throw new NotSupportedException(); }
            public void StoreDeviceConfigSettings(string deviceId, KeyValuePair<string, string>[] settings) { throw new NotSupportedException(); }
        }

        [Fact]
        public void InsertOrSwipePromptLeavesTheSwipeAndChipReadersActive()
        {
            var device = NewDevice();

            new TransactionResponseHandler(device).onProgress(ProgressMessage.DO_INSERT_OR_SWIPE_CARD, "");

            Assert.Equal(RoamCardReader.Swipe | RoamCardReader.Contact, device.GetTransactionData().ActiveReaders);
        }

        [Fact]
        public void ContactChipDeclineIsRecordedAsAnInsertedChipCard()
        {
            var device = NewDevice();
            TransactionData data = device.GetTransactionData();
            data.PaymentOptions = new PaymentOptions { PaymentMode = PaymentMode.Purchase };
            data.PaymentState = new PaymentState();

            new TransactionResponseHandler(device).onResponse(new Dictionary<Parameter, object>
            {
                { Parameter.ResponseCode, "Success" }, { Parameter.Command, "START_TRANSACTION" }, { Parameter.ResponseType, "CHIP_DECLINE_CONTACT" },
            });

            Assert.Equal(CardEntryMode.icc, data.PaymentState.CardEntryMode);
        }

        [Fact]
        public void FinalizeWithTheChipCardInsertedCompletesThePaymentOnceTheCardIsRemoved()
        {
            var device = NewDevice();
            TransactionData data = device.GetTransactionData();
            data.PaymentOptions = new PaymentOptions();
            data.PaymentState = new PaymentState { CardEntryMode = CardEntryMode.icc };
            data.CardInserted = true;

            new TransactionResponseHandler(device).onResponse(new Dictionary<Parameter, object> { { Parameter.ResponseCode, "Success" }, { Parameter.Command, "FINALIZE_TRANSACTION" } });

            // Completing a chip payment marks it as needing a signature; the reader answers the
            // removal wait on its own thread.
            Assert.True(SpinWait.SpinUntil(() => data.SignatureRequired, 5000));
        }

        [Fact]
        public void HexCvmResultsWithTheSignatureBitAskForASignature()
        {
            var device = NewDevice();
            device.GetTransactionData().ResponseMap = new Dictionary<Parameter, object> { { Parameter.CHIP_DATA, null }, { Parameter.CVM_RESULTS, "0A" } };

            device.DoFinalize();

            Assert.True(device.GetTransactionData().SignatureRequired);
        }

        [Fact]
        public void HexCvmCompletedReasonWithTheDeviceBitMarksTheConsumerDeviceVerified()
        {
            var device = NewDevice();
            device.GetTransactionData().ResponseMap = new Dictionary<Parameter, object> { { Parameter.CHIP_DATA, null }, { Parameter.CVM_COMPLETED_REASON, "0C" } };

            device.DoFinalize();

            Assert.True(device.GetTransactionData().ConsumerDeviceVerified);
        }
    }
}
