namespace MsrLib
{
    /// <summary>
    /// State of a form button (see FormButtonOverride).
    /// </summary>
    public enum FormButtonState : int
    {
        Up = 0,
        Down = 1,
        Hide = 2,
        Show = 3,
    }
}
