/*
 * Holds the settings of a config update command: the middleware targets and the rule taken from
 * the command's critical flags. Flags are parsed before targets, so an unsupported flag throws
 * before the targets are read.
 */
using ConfigFileUpdates.CA;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class ConfigUpdateParameters
    {
        public Middleware[] Targets { get; private set; }

        public ConfigUpdateRule ConfigUpdateRule { get; set; }

        public ConfigUpdateParameters(CommandParameter commandParameter)
        {
            ParseFlags(commandParameter);
            ParseTargets(commandParameter);
        }

        private void ParseTargets(CommandParameter commandParameter)
        {
            // The nine listed middlewares are passed to CommandParser.GetMiddlewareTargets
            // together with the parameter.
            Targets = CommandParser.GetMiddlewareTargets(commandParameter, new[]
            {
                Middleware.Susanna,
                Middleware.Figaro,
                Middleware.RemoteUpdateService,
                Middleware.Antonio,
                Middleware.Crowley,
                Middleware.OperaFigaro,
                Middleware.Kirby,
                Middleware.Martin,
                Middleware.PATPlugin,
            });
        }

        private void ParseFlags(CommandParameter commandParameter)
        {
            // A null parameter or blank flags give MIN.
            if (string.IsNullOrWhiteSpace(commandParameter?.CriticalFlags ?? ""))
            {
                ConfigUpdateRule = ConfigUpdateRule.MIN;
                return;
            }

            ParseRuleFlag(commandParameter?.CriticalFlags, false);
        }

        private void ParseRuleFlag(string s, bool allowUnknown)
        {
            if (string.IsNullOrEmpty(s))
            {
                return;
            }

            if (s[0] == 'I')
            {
                ConfigUpdateRule = ConfigUpdateRule.IGNORE;
                return;
            }

            if (!allowUnknown)
            {
                // Every other first character, including a leading space, throws here because
                // ParseFlags passes allowUnknown as false.
                throw new CommandUnsupportedException($"Unknown flag found in critical flags: {s[0]}");
            }
        }
    }
}
