namespace PellaRen.Common.CommandLine
{
    public enum CommandArgumentType
    {
        /// <summary>A switch: true when given, else its default (false).</summary>
        Boolean,
        /// <summary>Takes the next argument as its value.</summary>
        String
    }
}
