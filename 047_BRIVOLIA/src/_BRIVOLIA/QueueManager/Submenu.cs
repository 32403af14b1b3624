/*
 * Menu levels: Main, CBReq and CBNumberEnter.
 */
namespace _BRIVOLIA.QueueManager
{
    public enum Submenu
    {
        Main,
        CBReq,
        CBNumberEnter
    }
}
