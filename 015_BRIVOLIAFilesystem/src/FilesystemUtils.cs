/*
 * Slash-only helpers for joining and splitting paths, plus a probe that tests whether a local
 * directory accepts new files.
 */
namespace _BRIVOLIA.Filesystem
{
    internal class FilesystemUtils
    {
        private const char SeparatorChar = '/';

        public static string Combine(string path1, string path2)
        {
            if((string.IsNullOrEmpty(path1)))
                return path2;  // if path1 is empty, just return path2

            // Exactly one slash joins the parts: Combine("/rec/", "/a.wav") gives /rec/a.wav. An
            // empty path1 returns path2 as it is, leading slash included.
            return path1.TrimEnd(FilesystemUtils.SeparatorChar) + FilesystemUtils.SeparatorChar + path2.TrimStart(FilesystemUtils.SeparatorChar);
        }

        public static string GetDirectoryName(string path)
        {
            // Only '/' counts as a separator: a/b/c.wav gives a/b, /c.wav gives an empty string,
            // and a path ending in / is treated as already being a directory.
            if (path.EndsWith('/')) return path;

            int lastSeparatorIndex = path.LastIndexOf(SeparatorChar);

            if (lastSeparatorIndex == -1)
                return string.Empty;

            return path.Substring(0, lastSeparatorIndex);
        }

        public static bool IsDirectoryWritable(string dirPath)
        {
            try
            {
                // Try create a temp file in the directory, then auto-delete it
                using (var file = File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                    return true; // If we got here, the directory is writable
                }
            }
            catch
            {
                return false; // Directory is not writable, or some other failure
            }
        }
    }
}
