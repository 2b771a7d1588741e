namespace WelsaLor.Utilities
{
    /// <summary>
    /// The kind of a CommandArg: a switch that is on when given, or the switch that prints the
    /// help.
    /// </summary>
    public enum ArgType
    {
        Option,
        OptionHelp,
    }
}
