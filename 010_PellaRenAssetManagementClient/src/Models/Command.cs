using Newtonsoft.Json;

namespace PellaRen.AssetManagement.Client.Models
{
    /// <summary>
    /// A command as the server lists it for a device.
    /// </summary>
    public class Command
    {
        [JsonProperty("commandIdentifier")]
        public string Id { get; set; }

        [JsonProperty("commandType")]
        public int TypeId { get; set; }

        [JsonProperty("request")]
        public CommandStorage Request { get; set; }

        [JsonProperty("response")]
        public CommandStorage Response { get; set; }
    }
}
