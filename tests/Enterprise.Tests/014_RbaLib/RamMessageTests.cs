using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using MsrLib;
using MsrLib.Logging;
using RamLib;
using RbaLib.Ram;
using Xunit;

namespace Enterprise.Tests.RbaLib
{
    /// <summary>
    /// The RAM driver's reply parsing: data first, the status word SW1 SW2 last; and its reading of
    /// the AIDs of EMV.INI.
    /// </summary>
    public class RamMessageTests
    {
        [Fact]
        public void ReplySplitsDataFromStatusWordAndOnly9000IsSuccess()
        {
            var ok = new RamMsrDevice.RamResponse(new byte[] { 0x41, 0x42, 0x90, 0x00 });
            Assert.True(ok.IsSuccess);
            Assert.Equal(new byte[] { 0x41, 0x42 }, ok.Data);
            Assert.Equal(0x9000, ok.ResponseCode);

            var timeout = new RamMsrDevice.RamResponse(new byte[] { 0x8E, 0x0A });
            Assert.False(timeout.IsSuccess);
            Assert.Empty(timeout.Data);
            Assert.Equal("Timeout has expired", timeout.ResponseDescription);
            Assert.Equal("Undocumented", new RamMsrDevice.RamResponse(new byte[] { 0x12, 0x34 }).ResponseDescription);

            Assert.Throws<MsrFailureException>(() => new RamMsrDevice.RamResponse(new byte[] { 0x90 }));
        }

        [Fact]
        public void DfsStatusReadsBlockSizeTotalAndFreeBlocksBigEndian()
        {
            var reply = new RamMsrDevice.RamResponse(new byte[] { 0, 0, 0x04, 0x00, 0, 0, 0x10, 0x00, 0, 0, 0x08, 0x01, 0x90, 0x00 });
            var status = RamMsrDevice.StandardRamCommands.DfsStatusResponse.Parse(reply);
            Assert.True(status.Success);
            Assert.Equal(1024, status.BlockSizeInBytes);
            Assert.Equal(4096, status.TotalBlocks);
            Assert.Equal(2049, status.FreeBlocks);

            Assert.False(RamMsrDevice.StandardRamCommands.DfsStatusResponse.Parse(new RamMsrDevice.RamResponse(new byte[] { 0x8E, 0x00 })).Success);
        }

        [Fact]
        public void FileCommandFrameEndsWithItsData()
        {
            Assert.Equal(new byte[] { 0xFF, 0x80, 0x08, 0x03, 0x00, 0x07, (byte)'a', (byte)'b' }, RamMsrDevice.StandardRamCommands.ReadFile("ab").ToBytes());
        }

        [Fact]
        public void AidWithoutItsOwnAppVersionTakesTheTerminalDefault()
        {
            var ram = (RamMsrDevice)FormatterServices.GetUninitializedObject(typeof(RamMsrDevice));
            var aids = new Dictionary<string, AidTagData>();
            byte priority = 0;
            ram.ParseAid("AID:A0000000031010:0x9F33", "E0F8C8", RamMsrDevice.INI_CONTACT_AID, aids, ref priority, false);

            AidData aid = ram.ParseAid(aids["A0000000031010"], new Dictionary<string, string> { { "0x9F09", "008C" } });

            Assert.Equal(new byte[] { 0x00, 0x8C }, aid.TerminalApplicationVersion);
        }

        [Fact]
        public void CapabilitiesListsStartAfterTheDateTimeByte()
        {
            // byte 8: date/time can be set and read; then display format "L1", print width 0,
            // keypad code 0D, extended capabilities (LED), a skipped byte, the serial, no remote serial
            var data = new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0, 0x03, (byte)'L', (byte)'1', 0x00, 0x00, 0x0D, 0x00, 0x02, 0x00 };
            data.AddRange(System.Text.Encoding.ASCII.GetBytes("SN12345678"));
            data.AddRange(new byte[] { 0x00, 0x90, 0x00 });

            var caps = RamMsrDevice.StandardRamCommands.ReadCapabilitiesResponse.Parse(new RamMsrDevice.RamResponse(data.ToArray()));

            Assert.True(caps.DateTimeCanBeSet);
            Assert.Equal(new[] { "L1" }, caps.DisplayFormats);
            Assert.Equal(new[] { "0D" }, caps.KeypadKeyCodes);
            Assert.True(caps.LedIndicatorPresent);
            Assert.Equal("SN12345678", caps.SerialNumber);
        }

        private sealed class RecordingConfigManager : IRamConfigurationManager
        {
            public readonly List<RamMsrDevice.IRamCommand> Sent = new List<RamMsrDevice.IRamCommand>();
            public RamMsrDevice.Compatibility CompatibilityMode { get; } = new RamMsrDevice.Compatibility("2306", "iCMP");
            public RamMsrDevice.IRamResponse SendConfigMessage(RamMsrDevice.IRamCommand cmd, string failureMsg, string successMsg)
            {
                Sent.Add(cmd);
                return new RamMsrDevice.RamResponse(new byte[] { 0x90, 0x00 });
            }
            public RamMsrDevice.IRamResponse SendConfigMessage(RamMsrDevice.IRamCommand cmd, string failureMsg) { return SendConfigMessage(cmd, failureMsg, null); }
            public RamMsrDevice.IRamResponse SendMessageWaitReply(RamMsrDevice.IRamCommand cmd) { return SendConfigMessage(cmd, null, null); }
            public TextReader OpenConfigFile(string filename, out byte[] hash) { throw new System.NotSupportedException(); }
            public bool WriteFile(string path, byte[] data, bool deleteIfExists) { throw new System.NotSupportedException(); }
            public byte[] ReadFile(string path) { throw new System.NotSupportedException(); }
            public byte[] ReadFile(string path, MsrLogLevel level) { throw new System.NotSupportedException(); }
            public void SetAidAutoSelectMode() { }
            public void SetExtendedUIOptions() { }
            public void SetContactlessOptions() { }
            public void WriteEmvToDevice(Dictionary<string, string> terminalDefaults, List<AidData> aids, List<RamPublicKeyConfiguration> publicKeyConfig) { }
            public AidData ParseAid(AidTagData aidData, Dictionary<string, string> terminalDefaults) { throw new System.NotSupportedException(); }
            public void ParseAid(string key, string value, string section, Dictionary<string, AidTagData> aidElements, ref byte priority, bool isContactless) { }
            public void Log(MsrLogLevel level, string format) { }
            public void Log(MsrLogLevel level, string format, params object[] args) { }
        }

        [Theory]
        [InlineData("false", true)]
        [InlineData("true", false)]
        public void OnlyAFullBinListClearsTheTerminalsRangesBeforeWritingItsOwn(string supplemental, bool cleared)
        {
            var list = new BinList();
            list.Load(new StringReader("[Meta]\nVersion=1\nSupplemental=" + supplemental + "\n[BinIndex:01]\nTrack2Data=150601\n"));
            var device = new RecordingConfigManager();

            list.WriteToDevice(device);

            Assert.Equal(cleared, device.Sent[0] is RamMsrDevice.StandardRamCommands.BinListClearCommand);
            Assert.IsType<RamMsrDevice.StandardRamCommands.SubmitBinRangesCommand>(device.Sent[device.Sent.Count - 1]);
            Assert.Equal(cleared ? 2 : 1, device.Sent.Count);
        }
    }
}
