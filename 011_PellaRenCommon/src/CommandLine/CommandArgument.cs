namespace PellaRen.Common.CommandLine
{
    /// <summary>
    /// One option a program accepts, given as -ShortName, /ShortName, -LongName or /LongName.
    /// </summary>
    public class CommandArgument
    {
        public string ShortName { get; set; }

        public string LongName { get; set; }

        public CommandArgumentType Type { get; set; }

        public object DefaultValue { get; set; }

        public string HelpMessage { get; set; }
    }
}
