using System;
using System.Collections.Generic;
using System.Linq;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.Models;

namespace PellaRen.RemoteUpdateCore.Commands
{
    /// <summary>
    /// Turns the numbers and identifiers of a command into the service's types. Targets are named
    /// by the middleware identifiers below.
    /// </summary>
    public static class CommandParser
    {
        public static readonly Guid Rus = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e01");
        public static readonly Guid FccClient = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e02");
        public static readonly Guid FccServer = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e03");
        public static readonly Guid Antonio = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e04");
        public static readonly Guid Crowley = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e05");
        public static readonly Guid OperaFigaro = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e06");
        public static readonly Guid Kirby = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e07");
        public static readonly Guid Martin = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e08");
        public static readonly Guid PATPlugin = new Guid("5d0c2c64-3a0e-4d52-9d51-0f3b1c9a7e09");

        private static readonly Dictionary<Guid, Middleware> Targets = new Dictionary<Guid, Middleware>
        {
            { Rus, Middleware.RemoteUpdateService },
            { FccClient, Middleware.Susanna },
            { FccServer, Middleware.Figaro },
            { Antonio, Middleware.Antonio },
            { Crowley, Middleware.Crowley },
            { OperaFigaro, Middleware.OperaFigaro },
            { Kirby, Middleware.Kirby },
            { Martin, Middleware.Martin },
            { PATPlugin, Middleware.PATPlugin }
        };

        /// <summary>
        /// A number that names no command type gives Unknown.
        /// </summary>
        public static CommandType GetCommandType(int typeId)
        {
            return Enum.IsDefined(typeof(CommandType), typeId) ? (CommandType)typeId : CommandType.Unknown;
        }

        public static OperationType GetOperationType(int operation)
        {
            if (!Enum.IsDefined(typeof(OperationType), operation))
            {
                throw new CommandUnsupportedException($"Unknown file operation: {operation}");
            }
            return (OperationType)operation;
        }

        /// <summary>
        /// The middleware named by the command's targets, or defaultTargets when it names none.
        /// A target that is not a known identifier rejects the command.
        /// </summary>
        public static Middleware[] GetMiddlewareTargets(CommandParameter commandParameter, params Middleware[] defaultTargets)
        {
            var targets = commandParameter?.Targets?.Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
            if (targets == null || targets.Length == 0)
            {
                return defaultTargets ?? Array.Empty<Middleware>();
            }

            return targets.Select(t =>
            {
                if (!Guid.TryParse(t, out var id) || !Targets.TryGetValue(id, out var middleware))
                {
                    throw new CommandUnsupportedException($"Unknown target: {t}");
                }
                return middleware;
            }).Distinct().ToArray();
        }
    }
}
