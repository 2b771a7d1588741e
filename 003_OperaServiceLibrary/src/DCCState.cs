namespace OperaServiceLibrary
{
    /// <summary>
    /// Whether the cardholder took the dynamic currency conversion offered for a request.
    /// </summary>
    internal enum DCCState
    {
        None,
        Accepted
    }
}
