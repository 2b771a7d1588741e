/*
 * Holds an HTTP status code and body text, plus an optional pending command and its payload bytes.
 */
using System.Net;

using PellaRen.AssetManagement.Client.Models;
namespace PellaRen.AssetManagement.Client
{
    public class AssetManagementResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public string Content { get; set; }

        public Command PendingCommand { get; set; }

        public byte[] CommandPayload { get; set; }
    }
}
