/*
 * Records the results of workspace, calendar and user syncs as JSON strings in phone-system
 * parameters, and reads and writes per-extension sync flags. Each sync kind counts as enabled
 * unless its disable flag is "1", so extensions that have no flag sync by default. UpdateExtension
 * copies a directory user's state onto an extension and reports whether anything changed.
 */
using System.Text.Json;

namespace Integration.Google.Workspace.UserSync
{
    using SOLLAVEX.Configuration;

    public static class GoogleSyncUtils
    {
        /// <summary>
        /// Shared OK status that serializes with an empty message, for example {"ExceptionMsg":""}.
        /// </summary>
        private static readonly GoogleSyncStatus DefaultStatus = new("");
        public const string WorkKeyWord = "work";
        public const string HomeKeyWord = "home";
        public const string MobileKeyWord = "mobile";
        private const string GoogleWorkspaceSyncStatus = "GW_SYNC_STATUS";
        private const string GoogleCalendarSyncStatus = "GW_CALENDAR_SYNC_STATUS";
        private const string GoogleWorkspaceUserSyncStatus = "GW_USER_SYNC_STATUS";
        private const string ContactsSyncDisabled = "GW_DISABLE_SYNC_CONTACTS";
        private const string CalendarEventSyncDisabled = "GW_DISABLE_SYNC_CALENDAR_EVENTS";

        /// <summary>
        /// The ToOk variants write the same JSON as passing a status with an empty message.
        /// </summary>
        public static void SetGoogleWorkspaceSyncStatusToOk(this IPhoneSystem phoneSystem) =>
            phoneSystem.SetParameter(GoogleWorkspaceSyncStatus, JsonSerializer.Serialize(DefaultStatus));

        public static void SetGoogleWorkspaceSyncStatus(this IPhoneSystem phoneSystem, GoogleSyncStatus status) =>
            phoneSystem.SetParameter(GoogleWorkspaceSyncStatus, JsonSerializer.Serialize(status));
        
        public static void SetGoogleCalendarSyncStatusToOk(this IPhoneSystem phoneSystem) =>
            phoneSystem.SetParameter(GoogleCalendarSyncStatus, JsonSerializer.Serialize(DefaultStatus));

        public static void SetGoogleCalendarSyncStatus(this IPhoneSystem phoneSystem, GoogleSyncStatus status) =>
            phoneSystem.SetParameter(GoogleCalendarSyncStatus, JsonSerializer.Serialize(status));

        public static void SetGoogleWorkspaceUserSyncStatusToOk(this IPhoneSystem phoneSystem) =>
            phoneSystem.SetParameter(GoogleWorkspaceUserSyncStatus, JsonSerializer.Serialize(DefaultStatus));

        public static void SetGoogleWorkspaceUserSyncStatus(this IPhoneSystem phoneSystem, GoogleSyncStatus status) =>
            phoneSystem.SetParameter(GoogleWorkspaceUserSyncStatus, JsonSerializer.Serialize(status));

        /// <summary>
        /// Enabled always follows the account, and GW_USER is always forced to "1". GW_CLIENT_ID is
        /// written only when it is blank, so an existing id is never overwritten. Returns true if
        /// any of these changed, so the caller can skip saving an unchanged extension.
        /// </summary>
        public static bool UpdateExtension(Extension dest, GoogleUser user)
        {
            var hasChanges = false;
            if (dest.Enabled != user.AccountEnabled)
            {
                dest.Enabled = user.AccountEnabled;
                hasChanges = true;
            }

            if (dest.GetPropertyValue("GW_USER") != "1")
            {
                dest.SetProperty("GW_USER", "1");
                hasChanges = true;
            }

            if (string.IsNullOrWhiteSpace(dest.GetPropertyValue("GW_CLIENT_ID")))
            {
                dest.SetProperty("GW_CLIENT_ID", user.Id);
                hasChanges = true;
            }

            return hasChanges;
        }

        /// <summary>
        /// Any value other than "1", including a missing property, means sync is enabled.
        /// </summary>
        public static bool IsGoogleContactSyncEnabled(this Extension dn) =>
            dn.GetPropertyValue(ContactsSyncDisabled) != "1";

        /// <summary>
        /// Enabling deletes the flag instead of storing a value, so the property exists only while
        /// sync is turned off.
        /// </summary>
        public static void SetGoogleContactsSyncEnabled(this Extension dn, bool value)
        {
            if (value)
                dn.DeleteProperty(ContactsSyncDisabled);
            else
                dn.SetProperty(ContactsSyncDisabled, "1");
        }

        public static bool IsGoogleCalendarSyncEnabled(this Extension dn) =>
            dn.GetPropertyValue(CalendarEventSyncDisabled) != "1";


        /// <summary>
        /// Follows the same delete-or-set-"1" rule as the contacts flag, but for calendar events.
        /// </summary>
        public static void SetGoogleCalendarSyncEnabled(this Extension dn, bool value)
        {
            if (value)
                dn.DeleteProperty(CalendarEventSyncDisabled);
            else
                dn.SetProperty(CalendarEventSyncDisabled, "1");
        }
    }
}
