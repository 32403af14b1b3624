/*
 * Auditor used by the extension helpers: IsEnabled lets them skip diffing, Audit takes data that
 * is already serialized, and AuditMyPhone also takes an explicit user name.
 */
using System;

namespace _BRIVOLIA.AuditLog
{
    public interface IRequestAudit
    {
        bool IsEnabled { get; }
        void Audit<TObjectType>(AuditActionType action, TObjectType objectType, string? objectName = null,
            string? prevDataSerialized = null, string? newDataSerialized = null) where TObjectType : Enum;
        void AuditMyPhone<TObjectType>(string userName, AuditActionType action, TObjectType objectType,
            string? objectName, string? prevDataSerialized, string? newDataSerialized) where TObjectType : Enum;
    }
}
