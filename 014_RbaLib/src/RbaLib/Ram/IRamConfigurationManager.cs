/*
 * Declares what configuration code needs from a device connection: reading and writing files on
 * the device, sending commands with failure and optional success messages, applying option groups,
 * writing EMV terminal defaults, AIDs and public keys, parsing AID entries and logging.
 * Implementations decide how each call reaches the device.
 */
using System.Collections.Generic;
using System.IO;
using MsrLib.Logging;
using RamLib;
using static RamLib.RamMsrDevice;

namespace RbaLib.Ram
{
    internal interface IRamConfigurationManager
    {
        Compatibility CompatibilityMode { get; }

        /// <summary>
        /// The hash comes back through an out parameter, so every implementation must assign it
        /// before any normal return, early returns included.
        /// </summary>
        TextReader OpenConfigFile(string filename, out byte[] hash);

        bool WriteFile(string path, byte[] data, bool deleteIfExists);

        byte[] ReadFile(string path);

        byte[] ReadFile(string path, MsrLogLevel level);

        IRamResponse SendMessageWaitReply(IRamCommand cmd);

        IRamResponse SendConfigMessage(IRamCommand cmd, string failureMsg);

        IRamResponse SendConfigMessage(IRamCommand cmd, string failureMsg, string successMsg);

        void SetAidAutoSelectMode();

        void SetExtendedUIOptions();

        void SetContactlessOptions();

        void WriteEmvToDevice(Dictionary<string, string> terminalDefaults, List<AidData> aids, List<RamPublicKeyConfiguration> publicKeyConfig);

        AidData ParseAid(AidTagData aidData, Dictionary<string, string> terminalDefaults);

        /// <summary>
        /// Because priority is passed by ref, a value changed during one call is what the caller
        /// passes to its next call.
        /// </summary>
        void ParseAid(string key, string value, string section, Dictionary<string, AidTagData> aidElements, ref byte priority, bool isContactless);

        void Log(MsrLogLevel level, string format);

        void Log(MsrLogLevel level, string format, params object[] args);
    }
}
