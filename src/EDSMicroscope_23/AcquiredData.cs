/*
 * Immutable pair of summed spectrum counts and count rate, marked serializable so remoting copies
 * it by value to the caller.
 */
using System;
using EdsMicroscopeInterfaces;

namespace EdsMicroscope_23
{
    [Serializable]
    public class AcquiredData : IAcquiredData
    {
        public AcquiredData(long totalCounts, uint countRate)
        {
            TotalCounts = totalCounts;
            CountRate = countRate;
        }

        public long TotalCounts { get; }

        public uint CountRate { get; }
    }
}
