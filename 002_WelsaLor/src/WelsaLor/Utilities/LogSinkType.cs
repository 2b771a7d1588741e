namespace WelsaLor.Utilities
{
    public enum LogSinkType
    {
        Console,
        File,
        WebService,
        Database,
    }
}
