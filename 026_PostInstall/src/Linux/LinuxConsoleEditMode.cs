/*
 * A Linux terminal has no quick edit mode to switch: the mode never changes.
 */
namespace PostInstall;

public class LinuxConsoleEditMode : IConsoleEditMode
{
    public bool SwitchOffQuickEditConsoleMode() => false;

    public bool SwitchOnQuickEditConsoleMode() => false;
}
