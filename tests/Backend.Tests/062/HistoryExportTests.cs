/*
 * Checks the CSV exports for call history, chat history and chat messages. Each test seeds rows
 * straight into PostgreSQL, calls the export endpoint through a test client, and checks the
 * status, media type, header row and data lines. Data tests use a random key starting with "62"
 * and a random 2005 day, so their rows can be filtered apart from other data and deleted by key in
 * finally. Settings a test changes (chat logging, row cap, multi-company flag) are read first and
 * written back in finally blocks.
 */
using System.Net;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>
/// Area G: the call and chat message exports streamed as CSV from their views over rows put in
/// on a day of 2005 of the test's own (filtered to it with $filter, cut at the row cap, times in
/// the client's zone); the chat history export, refused while no chat log is kept, and for a
/// client time zone it does not know.
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class HistoryExportTests
{
    [Fact]
    public async Task The_chat_history_export_is_refused_while_no_chat_log_is_kept()
    {
        // The current setting is kept so the finally block can restore it; if it had no value, it
        // is restored as "0".
        var before = XapiHost.Ps.GetParameterValue(ParameterDefinitions.EnableChatLogs.Name);
        XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, "0");
        try
        {
            using var client = XapiHost.Client();
            // 'UTC' is a zone name the other tests expect to be accepted, so the Forbidden status
            // here points to the disabled chat log and not to the zone.
            var response = await client.GetAsync("/xapi/v1/ChatHistoryView/Pbx.DownloadChatHistory(clientTimeZone='UTC')");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }
        finally
        {
            XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, before ?? "0");
        }
    }

    [Fact]
    public async Task The_chat_history_export_refuses_an_unknown_client_time_zone()
    {
        // Chat logging is switched on here, so the refusal asserted below cannot be the Forbidden
        // answer from the previous test.
        var before = XapiHost.Ps.GetParameterValue(ParameterDefinitions.EnableChatLogs.Name);
        XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, "1");
        // In multi-company mode the reports policy asks no Paid, which the unlicensed system never has.
        XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "1");
        try
        {
            using var client = XapiHost.Client();
            // 'Nowhere' is not a time zone id, and the export is expected to answer BadRequest.
            var refused = await client.GetAsync("/xapi/v1/ChatHistoryView/Pbx.DownloadChatHistory(clientTimeZone='Nowhere')");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        }
        finally
        {
            // The multi-company flag is reset to "0", not to a saved value.
            XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "0");
            XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, before ?? "0");
        }
    }

    static void Exec(string sql, string key, DateTimeOffset day)
    {
        using var cmd = XapiHost.Services.GetRequiredService<NpgsqlDataSource>().CreateCommand(sql);
        cmd.Parameters.AddWithValue("k", key);
        cmd.Parameters.AddWithValue("d", day);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes an instant as UTC with a trailing Z for OData filter literals; midnight UTC of 2
    /// March 2005 becomes 2005-03-02T00:00:00Z.
    /// </summary>
    static string Date(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>
    /// Seeds two calls on one day and exports them twice: once in full and once with the row cap
    /// set to one.
    /// </summary>
    [Fact]
    public async Task The_call_history_is_exported_from_its_view_filtered_and_cut_at_the_row_cap()
    {
        // For example "6212345". The random part keeps this test's rows apart from other rows, but
        // it does not guarantee uniqueness.
        var key = "62" + Random.Shared.Next(10000, 99999);
        // Next(0, 360) gives 0 to 359 extra days, so the day runs from 1 January to 26 December
        // 2005 at midnight UTC, and day + 1 stays in 2005.
        var day = new DateTimeOffset(2005, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 360));
        // Two calls from the extension to an outside number, at 10:00 (90 s) and 11:00.
        const string seed = """
            WITH ext AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name) VALUES (0, @k, @k, 'Ann ' || @k) RETURNING id),
                 out AS (INSERT INTO cl_party_info (dn_type, dn, caller_number, display_name) VALUES (1, '10000', @k || '77', 'Shop') RETURNING id),
                 c AS (INSERT INTO cl_calls (start_time, end_time, is_answered) SELECT @d + h * interval '1 hour', @d + h * interval '1 hour' + interval '90 seconds', true FROM generate_series(10, 11) h RETURNING id, start_time),
                 p AS (INSERT INTO cl_participants (call_id, info_id, is_inbound, start_time, end_time)
                       SELECT c.id, ext.id, false, c.start_time, c.start_time + interval '90 seconds' FROM c, ext
                       UNION ALL SELECT c.id, out.id, true, c.start_time, c.start_time + interval '90 seconds' FROM c, out RETURNING id, call_id, info_id)
            INSERT INTO cl_segments (call_id, seq_order, src_part_id, dst_part_id, start_time, end_time, type, action_id)
            SELECT c.id, 1, s.id, d.id, c.start_time, c.start_time + interval '90 seconds', 1, 1
            FROM c JOIN p s ON s.call_id = c.id AND s.info_id = (SELECT id FROM ext) JOIN p d ON d.call_id = c.id AND d.info_id = (SELECT id FROM out)
            """;
        // Creates an extension party (dn_type 0) and an outside party. It then adds calls at @d +
        // 10 h and @d + 11 h, each lasting 90 s, with both parties as participants and one segment
        // from the extension to the outside number.
        Exec(seed, key, day);
        // Disposed when the method exits, after the finally block has run.
        using var mode = new MultiCompanyMode();
        var before = XapiHost.Ps.GetParameterValue("REPORT_ROW_LIMIT");
        try
        {
            using var client = XapiHost.Client();
            // Matches segments from the extension that start in [day, day + 1), so both seeded
            // calls qualify.
            var filter = Uri.EscapeDataString($"SrcDn eq '{key}' and SegmentStartTime ge ") + Date(day) + Uri.EscapeDataString(" and SegmentStartTime lt ") + Date(day.AddDays(1));
            var response = await client.GetAsync("/xapi/v1/CallHistoryView/Pbx.DownloadCallHistory()?$filter=" + filter);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
            // TrimEntries strips any '\r' from CRLF line ends, and RemoveEmptyEntries drops the
            // blank line after the last row.
            var lines = (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.Equal("Date and time,From,To,TalkTime", lines[0]);
            // The header plus one line for each of the two calls.
            Assert.Equal(3, lines.Length);
            // The From column shows the display name followed by the number in parentheses.
            Assert.All(lines.Skip(1), l => Assert.Contains($"Ann {key} ({key})", l));

            // At a row cap of one, only the newest call is written.
            XapiHost.Ps.SetParameter("REPORT_ROW_LIMIT", "1");
            lines = (await client.GetStringAsync("/xapi/v1/CallHistoryView/Pbx.DownloadCallHistory()?$filter=" + filter)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.Equal(2, lines.Length);
            // The newest call is the one at 11:00. Because day has offset zero, the expected text
            // is the UTC time of that call.
            Assert.StartsWith(day.AddHours(11).ToString("yyyy-MM-ddTHH:mm:ss"), lines[1]);
        }
        finally
        {
            XapiHost.Ps.SetParameter("REPORT_ROW_LIMIT", before ?? "");
            // The data-modifying CTEs find the calls through participants whose party dn is the
            // key, then delete segments, participants and calls in one statement. The outside
            // party's dn is '10000', so it is removed by its caller number key || '77'.
            Exec("""
                WITH ids AS (SELECT p.call_id FROM cl_participants p JOIN cl_party_info i ON i.id = p.info_id WHERE i.dn = @k),
                     s AS (DELETE FROM cl_segments WHERE call_id IN (SELECT call_id FROM ids)),
                     p AS (DELETE FROM cl_participants WHERE call_id IN (SELECT call_id FROM ids))
                DELETE FROM cl_calls WHERE id IN (SELECT call_id FROM ids);
                DELETE FROM cl_party_info WHERE dn = @k OR caller_number = @k || '77';
                """, key, day);
        }
    }

    /// <summary>
    /// Seeds one web chat with two messages just before midnight UTC and exports it in a Western
    /// European zone.
    /// </summary>
    [Fact]
    public async Task The_chat_history_is_exported_from_its_view_filtered_in_the_client_time_zone_and_cut_at_the_row_cap()
    {
        var key = "62" + Random.Shared.Next(10000, 99999);
        var day = new DateTimeOffset(2005, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 360));
        var chatLogs = XapiHost.Ps.GetParameterValue(ParameterDefinitions.EnableChatLogs.Name);
        // Without chat logging the export answers Forbidden, as the first test shows.
        XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, "1");
        var limit = XapiHost.Ps.GetParameterValue("REPORT_ROW_LIMIT");
        // A visitor's web chat with the extension: the visitor's message at 23:30 UTC, the answer a minute later.
        Exec("""
            WITH c AS (INSERT INTO chat_conversation (is_external, public_name, source) VALUES (true, 'chat ' || @k, 'webrtc') RETURNING id),
                 m AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_name, participant_email, type)
                       SELECT c.id, @k, 'Agent ' || @k, NULL, 0 FROM c UNION ALL SELECT c.id, @k || 'v', 'Visitor', 'v@example.org', 1 FROM c RETURNING id)
            INSERT INTO chat_message (fkid_chat_conversation, party, message, time_sent)
            SELECT c.id, @k || 'v', 'Hi', @d + interval '23 hours 30 minutes' FROM c UNION ALL SELECT c.id, @k, 'Hello', @d + interval '23 hours 31 minutes' FROM c
            """, key, day);
        // Disposed when the method exits.
        using var mode = new MultiCompanyMode();
        try
        {
            using var client = XapiHost.Client();
            // 'W. Europe Standard Time' is a Windows zone id; the expected times below are
            // computed with the IANA id Europe/Berlin.
            var url = "/xapi/v1/ChatHistoryView/Pbx.DownloadChatHistory(clientTimeZone='W. Europe Standard Time')?$filter=" + Uri.EscapeDataString($"ChatName eq 'chat {key}'");
            var response = await client.GetAsync(url);
            var text = await response.Content.ReadAsStringAsync();
            // The message carries the status code and body, so a failure shows why.
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{(int)response.StatusCode} {text}");
            Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.Equal("Date and time,From,Email,To,Type", lines[0]);
            // Newest first, in Berlin's time (the next day), the visitor's e-mail on each line.
            var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            // In 2005 Berlin is UTC+1 or UTC+2, so 23:30 UTC becomes 00:30 or 01:30 on the next
            // day. The Email column holds the visitor's address on both rows, To holds the
            // conversation name and Type holds its source.
            Assert.Equal([$"{TimeZoneInfo.ConvertTime(day.AddHours(23).AddMinutes(31), berlin):yyyy-MM-ddTHH:mm:ss},Agent {key},v@example.org,chat {key},webrtc",
                          $"{TimeZoneInfo.ConvertTime(day.AddHours(23).AddMinutes(30), berlin):yyyy-MM-ddTHH:mm:ss},Visitor,v@example.org,chat {key},webrtc"], lines.Skip(1));

            XapiHost.Ps.SetParameter("REPORT_ROW_LIMIT", "1");
            // With a cap of one row, the output is the header plus one message.
            Assert.Equal(2, (await client.GetStringAsync(url)).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        }
        finally
        {
            XapiHost.Ps.SetParameter("REPORT_ROW_LIMIT", limit ?? "");
            XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, chatLogs ?? "0");
            // Conversation members are deleted last because the first two statements find the
            // conversations through them. LIKE @k || '%' covers both the agent (key) and the
            // visitor (key || 'v').
            Exec("""
                DELETE FROM chat_message WHERE fkid_chat_conversation IN (SELECT fkid_conversation FROM chat_conversation_member WHERE participant_no = @k);
                DELETE FROM chat_conversation WHERE id IN (SELECT fkid_conversation FROM chat_conversation_member WHERE participant_no = @k);
                DELETE FROM chat_conversation_member WHERE participant_no LIKE @k || '%';
                """, key, day);
        }
    }

    /// <summary>
    /// Seeds a group conversation and exports only the agent's message, checking the time zone and
    /// that a line break inside the message is flattened.
    /// </summary>
    [Fact]
    public async Task Chat_messages_are_exported_in_the_client_time_zone_for_the_groups_taking_part()
    {
        // Eight hex characters from a new GUID give each run its own group name. The group is
        // saved before its number is used in the seed.
        var group = GroupHelper.CreateGroup(XapiHost.Ps, "Chats " + Guid.NewGuid().ToString("N")[..8]);
        group.Save();
        var key = "62" + Random.Shared.Next(10000, 99999);
        var day = new DateTimeOffset(2005, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 360));
        var chatLogs = XapiHost.Ps.GetParameterValue(ParameterDefinitions.EnableChatLogs.Name);
        XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, "1");
        // A conversation of the group's extension with a visitor: one message each, at 23:30 UTC.
        Exec("""
            WITH c AS (INSERT INTO chat_conversation (is_external, public_name) VALUES (true, 'chat ' || @k) RETURNING id),
                 m AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_name, participant_email, group_no, type)
                       SELECT c.id, @k, 'Agent ' || @k, NULL, @g, 0 FROM c UNION ALL SELECT c.id, @k || 'v', 'Visitor', 'v@example.org', NULL, 1 FROM c RETURNING id)
            INSERT INTO chat_message (fkid_chat_conversation, party, message, time_sent)
            SELECT c.id, @k, 'Hello' || chr(10) || 'there', @d + interval '23 hours 30 minutes' FROM c UNION ALL SELECT c.id, @k || 'v', 'Hi', @d + interval '23 hours 31 minutes' FROM c
            """.Replace("@g", "'" + group.Number + "'"), key, day);
        using var mode = new MultiCompanyMode();
        try
        {
            using var client = XapiHost.Client();
            // The time range takes the whole seeded day, and the sender condition keeps only the
            // agent's 23:30 message, leaving out the visitor's 23:31 reply.
            var filter = Uri.EscapeDataString("TimeSent ge ") + Date(day) + Uri.EscapeDataString(" and TimeSent lt ") + Date(day.AddDays(1)) + Uri.EscapeDataString($" and SenderParticipantNo eq '{key}'");
            var response = await client.GetAsync("/xapi/v1/ChatMessagesHistoryView/Pbx.DownloadChatMessagesHistory(clientTimeZone='W. Europe Standard Time')?$filter=" + filter);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, text);
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.Equal("Chat ID,Message ID,Date and time,From,Email,To,Message", lines[0]);
            // Exactly one data line remains after splitting on '\n', which shows the line feed
            // inside the message did not start a new CSV line.
            var row = Assert.Single(lines.Skip(1));
            // Written in Berlin's time, which is on the next day.
            var berlin = TimeZoneInfo.ConvertTime(day.AddHours(23.5), TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
            // 23:30 UTC in Berlin falls on the next calendar day.
            Assert.Contains(berlin.ToString("yyyy-MM-ddTHH:mm:ss"), row);
            Assert.Contains($"Agent {key}", row);
            Assert.Contains("Visitor", row);
            // The message's line feed is written as a space.
            Assert.Contains("Hello there", row);
        }
        finally
        {
            XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, chatLogs ?? "0");
            Exec("""
                DELETE FROM chat_message WHERE fkid_chat_conversation IN (SELECT fkid_conversation FROM chat_conversation_member WHERE participant_no = @k);
                DELETE FROM chat_conversation WHERE id IN (SELECT fkid_conversation FROM chat_conversation_member WHERE participant_no = @k);
                DELETE FROM chat_conversation_member WHERE participant_no LIKE @k || '%';
                """, key, day);
            // The group is deleted after the chat rows that refer to its number.
            group.Delete();
        }
    }
}
