/*
 * Writes a deletion audit entry, then erases the binary log record and definition files and the
 * subdirectories under the instance's Data/Logs/Backup folder.
 */
using GenericUtilsNet;

using _BRIVOLIA.AuditLog;

namespace XAPI.Services;

public sealed class PurgeBinaryLogsService
{
    private readonly IRequestAudit _auditLog;

    public PurgeBinaryLogsService(IRequestAudit auditLog) {
        _auditLog = auditLog;
    }

    public void Purge() {
        // The audit entry is written before anything is erased, so it exists even if erasing fails
        // part-way.
        _auditLog.AuditAction(AuditActionType.Deleted, AuditGenericType.BinaryLogs);
        
        var backupsPath = System.IO.Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs", "Backup");
        Utilities.EraseFiles(backupsPath, "*.blrec", true);
        Utilities.EraseFiles(backupsPath, "*.bldef", true);
        Utilities.EraseSubdirs(backupsPath);
    }
}
