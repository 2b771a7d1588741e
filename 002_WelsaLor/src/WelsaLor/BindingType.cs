namespace WelsaLor
{
    /// <summary>
    /// The kind of WCF binding a base address calls for, from its URI scheme.
    /// </summary>
    public enum BindingType
    {
        NetTcp,
        NetNamedPipe,
        Http,
        Https,
    }
}
