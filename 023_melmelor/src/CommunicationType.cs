namespace melmelor
{
    /// <summary>
    /// The values are explicit and 1 is not used. Keep them as they are, since their numbers may be
    /// stored or exchanged elsewhere.
    /// </summary>
    public enum CommunicationType
    {
        Bluetooth = 0,
        Usb = 2,
        // Names the LorroTra driver uses for members this library holds under another name.
        USB = Usb
    }
}
