namespace MsrLib
{
    public enum FormImageState : int
    {
        Show = 0,
        Hide = 1,
    }
}
