/*
 * Records audit entries stamped with the requesting user and IP address, which are read once from
 * the HTTP context when the instance is built. Enum object types are converted to integers, and
 * every call goes through one Audit method. That method drops all entries when auditing is
 * disabled and drops modifications whose data did not change.
 */
using System;

using _BRIVOLIA.AuditLog;

using Microsoft.AspNetCore.Http;

using SOLLAVEX.Configuration;



namespace XAPI.Services;

///<inheritdoc cref="IRequestAudit"/>
public class RequestAudit : IRequestAudit
{
    private readonly IAuditLog _auditLog;
    private readonly string? _userName;
    private readonly string? _ipAddress;

    /// <summary>
    /// Read once in the constructor, so this instance does not see later changes to the audit
    /// setting.
    /// </summary>
    public bool IsEnabled { get; private init; }

    public RequestAudit(IAuditLog auditLog, IHttpContextAccessor httpContextAccessor, IPhoneSystem phoneSystem) {
        _auditLog = auditLog;
        (_userName, _ipAddress) = httpContextAccessor.HttpContext.GetAuditInfo(phoneSystem);
        IsEnabled = _auditLog.IsEnabled();
    }

    public void Audit<TObjectType>(AuditActionType action, TObjectType objectType, string? objectName = null, string? prevDataSerialized = null, string? newDataSerialized = null) where TObjectType : Enum {
        Audit(_userName, action, Convert.ToInt32(objectType), objectName, prevDataSerialized, newDataSerialized);
    }

    /// <summary>
    /// Records an explicitly given user instead of the request's user, but still uses the request's
    /// IP address.
    /// </summary>
    public void AuditMyPhone<TObjectType>(string? user, AuditActionType action, TObjectType objectType, string? objectName, string? prevDataSerialized, string? newDataSerialized) where TObjectType : Enum {
        Audit(user, action, Convert.ToInt32(objectType), objectName, prevDataSerialized, newDataSerialized);
    }

    public void Audit(string? user, AuditActionType action, int objectType, string? objectName = null, string? prevDataSerialized = null, string? newDataSerialized = null) {
        if (!IsEnabled) {
            return; // Audit is not enabled
        }

        if (action == AuditActionType.Modified) {
            // Identical non-null before and after payloads are skipped unless they carry masked
            // passwords, because a changed password serializes to the same "****" text.
            if (prevDataSerialized == newDataSerialized && prevDataSerialized != null && newDataSerialized != null) {
                if (!ContainsMaskedPasswords(prevDataSerialized)) {
                    return; // Nothing has changed
                }
            }
        }
        _auditLog.Record(user, _ipAddress, action, objectType, objectName, prevDataSerialized, newDataSerialized);
    }

    /// <summary>
    /// True when the text matches the password property pattern and contains the "****" mask; null
    /// gives false.
    /// </summary>
    private static bool ContainsMaskedPasswords(string? data) => data != null && AuditLogService.PasswordPropertyNameRegex.IsMatch(data) && data.Contains("****");
}
