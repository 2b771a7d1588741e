namespace ZalroNo
{
    /// <summary>
    /// The host link a transaction is sent over (TxnObject.HostObj). Declares only the members used
    /// in this library: none.
    /// </summary>
    internal interface IHost
    {
    }
}
