namespace RbaLib
{
    /// <summary>
    /// The work of a <see cref="CpxDelegateScriptCommand"/>; false fails the script step.
    /// </summary>
    internal delegate bool CpxScriptCommandDelegate(CpxMsrDevice.IScriptCommandApi api);
}
