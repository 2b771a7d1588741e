namespace MsrLib
{
    /// <summary>
    /// Which of the device's standing display strings a <see cref="MsrDeviceDriverBase.DisplayString"/> call sets.
    /// </summary>
    public enum DisplayStringType : int
    {
    }
}
