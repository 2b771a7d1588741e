namespace melmelor
{
    /// <summary>
    /// Chooses whether application selection is done externally or on the PIN pad.
    /// </summary>
    public enum ApplicationSelectionOption
    {
        External,
        PinPad
    }
}
