namespace Wm.Statistics;

public static class PortalConstants
{
    /// <summary>How a meeting-history query compares its time with the meetings' times.</summary>
    public enum WmHistoryTimeMode
    {
        Before,
        After,
        Equal,
        More,
    }
}
