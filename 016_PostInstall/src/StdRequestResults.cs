/*
 * Sentinel results compared by reference; the protected constructor limits new markers to this
 * class and its subclasses.
 */
namespace PostInstall;

internal class StdRequestResults
{
    public static readonly StdRequestResults QuitSetup = new StdRequestResults();

    public static readonly StdRequestResults Back = new StdRequestResults();

    public static readonly StdRequestResults NotSkipRequest = new StdRequestResults();

    protected StdRequestResults()
    {
    }
}
