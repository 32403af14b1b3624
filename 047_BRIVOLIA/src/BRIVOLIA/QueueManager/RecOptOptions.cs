/*
 * Recording option modes: disabled, opt-out or opt-in.
 */
namespace BRIVOLIA.QueueManager
{
    public enum RecOptOptions
    {
        Disabled,
        OptOut,
        OptIn
    };
}
