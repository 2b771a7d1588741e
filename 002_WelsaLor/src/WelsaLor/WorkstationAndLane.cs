using System;

namespace WelsaLor
{
    /// <summary>
    /// Contains an immutable combination of a workstation identifier and a lane identifier.
    /// </summary>
    /// <remarks>
    /// This structure is used by other classes within this namespace to enforce correct comparison
    /// procedures when determining whether workstation identifiers match.
    /// </remarks>
    internal struct WorkstationAndLane : IEquatable<WorkstationAndLane>
    {
        /// <summary>
        /// Contains the identifier of the workstation represented by this structure instance.
        /// </summary>
        public readonly string WorkstationId;

        /// <summary>
        /// Contains the identifier of the lane represented by this structure instance.
        /// </summary>
        public readonly int LaneId;

        /// <summary>
        /// Initialize a structure instance that contains the given workstation and lane identifiers.
        /// </summary>
        /// <param name="workstationId">
        /// Contains the identifier of the workstation to represent in the new structure instance.
        /// </param>
        /// <param name="laneId">
        /// Contains the identifier of the lane to represent in the new structure instance.
        /// </param>
        public WorkstationAndLane(string workstationId, int laneId)
        {
            // This check only covers this constructor; a default instance of the struct still
            // holds a null WorkstationId.
            if (workstationId == null)
            {
                throw new ArgumentNullException("workstationId");
            }

            WorkstationId = workstationId;
            LaneId = laneId;
        }

        /// <summary>
        /// Test whether the specified object is equal to the current instance of this structure.
        /// </summary>
        /// <param name="obj">
        /// Contains the object to compare to the current instance.
        /// </param>
        /// <returns>
        /// True if the specified object is of the same type as the current instance
        /// and the objects' values are equal using matching semantics defined by <see cref="VirtualWorkstationMap.WorkstationIdComparer"/>,
        /// false otherwise.
        /// </returns>
        public override bool Equals(object obj)
        {
            // This is false for null and for other types, so the unboxing cast below cannot fail.
            if (!(obj is WorkstationAndLane))
            {
                return false;
            }

            return Equals((WorkstationAndLane)obj);
        }

        /// <summary>
        /// Test whether the specified structure instance is equal to the current instance of this structure.
        /// </summary>
        /// <param name="other">
        /// Contains the other structure instance to compare to the current instance.
        /// </param>
        /// <returns>
        /// True if the specified structure instance's values are equal to the current instance's values
        /// using matching semantics defined by <see cref="VirtualWorkstationMap.WorkstationIdComparer"/>, false otherwise.
        /// </returns>
        public bool Equals(WorkstationAndLane other)
        {
            // The integer lane check comes first so that mismatched lanes skip the string
            // comparison.
            if (other.LaneId != LaneId)
            {
                return false;
            }

            // This must use the same comparer as GetHashCode, or dictionary lookups will miss
            // entries.
            return VirtualWorkstationMap.WorkstationIdComparer.Equals(WorkstationId, other.WorkstationId);
        }

        /// <summary>
        /// Get a hash code that represents the value of this object.
        /// </summary>
        /// <returns>
        /// A hash code for the current instance that represents the current values of this structure's
        /// instance fields, using matching semantics defined by <see cref="VirtualWorkstationMap.WorkstationIdComparer"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashing the identifier with the same comparer as Equals keeps equal instances on
            // equal hash codes; hashing the raw string could split identifiers that the comparer
            // treats as equal. The lane is simply added, so a comparer hash of 40 with lane 3
            // gives 43, which collides with 42 and lane 1. Such collisions are allowed.
            return VirtualWorkstationMap.WorkstationIdComparer.GetHashCode(WorkstationId) + LaneId;
        }
    }
}
