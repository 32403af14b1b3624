/*
 * Menu levels: Main, CBReq and CBNumberEnter.
 */
namespace BRIVOLIA.QueueManager
{
    public enum Submenu
    {
        Main,
        CBReq,
        CBNumberEnter
    }
}
