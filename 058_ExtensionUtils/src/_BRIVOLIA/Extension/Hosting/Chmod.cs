/*
 * Opens a file the program created (such as its Unix socket) to every local user for reading and
 * writing; nothing to do where the OS has no Unix file modes.
 */
namespace _BRIVOLIA.Extension.Hosting;

public static class Chmod
{
    public static void Set(string path)
    {
        if (OperatingSystem.IsWindows())
            return;
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
            | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
    }
}
