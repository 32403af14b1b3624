/*
 * Exercises the report endpoints' data pages and CSV downloads against rows written straight into
 * the database. Each test instance gets its own random queue, agent, ring group and other numbers
 * and a random day of 2004; Exec binds these as @q, @a, @r, @o and @d to every statement. The
 * constructor creates the queue and extension and names them in rpt_dn. Tests insert queue calls,
 * calls or chats on that day, switch multi-company mode on, and compare counts, sums and CSV
 * lines. Dispose deletes the rows by those numbers, and the DNs listed in made.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Area H: the reports' Get…Data pages and Download… CSV files over queue calls and calls this
/// class puts in, under a queue and an extension of its own, on a day of 2004 of its own; the rows
/// and objects are removed afterwards.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public sealed class ReportsTests : IDisposable
{
    /// <summary>
    /// The queue is 62 followed by three random digits, for example 62417. The agent is 6 plus four
    /// digits, the ring group 63 plus three, and the other extension 7 plus four, so all four
    /// numbers have five digits.
    /// </summary>
    readonly string queue = "62" + Random.Shared.Next(100, 999);
    readonly string agent = "6" + Random.Shared.Next(1000, 9999);
    readonly string ring = "63" + Random.Shared.Next(100, 999);
    readonly string other = "7" + Random.Shared.Next(1000, 9999);
    /// <summary>
    /// Midnight UTC on 1 January 2004 plus 0 to 359 days, so the day stays in 2004. Every inserted
    /// time is an offset from it.
    /// </summary>
    readonly DateTimeOffset day = new DateTimeOffset(2004, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 360));
    readonly NpgsqlDataSource db = XapiHost.Services.GetRequiredService<NpgsqlDataSource>();
    /// <summary>
    /// Every DN the tests create goes in made, and Dispose deletes them in list order.
    /// </summary>
    readonly List<DN> made = new();

    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own queue and extension, created
    /// here before the test body runs.
    /// </summary>
    public ReportsTests()
    {
        var tenant = XapiHost.Ps.GetTenant();
        var q = tenant.CreateQueue(queue);
        q.Save();
        made.Add(q);
        var e = tenant.CreateExtension(agent);
        e.Save();
        made.Add(e);
        // The names the reports show for the two numbers.
        Exec("INSERT INTO rpt_dn (dn, display_name) VALUES (@q, 'Queue ' || @q), (@a, 'Agent ' || @a) ON CONFLICT (dn) DO UPDATE SET display_name = excluded.display_name");
    }

    public void Dispose()
    {
        // Dispose runs after each test and removes the rows keyed by this instance's numbers:
        // queue calls, report names, agent log-ins, then calls.
        Exec("DELETE FROM callcent_queuecalls WHERE q_num = @q");
        Exec("DELETE FROM rpt_dn WHERE dn IN (@q, @a, @r)");
        Exec("DELETE FROM callcent_agent_logins WHERE q_num = @q");
        // The ids CTE collects every call the agent or the other extension took part in.
        // PostgreSQL runs all parts on one snapshot, so segments, participants and calls are
        // deleted for the same set of ids.
        Exec("""
            WITH ids AS (SELECT p.call_id FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id WHERE i.dn IN (@a, @o)),
                 s AS (DELETE FROM cl_segments WHERE call_id IN (SELECT call_id FROM ids)),
                 p AS (DELETE FROM cl_participants WHERE call_id IN (SELECT call_id FROM ids))
            DELETE FROM cl_calls WHERE id IN (SELECT call_id FROM ids)
            """);
        // Party info is deleted after the participants that point to it. The outside party is
        // found by caller number, which is the agent's number with 99 appended.
        Exec("DELETE FROM cl_party_info WHERE dn IN (@a, @o, @r) OR caller_number = @a || '99'");
        // DNs are looked up again by number, and ?. skips one already gone. made's order puts the
        // ring group and the owner ahead of the extension and the group.
        foreach (var dn in made) XapiHost.Ps.GetDNByNumber(dn.Number)?.Delete();
    }

    /// <summary>
    /// Binds all five values to every statement, whether or not that statement uses them. A text
    /// holding two statements runs both.
    /// </summary>
    void Exec(string sql)
    {
        using var cmd = db.CreateCommand(sql);
        cmd.Parameters.AddWithValue("q", queue);
        cmd.Parameters.AddWithValue("a", agent);
        cmd.Parameters.AddWithValue("r", ring);
        cmd.Parameters.AddWithValue("o", other);
        cmd.Parameters.AddWithValue("d", day);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Formats UTC in the unquoted form the OData functions take, for example 2004-03-01T12:00:00Z.
    /// </summary>
    static string Date(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    static async Task<JsonElement[]> Rows(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // Any status other than 200 fails the test with the body as the message.
        Assert.True(response.StatusCode == HttpStatusCode.OK, text);
        return JsonDocument.Parse(text).RootElement.GetProperty("value").EnumerateArray().ToArray();
    }

    /// <summary>
    /// Null or other non-number cells count as 0, so hours with no calls add nothing to the sum.
    /// </summary>
    static long Sum(IEnumerable<JsonElement> rows, string name) => rows.Sum(r => r.GetProperty(name).ValueKind == JsonValueKind.Number ? r.GetProperty(name).GetInt64() : 0);

    [Fact]
    public async Task Queue_reports_count_the_queue_calls_put_in_and_refuse_a_queue_the_tenant_may_not_see()
    {
        // Two answered calls (waited 10 and 20 s) and one nobody took (waited 30 s), in hour 9.
        var at = day.AddHours(9).AddMinutes(5);
        // Three queue calls at 09:05, 09:10 and 09:20. Two went to the agent (to_dn set) after
        // waits of 10 and 20 s; one has no to_dn, two polling attempts and a 30 s wait.
        Exec($"""
            INSERT INTO callcent_queuecalls (q_num, time_start, time_end, ts_waiting, ts_polling, ts_servicing, to_dn, from_userpart, polling_attempts) VALUES
            (@q, @d + interval '9 hours 5 minutes', @d + interval '9 hours 7 minutes', interval '10 seconds', interval '5 seconds', interval '100 seconds', @a, '5551', 1),
            (@q, @d + interval '9 hours 10 minutes', @d + interval '9 hours 12 minutes', interval '20 seconds', interval '5 seconds', interval '60 seconds', @a, '5552', 1),
            (@q, @d + interval '9 hours 20 minutes', @d + interval '9 hours 21 minutes', interval '30 seconds', interval '30 seconds', interval '0', NULL, '5553', 2)
            """);
        // Multi-company mode stays on until the test ends, then it is put back.
        using var mode = new MultiCompanyMode();
        using var client = XapiHost.Client();
        // The chart asks for the hours of the day around a time inside it, in UTC, with no wait
        // threshold.
        var chart = $"chartDate={Date(day.AddHours(12))},chartBy='hour',queueDnStr='{queue}',clientTimeZone='UTC',waitInterval='00:00:00'";

        var counts = await Rows(await client.GetAsync($"/xapi/v1/ReportQueueAnUnCalls/Pbx.GetQueueAnUnCallsData({chart})"));
        // The chart has one row per hour of the day, 24 in all.
        Assert.Equal(24, counts.Length);
        // All three calls fall in hour 9, so the sums are 2 in YValue1 and 1 in YValue2.
        Assert.Equal((2L, 1L), (Sum(counts, "YValue1"), Sum(counts, "YValue2")));
        // (this function takes its parameters in another order)
        var waitChart = $"chartDate={Date(day.AddHours(12))},chartBy='hour',queueDnStr='{queue}',waitInterval='00:00:00',clientTimeZone='UTC'";
        var waits = await Rows(await client.GetAsync($"/xapi/v1/ReportAverageQueueWaitingTime/Pbx.GetAverageQueueWaitingTimeData({waitChart})"));
        // The answered waits average (10 + 20) / 2 = 15 s, and the one unanswered call waited 30
        // s.
        Assert.Equal((15L, 30L), (Sum(waits, "YValue1"), Sum(waits, "YValue2")));
        // The CSV has exactly one line ending ,15,30, the hour-9 row.
        Assert.Single((await client.GetStringAsync($"/xapi/v1/ReportAverageQueueWaitingTime/Pbx.DownloadAverageQueueWaitingTimeReport({waitChart})")).Split('\n'), l => l.TrimEnd().EndsWith(",15,30"));

        var csv = await client.GetStringAsync($"/xapi/v1/ReportQueueAnUnCalls/Pbx.DownloadQueueAnUnCallsReport({chart})");
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The header line is compared as written, with a space after each comma.
        Assert.Equal("X, Y1, Y2", lines[0]);
        // Exactly one line, the hour-9 row, ends with ,2,1.
        Assert.Single(lines, l => l.EndsWith(",2,1"));

        // The period runs from the day's midnight to the next.
        var period = $"periodFrom={Date(day)},periodTo={Date(day.AddDays(1))},queueDns='{queue}',waitInterval='00:00:00'";
        var totals = await Rows(await client.GetAsync($"/xapi/v1/ReportQueuePerformanceTotals/Pbx.GetQueuePerformanceTotalsData({period})"));
        var total = Assert.Single(totals);
        // There is one totals row for the queue: 3 received and 2 answered by an extension.
        Assert.Equal((queue, 3L, 2L), (total.GetProperty("QueueDn").GetString(), total.GetProperty("QueueReceivedCount").GetInt64(), total.GetProperty("ExtensionAnsweredCount").GetInt64()));
        var abandoned = await Rows(await client.GetAsync($"/xapi/v1/ReportAbandonedQueueCalls/Pbx.GetAbandonedQueueCallsData({period})"));
        // The abandoned report lists only the unanswered call, by its caller 5553.
        Assert.Equal("5553", Assert.Single(abandoned).GetProperty("CallerId").GetString());
        var totalsCsv = await client.GetStringAsync($"/xapi/v1/ReportQueuePerformanceTotals/Pbx.DownloadQueuePerformanceTotals({period})");
        // The CSV names the queue by the rpt_dn name set in the constructor, followed by ,3,2,0.
        Assert.Contains("Queue " + queue + ",3,2,0", totalsCsv);

        // A queue number the tenant has no such queue for, and a wait interval that is no time span, are refused.
        var refused = await client.GetAsync($"/xapi/v1/ReportQueueAnUnCalls/Pbx.GetQueueAnUnCallsData({chart.Replace(queue, agent)})");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        refused = await client.GetAsync($"/xapi/v1/ReportAverageQueueWaitingTime/Pbx.GetAverageQueueWaitingTimeData({waitChart.Replace("00:00:00", "soon")})");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task Every_queue_report_pages_and_downloads_the_queue_calls_put_in()
    {
        // Two answered calls (10 and 20 s wait), one abandoned (30 s), one failed callback, and the agent's log-in.
        Exec("""
            INSERT INTO callcent_queuecalls (q_num, time_start, time_end, ts_waiting, ts_polling, ts_servicing, to_dn, from_userpart, polling_attempts, is_callback, callback_no, callback_failed) VALUES
            (@q, @d + interval '9 hours 5 minutes', @d + interval '9 hours 7 minutes', interval '10 seconds', interval '5 seconds', interval '100 seconds', @a, '5551', 1, false, NULL, false),
            (@q, @d + interval '9 hours 10 minutes', @d + interval '9 hours 12 minutes', interval '20 seconds', interval '5 seconds', interval '60 seconds', @a, '5552', 1, false, NULL, false),
            (@q, @d + interval '9 hours 20 minutes', @d + interval '9 hours 21 minutes', interval '30 seconds', interval '30 seconds', interval '0', NULL, '5553', 2, false, NULL, false),
            (@q, @d + interval '9 hours 30 minutes', @d + interval '9 hours 31 minutes', interval '5 seconds', interval '20 seconds', interval '0', NULL, '5554', 1, true, '5554', true);
            INSERT INTO callcent_agent_logins (q_num, agent_dn, logged_in, logged_out) VALUES (@q, @a, @d + interval '8 hours', @d + interval '12 hours');
            """);
        // Multi-company mode is on for the loop, and the client signs in as the system's owner.
        using var mode = new MultiCompanyMode();
        using var client = XapiHost.Client();
        // span uses startDt and endDt for the reports that take queueDnStr. period uses periodFrom
        // and periodTo with a 15 s wait interval.
        var span = $"queueDnStr='{queue}',startDt={Date(day)},endDt={Date(day.AddDays(1))}";
        // The 15 s threshold here and in the SLA entries lies between the inserted waits, which
        // are 5, 10, 20 and 30 s.
        var period = $"periodFrom={Date(day)},periodTo={Date(day.AddDays(1))},queueDns='{queue}',waitInterval='00:00:15'";
        // Each entry names the entity set, the data function and the download function. Parameter
        // names and order differ between reports, so each call is written out in full.
        var reports = new (string Set, string Get, string Download)[]
        {
            ("ReportAgentsInQueueStatistics", $"GetAgentsInQueueStatisticsData({span},waitInterval='00:00:00')", $"DownloadAgentsInQueueStatistics({span},waitInterval='00:00:00')"),
            ("ReportBreachesSla", $"GetBreachesSlaData({span},waitInterval='00:00:15')", $"DownloadBreachesSla({span},waitInterval='00:00:15',clientTimeZone='UTC')"),
            ("ReportStatisticSla", $"GetStatisticSlaData({span},waitInterval='00:00:15')", $"DownloadStatisticSla({span},waitInterval='00:00:15')"),
            ("ReportDetailedQueueStatistics", $"GetDetailedQueueStatisticsData({span},waitInterval='00:00:00')", $"DownloadDetailedQueueStatistics({span},waitInterval='00:00:00')"),
            ("ReportTeamQueueGeneralStatistics", $"GetTeamQueueGeneralStatisticsData({span},waitInterval='00:00:00')", $"DownloadTeamQueueGeneralStatistics({span},waitInterval='00:00:00')"),
            ("ReportQueueCallbacks", $"GetQueueCallbacksData({span})", $"DownloadQueueCallbacks({span})"),
            ("ReportQueueFailedCallbacks", $"GetQueueFailedCallbacksData({span})", $"DownloadQueueFailedCallbacks({span},clientTimeZone='UTC')"),
            ("ReportQueueAnsweredCallsByWaitTime", $"GetQueueAnsweredCallsByWaitTimeData({span},answerInterval='00:00:00')", $"DownloadQueueAnsweredCallsByWaitTime({span},answerInterval='00:00:00',clientTimeZone='UTC')"),
            ("ReportQueuePerformanceOverview", $"GetQueuePerformanceOverviewData({period})", $"DownloadQueuePerformanceOverview({period})"),
            ("ReportAbandonedQueueCalls", $"GetAbandonedQueueCallsData({period})", $"DownloadAbandonedQueueCalls({period},clientTimeZone='UTC')"),
            ("ReportAgentLoginHistory", $"GetAgentLoginHistoryData(clientTimeZone='UTC',startDt={Date(day)},endDt={Date(day.AddDays(1))},queueDnStr='{queue}',agentDnStr='{agent}')",
                $"DownloadAgentLoginHistory(clientTimeZone='UTC',startDt={Date(day)},endDt={Date(day.AddDays(1))},queueDnStr='{queue}',agentDnStr='{agent}')"),
        };
        // Every report is run the same way, and the entity set name goes in the messages so a
        // failure names the report.
        foreach (var (set, get, download) in reports)
        {
            var rows = await Rows(await client.GetAsync($"/xapi/v1/{set}/Pbx.{get}"));
            // The data page must hold at least one row for the inserted queue calls.
            Assert.True(rows.Length > 0, set);
            var csv = await client.GetAsync($"/xapi/v1/{set}/Pbx.{download}");
            var text = await csv.Content.ReadAsStringAsync();
            Assert.True(csv.StatusCode == HttpStatusCode.OK, $"{set}: {(int)csv.StatusCode} {text}");
            // A download passes when it has a header and at least one more line, and names the
            // queue or the agent somewhere.
            Assert.True(text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length >= 2 && (text.Contains(queue) || text.Contains(agent)), $"{set}: {text}");
        }
    }

    [Fact]
    public async Task Chat_reports_page_and_download_the_queue_chats_put_in()
    {
        // Two web chats to the queue: one the agent took, one nobody answered.
        Exec("""
            WITH c AS (INSERT INTO chat_conversation (is_external, queue_no, public_name, source) SELECT true, @q, 'web ' || n, 'webrtc' FROM generate_series(1, 2) n RETURNING id, public_name),
                 v AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_name, participant_email, type) SELECT id, @q || 'v', 'Visitor', 'v@example.org', 1 FROM c RETURNING id),
                 a AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_name, type) SELECT id, @a, 'Agent', 0 FROM c WHERE public_name = 'web 1' RETURNING id, fkid_conversation),
                 t AS (UPDATE chat_conversation SET taken_by_member_id = a.id FROM a WHERE chat_conversation.id = a.fkid_conversation),
                 r AS (INSERT INTO chat_results (fkid_conversation, is_finished, is_answered) SELECT id, true, public_name = 'web 1' FROM c)
            INSERT INTO chat_message (fkid_chat_conversation, party, message, time_sent) SELECT id, @q || 'v', 'Hello', @d + interval '10 hours' FROM c
            """);
        // The chat-log setting is saved and switched on; the last check shows the reports are
        // refused without it.
        var chatLogs = XapiHost.Ps.GetParameterValue(GenericUtilsNet.ParameterDefinitions.EnableChatLogs.Name);
        XapiHost.Ps.SetParameter(GenericUtilsNet.ParameterDefinitions.EnableChatLogs.Name, "1");
        try
        {
            using var mode = new MultiCompanyMode();
            using var client = XapiHost.Client();
            var span = $"queueDnStr='{queue}',startDt={Date(day)},endDt={Date(day.AddDays(1))},participantType=0";
            foreach (var (set, get, download) in new[]
            {
                ("ReportQueueChatPerformance", $"GetQueueChatPerformanceData({span})", $"DownloadQueueChatPerformance({span})"),
                ("ReportQueueAgentsChatStatistics", $"GetQueueAgentsChatStatisticsData({span})", $"DownloadQueueAgentsChatStatistics({span})"),
                ("ReportQueueAgentsChatStatisticsTotals", $"GetQueueAgentsChatStatisticsTotalsData({span})", $"DownloadQueueAgentsChatStatisticsTotals({span})"),
                ("ReportAbandonedChatsStatistics", $"GetAbandonedChatsStatisticsData({span})", $"DownloadAbandonedChatsStatistics({span},clientTimeZone='UTC')"),
            })
            {
                var rows = await Rows(await client.GetAsync($"/xapi/v1/{set}/Pbx.{get}"));
                // Each chat report gives exactly one row for this queue's two chats.
                Assert.True(rows.Length == 1, $"{set}: {rows.Length}");
                var csv = await client.GetAsync($"/xapi/v1/{set}/Pbx.{download}");
                var text = await csv.Content.ReadAsStringAsync();
                // The download must be exactly a header and one line.
                Assert.True(csv.StatusCode == HttpStatusCode.OK && text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length == 2, $"{set}: {(int)csv.StatusCode} {text}");
            }
            // Without a chat log the chat reports are refused.
            XapiHost.Ps.SetParameter(GenericUtilsNet.ParameterDefinitions.EnableChatLogs.Name, "0");
            // After the setting goes to 0, the same data request answers 403 on the same client,
            // with the mode still on.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"/xapi/v1/ReportQueueChatPerformance/Pbx.GetQueueChatPerformanceData({span})")).StatusCode);
        }
        finally
        {
            // The setting is restored first. Then the chat rows keyed by the queue number are
            // deleted, child tables first and the conversations last.
            XapiHost.Ps.SetParameter(GenericUtilsNet.ParameterDefinitions.EnableChatLogs.Name, chatLogs ?? "0");
            Exec("""
                WITH c AS (SELECT id FROM chat_conversation WHERE queue_no = @q),
                     m AS (DELETE FROM chat_message WHERE fkid_chat_conversation IN (SELECT id FROM c)),
                     r AS (DELETE FROM chat_results WHERE fkid_conversation IN (SELECT id FROM c)),
                     p AS (DELETE FROM chat_conversation_member WHERE fkid_conversation IN (SELECT id FROM c))
                DELETE FROM chat_conversation WHERE id IN (SELECT id FROM c)
                """);
        }
    }

    [Fact]
    public async Task Call_charts_and_extension_statistics_count_the_calls_put_in()
    {
        // An answered incoming call from outside to the extension in hour 14, and an unanswered
        // internal one from the extension in hour 15.
        Exec("""
            WITH ext AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name, dn_class) VALUES (0, @a, @a, 'Agent ' || @a, 0) RETURNING id),
                 out AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name, dn_class) VALUES (1, '10000', @a || '99', 'Caller', 0) RETURNING id),
                 c1 AS (INSERT INTO cl_calls (start_time, end_time, is_answered) VALUES (@d + interval '14 hours', @d + interval '14 hours 3 minutes', true) RETURNING id),
                 c2 AS (INSERT INTO cl_calls (start_time, end_time, is_answered) VALUES (@d + interval '15 hours', @d + interval '15 hours 1 minute', false) RETURNING id)
            INSERT INTO cl_participants (call_id, info_id, is_inbound, start_time, answer_time, end_time)
            SELECT c1.id, out.id, false, @d + interval '14 hours', @d + interval '14 hours', @d + interval '14 hours 3 minutes' FROM c1, out
            UNION ALL SELECT c1.id, ext.id, true, @d + interval '14 hours 0 minutes 1 second', @d + interval '14 hours 0 minutes 5 seconds', @d + interval '14 hours 3 minutes' FROM c1, ext
            UNION ALL SELECT c2.id, ext.id, false, @d + interval '15 hours', NULL, @d + interval '15 hours 1 minute' FROM c2, ext
            """);
        using var mode = new MultiCompanyMode();
        using var client = XapiHost.Client();
        // chartDate is the day's midnight here. Internal calls are counted, and queue calls are
        // left out.
        var chart = $"chartDate={Date(day)},chartBy='hour',includeInternalCalls=true,includeQueueCalls=false,queueDnStr='',clientTimeZone='UTC',waitInterval='00:00:00'";
        // Call distribution also takes a groupStr, which is added by rewriting queueDnStr='' into
        // both parameters.
        var distribution = await Rows(await client.GetAsync($"/xapi/v1/ReportCallDistribution/Pbx.GetCallDistributionData({chart.Replace("queueDnStr=''", "queueDnStr='',groupStr=''")})"));
        // Each of the two calls counts once, one in each column.
        Assert.Equal((1L, 1L), (Sum(distribution, "YValue1"), Sum(distribution, "YValue2")));
        var distributionCsv = await client.GetStringAsync($"/xapi/v1/ReportCallDistribution/Pbx.DownloadCallDistributionReport({chart.Replace("queueDnStr=''", "queueDnStr='',groupStr=''")})");
        // Two CSV lines, the 14 and 15 hour rows, each carry one call.
        Assert.Equal(2, distributionCsv.Split('\n').Count(l => l.TrimEnd().EndsWith(",1,0") || l.TrimEnd().EndsWith(",0,1")));
        var activity = await Rows(await client.GetAsync($"/xapi/v1/ReportUserActivity/Pbx.GetUserActivityData({chart})"));
        // User activity counts the same two calls, one in each column.
        Assert.Equal((1L, 1L), (Sum(activity, "YValue1"), Sum(activity, "YValue2")));
        // Without internal calls only the call from outside is left.
        activity = await Rows(await client.GetAsync($"/xapi/v1/ReportUserActivity/Pbx.GetUserActivityData({chart.Replace("includeInternalCalls=true", "includeInternalCalls=false")})"));
        Assert.Equal((1L, 0L), (Sum(activity, "YValue1"), Sum(activity, "YValue2")));
        var csv = await client.GetStringAsync($"/xapi/v1/ReportUserActivity/Pbx.DownloadUserActivityReport({chart})");
        // The activity CSV also has exactly two lines holding one call each.
        Assert.Equal(2, csv.Split('\n').Count(l => l.TrimEnd().EndsWith(",1,0") || l.TrimEnd().EndsWith(",0,1")));

        // The extension's name is the one its calls saved (it has none of its own for the reports).
        Exec("DELETE FROM rpt_dn WHERE dn = @a");
        // The period spans the day, and the filter names only the agent.
        var period = $"periodFrom={Date(day)},periodTo={Date(day.AddDays(1))},extensionFilter='{agent}',callArea=0";
        var stats = await Rows(await client.GetAsync($"/xapi/v1/ReportExtensionStatistics/Pbx.GetExtensionStatisticsData({period})"));
        var row = Assert.Single(stats);
        // The one row names the agent Agent plus its number, taken from its cl_party_info row
        // because rpt_dn no longer names it. It counts one answered call in (14:00) and one
        // unanswered call out (15:00).
        Assert.Equal((agent, "Agent " + agent, 1L, 1L), (row.GetProperty("Dn").GetString(), row.GetProperty("DisplayName").GetString(), row.GetProperty("InboundAnsweredCount").GetInt64(), row.GetProperty("OutboundUnansweredCount").GetInt64()));
        var statsCsv = await client.GetStringAsync($"/xapi/v1/ReportExtensionStatistics/Pbx.DownloadExtensionStatistics({period})");
        // The CSV line starts with that name, followed by the counts as the download writes them.
        Assert.Contains("Agent " + agent + ",1,0,0,1,1,1,", statsCsv);

        // A time zone name that is not known answers 400.
        var refused = await client.GetAsync($"/xapi/v1/ReportCallDistribution/Pbx.GetCallDistributionData({chart.Replace("queueDnStr=''", "queueDnStr='',groupStr=''").Replace("clientTimeZone='UTC'", "clientTimeZone='Nowhere'")})");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    /// <summary>
    /// Three calls on the day: from outside through the ring group to the agent (answered at 14:00),
    /// the agent's call out at 16:00 (a national number, billing group "B" and the agent's number,
    /// costing 1.50), and the other extension's call out at 17:00; a segment each leg.
    /// </summary>
    void PutInCalls() => Exec("""
        WITH ext AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name, dn_class) VALUES (0, @a, @a, 'Agent ' || @a, 0) RETURNING id),
             oth AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name, dn_class) VALUES (0, @o, @o, 'Other ' || @o, 0) RETURNING id),
             rg AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name, dn_class) VALUES (2, @r, @r, 'Ring ' || @r, 0) RETURNING id),
             out AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name, dn_class) VALUES (1, '10000', @a || '99', 'Outside', 2) RETURNING id),
             c AS (INSERT INTO cl_calls (start_time, end_time, is_answered) SELECT @d + h * interval '1 hour', @d + h * interval '1 hour' + interval '2 minutes', true
                   FROM unnest(ARRAY[14, 16, 17]) h RETURNING id, start_time),
             legs (h, n, src, dst, cost, billing) AS (SELECT * FROM (VALUES (14, 1, 'out', 'rg', NULL::numeric, NULL), (14, 2, 'rg', 'ext', NULL, NULL),
                   (16, 1, 'ext', 'out', 1.5, 'B' || @a), (17, 1, 'oth', 'out', 0.5, 'B' || @o)) v),
             party AS (SELECT 'ext' AS k, id FROM ext UNION ALL SELECT 'oth', id FROM oth UNION ALL SELECT 'rg', id FROM rg UNION ALL SELECT 'out', id FROM out),
             p AS (INSERT INTO cl_participants (call_id, info_id, is_inbound, start_time, answer_time, end_time, billing_cost, billing_group)
                   SELECT DISTINCT ON (c.id, party.id) c.id, party.id, party.k = l.dst, c.start_time, c.start_time + interval '5 seconds', c.start_time + interval '2 minutes',
                          CASE WHEN party.k = l.dst THEN l.cost END, CASE WHEN party.k = l.src THEN l.billing END
                   FROM legs l JOIN c ON c.start_time = @d + l.h * interval '1 hour' JOIN party ON party.k IN (l.src, l.dst)
                   ORDER BY c.id, party.id, party.k = l.dst DESC
                   RETURNING id, call_id, info_id)
        INSERT INTO cl_segments (call_id, seq_order, src_part_id, dst_part_id, start_time, end_time, type, action_id)
        SELECT c.id, l.n, s.id, d.id, c.start_time, c.start_time + interval '2 minutes', 1, 1
        FROM legs l JOIN c ON c.start_time = @d + l.h * interval '1 hour'
        JOIN party ps ON ps.k = l.src JOIN p s ON s.call_id = c.id AND s.info_id = ps.id
        JOIN party pd ON pd.k = l.dst JOIN p d ON d.call_id = c.id AND d.info_id = pd.id
        """);

    /// <summary>A company of the extension and the ring group, with an owner who may see its reports.</summary>
    (Group Group, Extension Owner) Company()
    {
        var tenant = XapiHost.Ps.GetTenant();
        // The group has two roles: group_owners, which may see group recordings, and users for the
        // extension and the ring group.
        var group = tenant.CreateGroup("Reports62" + Random.Shared.Next(1000, 9999),
            [new RoleDescription { Name = "group_owners", RightsData = "<role name=\"group_owners\" canSeeGroupRecordings=\"true\"/>" },
             new RoleDescription { Name = "users", RightsData = "<role name=\"users\"/>" }]);
        group.Save();
        // The owner is 6 followed by five random digits, six digits in all.
        var owner = tenant.CreateExtension("6" + Random.Shared.Next(10000, 99999));
        owner.GroupMembership = [group.CreateGroupMember(owner, "<role name=\"group_owners\"/>")];
        owner.Save();
        // The owner goes at the front of made and the group at the end, so Dispose deletes the
        // owner before its group.
        made.Insert(0, owner);
        made.Add(group);
        // The agent's extension is fetched again and the ring group is created, so both can join
        // the company.
        foreach (var dn in new DN[] { XapiHost.Ps.GetDNByNumber(agent), tenant.CreateRingGroup(ring) })
        {
            // The ring group's only member is the agent, matching the 14:00 call routed from the
            // ring group to the agent.
            if (dn is RingGroup rg) rg.Members = [XapiHost.Ps.GetDNByNumber(agent)];
            dn.GroupMembership = [group.CreateGroupMember(dn, "<role name=\"users\"/>")];
            dn.Save();
            // The ring group goes in front of everything in made, ahead of the agent it lists.
            if (dn is RingGroup) made.Insert(0, dn);
        }
        return (group, owner);
    }

    [Fact]
    public async Task Call_log_ring_group_group_and_call_cost_reports_page_and_download_the_calls_put_in()
    {
        // PutInCalls writes the calls at 14:00, 16:00 and 17:00. Company puts the agent and the
        // ring group into a new group with an owner.
        PutInCalls();
        var (group, _) = Company();
        // The ring group and the agent get report names, and a row already there for the number is
        // updated.
        Exec("INSERT INTO rpt_dn (dn, display_name) VALUES (@r, 'Ring ' || @r), (@a, 'Agent ' || @a) ON CONFLICT (dn) DO UPDATE SET display_name = excluded.display_name");
        using var mode = new MultiCompanyMode();
        using var client = XapiHost.Client();
        var period = $"periodFrom={Date(day)},periodTo={Date(day.AddDays(1))}";

        var rings = await Rows(await client.GetAsync($"/xapi/v1/ReportRingGroupStatistics/Pbx.GetRingGroupStatisticsData({period},ringGroupDns='{ring}')"));
        var row = Assert.Single(rings);
        // Only the 14:00 call went through the ring group: 1 received, 1 answered.
        Assert.Equal((ring, 1L, 1L), (row.GetProperty("RingGroupDn").GetString(), row.GetProperty("RingGroupReceivedCount").GetInt64(), row.GetProperty("RingGroupAnsweredCount").GetInt64()));
        row = Assert.Single(await Rows(await client.GetAsync($"/xapi/v1/ReportExtensionsStatisticsByRingGroups/Pbx.GetExtensionsStatisticsByRingGroupsData({period},ringGroupDns='{ring}')")));
        // The agent answered that one call for the ring group.
        Assert.Equal((ring, agent, 1L), (row.GetProperty("RingGroupDn").GetString(), row.GetProperty("ExtensionDn").GetString(), row.GetProperty("ExtensionAnsweredCount").GetInt64()));
        // The group's members only: the agent, answering one call in and one out (the owner has none).
        row = Assert.Single(await Rows(await client.GetAsync($"/xapi/v1/ReportExtensionStatisticsByGroup/Pbx.GetExtensionStatisticsByGroupData(groupNumber='{group.Number}',{period},callArea=0)")));
        // Inbound answered 1 is the 14:00 call, and outbound answered 1 is the 16:00 call.
        Assert.Equal((agent, 1L, 1L), (row.GetProperty("Dn").GetString(), row.GetProperty("InboundAnsweredCount").GetInt64(), row.GetProperty("OutboundAnsweredCount").GetInt64()));
        row = Assert.Single(await Rows(await client.GetAsync($"/xapi/v1/ReportCallCostByExtensionGroup/Pbx.GetCallCostByExtensionGroupData({period},groupFilter='B{agent}',callClass=0)")));
        // groupFilter matches the billing group set on the agent's side of the 16:00 leg, B plus
        // the agent's number. The 1.50 cost was stored on the outside side of that leg.
        Assert.Equal((agent, "National", 1.5m), (row.GetProperty("SrcDn").GetString(), row.GetProperty("CallType").GetString(), row.GetProperty("BillingCost").GetDecimal()));
        // Every call-log filter is empty, 0 or false, so the rows are narrowed by the $filter
        // query.
        var log = $"{period},sourceType=0,sourceFilter='',destinationType=0,destinationFilter='',callsType=0,callTimeFilterType=0,callTimeFilterFrom='',callTimeFilterTo='',hidePcalls=false";
        // Caller ids starting with the agent's number also match the outside caller, the agent's
        // number plus 99. The other extension's call is added by its SourceDn.
        var calls = await Rows(await client.GetAsync($"/xapi/v1/ReportCallLogData/Pbx.GetCallLogData({log})?$filter=" + Uri.EscapeDataString($"startswith(SourceCallerId,'{agent}') or startswith(DestinationCallerId,'{agent}') or SourceDn eq '{other}'")));
        // The 14:00 call gives two rows: outside to ring group at indent 0, then ring group to
        // agent at indent 1. The agent's and the other extension's calls out follow. OrderBy is
        // stable, so moving other last and then agent keeps the server's order of the 14:00 rows.
        Assert.Equal([(0, "10000", ring), (1, ring, agent), (0, agent, "10000"), (0, other, "10000")],
            calls.Select(c => (c.GetProperty("Indent").GetInt32(), c.GetProperty("SourceDn").GetString(), c.GetProperty("DestinationDn").GetString())).OrderBy(c => c.Item2 == other).ThenBy(c => c.Item2 == agent));

        // Each download must be a header plus exactly one line containing the expected text.
        foreach (var (set, download, expected) in new[]
        {
            ("ReportRingGroupStatistics", $"DownloadRingGroupStatistics({period},ringGroupDns='{ring}')", $"Ring {ring},1,1,0"),
            ("ReportExtensionsStatisticsByRingGroups", $"DownloadExtensionsStatisticsByRingGroups({period},ringGroupDns='{ring}')", $"Agent {agent}"),
            ("ReportExtensionStatisticsByGroup", $"DownloadExtensionStatisticsByGroup(groupNumber='{group.Number}',{period},callArea=0)", $"Agent {agent},1,0,1,0,2,0"),
            ("ReportCallCostByExtensionGroup", $"DownloadCallCostByExtensionGroup({period},groupFilter='B{agent}',callClass=0,clientTimeZone='UTC')", "Answered"),
            ("ReportCallLogData", $"DownloadCallLog({log},clientTimeZone='UTC')?$filter=" + Uri.EscapeDataString($"SourceDn eq '{agent}'"), $"Agent {agent}"),
        })
        {
            var csv = await client.GetAsync($"/xapi/v1/{set}/Pbx.{download}");
            var text = await csv.Content.ReadAsStringAsync();
            Assert.True(csv.StatusCode == HttpStatusCode.OK, $"{set}: {(int)csv.StatusCode} {text}");
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.True(lines.Length == 2 && lines[1].Contains(expected), $"{set}: {text}");
        }
        // A client time zone the call log does not know is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/xapi/v1/ReportCallLogData/Pbx.DownloadCallLog({log},clientTimeZone='Nowhere')")).StatusCode);
    }

    [Fact]
    public async Task A_company_owner_sees_the_reports_of_the_company_only()
    {
        PutInCalls();
        var (_, owner) = Company();
        using var mode = new MultiCompanyMode();
        var period = $"periodFrom={Date(day)},periodTo={Date(day.AddDays(1))}";
        // The two extensions go into extensionFilter separated by a space.
        var stats = $"/xapi/v1/ReportExtensionStatistics/Pbx.GetExtensionStatisticsData({period},extensionFilter='{agent} {other}',callArea=0)";
        var log = $"/xapi/v1/ReportCallLogData/Pbx.GetCallLogData({period},sourceType=0,sourceFilter='',destinationType=0,destinationFilter='',callsType=0,callTimeFilterType=0,callTimeFilterFrom='',callTimeFilterTo='',hidePcalls=false)?$filter="
            + Uri.EscapeDataString($"SourceDn eq '{agent}' or SourceDn eq '{other}'");
        var cost = $"/xapi/v1/ReportCallCostByExtensionGroup/Pbx.GetCallCostByExtensionGroupData({period},groupFilter='',callClass=0)?$filter=" + Uri.EscapeDataString($"SrcDn eq '{agent}' or SrcDn eq '{other}'");
        // Sorting the DNs makes each comparison independent of row order.
        static string[] Dns(JsonElement[] rows, string name) => [.. rows.Select(r => r.GetProperty(name).GetString()).Order()];

        // The system's owner sees both extensions' calls ...
        using (var admin = XapiHost.Client())
        {
            Assert.Equal([agent, other], Dns(await Rows(await admin.GetAsync(stats)), "Dn"));
            Assert.Equal([agent, other], Dns(await Rows(await admin.GetAsync(log)), "SourceDn"));
            Assert.Equal([agent, other], Dns(await Rows(await admin.GetAsync(cost)), "SrcDn"));
        }
        // ... the company's owner only those of the company's extension.
        using var client = XapiHost.Client(owner.Number);
        // Signed in as the company's owner, only the agent, the company's extension, is returned;
        // the other extension's calls are left out in all three reports.
        Assert.Equal([agent], Dns(await Rows(await client.GetAsync(stats)), "Dn"));
        Assert.Equal([agent], Dns(await Rows(await client.GetAsync(log)), "SourceDn"));
        Assert.Equal([agent], Dns(await Rows(await client.GetAsync(cost)), "SrcDn"));
        var ringRows = await Rows(await client.GetAsync($"/xapi/v1/ReportRingGroupStatistics/Pbx.GetRingGroupStatisticsData({period},ringGroupDns='{ring}')"));
        // The company's ring group stays visible to its owner.
        Assert.Equal(ring, Assert.Single(ringRows).GetProperty("RingGroupDn").GetString());
    }

    [Fact]
    public async Task Audit_log_and_inbound_rules_reports_are_shown_on_a_single_company_install()
    {
        var before = XapiHost.Ps.GetParameterValue("MULTICOMPANYMODE");
        // The mode is set to 0 directly, without MultiCompanyMode. Restore puts the saved value
        // back when the test ends, even after a failed check.
        XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "0");
        using var restore = new Restore(() => XapiHost.Ps.SetParameter("MULTICOMPANYMODE", before ?? "0"));
        using var client = XapiHost.Client();
        // $top=5 keeps the audit page small, and only the status is checked.
        var audit = await client.GetAsync("/xapi/v1/ReportAuditLog/Pbx.GetAuditLogData()?$top=5");
        Assert.True(audit.StatusCode == HttpStatusCode.OK, await audit.Content.ReadAsStringAsync());
        var auditCsv = await client.GetAsync("/xapi/v1/ReportAuditLog/Pbx.DownloadAuditLog(clientTimeZone='UTC')");
        Assert.Equal(HttpStatusCode.OK, auditCsv.StatusCode);

        var rules = await client.GetAsync("/xapi/v1/ReportInboundRules/Pbx.GetInboundRulesData()");
        Assert.True(rules.StatusCode == HttpStatusCode.OK, await rules.Content.ReadAsStringAsync());
        var rulesCsv = await client.GetStringAsync("/xapi/v1/ReportInboundRules/Pbx.DownloadInboundRules()");
        // The inbound rules CSV starts with its fixed header.
        Assert.StartsWith("Id,Trunk,DID,Name,Destination", rulesCsv);

        // No sign-in, no report.
        using var anonymous = XapiHost.Anonymous();
        // Without sign-in the report answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/xapi/v1/ReportInboundRules/Pbx.GetInboundRulesData()")).StatusCode);
    }

    /// <summary>
    /// Runs the given action once on Dispose, so a using declaration can restore a parameter.
    /// </summary>
    sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
