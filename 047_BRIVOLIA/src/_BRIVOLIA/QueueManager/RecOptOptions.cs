/*
 * Recording option modes: disabled, opt-out or opt-in.
 */
namespace _BRIVOLIA.QueueManager
{
    public enum RecOptOptions
    {
        Disabled,
        OptOut,
        OptIn,
        Off = Disabled
    };
}
