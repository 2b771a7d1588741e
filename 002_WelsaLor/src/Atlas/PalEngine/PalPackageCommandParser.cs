/*
 * Turns one manifest line into a command object. ParseCommand splits the line with
 * CommandLineParser, takes the lowercased first argument as the verb and dispatches to a per-verb
 * builder. Each builder fills its positional arguments and, for every verb but nop and apply, the
 * shared filter options. A line with no arguments, an unknown verb or too few arguments usually
 * yields null rather than an exception, while a single-valued filter option given twice throws
 * ArgumentException.
 */
using System;
using System.IO;
using MiscUtil;


namespace Atlas.PalEngine
{
    struct PalPackageCommandParser
    {
        private const string ComponentName = "PalPackageCommandParser";
        private readonly PalComponentLogger DebugWriter;


        /// <summary>
        /// PalComponentLogger swaps a null logger for NullPalLogger.
        /// </summary>
        public PalPackageCommandParser(IPalLogger debugWriter)
        {
            DebugWriter = new PalComponentLogger(debugWriter, ComponentName);
        }


        /// <summary>
        /// Result of the nop verb; it carries no arguments and no options.
        /// </summary>
        private class NopCommand : ManifestCommandBase
        {
            public override CommandClass CommandClass { get { return CommandClass.Nop; } }
        }


        private enum RebootMode : int
        {
            No,
            Yes,
            Auto
        }


        /// <summary>
        /// Keeps only the last path segment, so "dir/app.exe" becomes "app.exe".
        /// </summary>
        private static string GetDefaultLocalName(string name)
        {
            return Path.GetFileName(name);
        }


        /// <summary>
        /// Returns the option's only value, or null when the option is absent; a second occurrence
        /// throws ArgumentException naming the key.
        /// </summary>
        private static string ParseSoloValue(string key, CommandLineParser clp)
        {
            string[] values = clp.Options.GetValues(key);
            if(values != null) {
                if(values.Length > 1) {
                    throw new ArgumentException(String.Format("Duplicate arguments for {0}", key));
                }
                return values[0];
            }
            else {
                return null;
            }
        }


        /// <summary>
        /// Fills the filters that the builders share. Each one is single-valued except profileid,
        /// which keeps every value given. errormessage is read through the indexer rather than
        /// ParseSoloValue, so it skips the duplicate check, and only commands derived from
        /// ManifestCommandBase store it.
        /// </summary>
        private static void ParseCommonOptions(CommandBase cmd, CommandLineParser clp)
        {
            cmd.MinVer = ParseSoloValue("minver", clp);
            cmd.MaxVer = ParseSoloValue("maxver", clp);
            cmd.NotVer = ParseSoloValue("notver", clp);
            cmd.FirmwareType = ParseSoloValue("hw", clp);
            cmd.Driver = ParseSoloValue("driver", clp);
            cmd.ProfileIds = clp.Options.GetValues("profileid");


            if(cmd is ManifestCommandBase) {
                ((ManifestCommandBase)cmd).CustomErrorMessage = clp.Options["errormessage"];
            }
        }


        /// <summary>
        /// Serves all four device-check verbs; only the CommandClass passed in differs.
        /// </summary>
        private DeviceCheckCommand ParseDeviceCheckCommand(CommandLineParser clp, CommandClass cls)
        {
            DeviceCheckCommand cmd = new DeviceCheckCommand(cls);
            ParseCommonOptions(cmd, clp);
            return cmd;
        }


        private FileWriteCommand ParseFileWriteCommand(CommandLineParser clp, bool isFirmware, CommandActivationMethod activationMethod)
        {
            FileWriteCommand cmd = new FileWriteCommand();
            string[] args = clp.Arguments;


            // Returns null before any option is read, so duplicate options on such a line do not
            // throw.
            if(args.Length < 2) {
                return null;
            }


            // args[1] is where the file is fetched from and args[2] its name on the device;
            // without args[2] the name is the last segment of args[1].
            cmd.FileLocation = args[1];


            if(args.Length >= 3) {
                cmd.LocalName = args[2];
            }
            else {
                cmd.LocalName = GetDefaultLocalName(cmd.FileLocation);
            }


            // Set by the verb: rfile gives Reboot, ofile gives CycleOffline, and firmware and
            // ifile give None.
            cmd.ActivationMethod = activationMethod;
            ParseCommonOptions(cmd, clp);
            cmd.IsFirmware = isFirmware;
            cmd.UnpackRequired = clp.IsOptionTrue("unpack");
            // Like errormessage, newver skips the duplicate check.
            cmd.NewVersion = clp.Options["newver"];
            return cmd;
        }


        private DevicePackageWriteCommand ParseDevicePackageWriteCommand(CommandLineParser clp)
        {
            DevicePackageWriteCommand cmd = new DevicePackageWriteCommand();
            ParseCommonOptions(cmd, clp);


            // Options were already parsed before this count check, so unlike the file builder a
            // repeated filter option throws even on a line that then returns null.
            string[] args = clp.Arguments;
            if(args.Length < 2) {
                return null;
            }


            cmd.PackageLocation = args[1];
            return cmd;
        }


        /// <summary>
        /// Positional arguments after the verb are ignored, and activation stays None as set by the
        /// command's constructor.
        /// </summary>
        private DeviceRebootCommand ParseDeviceRebootCommand(CommandLineParser clp)
        {
            DeviceRebootCommand cmd = new DeviceRebootCommand();
            ParseCommonOptions(cmd, clp);


            return cmd;
        }


        /// <summary>
        /// Needs a key and a value, so "config Name 5" sets Key to Name and Value to 5; extra
        /// arguments are ignored.
        /// </summary>
        private ConfigWriteCommand ParseConfigWriteCommand(CommandLineParser clp)
        {
            ConfigWriteCommand cmd = new ConfigWriteCommand();
            ParseCommonOptions(cmd, clp);


            string[] args = clp.Arguments;
            if(args.Length < 3) {
                return null;
            }


            cmd.Key = args[1];
            cmd.Value = args[2];
            return cmd;
        }


        /// <summary>
        /// Same shape as config, with the value stored as ExpectedValue.
        /// </summary>
        private VerifyConfigCommand ParseVerifyConfigCommand(CommandLineParser clp)
        {
            VerifyConfigCommand cmd = new VerifyConfigCommand();
            ParseCommonOptions(cmd, clp);


            string[] args = clp.Arguments;
            if(args.Length < 3) {
                return null;
            }


            cmd.Key = args[1];
            cmd.ExpectedValue = args[2];
            return cmd;
        }


        /// <summary>
        /// Takes the local name, then the checksum text, which is stored as given.
        /// </summary>
        private VerifyFileCommand ParseVerifyFileCommand(CommandLineParser clp)
        {
            VerifyFileCommand cmd = new VerifyFileCommand();
            ParseCommonOptions(cmd, clp);


            string[] args = clp.Arguments;
            if(args.Length < 3) {
                return null;
            }


            cmd.LocalName = args[1];
            cmd.ExpectedChecksum = args[2];
            return cmd;
        }


        /// <summary>
        /// Needs only the expected version after the verb.
        /// </summary>
        private VerifyVersionCommand ParseVerifyVersionCommand(CommandLineParser clp)
        {
            VerifyVersionCommand cmd = new VerifyVersionCommand();
            ParseCommonOptions(cmd, clp);


            string[] args = clp.Arguments;
            if(args.Length < 2) {
                return null;
            }


            cmd.ExpectedVersion = args[1];
            return cmd;
        }


        public CommandBase ParseCommand(string line)
        {
            CommandLineParser clp = CommandLineParser.Parse(line);
            string[] args = clp.Arguments;
            if(args.Length < 1) {
                return null;
            }


            // Verb matching ignores case, so "RFILE" selects rfile, while the arguments after it
            // keep their case.
            switch(args[0].ToLowerInvariant()) {
            case "nop":
                // nop and apply skip ParseCommonOptions, so any filters or error message on their
                // lines are ignored.
                return new NopCommand();
            case "apply":
                return new ApplyCommand();
            case "firmware":
                return ParseFileWriteCommand(clp, true, CommandActivationMethod.None);
            case "rfile":
                return ParseFileWriteCommand(clp, false, CommandActivationMethod.Reboot);
            case "ifile":
                return ParseFileWriteCommand(clp, false, CommandActivationMethod.None);
            case "ofile":
                return ParseFileWriteCommand(clp, false, CommandActivationMethod.CycleOffline);
            case "begin-device-check":
                return ParseDeviceCheckCommand(clp, CommandClass.BeginDeviceCheck);
            case "end-device-check":
                return ParseDeviceCheckCommand(clp, CommandClass.EndDeviceCheck);
            case "allow-device":
                return ParseDeviceCheckCommand(clp, CommandClass.AllowDevice);
            case "reject-device":
                return ParseDeviceCheckCommand(clp, CommandClass.RejectDevice);
            case "devpkg":
                return ParseDevicePackageWriteCommand(clp);
            case "reboot":
                return ParseDeviceRebootCommand(clp);
            case "config":
                return ParseConfigWriteCommand(clp);
            case "verifyconfig":
                return ParseVerifyConfigCommand(clp);
            case "verifyfile":
                return ParseVerifyFileCommand(clp);
            case "verifyversion":
                return ParseVerifyVersionCommand(clp);
            default:
                return null;
            }
        }
    }
}
