namespace RbaLib
{
    /// <summary>
    /// Marks a device driver as an RBA device; <see cref="RbaMsrDevice.GetInterface"/> hands the driver out under it.
    /// </summary>
    internal interface IRbaDevice
    {
    }
}
