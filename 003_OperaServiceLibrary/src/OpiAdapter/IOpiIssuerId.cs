namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// A reply that carries an OPI IssuerId (transaction and token replies), so one routine can set it.
    /// </summary>
    public interface IOpiIssuerId
    {
        IssuerId IssuerId { get; set; }
    }
}
