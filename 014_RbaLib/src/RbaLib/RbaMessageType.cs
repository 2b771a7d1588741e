namespace RbaLib
{
    /// <summary>
    /// Kind of an RBA message carried by <see cref="RbaGenericMessage"/>.
    /// </summary>
    internal enum RbaMessageType
    {
    }
}
