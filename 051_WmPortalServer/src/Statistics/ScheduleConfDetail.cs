namespace Wm.Statistics;

/// <summary>The JSON detail stored with a scheduled meeting's statistics row.</summary>
public class ScheduleConfDetail
{
}
