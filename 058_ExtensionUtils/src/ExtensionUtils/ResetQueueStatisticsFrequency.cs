/*
 * Reset schedule options; zero, the default, means Disabled.
 */
namespace ExtensionUtils
{
    public enum ResetQueueStatisticsFrequency
    {
        Disabled = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
    }
}
