/*
 * ConverterScheduleData.Status values: the data layer writes 0 (pending) and 1 (assigned) as
 * numbers, and 6 when a conversion has finished.
 */
namespace McuRouter
{
    public enum ConvSchedStat
    {
        Ended = 6
    }
}
