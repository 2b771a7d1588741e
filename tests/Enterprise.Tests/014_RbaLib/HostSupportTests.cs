using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MsrLib;
using MsrLib.Logging;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// Canadian host support as the drivers use it: the MAC input block of a request and the
    /// action after an authorisation, with the Interac sequence number kept in the caller's
    /// local storage.
    /// </summary>
    public class HostSupportTests
    {
        private sealed class MemoryStorage : ILocalStorageService
        {
            public readonly Dictionary<string, string> Lane = new Dictionary<string, string>();

            public KeyValuePair<string, string>[] GetAllLaneConfigSettings(MsrDeviceLane lane) { return Lane.ToArray(); }
            public KeyValuePair<string, string>[] GetLaneConfigSettings(MsrDeviceLane lane, string[] keys) { return Lane.Where(kv => keys.Contains(kv.Key)).ToArray(); }
            public void StoreLaneConfigSettings(MsrDeviceLane lane, KeyValuePair<string, string>[] settings) { foreach (var kv in settings) Lane[kv.Key] = kv.Value; }
            public KeyValuePair<string, string>[] GetAllDeviceConfigSettings(string deviceId) { throw new NotSupportedException(); }
            public KeyValuePair<string, string>[] GetDeviceConfigSettings(string deviceId, string[] keys) { throw new NotSupportedException(); }
            public void StoreDeviceConfigSettings(string deviceId, KeyValuePair<string, string>[] settings) { throw new NotSupportedException(); }
            public Stream OpenFile(OpenFileParameters parameters) { throw new NotSupportedException(); }
        }

        private static HostSupportInternal CreateGlobalNorth(MemoryStorage storage)
        {
            var factory = (HostSupportFactoryInternal)HostSupportFactory.GetFactoryInstance("GlobalNorth");
            return factory.CreateInstance(new MsrLibKernelImpl(), NullMsrLogger.NullLogger, new LocalStorageHelper(storage, null, "dev1"), new MsrDeviceProperties());
        }

        [Fact]
        public void RequestMacBlockCarriesTerminalAmountSequenceNumberAndTrack2()
        {
            var storage = new MemoryStorage();
            storage.Lane["interacSequenceNumber"] = "41";
            HostSupportInternal hs = CreateGlobalNorth(storage);

            var state = new PaymentState
            {
                TerminalId = "T1",
                PaymentMode = PaymentMode.Purchase,
                FinalPaymentAmount = 12.34m,
                Track2 = (SecretString)";4506445006931933=25121010000000000000?",
                InteracSequenceNumber = hs.InteracSequenceNumber,
            };

            string block = Encoding.ASCII.GetString(hs.MacCalculator.GetTransactionRequestMacBlock(state));

            Assert.Equal("00" + "T1".PadRight(16) + "00" + "1234" + "001" + "0010010410" + ";4506445006931933=25121010000000000000?", block);
        }

        [Fact]
        public void ReturnsAreMacedWithTheirOwnTransactionCode()
        {
            HostSupportInternal hs = CreateGlobalNorth(new MemoryStorage());
            var state = new PaymentState { TerminalId = "T1", PaymentMode = PaymentMode.Return, HostControlData = "GPEH,000", ApprovalCode = "A1" };

            string block = Encoding.ASCII.GetString(hs.MacCalculator.GetTransactionResponseMacBlock(state));

            Assert.Equal("00" + "T1".PadRight(16) + "04" + "000" + "A1".PadRight(8), block);
            state.PaymentMode = PaymentMode.CardVerify;
            Assert.Throws<Exception>(() => hs.MacCalculator.GetTransactionResponseMacBlock(state));
        }

        [Fact]
        public void InteracAnswersDriveTheSequenceNumberAndTheNextAction()
        {
            var storage = new MemoryStorage();
            HostSupportInternal hs = CreateGlobalNorth(storage);
            var state = new PaymentState { InteracMode = true };
            Func<string, HostResponseData> online = hcd => new HostResponseData { AuthorizationResult = AuthorizationStatus.OnlineApproval, HostControlData = hcd };

            // A normal answer advances the number and stores it.
            Assert.Equal(HostSupportAction.None, hs.AfterAuthorize(state, online("GPEH,000")));
            Assert.Equal("2", storage.Lane["interacSequenceNumber"]);
            Assert.Equal("0010010020", hs.InteracSequenceNumber);

            // 899: the host names the number to use and the transaction is retried.
            Assert.Equal(HostSupportAction.RetryTransaction, hs.AfterAuthorize(state, online("GPEH,899,0010010420")));
            Assert.Equal("42", storage.Lane["interacSequenceNumber"]);

            // 898: new keys first; the number stays.
            Assert.Equal(HostSupportAction.RequestKeys, hs.AfterAuthorize(state, online("GPEH,898")));
            Assert.Equal("42", storage.Lane["interacSequenceNumber"]);

            // The host never saw an offline transaction.
            Assert.Equal(HostSupportAction.None, hs.AfterAuthorize(state, new HostResponseData { AuthorizationResult = AuthorizationStatus.Offline }));
            Assert.Equal("0010010420", hs.InteracSequenceNumber);
        }
    }
}
