/*
 * Switches the quick edit mode of the Windows console (selecting text with the mouse, which stops
 * the program's output while a selection is open) through the console mode of its input handle.
 * Returns true when the mode was changed; false when it already was as asked or there is no console.
 */
using System.Runtime.InteropServices;

namespace PostInstall;

public class WindowsConsoleEditMode : IConsoleEditMode
{
    private const int StdInputHandle = -10;
    private const uint EnableQuickEditMode = 0x0040;
    private const uint EnableExtendedFlags = 0x0080;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

    public bool SwitchOffQuickEditConsoleMode() => SetQuickEdit(false);

    public bool SwitchOnQuickEditConsoleMode() => SetQuickEdit(true);

    private static bool SetQuickEdit(bool on)
    {
        var handle = GetStdHandle(StdInputHandle);
        if (!GetConsoleMode(handle, out var mode) || ((mode & EnableQuickEditMode) != 0) == on)
        {
            return false;
        }

        mode = on ? mode | EnableQuickEditMode : mode & ~EnableQuickEditMode;
        return SetConsoleMode(handle, mode | EnableExtendedFlags);
    }
}
