/*
 * Spectrum totals, where TotalCounts is a long so channel sums can pass the uint range.
 */
namespace EdsMicroscopeInterfaces
{
    public interface IAcquiredData
    {
        long TotalCounts { get; }

        uint CountRate { get; }
    }
}
