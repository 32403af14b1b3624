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
        Support,
        // Names used by callers of other revisions, appended so that stored values keep their numbers
        CREATE, ADD, AddNew, New,
        UPDATE, MODIFY, Modify, Modified, Edit, UpdateConfiguration,
        DELETE, Deleted, Clean,
        Download, DOWNLOAD, ExportAuditLogFile, ImportSettings, Execute, Send, Other, PasswordRegenerate,
        StartService, StopService, RestartService, RESTART, EnableService, DisableService,
        USER_WEB_LOGIN_OK, CheckinGuest, CheckoutGuest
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
        // Names used by callers of other revisions
        Unknown, System, SystemStatus, Miscellaneous, Extensions, WindowsServices, EventLogs, BinaryLogs, DB_MAINTENANCE,
        ScheduledReport, ChatHistoryReport, AuditCallLog, CallFlows, CallTypes, Chats, ChatSettingsTab,
        Firmware, FIRMWARE, PhoneTemplate, TrunkTemplate, EmailTemplateChanged, WebsiteLink, Microsoft, PbxCaptureTrace,
        LoggingSettings, XapiSetting, RequestApi, XAPI_SUPPORT_REQUEST,
        Microsoft365,
        AuditSettings = 10000
    }
}
