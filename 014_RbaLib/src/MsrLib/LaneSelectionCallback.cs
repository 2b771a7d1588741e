using MsrLib.Util;

namespace MsrLib
{
    /// <summary>
    /// Function to select the lane to use for a given event, when multiple lanes are available.
    /// </summary>
    /// <param name="deviceData">Device data about the device causing the event. May be "partial" if not fully initialized.</param>
    /// <returns></returns>
    public delegate int LaneSelectionCallback(LaneSelectionData deviceData);

}
