namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// Command status reports, sent as eventTypeId of PUT cmd/commands/{id}.
    /// </summary>
    public enum CommandEvent
    {
        Starting = 1,
        Success = 2,
        Failure = 3,
        DownloadFailure = 4,
        ValidationFailure = 5,
        Rejected = 6,
        PayloadExecutionStarted = 7,
        PayloadExecutionSucceeded = 8,
        PayloadExecutionFailed = 9,
        Unsupported = 10,
        DownloadFailed = 11
    }
}
