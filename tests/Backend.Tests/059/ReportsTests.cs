/*
 * Runs each scheduled report reader against rows written directly into PostgreSQL and checks the
 * CSV it produces. One host is built lazily and shared by every instance of the class. It supplies
 * the phone system, the data source and the reader factory. Each test instance creates a group and
 * an extension, seeds rows keyed by its own random prefix and seed day, and deletes them in
 * Dispose. Csv resolves a reader for a tenant, runs it with the seed day as reference time in UTC,
 * and returns its lines, the first of which is the header. Fill and Params turn short token
 * templates into the parameter JSON and into the expected row text.
 */
using System.Text;
using System.Text.Json;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Reports.Autofac;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services;
using _BRIVOLIA.Reports.Services.Reports;
using Autofac;
using ExtensionUtils;
using ExtensionUtils.Autofac;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;
using Xunit.Abstractions;

namespace Backend.Tests.Part059;

/// <summary>
/// The report readers as the programs host them (025 and 067: UsePhoneSystemHost with the
/// ExtensionUtils and Reports modules and AddReports), over local PostgreSQL: each test run seeds
/// queue calls, agent log-ins, calls, chats and an audit entry under numbers of its own in a
/// period of its own (a day in 2003) and removes them.
/// </summary>
public sealed class ReportsTests : IDisposable
{
    /// <summary>
    /// Static and lazy, so the host is built and started once, by the first test that touches it,
    /// and every test in the class then shares it.
    /// </summary>
    static readonly Lazy<IHost> host = new(() =>
    {
        // Walks up from the build output folder to the first ancestor that contains the
        // 058_ExtensionUtils folder, which holds the sample ini.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        // The ini is copied, overwriting any earlier copy, into the app data bin folder before the
        // builder runs, so the phone system host can read it there.
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        var built = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "ReportsTests", LogFilename = "ReportsTests.log" }, b =>
            {
                b.RegisterModule<ExtensionUtilsModule>();
                b.RegisterModule<ReportsModule>();
            })
            .ConfigureServices(services => services.AddReports())
            .Build();
        // Started here so the host's hosted services are running before any test resolves a
        // reader.
        built.Start();
        return built;
    });

    readonly ITestOutputHelper output;
    readonly IPhoneSystem ps;
    readonly NpgsqlDataSource db;
    /// <summary>
    /// Prefix for every number and name the test seeds: "59" plus five random digits, such as
    /// "5912345". The queue, agent and ring group numbers follow from it ("5912345q", "5912345a",
    /// "5912345r"), and cleanup matches on it.
    /// </summary>
    readonly string p = "59" + Random.Shared.Next(10000, 99999);
    /// <summary>
    /// Start of the seed day: 08:00 UTC on one of 28 consecutive days picked at random. Every
    /// seeded time is an offset from it, so t0 + 1 hour gives the 09:00 values in the expected
    /// rows.
    /// </summary>
    readonly DateTimeOffset t0 = new DateTimeOffset(2003, 5, 1, 8, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 28));
    readonly Group group;
    readonly Extension ext;
    /// <summary>
    /// Parameter values the tests overwrite, keyed by name, so Dispose can put them back; a null
    /// value means the parameter did not exist and is deleted instead.
    /// </summary>
    readonly Dictionary<string, string> savedParameters = new();

    string Queue => p + "q";
    string Agent => p + "a";
    string RingGroup => p + "r";

    public ReportsTests(ITestOutputHelper output)
    {
        this.output = output;
        ps = host.Value.Services.GetRequiredService<IPhoneSystem>();
        db = host.Value.Services.GetRequiredService<NpgsqlDataSource>();
        // Captured before any test changes the row limit, so Dispose restores the value the host
        // had.
        savedParameters["REPORT_ROW_LIMIT"] = ps.GetParameterValue("REPORT_ROW_LIMIT");
        group = GroupHelper.CreateGroup(ps, "Reports " + p);
        group.Save();
        // The extension is saved before Seed runs because its number is bound as :e in every
        // seeding statement.
        ext = ExtensionHelper.CreateExtension(ps, group);
        ext.FirstName = "Eve";
        ext.LastName = "One";
        ext.Save();
        // Among the seeded rows are two calls. At t0 + 5 h a ring-group call to the extension is
        // answered after 5 s and ends at 2 min, giving ring 00:00:05 and talk 120 − 5 = 115 s =
        // 00:01:55. At t0 + 6 h the extension calls the prefix's "99" number, answered after 10 s
        // and ended at 3 min (ring 00:00:10, talk 00:02:50), at a cost of 0.25 billed to "Group "
        // + prefix.
        Seed();
    }

    /// <summary>
    /// Runs one SQL text, which may contain several statements, with the prefix bound as :p, the
    /// seed day start as :t0 and the extension number as :e.
    /// </summary>
    void Exec(string sql)
    {
        using var cmd = db.CreateCommand(sql);
        cmd.Parameters.AddWithValue("p", p);
        cmd.Parameters.AddWithValue("t0", t0);
        cmd.Parameters.AddWithValue("e", ext.Number);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each data-modifying CTE returns the ids that the next insert selects from, so a call, its
    /// parties, participants and segments are written in one statement. The queue calls are: at
    /// 09:00 a 20 s wait then 60 s with the agent; at 10:00 a 45 s wait over three polls with no
    /// answer; at 11:00 a callback that failed after 15 s of polling. The agent is logged in from
    /// 08:00 to 12:00. The first chat is answered, taken by the agent and has a visitor message at
    /// 09:00. The second has only a visitor message at 10:00 and no result row.
    /// </summary>
    void Seed() => Exec("""
        INSERT INTO rpt_dn (dn, display_name) VALUES (:p || 'q', 'Sales'), (:p || 'a', 'Ann Agent'), (:p || 'r', 'Support'), (:e, 'Eve One')
            ON CONFLICT (dn) DO UPDATE SET display_name = excluded.display_name;
        INSERT INTO callcent_queuecalls (q_num, time_start, time_end, ts_waiting, ts_polling, ts_servicing, to_dn, from_userpart, call_history_id, polling_attempts, is_callback, callback_no, callback_failed) VALUES
            (:p || 'q', :t0 + interval '1 hour', :t0 + interval '1 hour 90 seconds', interval '20 seconds', interval '20 seconds', interval '60 seconds', :p || 'a', :p || '01', :p || 'h1', 1, false, NULL, false),
            (:p || 'q', :t0 + interval '2 hours', :t0 + interval '2 hours 45 seconds', interval '45 seconds', interval '45 seconds', NULL, NULL, :p || '02', :p || 'h2', 3, false, NULL, false),
            (:p || 'q', :t0 + interval '3 hours', :t0 + interval '3 hours 10 seconds', interval '10 seconds', interval '15 seconds', NULL, NULL, :p || '03', :p || 'h3', 1, true, :p || '03', true);
        INSERT INTO callcent_agent_logins (q_num, agent_dn, logged_in, logged_out) VALUES (:p || 'q', :p || 'a', :t0, :t0 + interval '4 hours');
        WITH c1 AS (INSERT INTO cl_calls (start_time, end_time, is_answered) VALUES (:t0 + interval '5 hours', :t0 + interval '5 hours 2 minutes', true) RETURNING id),
        rg AS (INSERT INTO cl_party_info (dn_type, dn, display_name) VALUES (2, :p || 'r', 'Support') RETURNING id),
        e1 AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name) VALUES (0, :e, :e, 'Eve One') RETURNING id),
        prg AS (INSERT INTO cl_participants (call_id, info_id, is_inbound, start_time, answer_time, end_time) SELECT c1.id, rg.id, true, :t0 + interval '5 hours', :t0 + interval '5 hours 5 seconds', :t0 + interval '5 hours 2 minutes' FROM c1, rg RETURNING id, call_id),
        pe1 AS (INSERT INTO cl_participants (call_id, info_id, is_inbound, start_time, answer_time, end_time) SELECT c1.id, e1.id, true, :t0 + interval '5 hours', :t0 + interval '5 hours 5 seconds', :t0 + interval '5 hours 2 minutes' FROM c1, e1 RETURNING id),
        s1 AS (INSERT INTO cl_segments (call_id, seq_order, src_part_id, dst_part_id, start_time, end_time, type) SELECT prg.call_id, 1, prg.id, pe1.id, :t0 + interval '5 hours', :t0 + interval '5 hours 2 minutes', 1 FROM prg, pe1),
        c2 AS (INSERT INTO cl_calls (start_time, end_time, is_answered) VALUES (:t0 + interval '6 hours', :t0 + interval '6 hours 3 minutes', true) RETURNING id),
        e2 AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name) VALUES (0, :e, :e, 'Eve One') RETURNING id),
        x2 AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name, dn_class) VALUES (8, :p || '99', :p || '99', 'Outside', 2) RETURNING id),
        pe2 AS (INSERT INTO cl_participants (call_id, info_id, is_inbound, start_time, answer_time, end_time, billing_group) SELECT c2.id, e2.id, false, :t0 + interval '6 hours', :t0 + interval '6 hours 10 seconds', :t0 + interval '6 hours 3 minutes', 'Group ' || :p FROM c2, e2 RETURNING id, call_id),
        px2 AS (INSERT INTO cl_participants (call_id, info_id, is_inbound, start_time, answer_time, end_time, billing_cost) SELECT c2.id, x2.id, false, :t0 + interval '6 hours', :t0 + interval '6 hours 10 seconds', :t0 + interval '6 hours 3 minutes', 0.25 FROM c2, x2 RETURNING id)
        INSERT INTO cl_segments (call_id, seq_order, src_part_id, dst_part_id, start_time, end_time, type) SELECT pe2.call_id, 1, pe2.id, px2.id, :t0 + interval '6 hours', :t0 + interval '6 hours 3 minutes', 1 FROM pe2, px2;
        WITH cv1 AS (INSERT INTO chat_conversation (is_external, queue_no, public_name, source, provider_name, provider_type) VALUES (true, :p || 'q', 'Web chat', 'webrtc', 'Site', 1) RETURNING id),
        v1 AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_name, participant_phone, participant_email, type) SELECT id, :p || 'v1', 'Vic', :p || '11', 'vic@example.com', 1 FROM cv1),
        a1 AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_name, group_no, type) SELECT id, :p || 'a', 'Ann Agent', :p || 'g', 0 FROM cv1 RETURNING id, fkid_conversation),
        r1 AS (INSERT INTO chat_results (fkid_conversation, is_finished, is_answered) SELECT id, true, true FROM cv1),
        m1 AS (INSERT INTO chat_message (fkid_chat_conversation, party, message, time_sent) SELECT id, :p || 'v1', 'hello ' || :p, :t0 + interval '1 hour' FROM cv1),
        cv2 AS (INSERT INTO chat_conversation (is_external, queue_no, public_name, source) VALUES (true, :p || 'q', 'Web chat', 'webrtc') RETURNING id),
        v2 AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_name, participant_phone, type) SELECT id, :p || 'v2', 'Walt', :p || '12', 1 FROM cv2)
        INSERT INTO chat_message (fkid_chat_conversation, party, message, time_sent) SELECT id, :p || 'v2', 'anyone ' || :p, :t0 + interval '2 hours' FROM cv2;
        UPDATE chat_conversation c SET taken_by_member_id = m.id FROM chat_conversation_member m WHERE m.fkid_conversation = c.id AND m.participant_no = :p || 'a';
        INSERT INTO audit_log (time_stamp, source, user_name, ip, action, object_type, object_name) VALUES (:t0 + interval '1 hour', 1, :p || 'admin', '192.0.2.7', 1, 1, 'Queue ' || :p);
        """);

    public void Dispose()
    {
        // The temp table collects the seed day's calls that have a party on the ring group or the
        // "99" number, which covers both seeded calls, together with every party-info id of their
        // participants, so the extension's party rows are removed as well. Rows are deleted
        // children first. Chat results and conversations are found through the prefixed members,
        // so the members are deleted after them.
        Exec("""
            CREATE TEMP TABLE t059_calls ON COMMIT DROP AS SELECT DISTINCT p.call_id, p.info_id FROM cl_participants p JOIN cl_calls c ON c.id = p.call_id
                WHERE c.start_time >= :t0 AND c.start_time < :t0 + interval '1 day' AND p.call_id IN
                    (SELECT x.call_id FROM cl_participants x JOIN cl_party_info i ON i.id = x.info_id WHERE i.dn IN (:p || 'r', :p || '99'));
            DELETE FROM cl_segments WHERE call_id IN (SELECT call_id FROM t059_calls);
            DELETE FROM cl_participants WHERE call_id IN (SELECT call_id FROM t059_calls);
            DELETE FROM cl_calls WHERE id IN (SELECT call_id FROM t059_calls);
            DELETE FROM cl_party_info WHERE id IN (SELECT info_id FROM t059_calls);
            DELETE FROM chat_message WHERE party LIKE :p || '%';
            DELETE FROM chat_results WHERE fkid_conversation IN (SELECT fkid_conversation FROM chat_conversation_member WHERE participant_no LIKE :p || '%');
            DELETE FROM chat_conversation WHERE id IN (SELECT fkid_conversation FROM chat_conversation_member WHERE participant_no LIKE :p || '%');
            DELETE FROM chat_conversation_member WHERE participant_no LIKE :p || '%';
            DELETE FROM callcent_queuecalls WHERE q_num = :p || 'q';
            DELETE FROM callcent_agent_logins WHERE q_num = :p || 'q';
            DELETE FROM rpt_dn WHERE dn LIKE :p || '%' OR dn = :e;
            DELETE FROM audit_log WHERE user_name = :p || 'admin';
            """);
        // Restores each saved parameter to the value it had before the test, or deletes it if it
        // did not exist.
        foreach (var (name, value) in savedParameters)
        {
            if (value == null) ps.DeleteParameter(name);
            else ps.SetParameter(name, value);
        }
        // The DN and the group are looked up again and deleted only if they still exist.
        ps.GetDNByNumber(ext.Number)?.Delete();
        ps.GetByID<Group>(group.ID)?.Delete();
    }

    /// <summary>
    /// Renders the seed day as two JSON members without outer braces, for example
    /// "PeriodFrom":"&lt;t0 in round-trip format&gt;","PeriodTo":"&lt;t0 + 1 day&gt;". Readers that
    /// expect StartDt and EndDt pass those names instead.
    /// </summary>
    string Period(string from = "PeriodFrom", string to = "PeriodTo") => $"\"{from}\":\"{t0:O}\",\"{to}\":\"{t0.AddDays(1):O}\"";

    /// <summary>The report's CSV lines through the reader factory the module registers, for a tenant.</summary>
    async Task<(string[] Lines, bool Truncated)> Csv(XScheduledReportType type, string json, ITenant tenant = null)
    {
        // A new scope per call, so scoped readers are resolved fresh and disposed with the scope.
        await using var scope = host.Value.Services.CreateAsyncScope();
        var factory = scope.ServiceProvider.GetRequiredService<Func<ITenant, XScheduledReportType, IReportDataReaderService>>();
        using var common = new CommonTenant(ps);
        // The common tenant is used unless a tenant is passed; the seed day start and UTC are the
        // reference time and zone.
        var (stream, truncated) = await factory(tenant ?? common, type).GetCsvStream(json, t0, TimeZoneInfo.Utc, CancellationToken.None);
        var text = Encoding.UTF8.GetString(stream.ToArray());
        output.WriteLine(text);
        // Splits on LF, drops empty entries and trims a trailing CR, so both LF and CRLF output
        // give clean lines; index 0 is the header.
        return (text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray(), truncated);
    }

    /// <summary>
    /// Each row holds a report type, its parameter members with tokens for Fill, and text that some
    /// data line must contain after Fill. For example, SlaBreaches with a 30 s wait interval lists
    /// the 10:00 call, which waited 45 s.
    /// </summary>
    public static TheoryData<XScheduledReportType, string, string> Reports => new()
    {
        { XScheduledReportType.CallLogs, "{PERIOD}", "{E} Eve One,{P}99 Outside,00:00:10,00:02:50,Answered,0.25," },
        { XScheduledReportType.ChatLogs, "{PERIOD},\"QueueNumber\":\"{Q}\"", "{P}v1 Vic,Web chat,webrtc,hello {P}" },
        { XScheduledReportType.AuditLogs, "{PERIOD},\"Search\":\"{P}admin\"", "{D}T09:00:00,{P}admin,192.0.2.7,Wrapper,Queue {P},Update,," },
        { XScheduledReportType.QueueAbandonedCalls, "{PERIOD},\"QueueDns\":\"{Q}\",\"WaitInterval\":\"00:00:30\"", "Sales,{D}T10:00:00,{P}02,,00:00:45,3,Logged Out" },
        { XScheduledReportType.QueueAnsweredCallsByWaitingTime, "{START},\"QueueDnStr\":\"{Q}\",\"AnswerInterval\":\"00:00:10\"", "{Q} - Sales,{D}T09:00:00,{A} Ann Agent,{P}01,00:00:20,{D}T09:00:20," },
        { XScheduledReportType.QueueCallbacks, "{START},\"QueueDnStr\":\"{Q}\"", "{Q} - Sales,3,1,1" },
        { XScheduledReportType.QueueFailedCallbacks, "{START},\"QueueDnStr\":\"{Q}\"", "{D}T11:00:00,{Q} - Sales,{P}03,00:00:15" },
        { XScheduledReportType.QueuePerformanceOverview, "{PERIOD},\"QueueDns\":\"{Q}\",\"WaitInterval\":\"00:00:00\"", "Sales,Ann Agent,3,1,2,1,0,00:01:00,00:01:00" },
        { XScheduledReportType.QueueDetailedStatistics, "{START},\"QueueDnStr\":\"{Q}\",\"WaitInterval\":\"00:00:00\"", "Sales,3,2,1,33%,1,00:01:00,00:01:00" },
        { XScheduledReportType.QueueTeamGeneralStatistics, "{START},\"QueueDnStr\":\"{Q}\",\"WaitInterval\":\"00:00:00\"", "Sales,1,3,1,2,00:01:00,00:01:00" },
        { XScheduledReportType.SlaStatistics, "{START},\"QueueDnStr\":\"{Q}\",\"WaitInterval\":\"00:00:30\"", "{Q} - Sales,3,1,33%" },
        { XScheduledReportType.SlaBreaches, "{START},\"QueueDnStr\":\"{Q}\",\"WaitInterval\":\"00:00:30\"", "{D}T10:00:00,{Q} - Sales,{P}02,00:00:45" },
        { XScheduledReportType.AgentInQueueStatistics, "{START},\"QueueDnStr\":\"{Q}\",\"WaitInterval\":\"00:00:00\"", "Ann Agent,04:00:00,1,33%,0,00:00:20,00:00:20,00:01:00,00:01:00" },
        { XScheduledReportType.AgentLoginHistory, "{START},\"QueueDnStr\":\"{Q}\",\"AgentDnStr\":\"{A}\",\"ClientTimeZone\":\"UTC\"", "{D},Ann Agent,{D}T08:00:00,{D}T12:00:00,04:00:00,00:01:00" },
        { XScheduledReportType.ExtensionsStatisticsByRingGroups, "{PERIOD},\"RingGroupDns\":\"{R}\"", "Support,Eve One,1," },
        { XScheduledReportType.ExtensionStatistics, "{PERIOD},\"GroupNumber\":\"{G}\"", "Eve One,1,0,1,0,2,0,00:04:45," },
        { XScheduledReportType.CallCostByExtensionDept, "{PERIOD},\"GroupFilter\":\"Group {P}\",\"CallClass\":0", "Group {P},Eve One,{P}99,{D}T14:00:00,Answered,00:00:10,00:02:50,0.25" },
        { XScheduledReportType.QueueChatPerformance, "{START},\"QueueDnStr\":\"{Q}\"", "Sales,1,2,1,1" },
        { XScheduledReportType.QueueAgentsChat, "{START},\"QueueDnStr\":\"{Q}\"", "Sales,Ann Agent,1,1" },
        { XScheduledReportType.AbandonedChats, "{START},\"QueueDnStr\":\"{Q}\"", "{D}T10:00:00,{Q} Sales,webrtc,Walt,{P}12,,anyone {P},,Not answered" },
        { XScheduledReportType.RingGroups, "{PERIOD},\"RingGroupDns\":\"{R}\"", "Support,1,1,0," },
    };

    /// <summary>
    /// Replaces {PERIOD} and {START} with the two period forms; {Q}, {A} and {R} with the queue,
    /// agent and ring group numbers; {P} with the prefix; {G} with the group number; {E} with the
    /// extension number; and {D} with the seed day as yyyy-MM-dd. So "{D}T09:00:00" becomes the
    /// seed day at 09:00.
    /// </summary>
    string Fill(string template) => template.Replace("{PERIOD}", Period()).Replace("{START}", Period("StartDt", "EndDt"))
        .Replace("{Q}", Queue).Replace("{A}", Agent).Replace("{R}", RingGroup).Replace("{P}", p).Replace("{G}", group.Number)
        .Replace("{E}", ext.Number).Replace("{D}", t0.ToString("yyyy-MM-dd"));

    /// <summary>
    /// The braces are added after filling, so the template itself holds only the inner members.
    /// </summary>
    string Params(string template) => "{" + Fill(template) + "}";

    [Theory]
    [MemberData(nameof(Reports))]
    public async Task Each_report_type_writes_its_csv_over_the_rows_in_the_database(XScheduledReportType type, string json, string expected)
    {
        // Fails if the reader reports truncation for these few rows.
        var (lines, truncated) = await Csv(type, Params(json));
        Assert.False(truncated);
        // The header is skipped, and one matching data line is enough; the number of rows is not
        // checked.
        Assert.Contains(lines.Skip(1), line => line.Contains(Fill(expected)));
    }

    [Fact]
    public async Task Report_is_cut_at_the_row_limit_and_says_so()
    {
        // With a limit of 1 the two seeded calls do not fit, so the output is the header plus one
        // row and is flagged as truncated. With a limit of 5 both fit, giving 3 lines and no
        // truncation.
        ps.SetParameter("REPORT_ROW_LIMIT", "1");
        var (lines, truncated) = await Csv(XScheduledReportType.CallLogs, "{" + Period() + "}");
        Assert.True(truncated);
        Assert.Equal(2, lines.Length);

        ps.SetParameter("REPORT_ROW_LIMIT", "5");
        (lines, truncated) = await Csv(XScheduledReportType.CallLogs, "{" + Period() + "}");
        Assert.False(truncated);
        Assert.Equal(3, lines.Length);
    }

    [Fact]
    public async Task Call_log_filters_answered_calls_ring_times_and_parties()
    {
        // Builds the parameter JSON from the period plus whatever extra members the call adds.
        var json = (string more) => "{" + Period() + more + "}";
        // Filtering on the ring group as source and the extension's name as destination leaves
        // only the first call: 5 s ringing, 1 min 55 s talk and no cost.
        var ringGroupCall = (await Csv(XScheduledReportType.CallLogs, json($",\"DestinationFilter\":\"Eve One\",\"SourceFilter\":\"{RingGroup}\""))).Lines.Skip(1);
        Assert.Contains(Fill("{P}r Support,{E} Eve One,00:00:05,00:01:55,Answered,,"), Assert.Single(ringGroupCall));
        // With the source filtered by the prefix, the test expects one row for CallsType 1 and
        // none for CallsType 2.
        Assert.Single((await Csv(XScheduledReportType.CallLogs, json($",\"SourceFilter\":\"{p}\",\"CallsType\":1"))).Lines.Skip(1));
        Assert.Empty((await Csv(XScheduledReportType.CallLogs, json($",\"SourceFilter\":\"{p}\",\"CallsType\":2"))).Lines.Skip(1));
        // ringing between 8 and 20 seconds: the outgoing call (10 s), not the ring group's (5 s)
        var ringing = (await Csv(XScheduledReportType.CallLogs, json($",\"DestinationFilter\":\"{p}\",\"CallTimeFilterType\":1,\"CallTimeFilterFrom\":\"00:00:08\",\"CallTimeFilterTo\":\"00:00:20\""))).Lines.Skip(1);
        Assert.Contains(Fill("{P}99 Outside"), Assert.Single(ringing));
    }

    [Fact]
    public async Task Unknown_report_type_and_bad_parameters_are_refused()
    {
        // The factory is resolved directly so that resolution and parameter errors reach the
        // assertions without going through Csv.
        await using var scope = host.Value.Services.CreateAsyncScope();
        var factory = scope.ServiceProvider.GetRequiredService<Func<ITenant, XScheduledReportType, IReportDataReaderService>>();
        using var tenant = new CommonTenant(ps);
        // InboundRules has no reader the factory can resolve, so the container throws while
        // resolving it.
        Assert.ThrowsAny<Autofac.Core.DependencyResolutionException>(() => factory(tenant, XScheduledReportType.InboundRules));

        var reader = factory(tenant, XScheduledReportType.QueueCallbacks);
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => reader.GetCsvStream("null", t0, TimeZoneInfo.Utc, CancellationToken.None));
        // The JSON null literal is refused with an exception matched by its type name.
        Assert.Equal("InvalidParamsException", refused.GetType().Name);
        // a required parameter missing
        await Assert.ThrowsAsync<JsonException>(() => reader.GetCsvStream("{" + Period("StartDt", "EndDt") + "}", t0, TimeZoneInfo.Utc, CancellationToken.None));
    }

    [Fact]
    public async Task Group_tenant_sees_only_its_own_queues_and_no_audit_entries_of_others()
    {
        // The group tenant is built over the test's group, to which the seeded queue does not
        // belong.
        var roles = host.Value.Services.GetRequiredService<IUserGroupRolesService>();
        using var tenant = new GroupTenant(ps, roles, group);
        var (lines, _) = await Csv(XScheduledReportType.QueueCallbacks, Params("{START},\"QueueDnStr\":\"{Q}\""), tenant);
        // Only the header comes back for the group tenant, while the common tenant below gets the
        // header and one callback row.
        Assert.Single(lines);
        (lines, _) = await Csv(XScheduledReportType.QueueCallbacks, Params("{START},\"QueueDnStr\":\"{Q}\""));
        Assert.Equal(2, lines.Length);
        // a group tenant has no extension of its own, so no user name is its own
        (lines, _) = await Csv(XScheduledReportType.AuditLogs, Params("{PERIOD},\"Search\":\"{P}admin\""), tenant);
        Assert.Single(lines);
    }

    [Fact]
    public async Task Scheduled_report_is_built_as_its_owner_sees_it_and_only_for_owners_above_users()
    {
        // The owner gets the group_owners role in the test's group; the stranger gets the same
        // role in a separate group.
        var owner = ExtensionHelper.CreateExtension(ps, group);
        owner.GroupMembership = [group.CreateGroupMember(owner, "<role name=\"group_owners\"/>")];
        owner.Save();
        var other = GroupHelper.CreateGroup(ps, "Reports other " + p);
        other.Save();
        var stranger = ExtensionHelper.CreateExtension(ps, other);
        stranger.GroupMembership = [other.CreateGroupMember(stranger, "<role name=\"group_owners\"/>")];
        stranger.Save();
        try
        {
            await using var scope = host.Value.Services.CreateAsyncScope();
            var service = scope.ServiceProvider.GetRequiredService<IScheduledReportDataReaderService>();
            // The extension without a role is refused report functionality, while the group owner
            // is allowed it.
            Assert.False(service.IsReportFunctionalityEnabled((Extension)ps.GetDNByNumber(ext.Number)));
            Assert.True(service.IsReportFunctionalityEnabled((Extension)ps.GetDNByNumber(owner.Number)));

            // yesterday, seen from the day after the seeded day in a zone two hours ahead: the seeded calls
            var zone = TimeZoneInfo.CreateCustomTimeZone("t059", TimeSpan.FromHours(2), "t059", "t059");
            // "Now" is t0 + 1 day, which is 10:00 the next day in a UTC+2 zone. Yesterday there
            // runs from 22:00 UTC the evening before the seed day to 22:00 UTC on it, so it covers
            // both seeded calls.
            var (stream, truncated) = await service.GetCsvStream(XScheduledReportType.CallLogs, (Extension)ps.GetDNByNumber(owner.Number), zone,
                t0.AddDays(1), "{\"DateRangeType\":" + (int)XReportDateRangeType.Yesterday + "}", CancellationToken.None);
            var lines = Encoding.UTF8.GetString(stream.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.False(truncated);
            // The outgoing call at 14:00 UTC is shown in the owner's zone as 16:00.
            Assert.Contains(lines, l => l.StartsWith(t0.ToString("yyyy-MM-dd") + "T16:00:00,") && l.Contains(Fill("{E} Eve One,{P}99 Outside")));

            (stream, _) = await service.GetCsvStream(XScheduledReportType.CallLogs, (Extension)ps.GetDNByNumber(stranger.Number), zone,
                t0.AddDays(1), "{\"DateRangeType\":" + (int)XReportDateRangeType.Yesterday + "}", CancellationToken.None);
            // The stranger's group does not hold the extension, so its call is absent from that
            // owner's report.
            Assert.DoesNotContain(ext.Number + " Eve One", Encoding.UTF8.GetString(stream.ToArray()));
        }
        finally
        {
            // Runs even when an assertion fails, so the extra extensions and the second group are
            // always removed.
            ps.GetDNByNumber(owner.Number)?.Delete();
            ps.GetDNByNumber(stranger.Number)?.Delete();
            ps.GetByID<Group>(other.ID)?.Delete();
        }
    }
}
