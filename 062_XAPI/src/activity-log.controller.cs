/*
 * Serves the binary activity log under the instance's Data/Logs folder to admin clients. GetFilter
 * lists the extensions found in the log with their call ids. GetLogs filters the log by date,
 * call, extension and severity, then pages the result or searches message text. PurgeLogs deletes
 * the log files, sets the purge parameter on the phone system and writes an audit entry. Each read
 * request opens its own reader and disposes it at the end.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Validators;
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using ExtensionUtils;
using _BRIVOLIA.AuditLog;
using SollavexBinLogWrapper;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public class ActivityLogController : ODataController
{
    private readonly IPhoneSystem _phoneSystem;
    private readonly IRequestAudit _requestAudit;

    /// <summary>
    /// Boolean phone-system parameter that is set to true on each purge.
    /// </summary>
    private static readonly BoolParameterObj PurgeBinaryLog = new BoolParameterObj("PURGE_BINARY_LOG", "Purge binary log", false);

    private const int PURGE_RETRIES = 10;
    /// <summary>
    /// Upper bound on how many records a text search scans, counted from the start of the list.
    /// </summary>
    private const int AVERAGE_RECORD_COUNT_FOR_50_MB = 400000;

    public ActivityLogController(IPhoneSystem phoneSystem, IRequestAudit auditLog)
    {
        _phoneSystem = phoneSystem;
        _requestAudit = auditLog;
        _logPath = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs");
    }

    [HttpGet]
    public ActionResult<XActivityLogsFilter> GetFilter()
    {
        using var reader = new MCBinLogHelper();
        var errorCode = reader.Open(_logPath);
        if (errorCode != BLRError.None)
        {
            return Problem(errorCode.ToString());
        }

        var dns = reader.GetAllDNs().Select(Number => new ExtensionFilter { Number = Number, CallIds = reader.GetCallIdsByDN(Number) }).ToArray();
        return Ok(new XActivityLogsFilter { Extensions = dns });
    }

    [HttpGet]
    [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.None)]
    [TypeFilter(typeof(ConcurrencyRateLimiting))]
    public ActionResult<IEnumerable<XActivityLogEvent>> GetLogs([FromODataUri] DateTimeOffset? startDate
                                                              , [FromODataUri] DateTimeOffset? endDate
                                                              , [FromODataUri][LongString] string? extension
                                                              , [FromODataUri][LongString] string? call
                                                              , [FromODataUri][LongString] string? search
                                                              , [FromODataUri][LongString] string? severity
                                                              , CancellationToken cancellationToken
                                                              , [FromODataUri][Range(0, 100000000)] int skip = 0
                                                              , [FromODataUri][Range(0, 100000)] int top = 1000)
    {
        // The Range attributes are enforced here, and with skip at most 100,000,000 and top at
        // most 100,000, skip + top cannot overflow an int.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        using var reader = new MCBinLogHelper();
        var errorCode = reader.Open(_logPath);
        if (errorCode != BLRError.None)
        {
            return Problem(errorCode.ToString());
        }

        // Missing, unknown or undefined severities fall back to Severity.none; for example "99"
        // parses as a number but fails IsDefined.
        if (!Enum.TryParse(severity ?? string.Empty, out Severity severityEnum) || !Enum.IsDefined(severityEnum))
        {
            severityEnum = Severity.none;
        }

        reader.MakeFilteredList(startDate, endDate, call ?? string.Empty, extension ?? string.Empty, severityEnum);
        // When filtering leaves no Filtered list, the raw cache is read instead.
        var list = reader.Filtered ?? reader.RawCache;

        var records = new List<XActivityLogEvent>(top);
        if (string.IsNullOrEmpty(search))
        {
            // Plain paging reads indices skip to skip + top - 1, so skip 2000 and top 1000 read
            // 2000 to 2999; a null record ends the page early.
            for (int i = skip, stop = skip + top; i < stop; i++)
            {
                // A cancelled request returns the records gathered so far rather than throwing.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var record = list[i];
                if (record == null)
                {
                    break;
                }

                records.Add(new XActivityLogEvent { TimeStamp = record.TimeStamp, Message = record.Message });
            }
        }
        else
        {
            // In search mode skip and top count matches, not records: with skip 5 and top 10 the
            // first five matches are dropped and the next ten returned, all found within the first
            // AVERAGE_RECORD_COUNT_FOR_50_MB records.
            int missedRecords = 0, count = 0;
            for (int i = 0; i < AVERAGE_RECORD_COUNT_FOR_50_MB; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var record = list[i];
                if (record == null)
                {
                    break;
                }

                // Matching is a case-insensitive substring test under the current culture, and
                // empty messages never match.
                if (!string.IsNullOrEmpty(record.Message) && record.Message.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    if (missedRecords < skip)
                    {
                        missedRecords++;
                    }
                    else
                    {
                        records.Add(new XActivityLogEvent { TimeStamp = record.TimeStamp, Message = record.Message });
                        if (++count >= top)
                        {
                            break;
                        }
                    }
                }
            }
        }

        return Ok(records);
    }

    [HttpPost]
    public void PurgeLogs()
    {
        // Both branches run the same two steps, and only their order depends on whether the host
        // is Linux.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            PurgeLog();
            _phoneSystem.SetParameter(PurgeBinaryLog, true);
        }
        else
        {
            _phoneSystem.SetParameter(PurgeBinaryLog, true);
            PurgeLog();
        }

        // The reset is audited after both steps have run.
        _requestAudit.AuditAction(AuditActionType.Reset, AuditGenericType.SystemStatus);
    }

    private void PurgeLog()
    {
        var di = new DirectoryInfo(_logPath);
        foreach (var fi in di.EnumerateFiles("BRIVOLIAPhoneSystem*.blrec"))
        {
            // Any exception other than IOException ends the attempts for that file, is swallowed,
            // and the loop moves to the next file.
            try
            {
                // Each file gets up to PURGE_RETRIES delete attempts with a three-second wait
                // after each IOException, so a locked file can hold the request for about 30
                // seconds before it is left in place.
                for (int i = 0; i < PURGE_RETRIES; i++)
                {
                    try
                    {
                        fi.Delete();
                        break;
                    }
                    catch (IOException)
                    {
                        Task.Delay(TimeSpan.FromSeconds(3)).Wait();
                    }
                }
            }
            catch
            {
            }
        }
    }

    private readonly string _logPath;
}
