namespace MsrLib {
    /// <summary>
    /// Callbacks of an Authorize event: the caller contacts its host and hands the answer back.
    /// </summary>
    public interface IAuthorizeEventCallbacks : IMsrEventCallbacks
    {
        void ProcessAuthResponse(HostResponseData hrd);
    }
}
