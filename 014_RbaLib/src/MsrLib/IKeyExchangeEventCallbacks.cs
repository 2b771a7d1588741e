namespace MsrLib {
    /// <summary>
    /// Callbacks of a KeyExchange event: the caller fetches new keys from its host and loads them.
    /// </summary>
    public interface IKeyExchangeEventCallbacks : IMsrEventCallbacks
    {
        void LoadKeys(HostResponseData hrd);
    }
}
