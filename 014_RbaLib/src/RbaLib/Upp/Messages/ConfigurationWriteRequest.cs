using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using RbaLib.Upp.Utilities;
using MsrLib;

namespace RbaLib.Upp.Messages
{
    internal static class ConfigurationWriteRequest
    {
        private const string MessageHeader = "60.";

        public static byte[] Serialize(Encoding messageEncoding, ConfigurationId configId, string configValue)
        {
            // The cast to object makes this a reference null test, bypassing any == operator that
            // ConfigurationId may define.
            if ((object)configId == null)
            {
                throw new ArgumentNullException("configId");
            }

            var appendList = new ByteArrayBuilder(messageEncoding);
            appendList.Append(MessageHeader);

            appendList.Append(configId.ConfigFileId.ToString())
                .Append('\u001D')
                .Append(configId.ConfigIndex.ToString())
                .Append('\u001D')
                .Append(configValue)
                .Append((char)RbaConstants.FieldSeparator);
            return appendList.ToByteArray();
        }

        /// <summary>
        /// An empty collection produces just "60."; settings are written in collection order.
        /// </summary>
        public static byte[] Serialize(Encoding messageEncoding, ReadOnlyCollection<ConfigurationSetting> settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            var appendList = new ByteArrayBuilder(messageEncoding);
            appendList.Append(MessageHeader);

            foreach (var config in settings)
            {
                appendList.Append(config.Id.ConfigFileId.ToString())
                    .Append('\u001D')
                    .Append(config.Id.ConfigIndex.ToString())
                    .Append('\u001D')
                    .Append(config.ConfigValue)
                    .Append((char)RbaConstants.FieldSeparator);
            }

            return appendList.ToByteArray();
        }
    }
}
