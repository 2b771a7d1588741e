/*
 * Loads lane settings from a LaneConfig.xml file in the application's base directory and looks up
 * one lane by serial number, id or any predicate. Each lookup opens and deserializes the file
 * anew. It then asks each top-level entry, in document order, to filter itself, and the first
 * non-null result wins. A plain entry can match only itself, while a composite entry tests itself
 * and then its direct child lanes. ResolveEnumeratorType fills in a missing connection type from
 * the address fields.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace WelsaLor
{
    [Serializable]
    public class LaneConfig
    {
        [XmlAttribute("id")]
        public int LaneId { get; set; }

        [XmlAttribute("type")]
        public LaneEnumeratorType EnumeratorType { get; set; }

        [XmlAttribute("serialNumber")]
        public string SerialNumber { get; set; }

        [XmlAttribute("ipAddress")]
        public string IPAddress { get; set; }

        [XmlAttribute("port")]
        public int Port { get; set; }

        [XmlAttribute("deviceType")]
        public string DeviceType { get; set; }

        [XmlAttribute("macAddress")]
        public string MacAddress { get; set; }

        [XmlAttribute("workstationId")]
        public string WorkstationId { get; set; }

        /// <summary>
        /// Not read from or written to XML, so a freshly loaded lane keeps the default 0 until
        /// other code sets it.
        /// </summary>
        [XmlIgnore]
        public int VirtualLaneId { get; set; }

        /// <summary>
        /// Infers the type only when it is none and writes the result back, so later calls return
        /// the stored value. An IP address wins over a MAC address: with both set the result is
        /// tcp, and with neither it stays none.
        /// </summary>
        public LaneEnumeratorType ResolveEnumeratorType()
        {
            if (EnumeratorType == LaneEnumeratorType.none)
            {
                //try to ipaddress first
                if (IPAddress != null)
                {
                    EnumeratorType = LaneEnumeratorType.tcp;
                }
                else if (MacAddress != null)
                {
                    EnumeratorType = LaneEnumeratorType.bt;
                }
                else
                {
                    EnumeratorType = LaneEnumeratorType.none;
                }
            }

            return EnumeratorType;
        }

        /// <summary>
        /// Filtering utility routine to return back the nested configuration
        /// which matches the given predicate.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public virtual LaneConfig Filter(Predicate<LaneConfig> filter)
        {
            if (!filter(this))
            {
                return null;
            }

            return this;
        }

    }



    [Serializable]
    public class CompositeLaneConfig : LaneConfig
    {
        [XmlElement("lane")]
        public LaneConfig[] Lanes { get; set; }


        /// <summary>
        /// The composite itself is tested first, so a predicate matching its own id returns the
        /// whole composite rather than a child. Children are tested with the predicate directly,
        /// not through their own Filter, so lanes inside a nested composite are not reached.
        /// </summary>
        public override LaneConfig Filter(Predicate<LaneConfig> filter)
        {
            if (filter(this))
            {
                return this;
            }

            foreach (var config in Lanes)
            {
                if (filter(config))
                {
                    return config;
                }
            }

            return null;
        }
    }




    [Serializable]
    [XmlRoot("laneConfigMap")]
    public class LaneConfigMap
    {
        /// <summary>
        /// Each array item is typed by its element name: lane elements become LaneConfig and
        /// compositeLane elements become CompositeLaneConfig.
        /// </summary>
        [XmlArray("lanes")]
        [XmlArrayItem("lane", typeof(LaneConfig))]
        [XmlArrayItem("compositeLane", typeof(CompositeLaneConfig))]
        public LaneConfig[] Lanes { get; set; }


        private static string GetBaseDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
        

        /// <summary>
        /// Finds a lane configuration that has a matching serial number.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public static LaneConfig GetLaneConfig(string serialNumber)
        {
            // The comparison is ordinal and ignores case, so ABC123 matches abc123. A lane with no
            // serial number never matches.
            return GetLaneConfig(x => serialNumber.Equals(x.SerialNumber, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds a lane configuration that has a matching id.
        /// </summary>
        /// <param name="laneId"></param>
        /// <returns></returns>
        public static LaneConfig GetLaneConfig(int laneId)
        {
            return GetLaneConfig(x => laneId == x.LaneId);
        }

        /// <summary>
        /// Finds a lane configuration that matches the given filter.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static LaneConfig GetLaneConfig(Predicate<LaneConfig> filter)
        {
            string fileName = Path.Combine(GetBaseDirectory(), "LaneConfig.xml");
            // A missing file yields null, the same result as finding no match.
            if (!File.Exists(fileName))
            {
                return null;
            }

            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(LaneConfigMap));
                LaneConfigMap laneConfigurationMap = (LaneConfigMap)xmlSerializer.Deserialize(fs);

                // An absent or empty lanes element leaves the array null, which is treated as no
                // match.
                if (laneConfigurationMap.Lanes == null)
                {
                    return null;
                }

                foreach (var laneConfig in laneConfigurationMap.Lanes)
                {
                    var match = laneConfig.Filter(filter);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            return null;
        }
    }
}
