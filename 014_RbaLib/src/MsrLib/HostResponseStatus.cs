namespace MsrLib
{
    /// <summary>
    /// State of an answer the caller gives to a response-required event.
    /// </summary>
    public enum HostResponseStatus : int
    {
        Pending = 0,
        Success = 1,
        OtherError = 2,
    }
}
