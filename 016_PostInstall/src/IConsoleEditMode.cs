/*
 * Switches console quick edit mode on or off; the boolean result tells whether the mode changed.
 */
namespace PostInstall;

public interface IConsoleEditMode
{
    bool SwitchOffQuickEditConsoleMode();

    bool SwitchOnQuickEditConsoleMode();
}
