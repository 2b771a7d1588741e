using MsrLib.Logging;

namespace MsrLib
{
    /// <summary>
    /// A DTO created by the MsrKernelImpl that contains all the information necessary to create a new lane instance.
    /// </summary>
    public class MsrDeviceLaneCreateParams
    {
        readonly int _laneId;
        readonly MsrLibKernelImpl _kernel;
        IMsrLogger _logTarget;

        internal MsrDeviceLaneCreateParams(MsrLibKernelImpl kernel, int laneId, IMsrLogger logTarget)
        {
            _kernel = kernel;
            // The lane copies this id once when it is constructed, so it cannot change after that.
            _laneId = laneId;
            // The log target is kept as given. Null is allowed, and the setter can replace it
            // before the lane is built.
            _logTarget = logTarget;
        }

        internal MsrLibKernelImpl Kernel { get { return _kernel; } }

        /// <summary>
        /// A simple integer that differentiates this particular lane from other lanes.
        /// </summary>
        public int LaneId { get { return _laneId; } }

        /// <summary>
        /// An optional place to receive log messages issued by the lane object itself. Note that individual device instances
        /// may have logging targets that are different from the lane's logging target.
        /// </summary>
        public IMsrLogger LogTarget { get { return _logTarget; } set { _logTarget = value; } }
    }
}
