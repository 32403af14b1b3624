/*
 * Creates a local-disk folder object for a path, with an optional name.
 */
namespace _BRIVOLIA.Filesystem.Local
{

    public static class FsFactory
    {
        public static FsFolder OpenFolder(string path, string name = null)
        {
            return new FsFolder(path, name);
        }

    }
}
