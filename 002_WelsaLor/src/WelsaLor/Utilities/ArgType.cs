namespace WelsaLor.Utilities
{
    /// <summary>
    /// The kind of a CommandArg: a switch that is on when given, the switch that prints the help,
    /// or a switch that takes the next argument as its value.
    /// </summary>
    public enum ArgType
    {
        Option,
        OptionHelp,
        String,

        /// <summary>
        /// The programs' name for Option.
        /// </summary>
        Switch = Option,
    }
}
