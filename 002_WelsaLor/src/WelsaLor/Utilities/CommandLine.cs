using System;
using System.Collections.Generic;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// uniqs lists the first letters of short names that are switched off when this option is
    /// given.
    /// </summary>
    public class CommandArg
    {
        public CommandArg()
        {
        }
        public string shortName; // /s
        public string longName;
        public string uniqs;
        public ArgType type;
        public object defValue;
        public string helpMessage;
    }

    public class CommandLineProcessor
    {
        string[] args; // Complete argument list
        Dictionary<string, object> settings = new Dictionary<string, object>();

        /// <summary>
        /// Every long name gets a default first, false for options and an empty string otherwise,
        /// so the getters only fail on unknown names.
        /// </summary>
        public CommandLineProcessor(string[] args, CommandArg[] argTypes)
        {
            this.args = args;
            
            // Set default values
            for (int i = 0; i < argTypes.Length; ++i)
            {
                if (argTypes[i].defValue != null)
                    settings[argTypes[i].longName] = argTypes[i].defValue;
                else if (argTypes[i].type == ArgType.Option)
                    settings[argTypes[i].longName] = (object)false;
                else
                    settings[argTypes[i].longName] = (object)"";
            }

            // iterate through arguments
            for (int i = 0; i < args.Length; ++i)
            {
                // Arguments that start with neither '/' nor '-' are skipped; an empty argument
                // throws IndexOutOfRangeException.
                if (args[i][0] == '/' || args[i][0] == '-')
                {
                    bool found = false;
                    // Loop through argTypes to find types
                    for (int j = 0; j < argTypes.Length && !found; ++j)
                    {
                        // Matches either name exactly after the leading character, so "-x" and
                        // "/x" are the same.
                        if (argTypes[j].shortName == args[i].Substring(1) || argTypes[j].longName == args[i].Substring(1))
                        {
                            if (argTypes[j].type == ArgType.Option)
                            {
                                settings[argTypes[j].longName] = (object)true;
                                if (argTypes[j].uniqs != null)
                                {
                                    string uniqs = argTypes[j].uniqs;
                                    for (int k = 0; k < uniqs.Length; ++k)
                                    {
                                        char c = uniqs[k];
                                        for (int n = 0; n < argTypes.Length; ++n)
                                        {
                                            // Clears the other options whose short name begins
                                            // with one of the listed letters; each must have a
                                            // non-empty short name.
                                            if (n != j && argTypes[n].shortName[0] == c)
                                                settings[argTypes[n].longName] = (object)false;
                                        }
                                    }
                                }
                            }
                            else if (argTypes[j].type == ArgType.OptionHelp)
                            {
                                PrintHelp(argTypes);
                            }
                            else
                            {
                                // Takes the next argument as the value; a value option at the end
                                // of the list throws IndexOutOfRangeException.
                                settings[argTypes[j].longName] = (object)args[++i];
                            }

                            found = true;
                        }
                    }

                    // Any unknown switch aborts parsing.
                    if (!found)
                        throw new System.InvalidProgramException();
                }
            }
        }

        /// <summary>
        /// Each help message must contain a ':' splitting name from text; the process then exits
        /// with code 0.
        /// </summary>
        private void PrintHelp(CommandArg[] argTypes)
        {
            Console.WriteLine("Program arguments:");
            List<string[]> list = new List<string[]>();
            int maxSize = 0;
            foreach (CommandArg arg in argTypes)
            {
                string[] parts = arg.helpMessage.Split(':');
                list.Add(parts);
                if (parts[0].Length > maxSize)
                    maxSize = parts[0].Length;

            }
            foreach (string[] parts in list)
            {
                Console.WriteLine(parts[0].PadRight(maxSize) + parts[1]);
            }
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Return an integer given the argument
        /// If the argument is not set or of the wrong type a exception is thrown
        /// </summary>
        public int GetInt32(string index)
        {
            return Convert.ToInt32(this[index]);
        }

        /// <summary>
        /// Return a string given the argument
        /// If the argument is not set or of the wrong type a exception is thrown
        /// </summary>
        public string GetString(string index)
        {
            return (string)this[index];
        }

        /// <summary>
        /// Return a boolean given the argument
        /// If the argument is not set or of the wrong type a exception is thrown
        /// </summary>
        public bool GetBool(string index)
        {
            return (bool)this[index];
        }

        /// <summary>
        /// Retrieve the setting. It will either be of type bool, string or int32
        /// </summary>
        public object this[string index]
        {
            get
            {
                return this.settings[index];
            }
        }

        /// <summary>
        /// Get flag showing if any arguments have been passed
        /// </summary>
        public bool HasArgs
        {
            get{return this.args.Length > 0;}
        }

        /// <summary>
        /// Get argument list
        /// </summary>
        public string [] Args
        {
            get{return this.args;}
        }

        /// <summary>
        /// Return index with true value in args
        /// or -1 if there are no true values
        /// </summary>
        public int GetMode(params string[] args)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                if ((bool)this[args[i]])
                    return i;
            }

            return -1;
        }
    }
}
