/*
 * Creates RusServiceController objects by service name, through the single shared Instance because
 * the constructor is private. Create wraps a new ServiceController without checking that the
 * service exists. TryGetByName searches the installed services instead and disposes every
 * controller it does not return. The explicit interface members forward to the typed methods.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using SystemServiceController = System.ServiceProcess.ServiceController;

namespace PellaRen.Windows.Services
{
    public sealed class RusServiceControllerFactory :
        IRusServiceControllerFactory<RusServiceController>,
        IRusServiceControllerFactory
    {
        private RusServiceControllerFactory()
        {
        }

        /// <summary>
        /// No lookup happens here; a missing service shows up only when members such as Status are
        /// used.
        /// </summary>
        public RusServiceController Create(string name) => new RusServiceController(new SystemServiceController(name));

        public bool TryGetByName(string name, [MaybeNullWhen(false)] out RusServiceController controller)
        {
            SystemServiceController svc = null;
            // GetServices returns a controller for every installed service, and each must be
            // either returned or disposed.
            foreach (var c in SystemServiceController.GetServices())
            {
                // Only the first match, ignoring case, is kept; a later match and every non-match
                // are disposed.
                if (svc is null && c.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    svc = c;
                }
                else
                {
                    c.Dispose();
                }
            }

            if (svc == null)
            {
                controller = null;
                return false;
            }

            // The returned controller owns svc, so the caller disposes it.
            controller = new RusServiceController(svc);
            return true;
        }

        bool IRusServiceControllerFactory.TryGetByName(string name, [MaybeNullWhen(false)] out IRusServiceController controller)
        {
            // A temporary is needed because an out parameter of the typed class cannot be passed
            // directly as the interface-typed out parameter.
            var result = TryGetByName(name, out var c);
            controller = c;
            return result;
        }

        IRusServiceController IRusServiceControllerFactory.Create(string name)
            => Create(name);

        public static RusServiceControllerFactory Instance { get; } = new RusServiceControllerFactory();
    }
}
