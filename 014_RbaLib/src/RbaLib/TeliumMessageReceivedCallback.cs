namespace RbaLib
{
    /// <summary>
    /// Receives each standard (non-EMV) message payload <see cref="CpxCommManager"/> takes from the terminal.
    /// </summary>
    internal delegate void TeliumMessageReceivedCallback(CpxCommManager sender, byte[] message);
}
