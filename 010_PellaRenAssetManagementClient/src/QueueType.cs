namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// Store-and-forward queue for events that could not be sent (queue.type setting).
    /// </summary>
    public enum QueueType
    {
        Sqlite,
        InMemory,
        None
    }
}
