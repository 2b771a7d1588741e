using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using melmelor;
using Xunit;

namespace Enterprise.Tests.LorroTra
{
    /// <summary>
    /// The Roam driver's reader calls, made the way the driver makes them (its device type, USB,
    /// its command and parameter names), against the reader stand-in of stubs/RUANative.
    /// </summary>
    public class RoamReaderTests
    {
        private const string Track1 = "B4761739001010010^TEST/CARD^28121010000000000000";
        private const string Track2 = "4761739001010010=28121010000000000";

        private class StatusHandler : DeviceStatusHandler
        {
            public readonly ManualResetEvent Connected = new ManualResetEvent(false);
            public void onConnected() { Connected.Set(); }
            public void onDisconnected() { }
            public void onError(string errorMessage) { }
        }

        private class ResponseHandler : DeviceResponseHandler
        {
            public readonly ManualResetEvent Received = new ManualResetEvent(false);
            public Dictionary<Parameter, object> Response;
            public void onProgress(ProgressMessage progressMessage, string additionalMsg) { }
            public void onResponse(Dictionary<Parameter, object> response)
            {
                Response = new Dictionary<Parameter, object>(response);
                Received.Set();
            }
        }

        private static DeviceManager Connect(string cardFile)
        {
            Environment.SetEnvironmentVariable("RUANATIVE_CARD", cardFile);
            DeviceManager devMgr = MelmeLor.getDeviceManager(DeviceType.APPLICATION_PROCESSOR);
            Assert.Equal(DeviceType.APPLICATION_PROCESSOR, devMgr.getType());

            var status = new StatusHandler();
            devMgr.registerDeviceStatusHandler(status);
            var device = new Device("usbvid_26f1&pid_56b0&mi_00", "5C5C3F5C686964", CommunicationType.USB);
            devMgr.disconnectDevice(device, null, null);
            devMgr.InitializeDevice(device);
            Assert.True(status.Connected.WaitOne(10000), "reader did not connect");
            devMgr.unRegisterDeviceStatusHandler(status);
            return devMgr;
        }

        private static Dictionary<Parameter, object> Ask(Action<DeviceResponseHandler> call)
        {
            var handler = new ResponseHandler();
            call(handler);
            Assert.True(handler.Received.WaitOne(10000), "no reply from the reader");
            return handler.Response;
        }

        private static Dictionary<Parameter, object> SwipeRead(string cardFile)
        {
            DeviceManager devMgr = Connect(cardFile);
            return Ask(h => devMgr.getTransactionManager().sendCommand(new Dictionary<Parameter, string>
            {
                { Parameter.ROAMDATA_TAG, "EMVStartTransaction" },
                { Parameter.TLV_EMV_OPERATION, "03" },
                { Parameter.TLV_TRANSACTION_TYPE, "00" },
                { Parameter.TLV_TRANSACTION_CURRENCY_CODE, "0840" },
            }, h));
        }

        private static string DecodeTrack(object hex, int offset)
        {
            string s = hex.ToString();
            return new string(Enumerable.Range(0, s.Length / 2).Select(i => (char)(Convert.ToByte(s.Substring(i * 2, 2), 16) + offset)).ToArray());
        }

        [Fact]
        public void ConnectedReaderGivesItsSerialNumberAndVersion()
        {
            string cardFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(cardFile, "serial=RP75012345678\nversion=RP750x 4.2.3\n");
                DeviceManager devMgr = Connect(cardFile);

                var capabilities = Ask(h => devMgr.getConfigurationManager().getDeviceCapabilities(h));
                Assert.Equal(Command.GetDeviceCapabilities.ToString(), capabilities[Parameter.Command]);
                Assert.Equal("RP75012345678", capabilities[Parameter.ApplicationSerialNumber]);

                var version = Ask(h => devMgr.getConfigurationManager().readVersion(h));
                Assert.Equal("RP750x 4.2.3", version[Parameter.ConfigurationRevisionNumber]);
                Assert.Equal("4.2.3", ((ReaderVersionInfo)version[Parameter.VersionInfo]).getUserFileVersions().First().getVersion());
            }
            finally
            {
                File.Delete(cardFile);
            }
        }

        [Fact]
        public void SwipedCardReadReturnsTheCardsTracks()
        {
            string cardFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(cardFile, "serial=RP75012345678\ntrack1=" + Track1 + "\ntrack2=" + Track2 + "\n");
                var response = SwipeRead(cardFile);

                Assert.Equal(ResponseCode.Success, RUAResponseCodes.getResponseCodeFromString(response[Parameter.ResponseCode].ToString()));
                Assert.Equal(Command.START_TRANSACTION, (Command)Enum.Parse(typeof(Command), response[Parameter.CommandCode].ToString()));
                Assert.Equal(ResponseType.SWIPE_PENDING, (ResponseType)Enum.Parse(typeof(ResponseType), response[Parameter.ResponseType].ToString()));
                Assert.Equal("0000", response[Parameter.TRACK_2_STATUS]);
                Assert.Equal(Track2, DecodeTrack(response[Parameter.TRACK_2_DATA], 48));
                Assert.Equal(Track1, DecodeTrack(response[Parameter.TRACK_1_DATA], 32));
                Assert.False(response.ContainsKey(Parameter.TRACK_3_STATUS));
            }
            finally
            {
                File.Delete(cardFile);
            }
        }

        [Fact]
        public void CardReadWithNoCardFailsWithUserTimeout()
        {
            var response = SwipeRead(Path.Combine(Path.GetTempPath(), "no-such-card-" + Guid.NewGuid()));

            // Compared by name, as the driver's transaction handler does.
            ResponseCode code = RUAResponseCodes.getResponseCodeFromString(response[Parameter.ResponseCode].ToString());
            Assert.Equal(ResponseCode.FAIL.ToString(), code.ToString());
            Assert.Equal(ErrorCode.USER_TIMEOUT, (ErrorCode)Enum.Parse(typeof(ErrorCode), response[Parameter.ErrorCode].ToString()));
        }
    }
}
