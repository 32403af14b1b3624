/*
 * Runs as a Quartz job for one group: it reads the group id from the job data, loads every
 * scheduled report row from the database keyed by DN, keeps only extensions whose primary group is
 * this group, and filters each one's reports to those due on the scheduled date in the group's
 * time zone. For each extension, the due reports become CSV attachments. One email listing all of
 * them goes to the extension's own address, with the attachments zipped into one file once their
 * total size reaches the limit. Each report that has extra addresses is also mailed separately to
 * those addresses, with only its own attachment. On a passive failover node, or when the fire time
 * is not after the last backup restore, the job sends nothing but still stores the next fire time.
 */
using _torreLin.OtherTasks;
using _BRIVOLIA.Mail;
using _BRIVOLIA.Reports.Extensions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Npgsql;
using Quartz;
using System.Data;
using System.IO.Compression;
using System.Text;
using System.Web;
using SOLLAVEX.Configuration;
namespace _torreLin.ScheduledReports;

/// <summary>
/// It is generating group Reports and sending them to the group users 
/// </summary>
[DisallowConcurrentExecution]
internal class SendReportEmailsJob : IJob
{
    /// <summary>
    /// Total CSV size in bytes (15 × 1024 × 1024 = 15,728,640) at or above which the extension's
    /// own email gets a single zip instead of separate files. The check is &gt;= against the summed
    /// raw stream lengths, so a total of exactly 15,728,640 bytes is zipped. The limit never
    /// applies to the emails for extra recipients.
    /// </summary>
    public static long AttachmentsSizeCompressLimit = 15L * 1024L * 1024L;
    /// <summary>
    /// Key under which the group id must be stored in the job's data map; Execute reads it from the
    /// merged map, so either the job or its trigger may supply it.
    /// </summary>
    public const string GroupId = nameof(GroupId);
    private readonly IPhoneSystem _phoneSystem;
    private readonly ILogger<SendReportEmailsJob> _logger;
    private readonly IDbOperationAsync _db;
    private readonly IMailSenderService _mailSenderService;
    private readonly IScheduledReportDataReaderService _scheduledReportDataReaderService;

    public SendReportEmailsJob(IPhoneSystem phoneSystem, ILogger<SendReportEmailsJob> logger, IDbOperationAsync db, IMailSenderService mailSenderService, IScheduledReportDataReaderService scheduledReportDataReaderService)
    {
        _phoneSystem = phoneSystem;
        _logger = logger;
        _db = db;
        _mailSenderService = mailSenderService;
        _scheduledReportDataReaderService = scheduledReportDataReaderService;
    }

    /// <summary>
    /// Returns without sending and without saving a next fire time when the key is missing or no
    /// group has that id. Only a found group reaches SendGroupScheduledReports, where the next fire
    /// time is always saved.
    /// </summary>
    public async Task Execute(IJobExecutionContext context)
    {
        if (!context.MergedJobDataMap.TryGetInt(GroupId, out int groupId))
        {
            _logger.LogWarning("GroupId not found");
            return;
        }

        using Group? group = _phoneSystem.GetByID<Group>(groupId);
        
        if (group is null)
        {
            _logger.LogWarning("Group with Id '{GroupId}' not found. Sending Scheduled reports is ignored.", groupId);
            return;
        }

        await SendGroupScheduledReports(group, context);
    }

    /// <summary>
    /// Sends the scheduled reports emails for the specified group
    /// </summary>
    public async Task SendGroupScheduledReports(Group group, IJobExecutionContext context)
    {
        try
        {
            // The scheduled fire time is preferred over the actual one, so a late or misfired run
            // still reports for the date it was meant for. The actual fire time is used only when
            // Quartz gives no scheduled time.
            DateTimeOffset scheduledExecutionTimeInUtc = context.ScheduledFireTimeUtc ?? context.FireTimeUtc;
            TimeZoneInfo groupTimeZoneInfo = group.GetTimeZoneInfo();
            // Daily, weekly and monthly checks run on this local time. For example, a fire at
            // Sunday 23:30 UTC in a UTC+2 group becomes Monday 01:30, so weekly reports are sent.
            DateTimeOffset groupScheduledExecutionTime = TimeZoneInfo.ConvertTime(scheduledExecutionTimeInUtc, groupTimeZoneInfo);
            
            _logger.LogInformation("Execution of scheduled reports emails for group with number '{GroupNumber}' and id '{GroupId}' has started with scheduled execution time in group's timezone:{GroupScheduledExecutionTime}", group.Number, group.ID, groupScheduledExecutionTime);
            
            if (ObjectModelUtilities.IsInPassiveMode())
            {
                _logger.LogInformation("Failover Passive mode detected: Ignoring execution of scheduled reports for group with number '{GroupNumber}' and id '{GroupId}'.", 
                    group.Number, group.ID);
                // This return, and the restore check below, still pass through the finally block,
                // so the stored next fire time stays current even when a run is skipped.
                return;
            }
            
            //Disable reports after restore
            if (!ShouldBeExecuted(scheduledExecutionTimeInUtc))
            {
                _logger.LogInformation("Ignoring execution of scheduled reports for group with number '{GroupNumber}' and id '{GroupID}' because BACKUP_RESTORED_TIME = {BackupRestoreTimeUtc} is after the Scheduled execution time = {ScheduledExecutionTimeInUtc}.",
                    group.Number, group.ID, _phoneSystem.GetBackupRestoredTimeUtc(), scheduledExecutionTimeInUtc);
                return;
            }
            
            // Loads rows for every DN, not just this group; the group filter is applied per DN
            // inside the loop.
            Dictionary<string, List<ScheduledReportData>> scheduledReportsByDN = await GetReportsByDN();

            foreach (var dnReports in scheduledReportsByDN)
            {
                // Each DN has its own try, so one failing extension, such as a missing REPORTS
                // template or a failed send, is logged and the other DNs are still processed.
                try
                {
                    DN dn = _phoneSystem.GetDNByNumber(dnReports.Key);
                    
                    //process only extensions
                    if (dn is not Extension extension)
                    {
                        _logger.LogWarning("Ignoring scheduled reports for dn {DnKey} not corresponding to an extension", dnReports.Key);
                        continue;
                    }
                    
                    //we need to reject reports for extensions that are not in the current group
                    if (extension.GetPrimaryGroup()?.Number != group.Number)
                    {
                        continue;
                    }

                    _logger.LogInformation("Execution of scheduled reports for extension '{ExtensionNumber}' has started.", extension.Number);
                    
                    List<ScheduledReportData> applicableReports = GetApplicableScheduledReports(dnReports.Value, extension, groupScheduledExecutionTime);

                    await SendExtensionScheduledReports(extension, groupTimeZoneInfo, groupScheduledExecutionTime, applicableReports);
                    
                    _logger.LogInformation("Execution of scheduled reports for extension '{ExtensionNumber}' has completed.", extension.Number);
                }
                catch (Exception e)
                {
                    _logger.LogError("Exception occured while sending scheduled reports email for dn {DnKey}: {Message}", dnReports.Key, e.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception while running scheduled reports forgroup with number '{GroupNumber}' and id '{GroupId}': {Message}", group.Number, group.ID, ex.Message);
        }
        finally
        {
            // Runs whether the group completed, was skipped, or failed. It records Quartz's next
            // fire time on the group, which may be null when the trigger has no further fires.
            group.SaveScheduledReportNextFireTimeUtc(context.NextFireTimeUtc);
            _logger.LogInformation("Next execution of scheduled reports for group with number '{GroupNumber}' and id '{GroupID}', set to {NextFireTimeUtc}", group.Number, group.ID, context.NextFireTimeUtc);
        }

        _logger.LogInformation("Execution of scheduled reports for group with number '{GroupNumber}' and id '{GroupId}', has completed", group.Number, group.ID);
    }

    public bool ShouldBeExecuted(DateTimeOffset scheduledExecutionTimeInUtc)
    {
        // Strictly earlier: a restore time equal to the scheduled fire time also blocks the run.
        // For example, a restore at 02:00 UTC skips a run scheduled for 02:00 UTC but allows one
        // at 02:01.
        return _phoneSystem.GetBackupRestoredTimeUtc() < scheduledExecutionTimeInUtc;
    }
    
    /// <summary>
    /// Sends applicable extension scheduled reports to extension's email and/or external recipient emails
    /// </summary>
    public async Task SendExtensionScheduledReports(Extension extension, TimeZoneInfo groupTimeZoneInfo, DateTimeOffset groupScheduledExecutionTime, IEnumerable<ScheduledReportData> scheduledReports)
    {
        // Checks run in this order and each one returns quietly: no due reports, reporting not
        // permitted for the extension, then no own email address. Because of the last check, extra
        // recipients get nothing when the extension itself has no address.
        if (!scheduledReports.Any())
        {
            return;
        }

        if (!_scheduledReportDataReaderService.IsReportFunctionalityEnabled(extension))
        {
            _logger.LogWarning("Ignoring scheduled reports for extension {ExtensionNumber}. Reporting functionality is not enabled due to insufficient user or license permisions.", extension.Number);
            return;
        }

        if (string.IsNullOrWhiteSpace(extension.EmailAddress))
        {
            _logger.LogWarning("Ignoring scheduled reports for extension {ExtensionNumber} without email", extension.Number);
            return;
        }

        // Reports whose CSV failed or returned no stream are absent from this list, so they are
        // left out of both the report list in the email and the extra-recipient emails. If every
        // report fails, the extension still gets an email with no attachments and the list block
        // removed.
        var (reportsWithAttachments, attachmentsTotalSize) = await PrepareScheduledReportsAttachments(extension, groupTimeZoneInfo, groupScheduledExecutionTime, scheduledReports);

        string mailTemplate = GetMailTemplate(extension);

        await SendExtensionEmail(extension, reportsWithAttachments, groupScheduledExecutionTime, attachmentsTotalSize, mailTemplate);
        // Extra recipients are mailed only after the extension's own email has been sent. If that
        // send throws, the extra-recipient emails for this extension are not sent.
        await SendExternalRecipientsEmails(extension, reportsWithAttachments, groupScheduledExecutionTime, mailTemplate);
    }

    private async Task SendExtensionEmail(Extension extension, List<(ScheduledReportData, Attachment)> reportsWithAttachments, DateTimeOffset groupScheduledExecutionTime, long attachmentsTotalSize, string mailTemplate)
    {
         _logger.LogInformation("Sending Scheduled reports for extension '{ExtensionNumber}' to extension's email address", extension.Number);

        IEnumerable<Attachment> attachments = reportsWithAttachments.Select(reportWithAttachment => reportWithAttachment.Item2);
         
        // The limit is checked against the uncompressed total from
        // PrepareScheduledReportsAttachments, not against the individual files.
        if (attachmentsTotalSize >= AttachmentsSizeCompressLimit)
        {
            _logger.LogInformation("Scheduled reports attachments for extension '{ExtensionNumber}' exceed {AttachmentSizeLimit}. Compressing attachments to a zip file.", extension.Number, Utils.GetSizeString((ulong)AttachmentsSizeCompressLimit));

            attachments = await CompressAttachments(attachments, groupScheduledExecutionTime);
        }

        _logger.LogInformation("Preparing the email template for extension '{ExtensionNumber}'", extension.Number);
        
        // The report list is built from all prepared reports, even when the attachments have been
        // replaced by a single zip.
        string processedTemplate = GetPreparedTemplate(mailTemplate, groupScheduledExecutionTime, true, reportsWithAttachments.Select(reportWithAttachment => reportWithAttachment.Item1));

        await SendEmail(processedTemplate, extension.GetName(), extension.EmailAddress, extension.GetPrimaryGroup()?.Number, attachments);
    }

    private async Task SendExternalRecipientsEmails(Extension extension, IEnumerable<(ScheduledReportData, Attachment)> reportsWithAttachments, DateTimeOffset groupScheduledExecutionTime, string mailTemplate)
    {
        // Reports with an empty address list, including rows whose addresses were all removed as
        // invalid when loaded, get no separate email.
        var reportsWithExternalRecipients = reportsWithAttachments.Where(reportWithAttachment => reportWithAttachment.Item1.EmailAddresses.Count != 0);

        if (reportsWithExternalRecipients.Any())
        {
            _logger.LogInformation("Sending Scheduled reports for extension '{ExtensionNumber}' to individual email recipients", extension.Number);
            foreach ((ScheduledReportData reportWithExternalRecipients, Attachment attachment) in reportsWithExternalRecipients)
            {
                
                _logger.LogInformation("Preparing the email template for individual report '{Reportname}'", reportWithExternalRecipients.Name);
                
                string processedIndividualTemplate = GetPreparedTemplate(mailTemplate, groupScheduledExecutionTime, false, new List<ScheduledReportData> { reportWithExternalRecipients });
                
                _logger.LogInformation("Sending the email template for individual report '{Reportname}' to external recipients", reportWithExternalRecipients.Name);
                
                foreach (string individualRecipientEmail in reportWithExternalRecipients.EmailAddresses)
                {
                    // Each address receives one email per report. The recipient name is the part
                    // before '@', so an address like "sales@..." is greeted as "sales". The single
                    // CSV is never compressed here, whatever its size.
                    await SendEmail(processedIndividualTemplate, individualRecipientEmail.Split('@')[0], individualRecipientEmail, extension.GetPrimaryGroup()?.Number, new List<Attachment>() { attachment });
                }
            }
        }
    }
    
    /// <summary>
    /// Returns only those reports that should be executed today.
    /// </summary>
    private List<ScheduledReportData> GetApplicableScheduledReports(IEnumerable<ScheduledReportData> extensionScheduledReports, Extension extension, DateTimeOffset groupScheduledExecutionTime)
    {
        var applicableScheduledReports = new List<ScheduledReportData>();

        foreach (ScheduledReportData scheduledReport in extensionScheduledReports)
        {
            // A report type other than daily, weekly or monthly never matches. Weekly reports
            // match only on Monday and monthly reports only on the 1st, both judged by the group's
            // local date.
            if (IsDaily(scheduledReport.ScheduleType) || (IsWeekly(scheduledReport.ScheduleType) && IsMonday(groupScheduledExecutionTime)) || (IsMonthly(scheduledReport.ScheduleType) && IsFirstOfMonth(groupScheduledExecutionTime)))
            {
                if (IsReportEnabled(scheduledReport))
                {
                    applicableScheduledReports.Add(scheduledReport);
                }
                else
                {
                    _logger.LogInformation("Ignoring scheduled report '{ReportName}' for extension '{ExtensionNumber}' because the specific report is disabled.", scheduledReport.Name, extension.Number);
                }
            }
        }
        
        return applicableScheduledReports;
    }

    private bool IsReportEnabled(ScheduledReportData report)
    {
        // When chat logs are enabled on the system, every report type is allowed. Otherwise,
        // report types listed as chat log reports are dropped.
        if (_phoneSystem.GetParameterValue(ParameterDefinitions.EnableChatLogs.Name) == "1")
        {
            return true;
        }

        return !ReportsExtensions.ChatLogReports.Contains((XScheduledReportType)report.ReportType);
    }
    
    private async Task<(List<(ScheduledReportData, Attachment)> reportsWithAttachments, long attachmentsTotalSize)> PrepareScheduledReportsAttachments(Extension extension, TimeZoneInfo groupTimeZoneInfo, DateTimeOffset groupScheduledExecutionTime, IEnumerable<ScheduledReportData> scheduledReports)
    {
        _logger.LogInformation("Preparing scheduled reports for extension '{ExtensionNumber}'", extension.Number);
        
        var reportsWithAttachments = new List<(ScheduledReportData, Attachment)>();
        long attachmentsTotalSize = 0;
        
        foreach (ScheduledReportData rpt in scheduledReports)
        {
            try
            {
                _logger.LogInformation("Preparing scheduled report '{ReportName}' for extension '{ExtensionNumber}'", rpt.Name, extension.Number);
                // The configured maximum is multiplied by 1000 because the token source takes
                // milliseconds, so the setting is read as seconds. Any exception from this
                // report's generation, cancellation included, is caught below and drops only this
                // report.
                using var cancellationTokenSource = new CancellationTokenSource(_phoneSystem.PrepareReportMaxTime() * 1000);
                var (stream, wasRowLimitReached) = await _scheduledReportDataReaderService.GetCsvStream((XScheduledReportType)rpt.ReportType, extension, groupTimeZoneInfo, groupScheduledExecutionTime, rpt.ReportParams, cancellationTokenSource.Token);
                
                // Recorded on the report data even when no stream is returned.
                rpt.RowLimitReached = wasRowLimitReached;
                
                await using (stream)
                {
                    if (stream is not null)
                    {
                        // A null stream leaves the report out without any log entry.
                        reportsWithAttachments.Add((rpt, new Attachment(stream, GetSanitizedFileName(rpt.Name, groupScheduledExecutionTime, "csv"), "text/csv")));
                        
                        // The length is read before the stream is truncated below; reading it
                        // afterwards would count zero.
                        attachmentsTotalSize += stream.Length;
                        
                        _logger.LogInformation("Attachment for report '{ReportName}' has been created.", rpt.Name);
                        
                        stream.Position = 0;
                        stream.SetLength(0);
                        stream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Exception occured while preparing scheduled report '{ReportName}' for extension {ExtensionNumber}: {Message}", rpt.Name, extension.Number, e.Message);
            }
        }
        
        return (reportsWithAttachments, attachmentsTotalSize);
    }
    
    private static async Task<List<Attachment>> CompressAttachments(IEnumerable<Attachment> attachments, DateTimeOffset groupScheduledExecutionTime)
    {
        using var zipMemoryStream = new MemoryStream();
            
        // The archive's using block closes before the attachment is built, because a zip archive
        // is completed only when it is disposed. Entries keep the attachment names, which already
        // carry a random suffix.
        using (var zipArchive = new ZipArchive(zipMemoryStream, ZipArchiveMode.Create, false, new ZipEntryNameEncoder()))
        {
            foreach (var attachment in attachments)
            {
                ZipArchiveEntry fileEntry = zipArchive.CreateEntry(attachment.Name, CompressionLevel.Fastest);
				
                await using (var fileEntryStream = fileEntry.Open())
                {
                    var attachmentData = attachment.GetBytes();
                    await fileEntryStream.WriteAsync(attachmentData);
                }
            }
        }

        // Returns a list with one zip attachment, which replaces all the CSV attachments for the
        // extension's own email.
        return new List<Attachment>(1)
        {
            new Attachment(zipMemoryStream, GetSanitizedFileName("ScheduledReports", groupScheduledExecutionTime, "zip"),
                "application/zip")
        };
    }
    
    private string GetPreparedTemplate(string mailTemplate, DateTimeOffset scheduledExecutionDate, bool isInternalRecipient, IEnumerable<ScheduledReportData> scheduledReports)
    {
        // With reports, the other audience's conditional block is removed, and the list block is
        // rendered once per report. With no reports, the whole list block is removed, so the email
        // shows no list.
        if (scheduledReports.Any())
        {
            if (isInternalRecipient)
            {
                mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_EXTERNAL_RECIPIENT_START%%", "%%IF_EXTERNAL_RECIPIENT_END%%");
            }
            else
            {
                mailTemplate = MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%IF_INTERNAL_RECIPIENT_START%%", "%%IF_INTERNAL_RECIPIENT_END%%");
            }
            
            return MailTemplateSender.ReplaceMarkedBlock(mailTemplate, "%%SCHEDULED_REPORTS_LIST_START%%", "%%SCHEDULED_REPORTS_LIST_END%%", innerBlock => ProcessReportsBlock(scheduledReports, scheduledExecutionDate, innerBlock));
        }

        return MailTemplateSender.RemoveMarkedBlock(mailTemplate, "%%SCHEDULED_REPORTS_LIST_START%%", "%%SCHEDULED_REPORTS_LIST_END%%");
    }
    
    private async Task SendEmail(string mailTemplate, string recipientName, string emailAddress, string? groupNumber = null, IEnumerable<Attachment>? attachments = null)
    {
        _logger.LogInformation("Sending scheduled reports email to {EmailAddress}", emailAddress);
        
        string? outValue = null;
        // Only the %%RECIPIENTNAME%% placeholder gets a value; every other placeholder the sender
        // asks about resolves to an empty string. outValue is required by the call's ref parameter
        // and is not read afterwards.
        SollavexMessage message = MailTemplateSender.PrepareMessage(SafeXDocument.Parse(mailTemplate), param => param == "%%RECIPIENTNAME%%" ? recipientName : "", emailAddress, out outValue, attachments);
        
        // The recipient's primary group number, which may be null, is attached to the message
        // before it is sent.
        message.GroupNumber = groupNumber;

        // Sent without a cancellation token, so a slow send holds up the job. Failures propagate
        // to the per-DN catch.
        await _mailSenderService.SendMailAsync(message, CancellationToken.None);
    }

    private static bool IsFirstOfMonth(DateTimeOffset date) => date.Day == 1;

    private static bool IsMonday(DateTimeOffset date) => date.DayOfWeek == DayOfWeek.Monday;

    private static bool IsDaily(int scheduleType) => scheduleType == (int)_BRIVOLIA.Reports.Enums.ReportScheduleType.Daily;
    
    private static bool IsWeekly(int scheduleType) => scheduleType == (int)_BRIVOLIA.Reports.Enums.ReportScheduleType.Weekly;
    
    private static bool IsMonthly(int scheduleType) => scheduleType == (int)_BRIVOLIA.Reports.Enums.ReportScheduleType.Monthly;
    
    /// <summary>
    /// Keeps only letters and digits from the name and adds the day and month with no year, then a
    /// 20-character random string. For example, "Daily Calls #1" on 5 March gives
    /// "DailyCalls1_0503_&lt;random&gt;.csv", so names differ from run to run.
    /// </summary>
    private static string GetSanitizedFileName(string reportName, DateTimeOffset scheduledExecutionDate, string fileExtension)
    {
        string sanitizedReportName = new string(reportName.Where(char.IsLetterOrDigit).ToArray());
        string scheduledExecutionDateString = scheduledExecutionDate.ToString("ddMM");
        string password = PasswordGenerator.GenerateRandomPassword(20, 20);
        return $"{sanitizedReportName}_{scheduledExecutionDateString}_{password}.{fileExtension}";
    }

    private string ProcessReportsBlock(IEnumerable<ScheduledReportData> reports, DateTimeOffset scheduledExecutionDate, string templateBlock)
    {
        var processedBlock = new StringBuilder();

        // Prefers the external secure web root, then the local one, and uses an empty string if
        // neither is set. Trailing slashes are trimmed so the stored link, which is appended
        // directly, does not produce a double slash.
        string host = (_phoneSystem.GetParameterValue("WEB_ROOT_EXT_SEC") ?? _phoneSystem.GetParameterValue("WEB_ROOT_LOCAL_SEC") ?? "").TrimEnd('/');
        
        foreach (var report in reports)
        {
            //add scheduled report date
            string reportLink = host + report.ReportLink + HttpUtility.HtmlEncode($"&refDate={scheduledExecutionDate:yyyy-MM-dd}");
            
            // The report name is HTML-encoded before it goes into the markup. The link passes
            // through Uri to get its absolute form, and a link that cannot be parsed throws out to
            // the per-DN catch.
            string processedReport = templateBlock
                .Replace("%%REPORT_NAME%%", HttpUtility.HtmlEncode(report.Name))
                .Replace("%%REPORT_URL%%", new Uri(reportLink).AbsoluteUri);
            
            processedBlock.Append(processedReport);
        }

        return processedBlock.ToString();
    }

    /// <summary>
    /// A missing template throws, which the per-DN catch in SendGroupScheduledReports logs; this
    /// skips the extension before any attachment is emailed.
    /// </summary>
    private static string GetMailTemplate(Extension ext) =>
        MailTemplateFuncs.GetMailTemplate(ext, "REPORTS") ??
        throw new Exception("REPORTS template not found");

    private async Task<Dictionary<string, List<ScheduledReportData>>> GetReportsByDN()
    {
        var reportsByDN = new Dictionary<string, List<ScheduledReportData>>();

        // Only rows with a non-empty report link are loaded. Ordering by id keeps each DN's
        // reports in their stored order, and that order carries through to the attachments and the
        // email list.
        await _db.ExecuteReaderAsync(@"SELECT * FROM scheduled_reports WHERE report_link is not NULL AND report_link <> '' ORDER BY id;", null, x =>
        {
            // A row whose columns fail these casts, such as a null value, is logged and skipped
            // while the remaining rows still load.
            try
            {
                //STORED VALUES
                var dn = (string)x["dn"];
                var name = (string)x["name"];
                var scheduleType = (int)x["schedule_type"];
                var reportType = (int)x["type"];
                var reportLink = (string)x["report_link"];
                var reportParams = (string)x["report_params"];
                var emailAddresses = ((string)x["email_addresses"]).Split(',', StringSplitOptions.RemoveEmptyEntries).Where(email => email.IsValidEmail()).Distinct().ToList();
               
                var scheduledReportData = new ScheduledReportData()
                {
                    Name = name,
                    ReportLink = reportLink,
                    ScheduleType = scheduleType,
                    ReportType = reportType,
                    ReportParams = reportParams,
                    EmailAddresses = emailAddresses
                };
                
                if (reportsByDN.TryGetValue(dn, out var reports))
                {
                    reports.Add(scheduledReportData);
                }
                else
                {
                    reportsByDN.Add(dn, new List<ScheduledReportData>(1) { scheduledReportData });
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Exception while retreiving scheduled report data from database: {Message}", e.Message);
            }
            
            // The callback does all its work synchronously, so it returns an already completed
            // task.
            return Task.CompletedTask;
        });

        return reportsByDN;
    }
}
