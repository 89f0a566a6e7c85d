using System;
using System.Collections.Generic;

namespace KerbTac.Core.Sampling
{
    /// <summary>
    /// When a vessel track is full, a new sample replaces the retained sample farthest from the
    /// live vessel. Selection is over plain per-sample data (distances and whether each sample
    /// may be evicted).
    /// </summary>
    public static class TrackCapPolicy
    {
        /// <summary>
        /// Index of the evictable retained sample with the greatest distance strictly above
        /// <paramref name="candidateDistance"/>. Returns -1 when no retained sample beats the
        /// candidate, in which case the new sample itself is the one to skip.
        /// </summary>
        public static int FindFarthestEvictable(IList<double> distances, IList<bool> evictable, double candidateDistance)
        {
            // Only the common prefix of both lists is scanned. Null lists mean nothing can be
            // evicted.
            if (distances == null || evictable == null) return -1;
            var index = -1;
            var best = candidateDistance;
            var count = Math.Min(distances.Count, evictable.Count);
            for (var i = 0; i < count; i++)
            {
                if (!evictable[i]) continue;
                // NaN and infinite distances never win.
                if (double.IsNaN(distances[i]) || double.IsInfinity(distances[i])) continue;
                // A strict comparison keeps the earliest index on ties. Example: distances [5, 9,
                // 9] against candidate 6 return 1.
                if (distances[i] > best)
                {
                    best = distances[i];
                    index = i;
                }
            }
            return index;
        }
    }
}
