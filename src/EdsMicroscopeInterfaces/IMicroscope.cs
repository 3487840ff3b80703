/*
 * Microscope session calls covering EDS enabling, contexts and access to the spectrum source.
 */
namespace EdsMicroscopeInterfaces
{
    public interface IMicroscope
    {
        void EnableEdsSource();

        void ForceNewContext();

        IContext GetActiveContext();

        ISpectrumSource GetSpectrumSource();
    }
}
