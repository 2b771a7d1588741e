/*
 * Looks up PosiTouch store and terminal settings by revenue center, reading
 * PosiTouchStoreIDConfig.xml from the application's base directory and deserializing it into a map
 * whose StoreIDs array holds the configured entries. The file is opened and parsed again on every
 * lookup with nothing cached, so edits take effect on the next call. A missing file, a map without
 * a StoreIDs array or no matching entry all give null rather than an error.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

using WelsaLor.Meta;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// One entry of the StoreIDs list; each property is bound to the XML attribute of the same name
    /// on a StoreID element.
    /// </summary>
    public class PosiTouchStoreIDConfig
    {
        private string _revenueCenter;
        private string _storeID;
        private string _terminalID;
        private string _laneID;

        [XmlAttribute(AttributeName = "RevenueCenter")]
        public string RevenueCenter
        {
            get { return _revenueCenter; }
            set { _revenueCenter = value; }
        }
        
        [XmlAttribute(AttributeName = "StoreID")]
        public string StoreID
        {
            get { return _storeID; }
            set { _storeID = value; }
        }

        [XmlAttribute(AttributeName = "TerminalID")]
        public string TerminalID
        {
            get { return _terminalID; }
            set { _terminalID = value; }
        }
    }

    [Serializable()]
    [XmlRoot("positouchConfigMap")]
    public class PosiTouchStoreIDConfigMap
    {
        private PosiTouchStoreIDConfig[] _StoreIDs;

        [XmlArray("StoreIDs")]
        [XmlArrayItem("StoreID", typeof(PosiTouchStoreIDConfig))]
        public PosiTouchStoreIDConfig[] StoreIDs
        {
            get { return _StoreIDs; }
            set { _StoreIDs = value; }
        }

        /// <summary>
        /// The AppDomain base directory is used rather than the process working directory, so the
        /// XML file has to sit in the application's base folder.
        /// </summary>
        private static string GetBaseDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Returns the first PosiTouchStoreIDConfig StoreID from XML that matches the filter provided
        /// </summary>
        public static PosiTouchStoreIDConfig GetPosiTouchConfig(Predicate<PosiTouchStoreIDConfig> filter)
        {
            string xmlFileName = Path.Combine(GetBaseDirectory(), "PosiTouchStoreIDConfig.xml");
            if (!File.Exists(xmlFileName))
            {
                return null;
            }

            // Deserialize throws if the file does not fit this schema; that exception is not
            // caught here and reaches the caller.
            using (FileStream fs = new FileStream(xmlFileName, FileMode.Open, FileAccess.Read))
            {
                XmlSerializer ser = new XmlSerializer(typeof(PosiTouchStoreIDConfigMap));
                PosiTouchStoreIDConfigMap results = (PosiTouchStoreIDConfigMap)ser.Deserialize(fs);
                if (results.StoreIDs == null)
                {
                    return null;
                }

                // Entries are tested in file order and the first match is returned, so with
                // duplicate revenue centers the later entries are never reached.
                foreach (PosiTouchStoreIDConfig storeID in results.StoreIDs)
                {
                    if (filter(storeID)) 
                    {
                        return storeID; 
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the PosiTouchStoreIDConfig StoreID from XML that has a RevenueCenter that matches
        /// the revenueCenter argument (case insensitve)
        /// </summary>
        public static PosiTouchStoreIDConfig GetPosiTouchConfig(string revenueCenter)
        {
            // revenueCenter must be non-null whenever the file has entries, since Equals is called
            // on it. An entry without a RevenueCenter attribute compares false and is skipped.
            // Example: "bar" matches RevenueCenter="BAR".
            return GetPosiTouchConfig(x => revenueCenter.Equals(x.RevenueCenter, StringComparison.OrdinalIgnoreCase));
        }
    }
}
