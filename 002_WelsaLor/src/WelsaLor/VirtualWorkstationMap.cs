using System;
using System.Collections.Generic;
using System.Linq;

namespace WelsaLor
{
    /// <summary>
    /// Gives each (workstation ID, lane) pair of the front end its own internal lane number, in the
    /// order the pairs are first registered, starting at 1. Workstation IDs match without regard
    /// to case.
    /// </summary>
    internal sealed class VirtualWorkstationMap
    {
        public static readonly StringComparer WorkstationIdComparer = StringComparer.OrdinalIgnoreCase;

        private readonly Dictionary<WorkstationAndLane, int> _map = new Dictionary<WorkstationAndLane, int>();
        private int _lastInternalLaneId;

        /// <summary>
        /// The internal lane of the pair; a pair seen for the first time gets the next free one,
        /// and isNew tells so.
        /// </summary>
        public int RegisterVirtualWorkstation(string workstationId, int laneId, out bool isNew)
        {
            var key = new WorkstationAndLane(workstationId, laneId);
            lock (_map)
            {
                int internalLaneId;
                isNew = !_map.TryGetValue(key, out internalLaneId);
                if (isNew)
                {
                    internalLaneId = ++_lastInternalLaneId;
                    _map.Add(key, internalLaneId);
                }
                return internalLaneId;
            }
        }

        public bool TryGetInternalLaneId(string workstationId, int laneId, out int internalLaneId)
        {
            lock (_map)
                return _map.TryGetValue(new WorkstationAndLane(workstationId, laneId), out internalLaneId);
        }

        public List<WorkstationAndLane> GetKeyList()
        {
            lock (_map)
                return _map.Keys.ToList();
        }

        /// <summary>
        /// Forgets every pair; numbering starts again at 1.
        /// </summary>
        public void Clear()
        {
            lock (_map)
            {
                _map.Clear();
                _lastInternalLaneId = 0;
            }
        }
    }
}
