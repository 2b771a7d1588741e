namespace WelsaLor.TransFlow
{
    /// <summary>
    /// Whether a payment may be stored and forwarded when the host cannot be reached.
    /// </summary>
    public enum StoreAndForwardMode
    {
        No,
        Yes,
        Forced,
        PosStored,
    }
}
