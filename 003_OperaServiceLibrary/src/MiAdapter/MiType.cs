namespace OperaServiceLibrary.MiAdapter
{
    /// <summary>
    /// The kind of MI message, told apart by its root element (and, for TVMPT, by its body element).
    /// </summary>
    internal enum MiType
    {
        Unknown,
        FosseRequest,
        FosseTokenRequest,
        FspmsRequest,
        FspmsSettlementRequest
    }
}
