using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// One workstation entry in PosiTouchClientConfig.xml.
    /// </summary>
    public class PositouchClientConfig
    {
        private string _workstationID;

        [XmlAttribute("WorkstationID")]
        public string WorkstationID
        {
            get { return this._workstationID; }
            set { this._workstationID = value; }
        }

        private string _clientID;

        [XmlAttribute("ClientName")]
        public string ClientName
        {
            get { return this._clientID; }
            set { this._clientID = value; }
        }

        private string _laneID;

        [XmlAttribute("LaneID")]
        public string LaneID
        {
            get { return this._laneID; }
            set { this._laneID = value; }
        }
    }

    [Serializable]
    [XmlRoot("positouchClientConfigMap")]
    public class PositouchClientConfigMap
    {
        private PositouchClientConfig[] _Clients;

        [XmlArray("ClientIds")]
        [XmlArrayItem("ClientID", typeof(PositouchClientConfig))]
        public PositouchClientConfig[] Clients
        {
            get { return this._Clients; }
            set { this._Clients = value; }
        }

        private static string GetBaseDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Reads the file again on every call, with no caching. A missing file or a missing list
        /// gives null, and the first entry that matches wins. Malformed XML makes Deserialize
        /// throw.
        /// </summary>
        public static PositouchClientConfig GetPosiTouchClientConfig(Predicate<PositouchClientConfig> filter)
        {
            string fname = Path.Combine(GetBaseDirectory(), "PosiTouchClientConfig.xml");
            if (!File.Exists(fname))
                return null;
            using(var input = new FileStream(fname, FileMode.Open, FileAccess.Read))
            { 
                var xmlser = new XmlSerializer(typeof(PositouchClientConfigMap));
                var cfg = (PositouchClientConfigMap)xmlser.Deserialize(input);
                if (cfg.Clients == null)
                    return null;
                foreach (var psc in cfg.Clients)
                {
                    if (filter(psc))
                        return psc;
                }
            }
            return null;
        }
        public static PositouchClientConfig GetPosiTouchClientConfig(string workstationID)
        {
            // Workstation ids are compared without regard to case; a null workstationID throws.
            return GetPosiTouchClientConfig(x => workstationID.Equals(x.WorkstationID, StringComparison.OrdinalIgnoreCase));
        }
        
    }
}
