/*
 * Extended reader version record read from and written to JSON by Json.NET. It holds contact and
 * contactless application names, level 1 and level 2 hardware and software names and versions,
 * kernel versions, the PED version, and the hardware and device type. There are no setters, so
 * values come only from deserialization and are exposed through getters.
 */
using Newtonsoft.Json;
using melmelor;
using System.Collections.Generic;

namespace melmelor
{
    public class ReaderVersionInfoExt
    {
        /// <summary>
        /// Every field maps to a JSON key equal to its own name, since the attributes give none;
        /// keys absent from the JSON leave the field null.
        /// </summary>
        [JsonProperty]
        private string contactReaderApplication;
        [JsonProperty]
        private string contactlessReaderApplication;
        [JsonProperty]
        private string hardwareNameL1;
        [JsonProperty]
        private string hardwareVersionL1;
        [JsonProperty]
        private string softwareNameL1;
        [JsonProperty]
        private string softwareVersionL1;
        [JsonProperty]
        private string softwareNameL2;
        [JsonProperty]
        private string softwareVersionL2;
        [JsonProperty]
        private List<KernelVersionInfo> kernelInfo;
        [JsonProperty]
        private string pedVersion;
        [JsonProperty]
        private string hardwareType;
        [JsonProperty]
        private string deviceType;
        /// <summary>
        /// Uses the implicit public parameterless constructor, since the class declares none.
        /// </summary>
        public static ReaderVersionInfoExt getreaderVersionInfoFrmJson(string jsonValue)
        {
            ReaderVersionInfoExt readerVersionInfoExt = JsonConvert.DeserializeObject<ReaderVersionInfoExt>(jsonValue);
            return readerVersionInfoExt;
        }

        public static string getJsonFromReaderVersion(ReaderVersionInfoExt readerVersionInfoExt)
        {
            return JsonConvert.SerializeObject(readerVersionInfoExt);
        }

        /// <summary>
        /// Produces the same text as getJsonFromReaderVersion(this).
        /// </summary>
        public string toJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string getContactReaderApplication()
        {
            return contactReaderApplication;
        }

        public string getContactlessReaderApplication()
        {
            return contactlessReaderApplication;
        }

        /// <summary>
        /// Returns the stored list itself, or null when the JSON had no kernelInfo key.
        /// </summary>
        public List<KernelVersionInfo> getKernelVersionInfo()
        {
            return kernelInfo;
        }

        public string getHardwareNameL1()
        {
            return hardwareNameL1;
        }

        public string getHardwareVersionL1()
        {
            return hardwareVersionL1;
        }

        public string getSoftwareNameL1()
        {
            return softwareNameL1;
        }

        public string getSoftwareVersionL1()
        {
            
            return softwareVersionL1;

        }

        public string getSoftwareNameL2()
        {
            return softwareNameL2;
        }

        public string getSoftwareVersionL2()
        {
            return softwareVersionL2;
        }

        public string getPedVersion()
        {
            return pedVersion;
        }


        /// <summary>
        /// deviceType is a plain string here, separate from the DeviceType enum used by
        /// MelmeLor.getDeviceManager.
        /// </summary>
        public string getDeviceType()
        {
            return deviceType;
        }

        public string getHardwareType()
        {
            return hardwareType;
        }
    }
}
