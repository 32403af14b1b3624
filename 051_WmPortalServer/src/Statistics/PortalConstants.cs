namespace Wm.Statistics;

/// <summary>Values of a statistics record's status (statstatus).</summary>
public static class StatusConsts
{
    public const string Ok = "OK";
}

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
