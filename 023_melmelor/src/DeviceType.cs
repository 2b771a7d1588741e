namespace melmelor
{
    /// <summary>
    /// The values are explicit, start at 2 and have no 0 or 1. Keep them when adding new models.
    /// </summary>
    public enum DeviceType
    {
        RP750x = 2,
        RP450c = 3,
        MOBY3000 = 4,
        RP45BT = 5,
        MOBY8500 = 6,
        RP45USB = 7,
        MOBY5500 = 8,
        MOBY6500 = 9,
        // Types the LorroTra driver names: the tablet's own reader, and a USB reader it compares against.
        APPLICATION_PROCESSOR = 10,
        USB = 11
    }
}
