/*
 * Handles incoming change notifications for contacts, users and calendar events, plus subscription
 * lifecycle notifications. Only the lifecycle method returns a task.
 */
using Integration.Microsoft365.Notifications.Models;
namespace Integration.Microsoft365.Notifications;

public interface IMicrosoft365NotificationProcessor
{
    void ProcessContactNotificationAsync(string upn, Notification<PlainResourceData>[] notifications, bool isLicensed, bool contactFolder = false);
    void ProcessUsersNotificationAsync(Notification<PlainResourceData>[] notifications);
    void ProcessEventNotificationAsync(string upn, Notification<PlainResourceData>[] notifications, bool isLicensed);
    Task ProcessLifecycleNotificationsAsync(LifecycleNotification[] lifecycleNotifications, CancellationToken token);
}
