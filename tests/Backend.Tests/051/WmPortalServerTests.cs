/*
 * Tests the portal server's JSON shapes and helpers. These cover meeting objects with lower-case
 * keys and UTC start text, and meeting reports read with case-insensitive keys. On-board MCU rows
 * have online and available flags that depend on how old their timestamp is. The remaining tests
 * cover fresh meeting ids and links, logo hashes, and date text for the database. Meeting() builds
 * a complete meeting that the first two tests serialize and then alter as text.
 */
using System.Runtime.Serialization;
using System.Text.Json;
using Wm.PortalServer;
using Xunit;

namespace Backend.Tests.Part051;

public class WmPortalServerTests
{
    /// <summary>
    /// The start carries 250 ms that the text form drops; Logo and Note are empty, and Moderator is
    /// set only on the participant.
    /// </summary>
    static MeetingObj Meeting() => new()
    {
        Organizer = new ParticipantDetails { Name = "Ann", Email = "ann@test.local", Key = "k1", Extension = "100" },
        Participants = [new ParticipantDetails { Name = "Bob", Email = "bob@test.local", Key = "k2", Moderator = 1 }],
        MeetingId = "m1",
        OpenLink = "o1",
        Logo = "",
        Theme = "dark",
        MeetingParams = new MeetingParams
        {
            VideoFormat = "hd",
            MeetingStart = new DateTime(2026, 3, 4, 9, 5, 7, 250, DateTimeKind.Utc),
            MeetingDuration = 60,
            MeetingTitle = "Plan",
            Note = "",
            Mcu = "mcu1",
        },
    };

    [Fact]
    public void MeetingObject_RoundTripsWithStartAsUtcTextAndOmitsUnsetOptionals()
    {
        var json = MeetingObj.Serialize(Meeting());

        // The start is written as yyyy-MM-dd HH:mm:ss, with the 250 ms cut off.
        Assert.Contains("\"meetingstart\":\"2026-03-04 09:05:07\"", json);
        Assert.Contains("\"pbx_extension\":\"100\"", json);
        // Unset optional values are left out rather than written as null.
        Assert.DoesNotContain("needorganizer", json);
        Assert.DoesNotContain("\"moderator\":null", json);
        var back = MeetingObj.Deserialize(json);
        // The round trip therefore compares without milliseconds and comes back with Kind Utc.
        Assert.Equal(new DateTime(2026, 3, 4, 9, 5, 7, DateTimeKind.Utc), back.MeetingParams.MeetingStart);
        Assert.Equal(DateTimeKind.Utc, back.MeetingParams.MeetingStart.Kind);
        Assert.Equal(1, back.Participants[0].Moderator);
        Assert.Equal("100", back.Organizer.Extension);
    }

    [Fact]
    public void MeetingObject_MissingRequiredKeyIsRefused_BadStartTextGivesMinValue()
    {
        var json = MeetingObj.Serialize(Meeting());

        // Removing meetingid together with its trailing comma keeps the JSON valid, so the
        // SerializationException comes from the missing required key alone.
        Assert.Throws<SerializationException>(() => MeetingObj.Deserialize(json.Replace("\"meetingid\":\"m1\",", "")));
        // An ISO start with T does not match the expected text and is read as DateTime.MinValue
        // instead of failing.
        var badStart = MeetingObj.Deserialize(json.Replace("2026-03-04 09:05:07", "2026-03-04T09:05:07"));
        Assert.Equal(DateTime.MinValue, badStart.MeetingParams.MeetingStart);
    }

    [Fact]
    public void Report_ReadsCaseInsensitiveKeysWithNestedLists()
    {
        // Keys differ in case from the property names (organizer_name, MEETINGTITLE) and still
        // bind, including inside the nested lists.
        var report = MeetingReport.Deserialize("""
            {"organizer_name":"Ann","MEETINGTITLE":"Plan","duration":30,
             "participants":[{"name":"Bob","email":"bob@test.local"}],
             "summary":[{"joins":2,"duration":25,"name":"Bob","anonymous":false}],
             "details":[{"join":"2026-03-04T09:00:00Z","duration":10,"organizer":true}]}
            """);

        Assert.Equal("Ann", report.Organizer_Name);
        Assert.Equal("Plan", report.MeetingTitle);
        Assert.Equal("Bob", report.Participants.Single().Name);
        Assert.Equal(2, report.Summary.Single().Joins);
        Assert.True(report.Details.Single().Organizer);
        // Serialize writes property names as declared, e.g. Organizer_Name.
        Assert.Contains("\"Organizer_Name\":\"Ann\"", MeetingReport.Serialize(report));
    }

    [Fact]
    public void OnBoardMcu_TimestampsUseDatabaseTextAndOnlineFollowsFreshness()
    {
        // A Ts five seconds old counts as fresh; row b at five minutes old does not.
        var fresh = DateTime.UtcNow.AddSeconds(-5);
        var rows = new Dictionary<string, OnBoardMcuData>
        {
            ["a"] = new() { Fqdn = "a.test", Ts = fresh, Connected = true, Mcu = new OnBoardMcuDataDetail { Host = "a", Port = 443 } },
            ["b"] = new() { Fqdn = "b.test", Ts = DateTime.UtcNow.AddMinutes(-5), Connected = true },
        };

        var json = OnBoardMcuDataCollection.Serialize(rows);
        // Ts is written as database text in the same format.
        Assert.Contains("\"Ts\":\"" + fresh.ToString("yyyy-MM-dd HH:mm:ss") + "\"", json);
        var back = OnBoardMcuDataCollection.Deserialize(json);
        // Row a is connected with a fresh Ts, so it is Available; row b is connected but stale, so
        // it is neither Online nor Available.
        Assert.True(back["a"].Available);
        Assert.Equal(443, back["a"].Mcu.Port);
        Assert.False(back["b"].Online);
        Assert.False(back["b"].Available);

        // A number where the Ts text is expected throws JsonException, unlike the meeting start,
        // which falls back to MinValue.
        Assert.Throws<JsonException>(() => OnBoardMcuData.Deserialize("{\"Ts\":12345}"));
    }

    [Fact]
    public void OnBoardMeeting_NestsMeetingAndParticipantsWithJoinTimes()
    {
        var meeting = OnBoardMeeting.Deserialize("""
            {"Sessionid":"s1","Start":"2026-03-04 10:00:00","MeetingId":"m1",
             "Parts":{"k2":{"Email":"bob@test.local","Key":"k2","JoinDateTime":"2026-03-04 10:01:02"}}}
            """);

        Assert.Equal(new DateTime(2026, 3, 4, 10, 0, 0, DateTimeKind.Utc), meeting.Start);
        Assert.Equal(new DateTime(2026, 3, 4, 10, 1, 2, DateTimeKind.Utc), meeting.Parts["k2"].JoinDateTime);
        // A null Latitude stays null, and ServerOS 2 reads as Debian12.
        var row = OnBoardMcuRowCollection.Deserialize("""{"r":{"Host":"h","Latitude":null,"ServerOS":2}}""")["r"];
        Assert.Null(row.Latitude);
        Assert.Equal(OnBoardMcuServerOS.Debian12, row.ServerOS);
    }

    [Fact]
    public void FillMeetingData_GivesFreshIdAndLinkEachCall()
    {
        var first = Meeting();
        var second = Meeting();
        // Both calls use the same key, yet their ids and links must differ.
        first.FillMeetingData("same-key");
        second.FillMeetingData("same-key");

        // The id is 14 digits followed by 32 upper-case hex digits, and the link is 40 upper-case
        // hex digits.
        Assert.Matches("^[0-9]{14}[0-9A-F]{32}$", first.MeetingId);
        Assert.Matches("^[0-9A-F]{40}$", first.OpenLink);
        Assert.NotEqual(first.MeetingId, second.MeetingId);
        Assert.NotEqual(first.OpenLink, second.OpenLink);
    }

    [Fact]
    public void LogoHash_ChangesWithTheFile_NullWhenMissing()
    {
        var file = Path.Combine(TestEnvironment.AppData, "logo051.png");
        File.WriteAllText(file, "a");
        // The last-write time is the same both times, so only the file content differs between the
        // two hashes.
        File.SetLastWriteTimeUtc(file, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var before = Utility.LogoHashFromLocalFile(file);
        File.WriteAllText(file, "ab");
        File.SetLastWriteTimeUtc(file, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.Matches("^LOGO:[0-9A-F]{32}$", before);
        Assert.NotEqual(before, Utility.LogoHashFromLocalFile(file));
        // A missing file gives null instead of throwing.
        Assert.Null(Utility.LogoHashFromLocalFile(Path.Combine(TestEnvironment.AppData, "none051.png")));
    }

    [Fact]
    public void DatabaseDateText_IsUtcBothWays_MalformedOrNullGivesMinValue()
    {
        var local = new DateTime(2026, 7, 1, 12, 30, 0, DateTimeKind.Local);
        // Local time is converted to UTC before formatting.
        Assert.Equal(local.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), Utility.DateTimeToMySql(local));
        Assert.Null(Utility.DateTimeToMySql(null));

        var parsed = Utility.MySqlToDateTime("2026-07-01 12:30:00");
        Assert.Equal(new DateTime(2026, 7, 1, 12, 30, 0, DateTimeKind.Utc), parsed);
        Assert.Equal(DateTimeKind.Utc, parsed.Kind);
        // Slash-separated text does not match the format and gives MinValue, as null does.
        Assert.Equal(DateTime.MinValue, Utility.MySqlToDateTime("01/07/2026 12:30"));
        Assert.Equal(DateTime.MinValue, Utility.MySqlToDateTime(null));
    }
}
