/*
 * Tests helpers used around backup and restore against the live configuration. The areas covered
 * are the support-info zip, notices sent by mail to an SMTP listener and written to the event log,
 * licence reading and activation, the order in which services stop and start, and checks of file
 * names and cron schedules. Set records each parameter it writes, and entries fetched with Event
 * are recorded too; Dispose deletes both. The random _tag keeps files and exception texts apart
 * from those of other runs.
 */
using System.IO.Compression;
using System.Text;
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.BackupRestore.Helpers;
using _BRIVOLIA.Mail;
using _BRIVOLIA.ServiceManager;
using Backend.Tests.Part006;
using Backend.Tests.Part010;
using Backend.Tests.Part021;
using GenericUtilsNet;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part044;

/// <summary>
/// 044's helpers around backup and restore: support info, notices by mail and event, licence,
/// services and the input checks, over the configuration stand-in, an SMTP listener on 127.0.0.1
/// and the systemctl stand-in.
/// </summary>
public sealed class BackupRestoreHelpersTests : IDisposable
{
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    /// <summary>
    /// Names written through Set; Dispose deletes them rather than restoring any earlier value.
    /// </summary>
    private readonly List<string> _parameters = [];
    private readonly List<OMObject> _objects = [];
    /// <summary>
    /// "t044" plus the first eight hex digits of a new GUID.
    /// </summary>
    private readonly string _tag = "t044" + Guid.NewGuid().ToString("N")[..8];

    public void Dispose()
    {
        foreach (var name in _parameters)
            _ps.DeleteParameter(name);
        foreach (var o in _objects)
            o.Delete();
    }

    private void Set(string name, string value)
    {
        _parameters.Add(name);
        _ps.SetParameter(name, value);
    }

    /// <summary>
    /// Points the custom mail server at the sink's port on the local host with TLS off. It sets the
    /// admin recipient and two templates whose %%...%% placeholders the notices fill.
    /// </summary>
    private SmtpSink Smtp()
    {
        var sink = new SmtpSink();
        Set(ParameterDefinitions.MailServerType.Name, MailServerTypes.Custom);
        Set(ParameterDefinitions.MailServer.Name, "127.0.0.1");
        Set(ParameterDefinitions.MailPort.Name, sink.Port.ToString());
        Set(ParameterDefinitions.ReplyAddr.Name, "pbx@test.local");
        Set(ParameterDefinitions.MailSrvTls.Name, "0");
        Set("PBXERRORMAIL", "admin@test.local");
        Set("MAILTEMPLATE_BACKUPSUCCESS_DEFAULT", "<mail><subject>Backup %%BACKUPNAME%% done</subject><body>Saved to %%BACKUPPATH%%</body></mail>");
        Set("MAILTEMPLATE_BACKUPFAILED_DEFAULT", "<mail><subject>Backup failed</subject><body>%%EXCEPTIONS%%</body></mail>");
        return sink;
    }

    /// <summary>
    /// Waits at most 30 s for the sink's raw message text and parses it with MimeKit through
    /// Latin-1 bytes.
    /// </summary>
    private static async Task<MimeMessage> Received(SmtpSink sink) =>
        MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(await sink.Received.WaitAsync(TimeSpan.FromSeconds(30)))));

    /// <summary>
    /// Takes the newest entry with this id and registers it for deletion.
    /// </summary>
    private EventLogEntry Event(int id)
    {
        var entry = _ps.GetAll<EventLogEntry>().LastOrDefault(e => e.EventId == id);
        if (entry != null) _objects.Add(entry);
        return entry;
    }

    [Fact]
    public void Support_info_holds_logs_ini_files_without_passwords_and_the_event_log()
    {
        using var db = new BackupDatabase();
        if (_ps.GetParameterValue("VERSION") == null) Set("VERSION", "20.0.4.100");
        // Entry type 2 with params T1 and down, under the message "Trunk %1 is %2", is expected in
        // the CSV as "Warning, Core, 4401, …, Trunk T1 is down".
        db.Execute($"INSERT INTO eventmessage (eventid, message) VALUES (4401, 'Trunk %1 is %2'); " +
                   $"INSERT INTO eventlog (entrytype, source, eventid, timegenerated, params) VALUES (2, 'Core', 4401, now(), ARRAY['T1','down'])");
        var logs = Path.Combine(TestEnvironment.AppData, _tag);
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, "service.log"), "started");

        using var info = new BackupRestoreUtils(_ps).CreateSupportInfo(PathUtils.GetAppDataInstancePath(), db.Operation, logs,
            new Dictionary<string, Action<StreamWriter>>(), new Dictionary<string, Func<Stream>>(), NullLogger.Instance);
        // the media server's ini in the app data Bin folder, the first of the ini files support info takes
        var ini = info.IniFiles[0];
        Assert.Equal(PathUtils.GetAppDataBinPath(), Path.GetDirectoryName(ini));
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        // The ini is written after CreateSupportInfo names it but before StartBackup reads it. The
        // expected result blanks the pbxuser and Password lines and keeps Port=5060.
        File.WriteAllLines(ini, ["[General]", "pbxuser=admin", "Password=secret", "Port=5060"]);
        // without a SIP domain support info asks no outside name server
        var sipDomain = _ps.GetParameterValue("SIPDOMAIN");
        _ps.DeleteParameter("SIPDOMAIN");
        var stream = new MemoryStream();
        try
        {
            info.StartBackup(stream);
            info.WaitForFinish();
        }
        finally
        {
            // SIPDOMAIN is put back in finally, even if the backup throws.
            if (sipDomain != null) _ps.SetParameter("SIPDOMAIN", sipDomain);
        }

        using var zip = new ZipArchive(new MemoryStream(stream.ToArray()));
        // Backslashes in entry names are turned into forward slashes before comparing.
        string Text(string name) => new StreamReader(zip.Entries.Single(e => e.FullName.Replace('\\', '/') == name).Open()).ReadToEnd();
        Assert.Equal("started", Text("Logs/service.log"));
        Assert.Equal(["[General]", "", "", "Port=5060"], Text(Path.GetFileName(ini)).Split(Environment.NewLine)[..4]);
        var events = Text("eventlog.csv").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("ideventlog, severity, source, eventid, timegenerated, message", events[0]);
        Assert.Matches(@"^\d+, Warning, Core, 4401, .+, Trunk T1 is down$", Assert.Single(events[1..]));
        File.Delete(ini);
    }

    [Fact]
    public async Task Success_notice_is_event_10031_and_a_mail_to_the_admins()
    {
        using var sink = Smtp();

        // From "/backups/nightly.zip" the subject and the event argument take the file name
        // "nightly.zip", and the body takes the full path.
        await new BackupRestoreUtils(_ps).NotifyBackupSucceeded(MailSenderService.Instance, "/backups/nightly.zip");

        var mail = await Received(sink);
        Assert.Equal("Backup nightly.zip done", mail.Subject);
        Assert.Equal("admin@test.local", Assert.Single(mail.To.Mailboxes).Address);
        Assert.Contains("/backups/nightly.zip", mail.TextBody);
        Assert.Equal(["nightly.zip"], Event(10031).Args);
    }

    [Fact]
    public async Task Failure_notice_is_event_50022_and_mails_only_when_NOTIFY_BACKUP_FAILED_is_1()
    {
        using (var sink = Smtp())
        {
            // Without NOTIFY_BACKUP_FAILED no mail arrives, but event 50022 is still written with
            // the exception text.
            await new BackupRestoreUtils(_ps).NotifyBackupFailed(MailSenderService.Instance, "a.zip", [new Exception("disk full " + _tag)]);

            Assert.False(sink.Received.IsCompleted);
            Assert.Contains("disk full " + _tag, Event(50022).Args[0]);
        }

        // A second sink with a new port, so no message from the first block can be counted here.
        using (var sink = Smtp())
        {
            Set("NOTIFY_BACKUP_FAILED", "1");
            await new BackupRestoreUtils(_ps).NotifyBackupFailed(MailSenderService.Instance, "a.zip", [new Exception("no space " + _tag)]);

            var mail = await Received(sink);
            Assert.Equal("Backup failed", mail.Subject);
            Assert.Contains("no space " + _tag, mail.TextBody);
        }
    }

    [Fact]
    public void Licence_is_neither_loaded_nor_activated_by_the_refusing_licence_server()
    {
        Set("INST_ERPEXTERNALFQDN", "pbx.test.local");

        var info = LicenseUtils.CreateLicenseInformation(_ps);

        // No licence parameters are loaded, yet the external FQDN comes from INST_ERPEXTERNALFQDN.
        Assert.Empty(info.LicParams);
        Assert.Equal("pbx.test.local", info.ExternalFqdn);
        var license = new LicenseInformation();
        // With every field filled, activation reaches the licence server and is refused; with an
        // empty LicenseInformation it is skipped with a fixed message.
        foreach (var key in new[] { "licensekey", "company", "contact", "email", "phone", "country", "reseller", "adminemail" })
            license.LicParams[key] = "x";
        Assert.False(LicenseUtils.ActivateLicense(_ps, license, out var error));
        Assert.NotEqual("Success", error);
        Assert.False(LicenseUtils.ActivateLicense(_ps, new LicenseInformation(), out error));
        Assert.Equal("Activation skipped - required information was not provided", error);
    }

    [Fact]
    public void Services_depending_on_the_configuration_are_stopped_and_started()
    {
        // Resets the recorded state of three services and returns the folder whose journal lists
        // the systemctl calls.
        var dir = Systemctl.FreshState(ServiceInfo.CfgService.Name, ServiceInfo.CallManager.Name, ServiceInfo.Maintenance.Name);
        var services = new ServicesUtils();

        services.StopServices(true);
        // Stopping goes in the reverse of the start order. StartServices(true, false) starts the
        // two dependent services but not the configuration service and returns their names joined
        // by ", ".
        Assert.Equal($"{ServiceInfo.CallManager.Name}, {ServiceInfo.Maintenance.Name}", services.StartServices(true, false));

        Assert.Equal([$"stop {ServiceInfo.Maintenance.Name}", $"stop {ServiceInfo.CallManager.Name}", $"stop {ServiceInfo.CfgService.Name}",
            $"start {ServiceInfo.CallManager.Name}", $"start {ServiceInfo.Maintenance.Name}"], Systemctl.Journal(dir));
    }

    [Fact]
    public void File_names_and_schedules_are_checked()
    {
        // Letters, digits, "_" and "-" with a single ".zip" pass, while a second dot or a "/"
        // throws.
        ValidationUtils.ThrowIfFilenameInvalid("bk_2-1.zip");
        Assert.Throws<Exception>(() => ValidationUtils.ThrowIfFilenameInvalid("a.b.zip"));
        Assert.Throws<Exception>(() => ValidationUtils.ThrowIfFilenameInvalid("dir/b.zip"));
        // Quartz cron with seconds first: every 6 hours, daily at 02:30 and weekly at 02:30 pass,
        // while every 5 seconds and monthly on day 1 are rejected.
        Assert.True(ValidationUtils.IsCronExpressionAllowed("0 0 */6 * * ?"));
        Assert.True(ValidationUtils.IsCronExpressionAllowed("0 30 2 * * ?"));
        Assert.True(ValidationUtils.IsCronExpressionAllowed("0 30 2 ? * 1"));
        Assert.False(ValidationUtils.IsCronExpressionAllowed("*/5 * * * * ?"));
        Assert.Throws<Exception>(() => ValidationUtils.ThrowIfCronExpressionNotAllowed("0 0 0 1 * ?"));
    }
}
