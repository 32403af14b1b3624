using System.Diagnostics;
using System.Net;
using System.Text;
using Backend.Tests.Part058;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part025;

/// <summary>
/// The maintenance program run as the README runs it (its own process, over this test run's app data folder,
/// configuration store and database_single), started once for the tests of its jobs. Before the start the
/// store gets what the first jobs work on: a low-disk threshold above any disk and the admin mail, the
/// downloads address of an HTTP listener on 127.0.0.1, an expired and a valid block-list entry, an old and a new
/// detected device, an extension waiting for its welcome mail; mails go to an SMTP listener on 127.0.0.1.
/// </summary>
public partial class TorreLinRun : IDisposable
{
    /// <summary>
    /// Every Set, CreateStatistics and object lookup in this class goes through this store, and so
    /// does the cleanup.
    /// </summary>
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    /// <summary>
    /// Each parameter name recorded here is deleted in Dispose, not restored, so a value that
    /// existed before the run is gone afterwards.
    /// </summary>
    private readonly List<string> _parameters = [];
    /// <summary>
    /// Created objects are deleted in reverse order in Dispose; for example, BridgeLine was added
    /// after its gateway, so the line is removed first.
    /// </summary>
    private readonly List<OMObject> _objects = [];
    /// <summary>
    /// Serves the user-agent block list at the address stored as DOWNLOADS_URL.
    /// </summary>
    private readonly HttpListener _downloads = new();
    /// <summary>
    /// Port 0 lets the system pick a free port; the chosen port is read back from LocalEndpoint
    /// when the proxy address is handed to the process.
    /// </summary>
    private readonly System.Net.Sockets.TcpListener _proxy = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Filled concurrently by Tunnel calls, so every access takes a lock on the list.
    /// </summary>
    private readonly List<string> _proxied = [];
    internal readonly OutsideServices Outside = new(TestEnvironment.AppData);
    private readonly Process _process;
    /// <summary>
    /// Collects stdout and stderr together, in arrival order; both handlers and the Output getter
    /// lock on it.
    /// </summary>
    private readonly StringBuilder _output = new();

    internal readonly SmtpInbox Inbox = new();
    public readonly Part015.FtpServerFixture Ftp = new();
    internal readonly Part031.PushListener Push = new();
    public int RecordingId;
    public string RecordingUrl;
    /// <summary>
    /// The value is "t" plus 10 hex digits, 11 characters in total; it marks every row, file,
    /// address and name this run makes, so queries and cleanup touch only this run's data.
    /// </summary>
    public readonly string Tag = "t" + Guid.NewGuid().ToString("N")[..10];
    public BlackListEntry Expired, Valid;
    public DeviceInfo OldDevice, NewDevice;
    public Extension Welcomed, MissedCallOwner, PushOwner, BoxOwner, FaxTo;
    public string FaxFolder;
    /// <summary>
    /// Chosen at construction and handed to the program as CHR_LISTEN_PORT.
    /// </summary>
    public readonly int ChrPort = Part038.ReceiverHost.FreePort();
    /// <summary>
    /// The two newline-separated agents are served as the block list, with a trailing newline added
    /// in ServeDownloads.
    /// </summary>
    public readonly string UserAgents;
    public ExternalLine BridgeLine;
    public Extension Organizer;
    public int OldMeeting, ReportedMeeting, ScheduledReport;
    public Group ReportsGroup;
    public Extension ReportsOwner;
    public DateTimeOffset ReportsDueUtc;

    /// <summary>
    /// The log file's length at construction; Log reads only what was appended after this offset.
    /// </summary>
    private readonly long _logStart;

    /// <summary>
    /// The public parameterless constructor runs with working mail.
    /// </summary>
    public TorreLinRun() : this(false) { }

    /// <summary>With <paramref name="mailDown"/>, the SMTP settings name a port of 127.0.0.1 on which nothing listens.</summary>
    protected TorreLinRun(bool mailDown)
    {
        // Taken before anything else, so log lines caused by this run's own setup are also
        // included in Log.
        _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        ExtensionUtilsHost.InstallSampleIni();
        UserAgents = "BadAgent/" + Tag + "\nScanner/2";
        // A free port for the HTTP downloads listener; the same number is later stored as
        // DOWNLOADS_URL.
        var port = Part021.SmtpSink.FreePort();
        _downloads.Prefixes.Add($"http://127.0.0.1:{port}/");
        _downloads.Start();
        // Not awaited: the loop runs in the background and ends when _downloads is stopped in
        // Dispose.
        _ = ServeDownloads();

        // An existing VERSION is kept; only a value set here is recorded for deletion.
        if (string.IsNullOrEmpty(_ps.GetParameterValue("VERSION")))
            Set("VERSION", "20.0.4.100");
        var recordings = Path.Combine(TestEnvironment.AppData, "Recordings025");
        Directory.CreateDirectory(recordings);
        Set("CALLRECORDSROOT", recordings);
        Directory.CreateDirectory(Path.Combine(Ftp.Root, "archive"));
        // Points remote storage at the FTP fixture's archive folder; the parameter this writes is
        // registered on the next line so it is deleted.
        new _BRIVOLIA.Filesystem.LocationSettings
        {
            FileSystemType = _BRIVOLIA.Filesystem.FileSystemType.Ftp, FtpPath = Ftp.Url("archive"),
            FtpUser = Part015.FtpServerFixture.User, FtpPassword = Part015.FtpServerFixture.Password
        }.Write(_ps);
        _parameters.Add(GenericUtilsNet.ParameterDefinitions.RemoteStorage.Name);
        Set("REC_REMOTE_ENABLE", "1");
        Set("REC_REMOTE_FOLDER", "Rec");
        Set("REC_REMOTE_SCHEDULE", "0");
        // The URL is relative to CALLRECORDSROOT: a 5000-byte file in a Tag-named subfolder, plus
        // a row for a call two days old.
        RecordingUrl = "025" + Tag + "/call.wav";
        Directory.CreateDirectory(Path.Combine(recordings, "025" + Tag));
        File.WriteAllBytes(Path.Combine(recordings, RecordingUrl), new byte[5000]);
        RecordingId = Recording(RecordingUrl, DateTime.UtcNow.AddDays(-2));
        // Same port as the listener prefix, so the program's download of
        // templates/blockeduseragents.txt reaches ServeDownloads.
        Set("DOWNLOADS_URL", $"http://127.0.0.1:{port}/");
        // the security program: its block list is asked of the outside server through the HTTPS proxy setting
        Set("SEC_DEFENSE_PROGRAM", "1");
        Set("SEC_DEFENSE_PROGRAM_STARTNOW", "1");
        _parameters.Add("LAST_BLACKLIST_DOWNLOAD");
        // Must be started before its LocalEndpoint port is read for HTTPS_PROXY.
        _proxy.Start();
        _ = ServeProxy();
        // A threshold of a billion megabytes, so free space is always reported as low.
        Set("MIN_FREE_MB", "1000000000");
        Set("PBXERRORCODES", "2013,12293");
        Set("MAILTEMPLATE_DNSFAILURE_DEFAULT", "<mail><subject>DNS failure %%PRODUCTION%%</subject><body>Destination %%DESTINATION%%.</body></mail>");
        Set("PBXERRORMAIL", "admin-" + Tag + "@test.local");
        Set("MAIL_SERVER_TYPE", "Custom");
        Set("MLSRVADDR", "127.0.0.1");
        // With mailDown, a second free port is used that no listener is bound to, so mail
        // connections fail; otherwise mail goes to the Inbox.
        Set("MLSRVPORT", (mailDown ? Part021.SmtpSink.FreePort() : Inbox.Port).ToString());
        Set("MLFROMADDR", "pbx@test.local");
        Set("MLSRVTLS", "0");
        Set("MAILTEMPLATE_MINFREESIZE_DEFAULT", "<mail><subject>Low disk " + Tag + "</subject><body>Free space is low.</body></mail>");
        Set("MAILTEMPLATE_EXTWELCOME_DEFAULT", "<mail><subject>Welcome %%EXTFIRSTNAME%% " + Tag + "</subject><body>Your extension is %%EXTNUMBER%%.</body></mail>");
        Set("MAILTEMPLATE_NEWMISSEDCALL_DEFAULT", "<mail><subject>Missed call from %%PARTYCALLERID%% " + Tag + "</subject><body>To %%EXTNUMBER%%.</body></mail>");
        Set("CHR_LISTEN_IP", "127.0.0.1");
        Set("CHR_LISTEN_PORT", ChrPort.ToString());
        if (mailDown) // (the run whose day ends after its start) three days without calls so far, none today
        {
            Set("ERPSTATS_DAYS_INACTIVITY", "3");
            Set("ERPSTATS_CALLS_PER_DAY", "0");
        }
        // Parameters the program may write during the run; they are listed so Dispose deletes them
        // even though the test never sets them.
        foreach (var name in new[] { "HD_STOP_RECORDINGS", "HD_STOP_VM", "SYSTEMLOGGINGLEVEL", "CMLOG_VERBOSITY", "SEC_IGNORE_USER_AGENT" })
            _parameters.Add(name);

        // One entry expired a day ago and one expires a day ahead, so a job that removes expired
        // entries should leave only the second.
        Expired = BlockListEntry("10.25.0.1", DateTime.UtcNow.AddDays(-1));
        Valid = BlockListEntry("10.25.0.2", DateTime.UtcNow.AddDays(1));
        // Detected two days ago versus now; the Tag slice keeps the MACs distinct between runs.
        OldDevice = Device("0025" + Tag[..8], DateTime.UtcNow.AddDays(-2));
        NewDevice = Device("0125" + Tag[..8], DateTime.UtcNow);
        Welcomed = ExtensionUtilsHost.NewExtension();
        Welcomed.FirstName = "Ann";
        Welcomed.EmailAddress = "ann-" + Tag + "@test.local";
        if (!mailDown) // a refused welcome mail keeps its request, for the next run in this store
            Welcomed.SetProperty("REQUEST_WELCOME_EMAIL", "1");
        Welcomed.Save();
        _objects.Add(Welcomed);
        MissedCallOwner = ExtensionUtilsHost.NewExtension();
        MissedCallOwner.EmailAddress = "bob-" + Tag + "@test.local";
        MissedCallOwner.SetProperty("EMAILMISSEDCALL", "1");
        MissedCallOwner.Save();
        _objects.Add(MissedCallOwner);
        // Started synchronously because its HttpUrl is needed for the four push settings that
        // follow.
        Push.StartAsync().GetAwaiter().GetResult();
        Set("HMS_ERP_LINK", Push.HttpUrl + "/erp/hms?facilityId={0}");
        Set("HMS_PUSH_URL", Push.HttpUrl + "/hms/send");
        Set("FCM_ERP_LINK", Push.HttpUrl + "/erp/fcm?facilityId={0}");
        Set("FCM_PUSH_URL", Push.HttpUrl);
        PushOwner = ExtensionUtilsHost.NewExtension();
        PushOwner.EmailAddress = "dan-" + Tag + "@test.local";
        PushOwner.SetProperty("EMAILMISSEDCALL", "1");
        PushOwner.Save();
        _objects.Add(PushOwner);
        // The record's name combines the extension number and the Tag, and its extension field
        // lets Dispose find it by owner.
        var device = _ps.CreateStatistics("S_PUSH", PushOwner.Number + "." + Tag);
        device["extension"] = PushOwner.Number;
        device["delivery_type"] = "H";
        device["destination_address"] = Tag;
        device["model_name"] = "H-phone";
        device.Save();
        BoxOwner = ExtensionUtilsHost.NewExtension();
        BoxOwner.EmailAddress = "carl-" + Tag + "@test.local";
        // With media, so the voicemail mail is expected to carry the recording.
        BoxOwner.VMEmailOptions = VMEmailOptionsType.WithMedia;
        BoxOwner.Save();
        _objects.Add(BoxOwner);
        var voicemail = Path.Combine(TestEnvironment.AppData, "Voicemail025");
        var box = Path.Combine(voicemail, "Extensions", BoxOwner.Number);
        // Created even with mailDown, so the box folder exists under Extensions/<number>; the old
        // voicemail written later in PrepareMore goes here too.
        Directory.CreateDirectory(box);
        if (!mailDown) // nor is a message whose mail was refused, for a box of the same number in the next run
        {
            File.WriteAllBytes(Path.Combine(box, "vm1.wav"), new byte[1000]);
            // CREATED uses a two-digit fraction of a second (ff), while the fax records use three
            // (fff).
            File.WriteAllText(Path.Combine(box, "vm1.xml"), "<VM><FILE CALLER=\"5550123\" CALLER_NAME=\"Dora\" DURATION=\"3\"/><CREATED>"
            + DateTime.UtcNow.ToString("yyyyMMddHHmmss.ff") + "</CREATED></VM>");
        }
        // Must be set before PrepareMore runs, because PrepareMore reads VOICEMAILBOX_PATH to
        // place the old voicemail.
        Set("VOICEMAILBOX_PATH", voicemail);
        Set("MAILTEMPLATE_VMAIL_DEFAULT", "<mail><subject>Voicemail from %%CALLER%% " + Tag + "</subject><body>Box %%EXTNUMBER%%, %%DURATION%%.</body></mail>");
        FaxTo = ExtensionUtilsHost.NewExtension();
        FaxTo.EmailAddress = "erin-" + Tag + "@test.local";
        FaxTo.Save();
        _objects.Add(FaxTo);
        // The fax folder under Instance1/Data/Fax; Dispose deletes Tag-prefixed files from its
        // ToSend, Sent and Failed subfolders.
        FaxFolder = Path.Combine(TestEnvironment.AppData, "Instance1", "Data", "Fax", "Faxes");
        var toSend = Path.Combine(FaxFolder, "ToSend");
        Directory.CreateDirectory(toSend);
        WriteTiff(Path.Combine(toSend, Tag + ".tif"));
        // One timestamp is shared by the three fax records, as both start and stop time.
        var time = DateTime.UtcNow.ToString("yyyyMMddHHmmss.fff");
        File.WriteAllText(Path.Combine(toSend, Tag + ".xml"), $"<FAX><INFO PAGES=\"1\" FAX_ID=\"{Tag}\" CALLEE_ID=\"{FaxTo.Number}\" CALLER_ID=\"5550777\">"
            + $"<IMGFILE>{Tag}.tif</IMGFILE><PDFFILE></PDFFILE><STARTTIME>{time}</STARTTIME><STOPTIME>{time}</STOPTIME></INFO></FAX>");
        // Same record shape as the good fax, but the image is plain text, so converting it is
        // expected to fail.
        File.WriteAllText(Path.Combine(toSend, Tag + "-bad.tif"), "not an image");
        File.WriteAllText(Path.Combine(toSend, Tag + "-bad.xml"), $"<FAX><INFO PAGES=\"1\" FAX_ID=\"{Tag}-bad\" CALLEE_ID=\"{FaxTo.Number}\" CALLER_ID=\"5550778\">"
            + $"<IMGFILE>{Tag}-bad.tif</IMGFILE><PDFFILE></PDFFILE><STARTTIME>{time}</STARTTIME><STOPTIME>{time}</STOPTIME></INFO></FAX>");
        // a record that names no PDF yet
        WriteTiff(Path.Combine(toSend, Tag + "-new.tif"));
        File.WriteAllText(Path.Combine(toSend, Tag + "-new.xml"), $"<FAX><INFO PAGES=\"1\" FAX_ID=\"{Tag}-new\" CALLEE_ID=\"{FaxTo.Number}\" CALLER_ID=\"5550779\">"
            + $"<IMGFILE>{Tag}-new.tif</IMGFILE><STARTTIME>{time}</STARTTIME><STOPTIME>{time}</STOPTIME></INFO></FAX>");
        Set("MAILTEMPLATE_FAX_DEFAULT", "<mail><subject>Fax from %%CALLER_ID%% " + Tag + "</subject><body>%%PAGES%% page(s).</body></mail>");
        // fax clean-up: sent faxes older than the remote schedule's day go to the FTP server
        Set("FAX_REMOTE_ENABLE", "1");
        Set("FAX_REMOTE_FOLDER", "Fax");
        Set("FAX_REMOTE_SCHEDULE", "1");
        Directory.CreateDirectory(Path.Combine(Ftp.Root, "archive", "Fax"));
        var sent = Path.Combine(FaxFolder, "Sent");
        Directory.CreateDirectory(sent);
        foreach (var ext in new[] { ".tif", ".pdf", ".xml" })
        {
            File.WriteAllText(Path.Combine(sent, Tag + "-old" + ext), ext);
            File.SetLastWriteTimeUtc(Path.Combine(sent, Tag + "-old" + ext), DateTime.UtcNow.AddDays(-3));
        }
        // a web-meeting bridge line for the gateway service's file
        var gateway = _ps.CreateGateway();
        // Saved before the external line is created on it.
        gateway.Save();
        _objects.Add(gateway);
        // A random 8-digit number starting with 8, so repeated runs are unlikely to collide.
        BridgeLine = _ps.GetTenant().CreateExternalLine(gateway, "8" + Random.Shared.Next(1000000, 9999999));
        BridgeLine.AuthPassword = "pw" + Tag;
        BridgeLine.SetProperty("WEBRTC_ACTIVE_BRIDGE", "1");
        BridgeLine.Save();
        _objects.Add(BridgeLine);
        // a built-in route point for the configuration adjuster to restore
        if (_ps.GetDNByNumber("DialCode") is IOMRemovable dialCode)
            dialCode.Delete();
        // an old web-meeting session, and a finished meeting's report for its organizer
        Organizer = ExtensionUtilsHost.NewExtension();
        Organizer.FirstName = "Fay";
        Organizer.EmailAddress = "fay-" + Tag + "@test.local";
        Organizer.Save();
        _objects.Add(Organizer);
        // A 100-day-old session with no organizer and no report; Meeting writes the nulls as
        // DBNull.
        OldMeeting = Meeting(DateTime.UtcNow.AddDays(-100), null, null);
        // The report's duration of 1800 seconds matches the half hour between its start and end
        // fields; the single participant has 2 joins and 900 seconds.
        ReportedMeeting = Meeting(DateTime.UtcNow, Organizer.Number,
            "{\"organizer_name\":\"Fay\",\"organizer_email\":\"" + Organizer.EmailAddress + "\",\"meeting_start\":\"2026-01-02T10:00:00Z\","
            + "\"meeting_end\":\"2026-01-02T10:30:00Z\",\"meetingtitle\":\"Plan " + Tag + "\",\"duration\":1800,"
            + "\"participants\":[{\"name\":\"Gus\",\"email\":\"gus@test.local\"}],\"summary\":[{\"name\":\"Gus\",\"email\":\"gus@test.local\",\"joins\":2,\"duration\":900}]}");
        // a group whose daily report time passed 20 minutes ago, after its stored next fire time, and its owner's report
        ReportsGroup = GroupHelper.CreateGroup(_ps, "Reports " + Tag);
        ReportsGroup.Save();
        _objects.Add(ReportsGroup);
        // (on the minute: the job's trigger fires at hour and minute, and a backup restored at or after that fire time,
        // such as another test's restore, makes the job skip that run)
        ReportsDueUtc = DateTimeOffset.UtcNow.AddMinutes(-20);
        // Drops the seconds and sub-seconds: a due time of 10:41:37.5 becomes 10:41:00, matching
        // the HH:mm that is stored.
        ReportsDueUtc = ReportsDueUtc.AddTicks(-(ReportsDueUtc.Ticks % TimeSpan.TicksPerMinute));
        // The hour is stored in the group's own time zone, so the converted local time is what the
        // job compares.
        var local = TimeZoneInfo.ConvertTime(ReportsDueUtc, ReportsGroup.GetTimeZoneInfo());
        ReportsGroup.SetProperty("SCHEDULED_REPORT_GENERATION_HOUR", local.ToString("HH:mm"));
        // Stored in round-trip ISO form, one hour ago, which is earlier than the due time 20
        // minutes ago.
        ReportsGroup.SetProperty("REPORT_NEXT_FIRE_TIME_UTC", DateTimeOffset.UtcNow.AddHours(-1).ToString("o"));
        ReportsGroup.Save();
        ReportsOwner = ExtensionHelper.CreateExtension(_ps, ReportsGroup);
        // Makes the extension an owner of the group and sets that group as its primary group, so
        // the report goes to it.
        ReportsOwner.GroupMembership = [ReportsGroup.CreateGroupMember(ReportsOwner, "<role name=\"group_owners\"/>")];
        ReportsOwner.ResetPrimaryGroup(ReportsGroup);
        ReportsOwner.FirstName = "Hal";
        ReportsOwner.EmailAddress = "hal-" + Tag + "@test.local";
        ReportsOwner.Save();
        _objects.Add(ReportsOwner);
        Set("MAILTEMPLATE_REPORTS_DEFAULT", "<mail><subject>Reports for %%RECIPIENTNAME%% " + Tag
            + "</subject><body>%%SCHEDULED_REPORTS_LIST_START%%[%%REPORT_NAME%%]%%SCHEDULED_REPORTS_LIST_END%%</body></mail>");
        using (var db = Part038.ReceiverHost.Db())
        using (var cmd = new Npgsql.NpgsqlCommand("INSERT INTO scheduled_reports (dn, name, type, schedule_type, filter_description, report_link, report_params, email_addresses) "
            + "VALUES ($1, $2, $3, 0, '', 'https://127.0.0.1/reports', $4, '') RETURNING id", db))
        {
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = ReportsOwner.Number });
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = "Calls " + Tag });
            // The type is call logs, with a date range of yesterday passed as JSON in
            // report_params; the returned id is kept for deletion in Dispose.
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (int)_BRIVOLIA.Reports.Models.XScheduledReportType.CallLogs });
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = "{\"DateRangeType\":" + (int)_BRIVOLIA.Reports.Models.XReportDateRangeType.Yesterday + "}" });
            ScheduledReport = (int)cmd.ExecuteScalar()!;
        }
        // quotas below what the recordings and voicemail folders hold, with a warning mail at half of them
        Set("INST_QUOTA_RECORDINGS", "0.000001");
        // Sends the warning at 50 percent of each quota; the 5000-byte file below adds to the
        // recordings folder size.
        Set("SEND_EMAIL_WHEN_RECQUOTA_REACHED", "50");
        Set("MAILTEMPLATE_RECQUOTA_REACHED_DEFAULT", "<mail><subject>Recordings quota " + Tag + "</subject><body>%%CURRENTSIZE_PERCENT%% of %%QUOTASIZE%% used.</body></mail>");
        Directory.CreateDirectory(Path.Combine(recordings, "q" + Tag));
        File.WriteAllBytes(Path.Combine(recordings, "q" + Tag, "kept.wav"), new byte[5000]);
        Set("INST_QUOTA_VMBOX", "0.0000004");
        Set("SEND_EMAIL_WHEN_VMQUOTA_REACHED", "50");
        Set("MAILTEMPLATE_VMQUOTA_REACHED_DEFAULT", "<mail><subject>Voicemail quota " + Tag + "</subject><body>%%CURRENTSIZE_PERCENT%% used.</body></mail>");
        // Stop flags the quota checks may set; they are listed for deletion only.
        foreach (var name in new[] { "STOP_RECORDINGS", "STOP_VM", "QUOTA_STOP_RECORDINGS", "QUOTA_STOP_VM" })
            _parameters.Add(name);
        // an audit-log entry older than the 12-month backlog
        using (var db = Part038.ReceiverHost.Db())
        using (var cmd = new Npgsql.NpgsqlCommand("INSERT INTO audit_log (time_stamp, action, object_type, object_name) VALUES (now() - interval '400 days', 0, 0, $1)", db))
        {
            // The Tag in object_name lets AuditEntryStored and Dispose find only this row.
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = Tag });
            cmd.ExecuteNonQuery();
        }
        // One row is 40 days old and one is a day old; EventLogTimes shows which of them remain.
        EventLogRow(DateTime.UtcNow.AddDays(-40));
        EventLogRow(DateTime.UtcNow.AddDays(-1));
        // Both helpers run before the process starts; PrepareMore relies on BoxOwner and
        // VOICEMAILBOX_PATH from above.
        PrepareMore(mailDown);
        PrepareRecordings();

        // Runs the built torreLin.dll from the test output folder through dotnet exec with its
        // runtimeconfig, with both output streams redirected.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("exec");
        start.ArgumentList.Add("--runtimeconfig");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "torreLin.runtimeconfig.json"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "torreLin.dll"));
        start.Environment["BACKEND_APPDATA"] = TestEnvironment.AppData;
        // Read after _proxy.Start, when LocalEndpoint holds the actual port.
        start.Environment["HTTPS_PROXY"] = "http://127.0.0.1:" + ((IPEndPoint)_proxy.LocalEndpoint).Port;
        // Keeps the loopback listeners (SMTP, downloads, push) off the proxy.
        start.Environment["NO_PROXY"] = "127.0.0.1,localhost";
        // the certificate of the outside services the test plays, trusted by the program
        start.Environment["SSL_CERT_FILE"] = Outside.CertificateFile;
        if (mailDown)
            start.Environment["TZ"] = DayEndingZone();
        _process = new Process { StartInfo = start };
        // At the end of a stream e.Data is null, which AppendLine writes as an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        // The asynchronous reads can only begin after Start.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public bool HasExited => _process.HasExited;

    /// <summary>What the program wrote to its console so far.</summary>
    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>
    /// The program's log file inside the shared app data folder.
    /// </summary>
    private static string LogFile => Path.Combine(TestEnvironment.AppData, "Instance1", "Data", "Logs", "torreLin.log");

    /// <summary>What the program wrote to its log file since this run began.</summary>
    public string Log
    {
        get
        {
            if (!File.Exists(LogFile)) return "";
            // Shared with read, write and delete, so opening the file here does not get in the way
            // of the program writing it.
            using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // If the file is now shorter than at construction (for example 3000 bytes against a
            // recorded 8000), the position is clamped to 3000 and the result is empty.
            stream.Position = Math.Min(_logStart, stream.Length);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    private void Set(string name, string value)
    {
        // The name is recorded before the write, so it is deleted in Dispose even if the write
        // throws.
        _parameters.Add(name);
        _ps.SetParameter(name, value);
    }

    private BlackListEntry BlockListEntry(string ip, DateTime expires)
    {
        var entry = _ps.CreateBlackListEntry();
        entry.IPAddr = ip;
        // A host mask: the entry covers exactly one address.
        entry.IPMask = "255.255.255.255";
        // The Tag in the description marks the entry as this run's.
        entry.Description = Tag;
        entry.ExpiresAt = expires;
        entry.Save();
        _objects.Add(entry);
        return entry;
    }

    private DeviceInfo Device(string mac, DateTime detected)
    {
        // as the phone system records a detected phone (other tests list every detected phone)
        var device = new DeviceInfo { NetworkAddress = "192.0.2.25", UserAgent = "TorreLin/1.0", Parameters = "" };
        device.MAC = mac;
        device.DetectedAt = detected;
        device.Save();
        _objects.Add(device);
        return device;
    }

    /// <summary>A one-page black-and-white fax image (200 dpi) with a black bar.</summary>
    private static void WriteTiff(string path)
    {
        // 320 pixels at 1 bit each gives rows of 40 bytes.
        const int width = 320, height = 200;
        using var tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w");
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH, width);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH, height);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE, 1);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL, 1);
        // With MinIsWhite, 0 bits are white and 1 bits are black, so 0xFF rows are black.
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC, BitMiracle.LibTiff.Classic.Photometric.MINISWHITE);
        // CCITT Group 4 compression works on 1-bit images only, which matches the settings above.
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.CCITTFAX4);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.XRESOLUTION, 200.0);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.YRESOLUTION, 200.0);
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.RESOLUTIONUNIT, BitMiracle.LibTiff.Classic.ResUnit.INCH);
        // The whole image goes in one strip of 200 rows.
        tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP, height);
        var row = new byte[width / 8];
        for (int y = 0; y < height; y++)
        {
            // Rows 50 to 99 are all black, a bar 50 rows high; every other row is white.
            Array.Fill(row, (byte)(y is >= 50 and < 100 ? 0xFF : 0x00));
            tiff.WriteScanline(row, y);
        }
    }

    /// <summary>A recording row (extension 100 calls 101) of a call that started at <paramref name="start"/>.</summary>
    private static int Recording(string url, DateTime start)
    {
        using var db = Part038.ReceiverHost.Db();
        // The end time is one minute after the start; the parties 100 and 101 are fixed, unlike
        // the public overload, which takes the parties as arguments.
        using var cmd = new Npgsql.NpgsqlCommand("INSERT INTO recordings (cl_participants_id, recording_url, start_time, end_time, call_type) VALUES (0, $1, $2, $3, 0) RETURNING id_recording", db);
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = url });
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = start });
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = start.AddMinutes(1) });
        var id = (int)cmd.ExecuteScalar()!;
        using var party = new Npgsql.NpgsqlCommand("INSERT INTO recording_participant (fkid_recordings, dn_type, dn, caller_number, is_from) VALUES ($1, 0, '100', '100', true), ($1, 0, '101', '101', false)", db);
        party.Parameters.Add(new Npgsql.NpgsqlParameter { Value = id });
        party.ExecuteNonQuery();
        return id;
    }

    /// <summary>Whether the recording row is marked archived, and where.</summary>
    public async Task<(bool Archived, string Url)> RecordingRow()
    {
        // Single throws if the row is missing, for example after it has been deleted.
        var row = (await Part038.ReceiverHost.Rows("SELECT archived, archived_url FROM recordings WHERE id_recording = $1", RecordingId)).Single();
        // archived_url comes back as DBNull when unset, and the as cast turns that into null.
        return ((bool)row["archived"], row["archived_url"] as string);
    }

    /// <summary>An event log row of this run (source: the run's tag).</summary>
    private void EventLogRow(DateTime generated)
    {
        using var db = Part038.ReceiverHost.Db();
        using var cmd = new Npgsql.NpgsqlCommand("INSERT INTO eventlog (entrytype, source, eventid, timegenerated, params) VALUES (1, $1, 1, $2, '{}')", db);
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = Tag });
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = generated });
        cmd.ExecuteNonQuery();
    }

    /// <summary>A web-meeting session row of this run (its id).</summary>
    private static int Meeting(DateTime time, string organizer, string report)
    {
        using var db = Part038.ReceiverHost.Db();
        using var cmd = new Npgsql.NpgsqlCommand("INSERT INTO meetingsession (time_stamp, organizer_extension, report) VALUES ($1, $2, $3) RETURNING id", db);
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = time });
        // The explicit Varchar type keeps the parameter typed when its value is DBNull.
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object)organizer ?? DBNull.Value, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Varchar });
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object)report ?? DBNull.Value, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Varchar });
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>This run's web-meeting sessions still stored: id and whether its report was marked sent.</summary>
    public async Task<Dictionary<int, bool>> Meetings() =>
        (await Part038.ReceiverHost.Rows("SELECT id, sent_at FROM meetingsession WHERE id = ANY($1)", new[] { OldMeeting, ReportedMeeting }))
        .ToDictionary(r => (int)r["id"], r => r["sent_at"] is DateTime);

    /// <summary>Whether this run's old audit-log entry is still stored.</summary>
    public async Task<bool> AuditEntryStored() =>
        (await Part038.ReceiverHost.Rows("SELECT id FROM audit_log WHERE object_name = $1", Tag)).Count > 0;

    /// <summary>The times of this run's event log rows.</summary>
    public async Task<DateTime[]> EventLogTimes() =>
        (await Part038.ReceiverHost.Rows("SELECT timegenerated FROM eventlog WHERE source = $1", Tag)).Select(r => ((DateTime)r["timegenerated"]).ToUniversalTime()).ToArray();

    private async Task ServeDownloads()
    {
        try
        {
            while (_downloads.IsListening)
            {
                // Throws HttpListenerException or ObjectDisposedException once Stop is called;
                // both are caught below and end the loop.
                var context = await _downloads.GetContextAsync();
                // Only this one path is served, with status 200; every other request gets a 404
                // with an empty body.
                var found = context.Request.Url!.AbsolutePath == "/templates/blockeduseragents.txt";
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(UserAgents + "\n"));
                context.Response.Close();
            }
        }
        catch (HttpListenerException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>The first line of each request to the HTTPS proxy (CONNECT host:port), which refuses them all.</summary>
    public string[] Proxied
    {
        get { lock (_proxied) return _proxied.ToArray(); }
    }

    private async Task ServeProxy()
    {
        try
        {
            while (true)
                _ = Tunnel(await _proxy.AcceptTcpClientAsync());
        }
        catch (ObjectDisposedException) { }
        catch (System.Net.Sockets.SocketException) { }
    }

    /// <summary>Refuses each CONNECT but those to the outside services the test plays (<see cref="OutsideServices"/>).</summary>
    private async Task Tunnel(System.Net.Sockets.TcpClient client)
    {
        using (client)
            try
            {
                var stream = client.GetStream();
                // The first line of a CONNECT request has the form "CONNECT host:port HTTP/1.1";
                // it is recorded before the host is checked, so refused requests appear in Proxied
                // too.
                var line = await ReadLine(stream);
                lock (_proxied)
                    _proxied.Add(line);
                // Reads and discards the remaining header lines up to the blank line, so nothing
                // but the tunnelled bytes follow.
                while ((await ReadLine(stream)).Length > 0) { }
                // The trailing space after :443 requires that exact port; for example ":4430" does
                // not match.
                if (!line.StartsWith("CONNECT " + OutsideServices.FqdnHost + ":443 ", StringComparison.Ordinal)
                    && !line.StartsWith("CONNECT " + OutsideServices.ReputationHost + ":443 ", StringComparison.Ordinal))
                {
                    await stream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                    return;
                }
                // After the 200 reply, the rest of the connection carries TLS, which Outside.Serve
                // handles with its own certificate.
                await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                await Outside.Serve(stream);
            }
            catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException or ObjectDisposedException or System.Security.Authentication.AuthenticationException) { }
    }

    /// <summary>One line of a request head, read byte by byte (what follows stays in the stream).</summary>
    internal static async Task<string> ReadLine(Stream stream)
    {
        // Reading one byte at a time means no bytes past the line are consumed, so a TLS handshake
        // that follows stays in the stream for Outside.Serve.
        var bytes = new List<byte>();
        var one = new byte[1];
        // Stops at '\n' or at the end of the stream, which is a 0-byte read; at the end, the text
        // read so far is returned, possibly empty, which also ends the drain loop in Tunnel.
        while (await stream.ReadAsync(one) == 1 && one[0] != '\n')
            if (one[0] != '\r')
                bytes.Add(one[0]);
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    /// <summary>
    /// A time zone file (made by the system's zone compiler) whose local time is a minute and a half before midnight
    /// now, for the program's jobs of the day's end.
    /// </summary>
    private string DayEndingZone()
    {
        // The offset makes local time 23:58.5. At UTC 10:00 (600 minutes), 1438.5 − 600 = 838.5,
        // which Math.Round turns into 838 (rounding to even), so the offset is +13:58.
        var minutes = (int)Math.Round(23 * 60 + 58.5 - DateTime.UtcNow.TimeOfDay.TotalMinutes);
        // Brings the value into the range 0 to 1439 even when the subtraction gave a negative
        // number.
        minutes = ((minutes % 1440) + 1440) % 1440;
        // Offsets above 14 hours become negative. At UTC 00:30, 1408.5 rounds to 1408, which
        // becomes −32 and is written as "-0:32".
        if (minutes > 14 * 60)
            minutes -= 1440;
        var folder = Path.Combine(TestEnvironment.AppData, "zone" + Tag);
        Directory.CreateDirectory(folder);
        // A one-line zic source for a zone named DayEnd with a fixed offset, no rules and the
        // abbreviation TST.
        File.WriteAllText(Path.Combine(folder, "zone.txt"), $"Zone DayEnd {(minutes < 0 ? "-" : "")}{Math.Abs(minutes) / 60}:{Math.Abs(minutes) % 60:00} - TST\n");
        // The compiled file DayEnd is written into the folder and waited for before its path is
        // returned for TZ.
        using var zic = Process.Start("zic", ["-d", folder, Path.Combine(folder, "zone.txt")])!;
        zic.WaitForExit();
        return Path.Combine(folder, "DayEnd");
    }

    /// <summary>Waits until the condition holds (the program works in its own process).</summary>
    public async Task Until(Func<bool> condition, int seconds = 180)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 250 ms until the condition holds or the deadline passes.
        while (!condition() && DateTime.UtcNow < end)
            await Task.Delay(250);
        // The condition is checked once more, so a result reached right at the deadline still
        // passes; on failure the message carries the last 4000 characters of output.
        Assert.True(condition(), "not reached; program output:\n" + Output[Math.Max(0, Output.Length - 4000)..]);
    }

    /// <summary>Stops the program as a service manager does (SIGTERM) and returns its exit code.</summary>
    public int Stop()
    {
        if (!_process.HasExited)
        {
            // If the program has not exited 60 seconds after SIGTERM, it is killed together with
            // its child processes.
            Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
            if (!_process.WaitForExit(60_000))
                _process.Kill(true);
        }
        // Waiting again with no timeout lets the redirected output finish before the exit code is
        // read.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // The process is stopped first, so it no longer changes the store, files or rows while
        // they are removed.
        Stop();
        _process.Dispose();
        // Also restores MULTICOMPANYMODE and removes the chats and the tagged meetings and
        // voicemail records.
        CleanUpMore();
        _downloads.Stop();
        _proxy.Stop();
        Inbox.Dispose();
        // The eventlog delete matches any source that begins with the Tag; the audit row is
        // matched exactly.
        using (var db = Part038.ReceiverHost.Db())
        foreach (var sql in new[] { "DELETE FROM eventlog WHERE source LIKE $1 || '%'", "DELETE FROM audit_log WHERE object_name = $1" })
            using (var cmd = new Npgsql.NpgsqlCommand(sql, db))
            {
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = Tag });
                cmd.ExecuteNonQuery();
            }
        using (var db = Part038.ReceiverHost.Db())
        using (var cmd = new Npgsql.NpgsqlCommand("DELETE FROM meetingsession WHERE id = ANY($1)", db))
        {
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = new[] { OldMeeting, ReportedMeeting } });
            cmd.ExecuteNonQuery();
        }
        using (var db = Part038.ReceiverHost.Db())
        using (var cmd = new Npgsql.NpgsqlCommand("DELETE FROM scheduled_reports WHERE id = $1", db))
        {
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = ScheduledReport });
            cmd.ExecuteNonQuery();
        }
        // Participant rows are deleted before the recording row they refer to.
        using (var db = Part038.ReceiverHost.Db())
        foreach (var sql in new[] { "DELETE FROM recording_participant WHERE fkid_recordings = $1", "DELETE FROM recordings WHERE id_recording = $1" })
            using (var cmd = new Npgsql.NpgsqlCommand(sql, db))
            {
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = RecordingId });
                cmd.ExecuteNonQuery();
            }
        Ftp.Dispose();
        foreach (var owner in new[] { MissedCallOwner, PushOwner })
        {
            var missed = _ps.CreateStatistics("S_MISSEDCALLSSTAT", "MISSEDCALLS_" + owner.Number);
            // The statistics record is deleted only when its ID is nonzero.
            if (missed.ID != 0)
                missed.Delete();
        }
        foreach (var record in _ps.InitializeStatistics("S_PUSH").Where(s => s["extension"] == PushOwner.Number))
            record.Delete();
        Push.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // Each object is looked up again by ID, so one the program already removed is skipped
        // rather than deleted twice.
        foreach (var o in Enumerable.Reverse(_objects))
            if (_ps.GetByID<OMObject>(o.ID) is IOMRemovable r)
                r.Delete();
        // Deletes every recorded parameter, including those PrepareMore and PrepareRecordings
        // added.
        foreach (var name in _parameters)
            _ps.DeleteParameter(name);
        // Only files whose names start with the Tag are removed, from whichever of the three fax
        // folders exist.
        foreach (var folder in new[] { "ToSend", "Sent", "Failed" })
            foreach (var file in Directory.Exists(Path.Combine(FaxFolder, folder)) ? Directory.GetFiles(Path.Combine(FaxFolder, folder), Tag + "*") : [])
                File.Delete(file);
    }
}
