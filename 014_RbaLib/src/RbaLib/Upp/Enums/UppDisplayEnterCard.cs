namespace RbaLib.Upp.Enums
{
    /// <summary>
    /// When the card read form shows the "enter card" prompt (configuration 7/29 and 14/2); the
    /// device value is the number, other values pass through as they are.
    /// </summary>
    internal enum UppDisplayEnterCard
    {
        EACH_TIME = 0
    }
}
