/*
 * Turns a set of location settings into a filesystem instance.
 */
namespace _BRIVOLIA.Filesystem
{
    public interface IFilesystemFactory
    {
        IFilesystem CreateFileSystem(LocationSettings settings);
    }
}
