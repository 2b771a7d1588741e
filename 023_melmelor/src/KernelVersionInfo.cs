/*
 * Holds one kernel's index, name and version. A record is created in code through newInstance or
 * loaded as a JSON array by Json.NET, which reads the private fields marked [JsonProperty].
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace melmelor
{
    public class KernelVersionInfo
    {
        [JsonProperty]
        private int kernelIndex;
        [JsonProperty]
        private string kernelName;
        [JsonProperty]
        private string kernelVersion;

        public static KernelVersionInfo newInstance(int kernelIndex, string kernelName, string kernelVersion)
        {
            return new KernelVersionInfo(kernelIndex, kernelName, kernelVersion);
        }

        /// <summary>
        /// Json.NET uses this constructor before filling the marked fields; fields absent from the
        /// JSON keep their defaults, 0 or null.
        /// </summary>
        [JsonConstructor]
        private KernelVersionInfo()
        {

        }

        private KernelVersionInfo(int kernelIndex, string kernelName, string kernelVersion)
        {
            this.kernelIndex = kernelIndex;
            this.kernelName = kernelName;
            this.kernelVersion = kernelVersion;
        }

        public int getKernelIndex()
        {
            return kernelIndex;
        }

        public string getKernelName()
        {
            return kernelName;
        }

        public string getKernelVersion()
        {
            return kernelVersion;
        }

        /// <summary>
        /// Serializes the argument rather than this instance, with the keys kernelIndex, kernelName
        /// and kernelVersion.
        /// </summary>
        public string toJson(KernelVersionInfo info)
        {
            return JsonConvert.SerializeObject(info);
        }

        public static List<KernelVersionInfo> getKernelVersionInfoFrmJson(string jsonValue)
        {
            List<KernelVersionInfo> parameterObjousAll = JsonConvert.DeserializeObject<List<KernelVersionInfo>>(jsonValue);


            return parameterObjousAll;
        }

    }
}
