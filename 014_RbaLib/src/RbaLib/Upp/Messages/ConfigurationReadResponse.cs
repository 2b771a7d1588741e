/*
 * Parses the device's 61.x reply to a configuration read into a status and a lookup from
 * configuration id to value string. Parse checks the length and prefix and maps the status
 * character at byte 3. Only a Success status followed by at least one more byte leads it to decode
 * the rest and split it into id/value entries. Callers then query values through the indexer,
 * TryGetConfigurationValue, ContainsConfig and Ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RbaLib.Upp.Utilities;
using MsrLib.Logging;

namespace RbaLib.Upp.Messages
{
    // Configuration Read Response - This class provides an interface to
    // 	the configuration parameters read from the Pinpad device.
    internal class ConfigurationReadResponse : UppMessage
    {
        #region Enumerations

        /// <summary>
        /// Internal ordinals, not wire bytes: Parse maps the characters '1'–'5' and '9' onto them
        /// with a switch, and any other character to Unknown.
        /// </summary>
        public enum ConfigReadStatus
        {
            Unknown = 0,

            UnknownError = 1,
            Success = 2,
            ErrorInvalidId = 3,
            ErrorParameterNotUpdated = 4,
            WrongMessageFormat = 5,
            CannotExecute = 9
        };

        #endregion

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("61.");

        private readonly ConfigReadStatus _status;
        private readonly Dictionary<ConfigurationId, string> _configurationData;

        /// <summary>
        /// Three prefix bytes plus the status byte; configuration data starts at index 4.
        /// </summary>
        private const int MinimumSize = 4;

        #region Properties

        public ConfigReadStatus Status
        {
            get { return _status; }
        }

        /// <summary>
        /// Not null for objects built by Parse, which passes an empty dictionary for non-success
        /// replies.
        /// </summary>
        private Dictionary<ConfigurationId, string> ConfigurationData
        {
            get { return _configurationData; }
        }

        public bool Any
        {
            get { return Count > 0; }
        }

        public int Count
        {
            get { return ConfigurationData.Count; }
        }

        public IEnumerable<ConfigurationId> Ids
        {
            get { return ConfigurationData.Keys; }
        }

        #endregion

        public ConfigurationReadResponse(ConfigReadStatus status, Dictionary<ConfigurationId, string> configurationData)
            : base(UppMessageId.ConfigurationRead)
        {
            _status = status;
            _configurationData = configurationData;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static ConfigurationReadResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length < MinimumSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Configuration response must be at least {0} bytes", MinimumSize));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require " + Encoding.ASCII.GetString(Prefix));
            }
            var status = (char)data[3];
            ConfigReadStatus readStatus;

            switch (status)
            {
                case '1':
                    readStatus = ConfigReadStatus.UnknownError;
                    break;

                case '2':
                    readStatus = ConfigReadStatus.Success;
                    break;

                case '3':
                    readStatus = ConfigReadStatus.ErrorInvalidId;
                    break;

                case '4':
                    readStatus = ConfigReadStatus.ErrorParameterNotUpdated;
                    break;

                case '5':
                    readStatus = ConfigReadStatus.WrongMessageFormat;
                    break;

                case '9':
                    readStatus = ConfigReadStatus.CannotExecute;
                    break;

                default:
                    logger.LogMessage(MsrLogLevel.Warning, "Unknown status: {0}", (char)data[3]);
                    readStatus = ConfigReadStatus.Unknown;
                    break;
            }

            // A non-success status, or a success with no bytes after the status, yields an empty
            // lookup, so Any is false.
            if (readStatus != ConfigReadStatus.Success ||
                data.Length < (MinimumSize + 1))
            {
                return new ConfigurationReadResponse(readStatus, new Dictionary<ConfigurationId, string>());
            }

            // Bytes from index 4 to the end are decoded with the caller's encoding and handed to
            // ParseConfigData.
            return new ConfigurationReadResponse(readStatus, ParseConfigData(messageEncoding.GetString(data, MinimumSize, data.Length - MinimumSize)));
        }

        public bool ContainsConfig(ConfigurationId id)
        {
            return ConfigurationData.ContainsKey(id);
        }

        /// <summary>
        /// Returns an empty string for an absent id, so a missing id and a stored empty value look
        /// alike; TryGetConfigurationValue tells them apart.
        /// </summary>
        public string this[ConfigurationId id]
        {
            get
            {
                string output;
                if (TryGetConfigurationValue(id, out output))
                {
                    return output;
                }
                return string.Empty;
            }
        }

        public bool TryGetConfigurationValue(ConfigurationId id, out string value)
        {
            return ConfigurationData.TryGetValue(id, out value);
        }

        private static Dictionary<ConfigurationId, string> ParseConfigData(string src)
        {
            var output = new Dictionary<ConfigurationId, string>();

            foreach (var config in src.Split((char)RbaConstants.FieldSeparator))
            {
                var configSplit = config.Split('\u001D');

                // Verify 3 elements in array
                int configFileId;
                int configRecordId;
                if (configSplit.Length == 3 &&
                    int.TryParse(configSplit[0], out configFileId) &&
                    int.TryParse(configSplit[1], out configRecordId))
                {
                    output[new ConfigurationId(configFileId, configRecordId)] = configSplit[2];
                }
            }

            return output;
        }
    }
}
