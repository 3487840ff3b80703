/*
 * A context that can report its validity and be saved to a path.
 */
namespace EdsMicroscopeInterfaces
{
    public interface IContext
    {
        bool IsValid { get; }

        void Save(string path, object promise);
    }
}
