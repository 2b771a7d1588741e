using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.Common.CommandLine
{
    /// <summary>
    /// Parses the command line against the known arguments. Values are read by long name; a
    /// Boolean argument reads as bool, a String argument as string. Unknown options and a String
    /// option without a value throw InvalidProgramException.
    /// </summary>
    public class CommandLineProcessor
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public CommandLineProcessor(string[] args, CommandArgument[] availableArguments)
        {
            foreach (var argument in availableArguments)
            {
                _values[argument.LongName] = argument.DefaultValue
                    ?? (argument.Type == CommandArgumentType.Boolean ? (object)false : string.Empty);
            }

            for (int i = 0; i < args.Length; ++i)
            {
                var arg = args[i];
                if (arg.Length < 2 || (arg[0] != '-' && arg[0] != '/'))
                {
                    throw new InvalidProgramException();
                }

                var name = arg.TrimStart('-', '/');
                var argument = availableArguments.FirstOrDefault(a =>
                    string.Equals(a.ShortName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a.LongName, name, StringComparison.OrdinalIgnoreCase));
                if (argument == null)
                {
                    throw new InvalidProgramException();
                }

                if (argument.Type == CommandArgumentType.Boolean)
                {
                    _values[argument.LongName] = true;
                }
                else
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new InvalidProgramException();
                    }
                    _values[argument.LongName] = args[++i];
                }
            }
        }

        /// <summary>
        /// The value of the argument with this long name, or null for a name that is not known.
        /// </summary>
        public dynamic this[string longName] => _values.TryGetValue(longName, out var value) ? value : null;
    }
}
