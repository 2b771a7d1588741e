/*
 * Process-wide registry of lanes keyed by LaneId, used by CompositeLane to find its members.
 * GetLane returns the first lane added with a matching id, or null.
 */
namespace WelsaLor
{
    using System.Collections.Generic;
    using System.Linq;

    public static class DispatchableLaneCollection
    {
		#region Member Variables

		private static List<IDispatchableLane> _lanes = new List<IDispatchableLane>();

        #endregion

        #region Static Methods

        public static void AddLane(IDispatchableLane l)
        {
            _lanes.Add(l);
        }

        public static void RemoveLane(IDispatchableLane l)
        {
            _lanes.Remove(l);
        }

        public static IDispatchableLane GetLane(int laneId)
        {
            return _lanes.FirstOrDefault(s => s.LaneId == laneId);
        }

        #endregion
    }
}
