using WelsaLor.Logging;
using WelsaLor.Util;

namespace WelsaLor.DataChannels
{
    // Pass this data structure into each DataChannelFactory.
    // Should contain all information required to establish the channel.
    public class DataChannelContext
    {
        public WelsaLorLogger Logger;
        public ConfigHelper Config;
        public string Host;
        public string Port;
        public string LogPrefix;
    }
}
