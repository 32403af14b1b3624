/*
 * Lists the kinds of audit actions and the generic object categories that audit entries refer to.
 */
using System;

namespace _BRIVOLIA.AuditLog
{
    public enum AuditActionType
    {
        /// <summary>
        /// Values are implicit from zero, so Create is 0 and Update is 1, and adding a member
        /// anywhere but the end renumbers every member after it.
        /// </summary>
        Create,
        Update,
        Delete,
        Purge,
        Start,
        Stop,
        Restart,
        Import,
        Enable,
        Disable,
        Restore,
        Logout,
        Archive,
        Welcome,
        Push,
        Refresh,
        Export,
        Reset,
        Login,
        Clear,
        Assign,
        Regenerate,
        Token,
        Support
    }
    public enum AuditGenericType
    {
        /// <summary>
        /// Starts at 1000 and each following member counts up by one, so EventLog is 1001, while
        /// AuditSettings is fixed at 10000.
        /// </summary>
        ActivityLog = 1000,
        EventLog,
        CallHistory,
        ChatMessages,
        Services,
        Firewall,
        License,
        Messaging,
        Report,
        Parameter,
        CallLog,
        [Obsolete("No longer produced in PBX")]
        Webmeeting,
        Office365,
        [Obsolete("No longer produced in PBX")]
        InstanceManager,
        TenantProperty,
        [Obsolete("No longer produced in PBX")]
        GlobalParameters,
        OperatingSystem,
        PhoneTemplates,
        DectTemplates,
        ProviderTemplates,
        EmailTemplates,
        Capture,
        ReportSchedule,
        RemoteArchiving,
        Firmwares,
        RequestHelp,
        AuditSettings = 10000
    }
}
