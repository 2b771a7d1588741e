namespace RbaLib
{
    /// <summary>
    /// Kind of an RBA "15." soft reset; <see cref="RbaMsrDevice.SoftReset"/> sends the value as one digit.
    /// </summary>
    internal enum SoftResetType
    {
        StopAction = 6,
        ClearLineDisplay = 8,
        CancelSignature = 9,
    }
}
