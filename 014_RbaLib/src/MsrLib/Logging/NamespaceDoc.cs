namespace MsrLib.Logging
{
    class NamespaceDoc
    {
    }
}
