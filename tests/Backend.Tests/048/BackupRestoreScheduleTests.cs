/*
 * Runs the scheduler host's backup and restore jobs against the live configuration. Each test sets
 * parameters through Set, then either polls the scheduler's triggers or runs a job and checks the
 * archive, mail, event log or restore log it leaves. xUnit makes a new instance per test and
 * shares only the ScheduleHost fixture. Dispose removes the parameters recorded by Set and every
 * archive named after this instance's prefix.
 */
using System.IO.Compression;
using System.Text;
using _BRIVOLIA.BackupRestore.Helpers;
using _BRIVOLIA.Mail;
using Backend.Tests.Part021;
using GenericUtilsNet;
using MimeKit;
using Quartz;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part048;

/// <summary>
/// The backup and restore schedule in the host 025 gives it: parameters to triggers, the backup
/// job (archive, rotation, notices, failover) and the restore job starting the restore program
/// (RestoreCmd, through /usr/sbin/BRIVOLIARestoreCmd) on database_single and the run's store.
/// </summary>
public sealed class BackupRestoreScheduleTests : IClassFixture<ScheduleHost>, IDisposable
{
    private readonly ScheduleHost _host;
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    /// <summary>
    /// Names recorded by Set, deleted in reverse order at Dispose; a name set twice is deleted only
    /// once.
    /// </summary>
    private readonly List<string> _parameters = [];
    /// <summary>
    /// A prefix unique to the test instance, "t048" plus 8 hex digits of a GUID, used for archive
    /// names and for the cleanup glob.
    /// </summary>
    private readonly string _name = "t048" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _backups = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Backups");

    public BackupRestoreScheduleTests(ScheduleHost host)
    {
        _host = host;
        Directory.CreateDirectory(_backups);
        Directory.CreateDirectory(Path.Combine(PathUtils.GetAppDataPath(), "Data", "Http", "provsubdir"));
        // Set only when absent, so an existing value is kept and a value added here is removed
        // again at Dispose.
        if (_ps.GetParameterValue("VERSION") == null) Set("VERSION", "20.0.4.100");
        if (_ps.GetParameterValue("PROVISIONING_FOLDER_ROOT") == null)
            Set("PROVISIONING_FOLDER_ROOT", Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface", "provisioning"));
    }

    public void Dispose()
    {
        foreach (var name in Enumerable.Reverse(_parameters).Distinct())
            _ps.DeleteParameter(name);
        foreach (var file in Directory.GetFiles(_backups, _name + "*"))
            File.Delete(file);
    }

    private void Set(string name, string value)
    {
        _parameters.Add(name);
        _ps.SetParameter(name, value);
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        // Polls up to 100 times with 100 ms pauses, about 10 s, then checks once more so that a
        // timeout fails as an assertion.
        for (var i = 0; i < 100 && !await condition(); i++)
            await Task.Delay(100);
        Assert.True(await condition());
    }

    /// <summary>
    /// A TriggerKey with only a name looks in Quartz's default group; a missing trigger gives null,
    /// which the removal checks rely on.
    /// </summary>
    private Task<ITrigger> Trigger(string name) => _host.Scheduler.GetTrigger(new TriggerKey(name));

    private string Backup(string name = null) => Path.Combine(_backups, name ?? _name + ".zip");

    [Fact]
    public async Task Schedule_parameters_become_cron_triggers_removed_when_empty_or_invalid()
    {
        Set(BackupRestoreConsts.BackupSchedule, "0 30 2 ? * 5");
        // The parameter's day-of-week 5 is expected as 6 in the trigger, so the schedule's day
        // field is shifted by one on its way to Quartz.
        await Until(async () => await Trigger("BackupTrigger") is ICronTrigger { CronExpressionString: "0 30 2 ? * 6" });
        var backup = (ICronTrigger)await Trigger("BackupTrigger");
        Assert.Equal(ScheduleHost.BackupJob, backup.JobKey);
        Assert.Equal(MisfireInstruction.CronTrigger.DoNothing, backup.MisfireInstruction);

        Set(BackupRestoreConsts.RestoreSchedule, "0 0 */6 * * ?");
        await Until(async () => (await Trigger("RestoreTrigger"))?.JobKey.Equals(ScheduleHost.RestoreJob) == true);

        // This expression, and the empty restore value below, end with no trigger at all, not with
        // the old one kept.
        Set(BackupRestoreConsts.BackupSchedule, "*/5 * * * * ?");
        await Until(async () => await Trigger("BackupTrigger") == null);
        Set(BackupRestoreConsts.RestoreSchedule, "");
        await Until(async () => await Trigger("RestoreTrigger") == null);
    }

    [Fact]
    public async Task Backup_job_writes_the_archive_and_keeps_BACKUP_HISTORY_COUNT_copies()
    {
        Set(BackupRestoreConsts.BackupFile, _name + ".zip");
        Set(BackupRestoreConsts.BackupHistoryCount, "2");
        // Cleared first, so the NotNull check at the end shows that the job wrote the time.
        Set(ParameterDefinitions.BackupLastDateTime.Name, "");

        for (var i = 0; i < 3; i++)
            await _host.Run(ScheduleHost.BackupJob, scheduled: false);

        // Three runs with a count of 2 leave only the current archive and one numbered copy, so
        // the count includes the current file.
        Assert.Equal([_name + ".1.zip", _name + ".zip"], Directory.GetFiles(_backups, _name + "*").Select(Path.GetFileName).Order());
        using (var zip = ZipFile.OpenRead(Backup()))
            Assert.Contains(zip.Entries, e => e.Name.EndsWith("Db.xml"));
        Assert.NotNull(BackupRepositorySettings.GetLastBackupDateTime(_ps));
    }

    [Fact]
    public async Task Backup_failure_is_mailed_to_the_admins_or_reported_as_event_50022_when_hosted()
    {
        using var sink = new SmtpSink();
        Set(ParameterDefinitions.MailServerType.Name, MailServerTypes.Custom);
        Set(ParameterDefinitions.MailServer.Name, "127.0.0.1");
        Set(ParameterDefinitions.MailPort.Name, sink.Port.ToString());
        Set(ParameterDefinitions.ReplyAddr.Name, "pbx@test.local");
        Set(ParameterDefinitions.MailSrvTls.Name, "0");
        Set("PBXERRORMAIL", "admin@test.local");
        Set("MAILTEMPLATE_BACKUPFAILED_DEFAULT", "<mail><subject>Backup failed</subject><body>%%EXCEPTIONS%%</body></mail>");
        Set("NOTIFY_BACKUP_FAILED", "1");
        // This file name makes the job fail with "Filename is invalid"; the mail check finds that
        // text in the body, where the template's %%EXCEPTIONS%% is filled in.
        Set(BackupRestoreConsts.BackupFile, "bad name.zip");

        await _host.Run(ScheduleHost.BackupJob, scheduled: false);

        // The sink's raw text is turned back into bytes with Latin1, one byte per char, before
        // MimeKit parses it.
        var mail = MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(await sink.Received.WaitAsync(TimeSpan.FromSeconds(30)))));
        Assert.Equal("Backup failed", mail.Subject);
        Assert.Contains("Filename is invalid", mail.TextBody);

        // With the hosted flag the same failure is expected as a warning event 50022 from "System
        // Manager" in the event log.
        Set("HOSTED_BRIVOLIA", "1");
        await _host.Run(ScheduleHost.BackupJob, scheduled: false);

        var entry = _ps.GetAll<EventLogEntry>().Last(e => e.EventId == 50022);
        // Deleted before the assertions, so the entry is gone even if they fail.
        entry.Delete();
        Assert.Equal(("System Manager", PhoneSystem.LogEventEntryType.Warning), (entry.Source, entry.Type));
        Assert.Contains("Filename is invalid", entry.Args[0]);
    }

    [Fact]
    public async Task Scheduled_backup_is_skipped_on_a_passive_node_and_scheduled_restore_on_an_active_one()
    {
        Set(BackupRestoreConsts.BackupFile, _name + ".zip");
        Set("INST_FAILOVER_OPTIONS", "<failover enabled=\"True\" state=\"passive\"/>");

        await _host.Run(ScheduleHost.BackupJob, scheduled: true);
        Assert.False(File.Exists(Backup()));
        // An unscheduled run on the same passive node does write the archive, so the skip applies
        // to scheduled runs.
        await _host.Run(ScheduleHost.BackupJob, scheduled: false);
        Assert.True(File.Exists(Backup()));

        var log = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs", "RestoreCmd.log");
        // Deleted first, so its absence after the run shows that the restore program did not
        // start.
        File.Delete(log);
        Set("INST_FAILOVER_OPTIONS", "<failover enabled=\"True\" state=\"active\"/>");
        Set(BackupRestoreConsts.RestoreFile, Backup());
        await _host.Run(ScheduleHost.RestoreJob, scheduled: true);
        Assert.False(File.Exists(log));
    }

    [Fact]
    public async Task RESTORE_NOW_runs_the_restore_program_on_the_file_and_is_cleared()
    {
        var parameter = "T048_" + _name.ToUpperInvariant();
        Set(parameter, "before");
        // The archive is written encrypted with this password, so the restore below has to read an
        // encrypted file.
        Set(ParameterDefinitions.PsBackupEncryptEnabled.Name, "1");
        Set(ParameterDefinitions.PsBackupEncryptPassword.Name, "pa55word");
        Set(BackupRestoreConsts.BackupFile, _name + ".zip");
        await _host.Run(ScheduleHost.BackupJob, scheduled: false);
        // Changed directly, not through Set, because the name is already recorded; only the
        // restore can bring back "before".
        _ps.SetParameter(parameter, "after");

        await _host.RunAndWait(ScheduleHost.RestoreJob, () =>
        {
            // The restore is started by setting the restore-now parameter inside the callback that
            // RunAndWait takes, and the job is expected to clear it to "".
            Set(BackupRestoreConsts.RestoreFileNow, Backup());
            return Task.CompletedTask;
        });

        Assert.Equal("before", _ps.GetParameterValue(parameter));
        Assert.Equal("", _ps.GetParameterValue(BackupRestoreConsts.RestoreFileNow));
        Assert.Contains("Restore finished: 0 error(s)",
            File.ReadAllText(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs", "RestoreCmd.log")));
    }

    [Fact]
    public async Task Restore_of_a_missing_archive_logs_the_error()
    {
        var log = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs", "RestoreCmd.log");
        // Deleted first, so the error found in it comes from this run; no backup runs in this
        // test, so Backup() names an archive that does not exist.
        File.Delete(log);

        await _host.RunAndWait(ScheduleHost.RestoreJob, () =>
        {
            Set(BackupRestoreConsts.RestoreFileNow, Backup());
            return Task.CompletedTask;
        });

        Assert.Contains("Restore error", File.ReadAllText(log));
    }
}
