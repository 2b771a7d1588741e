using System.Collections.Generic;

namespace Hermes.Tests
{
    /// <summary>
    /// Test-only hook that shifts stored timestamps back by the given number of seconds for the
    /// listed locks.
    /// </summary>
    public interface ISafDatabaseNoodlyAppendage
    {
        /// <summary>
        /// Returns a record of previous timestamps for each of the given locks, as of the last maintenance watermark.
        /// </summary>
        IDictionary<object, object> FastForwardTime(long seconds, IEnumerable<object> locks);
    }
}
