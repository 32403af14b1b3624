namespace Integration.Google.Workspace.DirectorySync;

/// <summary>
/// Represents a directory change notification processor.
/// </summary>
public interface IGoogleNotificationProcessor
{
    /// <summary>
    /// Handles a notification.
    /// </summary>
    /// <param name="notification">The notification.</param>
    void Handle(Notification notification);
}
