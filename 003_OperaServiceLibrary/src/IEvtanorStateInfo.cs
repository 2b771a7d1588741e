namespace OperaServiceLibrary
{
    /// <summary>
    /// State a request carries for the Evtanor check flow; RequestStateInfo only holds it.
    /// </summary>
    internal interface IEvtanorStateInfo
    {
    }
}
