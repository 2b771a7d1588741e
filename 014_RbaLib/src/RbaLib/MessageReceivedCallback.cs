namespace RbaLib
{
    /// <summary>
    /// Receives each message payload the comm manager takes from the terminal.
    /// </summary>
    internal delegate void MessageReceivedCallback(byte[] message);
}
