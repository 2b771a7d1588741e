/*
 * Describes one file held on a reader and compares such records by file type and by version. A
 * record is parsed from a fixed-column text string or loaded from a JSON array. The parsing
 * constructor slices the string at fixed offsets. It reads the one-letter level field, looked up
 * in a lazily filled pair of static maps, to decide which later columns exist, and sets the fields
 * a level lacks to the UNSPECIFIED_VALUE filler.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace melmelor
{
    public class FileVersionInfo : IDisposable
    {
        /// <summary>
        /// Json.NET reads and writes these private fields because of [JsonProperty], and the field
        /// names serve as the JSON keys, such as file_type.
        /// </summary>
        [JsonProperty]
        private string platform;
        [JsonProperty]
        private string subplatform;
        [JsonProperty]
        private string file_type;
        [JsonProperty]
        private string file_level;
        [JsonProperty]
        private string year;
        [JsonProperty]
        private string month;
        [JsonProperty]
        private string day;
        [JsonProperty]
        private string version;
        [JsonProperty]
        private string verflag;
        [JsonProperty]
        private string maintainer_id;
        [JsonProperty]
        private string depend_ver;
        [JsonProperty]
        private string file_sn;
        [JsonProperty]
        private string customer_id;
        [JsonProperty]
        private string compatibility_matrix;
        private const string UNSPECIFIED_VALUE = "";

        private enum objectType
        {
            OBJECT_TYPE_FIRMWARE,
            OBJECT_TYPE_PARAMETER,
            OBJECT_TYPE_BUNDLE,
            OBJECT_TYPE_DOCUMENT,
            UNKNOWN
        };

        /// <summary>
        /// These maps are static, so one pair is shared by all instances and filled on first use by
        /// objectType_init.
        /// </summary>
        private static Dictionary<objectType, string> objectTypeToNameMapping = new Dictionary<objectType, string>();
        private static Dictionary<string, objectType> nameToObjectTypeMapping = new Dictionary<string, objectType>();


        private static void roam_addObjectType(objectType type, string name)
        {
            // A key already present makes Add throw ArgumentException, which is swallowed, so
            // adding an existing entry again changes nothing.
            try
            {
                objectTypeToNameMapping.Add(type, name);
                nameToObjectTypeMapping.Add(name, type);
            }
            catch (System.ArgumentException ex)
            {
                //The duplicated key exception do nothing here.
            }
        }

        private void objectType_init()
        {
            // The fill runs only while a map is still empty; after the first call both maps hold
            // five entries and this step is skipped.
            if (objectTypeToNameMapping.Count == 0 || nameToObjectTypeMapping.Count == 0)
            {
                roam_addObjectType(objectType.OBJECT_TYPE_FIRMWARE, "F");
                roam_addObjectType(objectType.OBJECT_TYPE_PARAMETER, "P");
                roam_addObjectType(objectType.OBJECT_TYPE_BUNDLE, "B");
                roam_addObjectType(objectType.OBJECT_TYPE_DOCUMENT, "D");
                roam_addObjectType(objectType.UNKNOWN, "unknown");
            }
        }

        private string getStringFromObjectType(objectType type)
        {
            objectType_init();

            foreach (KeyValuePair<objectType, string> e in objectTypeToNameMapping)
            {
                if (e.Key == type)
                {
                    return e.Value;
                }
            }
            // Every enum member has a mapping, so this is reached only for a value outside the
            // enum; the text differs from the mapped name "unknown".
            return "<unknown>";
        }

        /// <summary>
        /// The match is exact and case-sensitive: "F" gives OBJECT_TYPE_FIRMWARE, while "f" or null
        /// gives UNKNOWN.
        /// </summary>
        private objectType getObjectTypeFromName(string s)
        {
            objectType_init();

            foreach (KeyValuePair<string, objectType> e in nameToObjectTypeMapping)
            {
                if (e.Key == s)
                {
                    return e.Value;
                }
            }

            return objectType.UNKNOWN;
        }

        /// <summary>
        /// Json.NET builds instances through this constructor and then fills the private fields;
        /// any field missing from the JSON stays null.
        /// </summary>
        [JsonConstructor]
        public FileVersionInfo()
        {

        }

        /// <summary>
        /// Reads fixed columns: platform 0-4, subplatform 6-9, file_type 11-15, customer_id 16-19,
        /// file_level 21 and file_sn 23-25. Firmware and bundle strings therefore need at least 44
        /// characters, parameter strings 39 and all others 26. A shorter string makes Substring
        /// throw ArgumentOutOfRangeException, and a null string throws NullReferenceException.
        /// </summary>
        private FileVersionInfo(string ReaderVersionInfo)
	    {
		    platform = ReaderVersionInfo.Substring(0,5);
		    subplatform = ReaderVersionInfo.Substring(6,4);
		    file_type = ReaderVersionInfo.Substring(11,5);
		    customer_id = ReaderVersionInfo.Substring(16,4);
		    file_level = ReaderVersionInfo.Substring(21,1);
		    file_sn = ReaderVersionInfo.Substring(23,3);
		
		    switch(getObjectTypeFromName(file_level))
		    {
		    case objectType.OBJECT_TYPE_FIRMWARE:
		    case objectType.OBJECT_TYPE_BUNDLE:
			    // The firmware and bundle layout holds version at 32-35, compatibility_matrix at
			    // 37-40 and verflag at 42-43.
			    version = ReaderVersionInfo.Substring(32,4);
			    compatibility_matrix = ReaderVersionInfo.Substring(37,4);
			    verflag = ReaderVersionInfo.Substring(42,2);
			    year = UNSPECIFIED_VALUE;
			    month = UNSPECIFIED_VALUE;
			    day = UNSPECIFIED_VALUE;
			    maintainer_id = UNSPECIFIED_VALUE;
			    depend_ver = UNSPECIFIED_VALUE;
			    break;
		    case objectType.OBJECT_TYPE_PARAMETER:
			    // The parameter layout has no compatibility column, so verflag sits at 37-38.
			    version = ReaderVersionInfo.Substring(32,4);
			    verflag = ReaderVersionInfo.Substring(37,2);
			    compatibility_matrix = UNSPECIFIED_VALUE;
			    year = UNSPECIFIED_VALUE;
			    month = UNSPECIFIED_VALUE;
			    day = UNSPECIFIED_VALUE;
			    maintainer_id =UNSPECIFIED_VALUE;
			    depend_ver = UNSPECIFIED_VALUE;
			    break;
		    case objectType.OBJECT_TYPE_DOCUMENT:
			    version = UNSPECIFIED_VALUE;
			    verflag = UNSPECIFIED_VALUE;
			    compatibility_matrix = UNSPECIFIED_VALUE;
			    year = UNSPECIFIED_VALUE;
			    month = UNSPECIFIED_VALUE;
			    day = UNSPECIFIED_VALUE;
			    maintainer_id = UNSPECIFIED_VALUE;
			    depend_ver = UNSPECIFIED_VALUE;
			    break;
		    // Any other level character, like D, carries no version data.
		    default:
			    version = UNSPECIFIED_VALUE;
			    verflag = UNSPECIFIED_VALUE;
			    compatibility_matrix = UNSPECIFIED_VALUE;
			    year = UNSPECIFIED_VALUE;
			    month = UNSPECIFIED_VALUE;
			    day = UNSPECIFIED_VALUE;
			    maintainer_id = UNSPECIFIED_VALUE;
			    depend_ver = UNSPECIFIED_VALUE;
			    break;
		    }
	    }

        /// <summary>
        /// Serializes the argument, not this instance.
        /// </summary>
        public string toJson(FileVersionInfo info)
        {
            return JsonConvert.SerializeObject(info);
        }

        public static List<FileVersionInfo> getFileVersionInfoFrmJson(string jsonValue)
        {
            // Expects a JSON array of objects keyed by the field names above.
            List<FileVersionInfo> parameterObjousAll = JsonConvert.DeserializeObject<List<FileVersionInfo>>(jsonValue);


            return parameterObjousAll;
        }

        public bool namePortionMatches(FileVersionInfo info)
        {
	        // Only file_type is compared, trimmed and with case-sensitive ordinal equality; a null
	        // file_type on either side, possible for JSON-loaded records, throws
	        // NullReferenceException.
	        return (info.file_type.Trim().Equals(this.file_type.Trim()));
        }

        public static FileVersionInfo newInstance(string infoFromReadVersion){
		    return new FileVersionInfo(infoFromReadVersion);
	    }

        public string getVersion(){
		    return version;
	    }

        public string getFileType(){
		    return file_type;
	    }

        public string getVerflag(){
		    return verflag;
	    }


        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Compares version as text and checks verflag only on a tie, so numeric order holds only
        /// when both values have the same width. For example, "0102" against "0099" counts as
        /// newer, and equal versions with verflag "02" against "01" count as newer. Fully equal
        /// records, or a null argument, give false.
        /// </summary>
        public bool isNewerThan(FileVersionInfo info)
        {
            int compareResult = 0;
            bool ret = false;
            if (info != null)
            {
                compareResult = version.Trim().CompareTo(info.version.Trim());
                if (compareResult > 0)
                {
                    ret = true;
                }
                else if (compareResult == 0)
                {
                    compareResult = verflag.Trim().CompareTo(info.verflag.Trim());
                    if (compareResult > 0)
                        ret = true;
                }
            }

            return ret;
        }
    }

}
