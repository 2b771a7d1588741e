/*
 * Turns a command's parameters into the date range, content flags, wildcards and middleware
 * targets for data collection. The constructor parses dates, then flags, then targets. Date and
 * flag parsing read the parameter through null-conditional access, so a null parameter gives
 * defaults. Those defaults are a start one week ago in UTC, an open end, and application logs, app
 * config files, event logs and PAL configuration switched on.
 */
using System;
using System.Globalization;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class GetMiddlewareLogFilesCommandParameters
    {
        #region Properties
        public DateTime StartDate { get; private set; }

        public DateTime EndDate { get; private set; }

        /// <summary>
        /// True when neither date string parsed.
        /// </summary>
        public bool DefaultDateRange { get; private set; }

        public string[] Wildcards { get; private set; }

        public Middleware[] Targets { get; private set; }

        public bool IncludeApplicationLogs { get; private set; }

        public bool IncludeEventLogs { get; private set; }

        public bool IncludeAppConfigFiles { get; private set; }

        public bool IncludePalConfiguration { get; private set; }

        public bool IncludePalDatabase { get; private set; }

        public bool IncludeLogFileList { get; private set; }
        #endregion

        public GetMiddlewareLogFilesCommandParameters(CommandParameter commandParameter)
        {
            this.ParseDateFields(commandParameter);
            this.ParseFlags(commandParameter);
            this.ParseTargets(commandParameter);

            Wildcards = commandParameter?.Wildcards;
        }
        private void ParseTargets(CommandParameter commandParameter)
        {
            // Unlike GetDeviceConfigParameters, three middleware values are passed along with the
            // parameter.
            this.Targets = CommandParser.GetMiddlewareTargets(commandParameter, Middleware.Figaro, Middleware.Susanna, Middleware.RemoteUpdateService);
        }

        private void ParseFlags(CommandParameter commandParameter)
        {
            //When no flags are specified, use default values
            if(string.IsNullOrWhiteSpace(commandParameter?.CriticalFlags + commandParameter?.Flags))
            {
                // PAL database and log file list stay off by default and must be requested by
                // flag.
                IncludeApplicationLogs = true;
                IncludeAppConfigFiles = true;
                IncludeEventLogs = true;
                IncludePalConfiguration = true;
            }
            else //Pull in the flags combining both the CriticalFlags and the Flags
            {
                // Critical flags are strict: any character other than A, E, C, P, D or L,
                // including a space, throws CommandUnsupportedException. Plain Flags ignore
                // unknown characters. Once any flag is given, none of the defaults apply, so "D"
                // alone turns on only the PAL database.
                ToggleFlags(commandParameter?.CriticalFlags, false);
                ToggleFlags(commandParameter?.Flags, true);
            }
        }

        private void ParseDateFields(CommandParameter commandParameter)
        {
            if (DateTime.TryParse(commandParameter?.StartDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var commandParametersStartDate))
            {
                // Only the date part is kept, so a start given with a time of day still begins at
                // midnight.
                StartDate = commandParametersStartDate.Date;
            }
            else //Default to a week ago in UTC
            {
                // The default start is midnight UTC, seven days before now.
                StartDate = DateTime.UtcNow.AddDays(-7).Date;
            }

            if (DateTime.TryParse(commandParameter?.EndDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var commandParametersEndDate))
            {
                EndDate = commandParametersEndDate.Date;
            }
            else //Default to no end date
            {
                EndDate = DateTime.MaxValue;
            }

            // A reversed range is not rejected; the end becomes open instead.
            if (EndDate < StartDate)
            {
                EndDate = DateTime.MaxValue;
            }
            //Set end date to the next day as requested date is to be inclusive; not for an open end date
            else if(EndDate != DateTime.MaxValue)
            {
                // This makes the end exclusive. An end date of the 10th becomes midnight on the
                // 11th, so the whole 10th is covered.
                EndDate = EndDate.AddDays(1);
            }

            // A failed TryParse leaves its out variable at default(DateTime), which is what this
            // compares against.
            DefaultDateRange = commandParametersStartDate == default(DateTime) && commandParametersEndDate == default(DateTime);
        }

        private void ToggleFlags(string s, bool allowUnknown)
        {
            if(string.IsNullOrEmpty(s))
            {
                return;
            }

            foreach(var c in s)
            {
                // Each character is one flag, so "AE" turns on application and event logs.
                // Repeated characters are harmless, since flags are only ever set to true.
                ToggleFlag(c, allowUnknown);
            }
        }

        private void ToggleFlag(char c, bool allowUnknown)
        {
            switch (c)
            {
                case 'A': //Application Logs
                    IncludeApplicationLogs = true;
                    break;
                case 'E': //Event Logs
                    IncludeEventLogs = true;
                    break;
                case 'C': //App Config files
                    IncludeAppConfigFiles = true;
                    break;
                case 'P': //Pal Config
                    IncludePalConfiguration = true;
                    break;
                case 'D': //Pal Database
                    IncludePalDatabase = true;
                    break;
                case 'L': //Log file list
                    IncludeLogFileList = true;
                    break;
                default:
                    if (!allowUnknown)
                    {
                        // Only reached for critical flags, because plain flags pass allowUnknown
                        // as true.
                        throw new CommandUnsupportedException(string.Format("Unknown flag found in critical flags: {0}", c));
                    }
                    break;
            }
        }
    }
}
