namespace Integration.Google.Workspace.CalendarEvents;

/// <summary>
/// Represents a calendar sync service.
/// </summary>
public interface IGoogleCalendarSyncService
{
    /// <summary>
    /// Syncs the calendar events of all users.
    /// </summary>
    /// <param name="syncWindowEndsAt">The end of the sync window.</param>
    void SyncAll(DateTimeOffset syncWindowEndsAt);

    /// <summary>
    /// Updates the calendar events of the user.
    /// </summary>
    /// <param name="userId">The user ID.</param>
    void Update(string userId);

    /// <summary>
    /// Clears the calendar events of the user.
    /// </summary>
    /// <param name="userId">The user ID.</param>
    void Clear(string userId);

    /// <summary>
    /// Clears the calendar events of all users.
    /// </summary>
    void ClearAll();
}
