/*
 * XML-serializable device map read from a deviceMap root element, where each device element gives
 * a lane ID, an address and a port as attributes.
 */
using System;
using System.Xml.Serialization;

namespace WelsaLor
{
    [Serializable]
    public class NetworkDevice
    {
        [XmlAttribute("laneId")]
        public int LaneId;

        [XmlAttribute("address")]
        public string Address;

        [XmlAttribute("port")]
        public int Port;
    }

    [Serializable]
    [XmlRoot("deviceMap")]
    public class NetworkDeviceMap
    {
        [XmlArray("devices")]
        [XmlArrayItem("device")]
        public NetworkDevice[] Devices;
    }
}
