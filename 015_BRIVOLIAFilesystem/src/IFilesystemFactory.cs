/*
 * Contract for turning a LocationSettings into a ready storage backend.
 */
namespace _BRIVOLIA.Filesystem
{
    internal interface IFilesystemFactory
    {
        IFilesystem CreateFileSystem(LocationSettings settings);
    }
}
