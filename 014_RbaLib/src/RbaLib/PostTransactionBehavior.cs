namespace RbaLib
{
    /// <summary>
    /// What the terminal does once a transaction has ended (RBA configuration 0007_0023), read as its
    /// number. DoNothing is the driver's value before the setting has been read.
    /// </summary>
    internal enum PostTransactionBehavior
    {
        DoNothing = -1,
        Reset = 0,
        WaitForReset = 1,
        GotoAdvertising = 2,
    }
}
