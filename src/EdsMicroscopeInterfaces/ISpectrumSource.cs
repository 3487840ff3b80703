/*
 * A spectrum source whose acquired data Reset clears, as the tests check.
 */
namespace EdsMicroscopeInterfaces
{
    public interface ISpectrumSource
    {
        IAcquiredData AcquiredData { get; }

        void Reset();
    }
}
