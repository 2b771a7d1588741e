namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// A class that holds the information of each deploy event.
    /// </summary>
    public class CommandEventMessage
    {
        /// <summary>
        /// Response text.
        /// </summary>
        public string ResponseText { get; set; }
    }
}
