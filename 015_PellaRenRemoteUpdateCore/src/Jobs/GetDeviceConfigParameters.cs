/*
 * Holds the middleware targets read from a command's parameters for GetDeviceConfigJob, and
 * rejects a command that names none.
 */
using System;
using System.Collections.Generic;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;
using IFileInfo = ConfigFileUpdates.CA.IFileInfo;
using PellaRen.Common;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class GetDeviceConfigParameters

    {
        public GetDeviceConfigParameters(Command command)
        {
            _ = command.ThrowIfNull(nameof(command));

            ParseTargets(command.Parameters);

            // An empty target list throws ArgumentException, so GetDeviceConfigJob can count on at
            // least one target.
            if (Targets.Count == 0)
            {
                throw new ArgumentException(
                    "GetDeviceConfig job requires a middleware target specified by the command.", nameof(command));
            }

        }

        public IReadOnlyList<Middleware> Targets { get; private set; }

        private void ParseTargets(CommandParameter commandParameter)
        {
            // No extra middleware values are passed here.
            this.Targets = CommandParser.GetMiddlewareTargets(commandParameter);
        }
    }
}
