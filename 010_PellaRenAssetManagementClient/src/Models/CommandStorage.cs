using Newtonsoft.Json;

namespace PellaRen.AssetManagement.Client.Models
{
    /// <summary>
    /// Where a command payload is read from or its result is written to.
    /// </summary>
    public class CommandStorage
    {
        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("storageType")]
        public int? StorageTypeId { get; set; }
    }
}
