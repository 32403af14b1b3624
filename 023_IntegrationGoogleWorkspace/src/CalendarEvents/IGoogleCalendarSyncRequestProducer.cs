namespace Integration.Google.Workspace.CalendarEvents;

/// <summary>
/// Represents a producer of calendar sync requests.
/// </summary>
public interface IGoogleCalendarSyncRequestProducer
{
    /// <summary>
    /// Requests a calendar sync for the user.
    /// </summary>
    /// <param name="userId">The user ID.</param>
    void Sync(string userId);
}
