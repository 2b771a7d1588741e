using MsrLib;
using MsrLib.Logging;

namespace WelsaLor
{
    /// <summary>
    /// This is used for new device communication design,
    /// which use a device that is not required to meet with Synolix static requirements:
    /// I.e. use a device that is static-communication-protocol-compatible with Synolix.
    /// </summary>
    class UnknownDeviceManager
    {
        /// <summary>
        /// One lock for the whole search, so two devices cannot both claim the same free lane.
        /// </summary>
        private static readonly object PlaceholderLaneSyncRoot = new object();

        /// <summary>
        /// Unknown devices get lanes from this id upward, apart from normal lane ids.
        /// </summary>
        private const int UnknownDeviceLaneStart = 2000000001;

        public static int GetLane(MsrDeviceIdentity devid)
        {
            // Only one process should look at the lanes in this array at a time, so the
            // entire operation needs to be synchronized. For performance reasons, we should
            // do this synchronization here alone.
            lock (PlaceholderLaneSyncRoot)
            {
                // Scans up to int.MaxValue with GetLane(i, true), which can add lanes; it stops at
                // the first lane with no device and no reservation.
                for (int i = UnknownDeviceLaneStart; i < int.MaxValue; i++)
                {
                    SynolixLane possLane = (SynolixLane) MsrLibKernel.GetLane(i, true);
                    if (possLane.GetCurrentDevice() == null && possLane.AwaitingUnknownDevice == false)
                    {
                        possLane.SetAwaitingUnknownDevice();
                        return possLane.LaneId;
                    }
                }
            }
            // Only reached if every lane up to int.MaxValue is taken.
            return -1;
        }

    }
}
