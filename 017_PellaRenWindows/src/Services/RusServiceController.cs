/*
 * Wraps System.ServiceProcess.ServiceController behind IRusServiceController and converts between
 * its status enum and RusServiceStatus. Status reads go through ToRusServiceStatus, and
 * WaitForStatus converts the requested state back with ToServiceControllerStatus before waiting.
 * Start, Stop and CanStop are forwarded directly, apart from turning an argument list into an
 * array. Ownership follows leaveOpen: by default Dispose disposes the wrapped controller, and with
 * leaveOpen true the caller keeps it. The two mapping methods are internal and static, so other
 * code in the assembly can use them without an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SystemServiceController = System.ServiceProcess.ServiceController;
using SystemServiceControllerStatus = System.ServiceProcess.ServiceControllerStatus;

namespace PellaRen.Windows.Services
{
    public sealed class RusServiceController :
        IRusServiceController,
        IDisposable
    {
        private readonly SystemServiceController _serviceController;
        private readonly bool _leaveOpen;

        public RusServiceController(SystemServiceController controller, bool leaveOpen = false)
        {
            _serviceController = controller ?? throw new ArgumentNullException(nameof(controller));
            _leaveOpen = leaveOpen;
        }

        /// <summary>
        /// Each read converts the wrapped controller's status, so a status with no mapping throws
        /// ArgumentException here.
        /// </summary>
        public RusServiceStatus Status => ToRusServiceStatus(_serviceController.Status);

        public bool CanStop => _serviceController.CanStop;

        /// <summary>
        /// A null list starts the service with no arguments; otherwise the list is copied to an
        /// array for the Start overload that takes one.
        /// </summary>
        public void Start(IReadOnlyList<string> arguments = null)
        {
            if (arguments == null)
            {
                _serviceController.Start();
            }
            else
            {
                _serviceController.Start(arguments.ToArray());
            }
        }

        public void Stop() => _serviceController.Stop();

        /// <summary>
        /// The wrapped WaitForStatus throws a timeout exception when the state is not reached
        /// within timeout.
        /// </summary>
        public void WaitForStatus(RusServiceStatus desiredStatus, TimeSpan timeout)
            => _serviceController.WaitForStatus(ToServiceControllerStatus(desiredStatus), timeout);

        public void Dispose()
        {
            // With leaveOpen true the wrapped controller is left for its creator to dispose.
            if (!_leaveOpen)
            {
                _serviceController.Dispose();
            }
        }

        /// <summary>
        /// Maps each of the seven states one to one; any other value, such as an out-of-range
        /// integer cast to the enum, throws ArgumentException.
        /// </summary>
        internal static SystemServiceControllerStatus ToServiceControllerStatus(RusServiceStatus status)
        {
            switch (status)
            {
                case RusServiceStatus.ContinuePending:
                    return SystemServiceControllerStatus.ContinuePending;

                case RusServiceStatus.Paused:
                    return SystemServiceControllerStatus.Paused;

                case RusServiceStatus.PausePending:
                    return SystemServiceControllerStatus.PausePending;

                case RusServiceStatus.Running:
                    return SystemServiceControllerStatus.Running;

                case RusServiceStatus.StartPending:
                    return SystemServiceControllerStatus.StartPending;

                case RusServiceStatus.Stopped:
                    return SystemServiceControllerStatus.Stopped;

                case RusServiceStatus.StopPending:
                    return SystemServiceControllerStatus.StopPending;

                default:
                    throw new ArgumentException($"Unrecognized {typeof(RusServiceStatus)} value: {status}");
            }
        }

        /// <summary>
        /// Inverse of ToServiceControllerStatus, with the same one-to-one mapping and the same
        /// ArgumentException for unmapped values.
        /// </summary>
        internal static RusServiceStatus ToRusServiceStatus(SystemServiceControllerStatus status)
        {
            switch (status)
            {
                case SystemServiceControllerStatus.ContinuePending:
                    return RusServiceStatus.ContinuePending;

                case SystemServiceControllerStatus.Paused:
                    return RusServiceStatus.Paused;

                case SystemServiceControllerStatus.PausePending:
                    return RusServiceStatus.PausePending;

                case SystemServiceControllerStatus.Running:
                    return RusServiceStatus.Running;

                case SystemServiceControllerStatus.StartPending:
                    return RusServiceStatus.StartPending;

                case SystemServiceControllerStatus.Stopped:
                    return RusServiceStatus.Stopped;

                case SystemServiceControllerStatus.StopPending:
                    return RusServiceStatus.StopPending;

                default:
                    throw new ArgumentException($"Unrecognized {typeof(SystemServiceControllerStatus)} value: {status}");
            }
        }
    }
}
