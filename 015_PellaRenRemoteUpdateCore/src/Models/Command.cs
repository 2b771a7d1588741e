/*
 * Defines the JSON shape of an update command for Newtonsoft.Json, mapping camelCase JSON names
 * onto C# properties. A Command carries its parameters, a request message and a response message.
 * The request extends the common message with a list of FileRecord entries, each holding a hash, a
 * signature, an integer operation code and candidate download locations.
 */
using Newtonsoft.Json;

namespace PellaRen.RemoteUpdateCore.Models
{
    public class Command
    {
        [JsonProperty(PropertyName = "commandIdentifier")]
        public string Id { get; set; }

        /// <summary>
        /// Kept as a raw integer; no enum mapping happens during deserialization.
        /// </summary>
        [JsonProperty(PropertyName = "commandType")]
        public int TypeId { get; set; }

        [JsonProperty(PropertyName = "commandParameters")]
        public CommandParameter Parameters { get; set; }

        [JsonProperty(PropertyName = "request")]
        public RequestCommandMessage Request { get; set; }

        [JsonProperty(PropertyName = "response")]
        public CommandMessage Response { get; set; }

        [JsonProperty(PropertyName = "targetDeviceIdentifier")]
        public string TargetDeviceId { get; set; }
    }

    public class CommandMessage
    {
        [JsonProperty(PropertyName = "hash")]
        public string Hash { get; set; }

        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }

        [JsonProperty(PropertyName = "signature")]
        public string Signature { get; set; }

        [JsonProperty(PropertyName = "storageType")]
        public int StorageTypeId { get; set; }
    }

    public class CommandParameter
    {
        /// <summary>
        /// Each character is one flag letter; MiddlewareUpdateFlags throws on unknown letters here
        /// but skips them in Flags.
        /// </summary>
        [JsonProperty(PropertyName = "criticalFlags")]
        public string CriticalFlags { get; set; }

        [JsonProperty(PropertyName = "flags")]
        public string Flags { get; set; }

        // dates should be encoded with the UniversalSortable standard
        [JsonProperty(PropertyName = "startDate")]
        public string StartDate { get; set; }

        [JsonProperty(PropertyName = "endDate")]
        public string EndDate { get; set; }

        [JsonProperty(PropertyName = "wildcards")]
        public string[] Wildcards { get; set; }
        [JsonProperty(PropertyName = "targets")]
        public string[] Targets { get; set; }
    }

    public class FileRecord
    {
        [JsonProperty(PropertyName = "hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Alternative URIs for the same file; the downloader tries them in order and stops at the
        /// first that downloads.
        /// </summary>
        [JsonProperty(PropertyName = "locations")]
        public string[] Locations { get; set; }

        [JsonProperty(PropertyName = "signature")]
        public string Signature { get; set; }

        /// <summary>
        /// Integer code that DownloadFileRecords checks against the declared OperationType values
        /// before any download starts.
        /// </summary>
        [JsonProperty(PropertyName = "operation")]
        public int Operation { get; set; }
    }

    public class RequestCommandMessage : CommandMessage
    {
        [JsonProperty(PropertyName = "files")]
        public FileRecord[] Files { get; set; }
    }
}
