/*
 * Pins the exact output of the CMUtils and Security helpers and of MeetingRouter's JSON: hashes
 * and service signatures, URL scheme handling, UTC date text, expiry, ID and image checks, salted
 * upload paths, lenient JSON readers, field sanitizers and the document sent to the router. Each
 * fact calls the static helpers directly with literal input. The tests share no state; the only
 * files involved are two temp files that one test creates and deletes itself.
 */
using McuRouter;
using Newtonsoft.Json.Linq;
using Wm.PortalServer;
using Xunit;

namespace Backend.Tests.Part036;

public class UtilsTests
{
    [Fact]
    public void Hashes_AndServiceAuthPicksSha512ForV2ChannelsElseMd5()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CMUtils.GetMd5("abc"));
        // The stream variant must give the same lowercase hex digest as the string variant for the
        // same UTF-8 bytes.
        Assert.Equal(CMUtils.GetMd5("abc"), CMUtils.GetMd5Stream(new MemoryStream("abc"u8.ToArray())));
        Assert.StartsWith("ddaf35a193617aba", CMUtils.GetSha512("abc"));

        // The signature hashes the path, then the second and third arguments, joined with no
        // separator. The v2 meeting channel path gets SHA-512 and the converter channel path gets
        // MD5.
        Assert.Equal(CMUtils.GetSha512("/meetingchannel/v2" + "r1" + "s1"), CMUtils.GenerateServiceAuth("/meetingchannel/v2", "r1", "s1"));
        Assert.Equal(CMUtils.GetMd5("/converterchannel" + "r1" + "s1"), CMUtils.GenerateServiceAuth("/converterchannel", "r1", "s1"));
    }

    [Fact]
    public void UrlsAreForcedToHttps_AndBackToHostWithNonDefaultPort()
    {
        Assert.Equal("https://router.test.local", CMUtils.ForceUrlWithHttps("router.test.local"));
        Assert.Equal("https://router.test.local", CMUtils.ForceUrlWithHttps("https://router.test.local"));
        // Null input gives an empty string, not null and not a bare scheme.
        Assert.Equal("", CMUtils.ForceUrlWithHttps(null));
        // The default port 443 is dropped together with the scheme, while a non-default port such
        // as 8443 is kept.
        Assert.Equal("router.test.local", CMUtils.ForceUrlWithoutHttps("https://router.test.local:443"));
        Assert.Equal("router.test.local:8443", CMUtils.ForceUrlWithoutHttps("router.test.local:8443"));
    }

    [Fact]
    public void DatesAreUtcText_AndUnreadableTextIsTheDefaultDate()
    {
        // The value starts as UTC and is turned local, so the helpers must convert it back to UTC;
        // the expected text is the same in any machine time zone.
        var local = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc).ToLocalTime();
        Assert.Equal("2026-05-06 07:08:09", CMUtils.DateTimeToMySql(local));
        // The API form uses a T separator and stops at minutes, so the 9 seconds are dropped.
        Assert.Equal("2026-05-06T07:08", CMUtils.DateTimeToApiTime(local));
        Assert.Null(CMUtils.DateTimeToMySql(null));

        var back = CMUtils.MySqlToDateTime("2026-05-06 07:08:09");
        Assert.Equal(new DateTime(2026, 5, 6, 7, 8, 9), back);
        Assert.Equal(DateTimeKind.Utc, back.Kind);
        // Text in another layout is not an error: it gives default(DateTime), which the expiry
        // check below treats as not expired.
        Assert.Equal(default, CMUtils.MySqlToDateTime("06/05/2026"));
    }

    [Fact]
    public void MaintenanceExpiry_PastIsExpired_UnsetOrFutureIsNot()
    {
        Assert.True(CMUtils.CheckPortalExpired(DateTime.UtcNow.AddDays(-1)));
        Assert.False(CMUtils.CheckPortalExpired(DateTime.UtcNow.AddDays(30)));
        // the default date is what an unreadable MAINTENANCEEXPIRATION becomes
        Assert.False(CMUtils.CheckPortalExpired(CMUtils.MySqlToDateTime("")));
    }

    [Fact]
    public void FacilityIdVersionsAndImageHeadersAreChecked()
    {
        Assert.True(CMUtils.IsValidFacilityId("abcde-12345-fghij-67890-klmno"));
        Assert.False(CMUtils.IsValidFacilityId("ABCDE-12345-FGHIJ-67890"));
        Assert.False(CMUtils.IsValidFacilityId(""));
        // Versions compare part by part as numbers, so 1.10 is greater than 1.9 even though it
        // sorts lower as text.
        Assert.True(CMUtils.CompareVersion("1.10", "1.9") > 0);

        var png = Path.GetTempFileName();
        var text = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A]);
            File.WriteAllText(text, "hello");
            CMUtils.CheckValidImage(png);
            // The header check returns normally for the first file and throws a plain Exception
            // for the text file, whose message must contain the given hex text.
            var ex = Assert.Throws<Exception>(() => CMUtils.CheckValidImage(text));
            Assert.Contains("6C6C6568", ex.Message);
        }
        finally
        {
            File.Delete(png);
            File.Delete(text);
        }
    }

    [Fact]
    public void UploadPathsFanOutOverSaltedHashes_AndRefuseShortIds()
    {
        var portal = new SaltString("ps");
        var meeting = new SaltString("ms");
        var session = new SaltString("ss");
        // Each level hashes its value with its own salt appended: FQDN plus portal salt, meeting
        // ID plus meeting salt, session ID plus session salt.
        var p = CMUtils.GetMd5("pbx.test.local" + "ps");
        var m = CMUtils.GetMd5("meeting1" + "ms");
        var s = CMUtils.GetMd5("session1" + "ss");
        // The portal directory fans out over the first three hex characters of its hash, then the
        // full hash; for example, a hash starting 9f2 lands in 9/f/2/9f2….
        var dir = $"{p[0]}/{p[1]}/{p[2]}/{p}";

        Assert.Equal(dir, CMUtils.GenerateUploadDirectory(portalFqdn: "pbx.test.local", portalSalt: portal));
        // The meeting level adds one directory named by the last hex character of the meeting
        // hash, then the full hash. PDF, upload-base and logo paths sit under share/, while the
        // MP4 path does not and files the recording under rec/ by session hash.
        Assert.Equal($"share/{dir}/{m[^1]}/{m}/doc.pdf", CMUtils.GeneratePdfUploadUrl("pbx.test.local", portal, "meeting1", meeting, "doc.pdf"));
        Assert.Equal($"{dir}/{m[^1]}/{m}/rec/{s}.mp4", CMUtils.GenerateMp4UploadUrl("pbx.test.local", portal, "meeting1", meeting, "session1", session));
        Assert.Equal($"share/{dir}/{m[^1]}/{m}/{s}", CMUtils.GenerateUploadBaseUrl("pbx.test.local", portal, "meeting1", meeting, "session1", session));
        Assert.Equal($"share/{dir}/logo", CMUtils.GenerateLogoBaseUrl("pbx.test.local", portal));
        // Input such as the two-character ID m1 or the bare host pbx is refused with these exact
        // messages.
        Assert.Equal("Empty/Invalid meetingId", Assert.Throws<Exception>(() => CMUtils.GeneratePdfUploadUrl("pbx.test.local", portal, "m1", meeting, "d")).Message);
        Assert.Equal("Empty/Invalid portal FQDN", Assert.Throws<Exception>(() => CMUtils.GenerateLogoBaseUrl("pbx", portal)).Message);
    }

    [Fact]
    public void JsonReaders_AsExtensionsOrWithoutDefault_GiveTheValueOrTheDefault()
    {
        var jo = JObject.Parse("{\"guid\":\"g1\",\"count\":\"x\",\"zero\":0,\"on\":true,\"ids\":[1,2],\"bad\":[1,\"a\"],\"empty\":\"\",\"ratio\":null}");

        Assert.Equal("g1", jo.JsonString("guid", null));
        Assert.Equal("g1", CMUtils.JsonString(jo, "guid"));
        Assert.Null(CMUtils.JsonString(jo, "missing"));
        // The text x cannot be read as an int, so the default 7 comes back instead of an
        // exception.
        Assert.Equal(7, jo.JsonInt("count", 7));
        // The NotEmpty reader treats 0 as unset and returns the default 5.
        Assert.Equal(5, jo.JsonIntNotEmpty("zero", 5));
        Assert.True(jo.JsonBool("on", false));
        Assert.Equal([1, 2], jo.JsonIntArray("ids", null));
        // A single non-integer element makes the whole array fall back to the default.
        Assert.Equal([9], jo.JsonIntArray("bad", [9]));
        Assert.Equal("d", jo.JsonStringNotEmpty("empty", "d"));
        // An explicit JSON null gives null rather than the default, while a missing key gives the
        // default 1.5.
        Assert.Null(jo.JsonDouble("ratio", 1.5));
        Assert.Equal(1.5, jo.JsonDouble("missing", 1.5));
    }

    [Fact]
    public void Sanitizers_StripWhatEachFieldMayNotHold()
    {
        // Spaces, slashes and angle brackets are removed, while letters, dot and dash stay; the
        // next call also cuts the result to two characters.
        Assert.Equal("ab.c-d", Security.SanitizeParanoidString("a b/.c-d<>"));
        Assert.Equal("ab", Security.SanitizeParanoidString("a b/.c", 2));
        Assert.Equal("host.test:443", Security.SanitizeSimpleHost("Host.Test:443 /"));
        Assert.Equal("its", Security.SanitizeSimpleString(" it's\" "));
        Assert.Equal("Europe/Rome", Security.SanitizeTimezoneString("Europe/Rome;1"));
        Assert.Equal("ab12*?", Security.SanitizeTokenString("ab12*?xyz"));
        // Non-digits are removed first, turning 12a345678 into 12345678, and the result is then
        // cut to five digits, giving 12345.
        Assert.Equal("12345", Security.SanitizeExtension("12a345678"));
        Assert.Equal("1.2.3", Security.SanitizeVersion("1.2.3/beta"));
        Assert.Equal("", Security.SanitizeVersion("x"));
        // A bare host is lowercased, gets an http scheme and ends with a slash.
        Assert.Equal("http://web.test.local/", Security.SanitizeUrlString("WEB.test.local"));
        Assert.Null(Security.SanitizeParanoidString(null));
    }

    [Fact]
    public void MeetingRouterSerialize_CarriesPollingPinAndNumber_WithEmailsBlanked()
    {
        var meeting = new MeetingObj
        {
            Organizer = new ParticipantDetails { Name = "  ", Email = "ann@test.local", Key = "k1", Extension = "100" },
            Participants = [new ParticipantDetails { Name = "Bob", Email = "bob@test.local", Key = "k2" }],
            MeetingId = "m1", OpenLink = "o1", Logo = "", Theme = "",
            MeetingParams = new MeetingParams { MeetingStart = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), MeetingTitle = "Plan", Note = "", VideoFormat = "hd", Mcu = "" },
        };

        var json = JObject.Parse(new MeetingRouter(meeting, JObject.Parse("{\"q\":1}"), "1234", "+3901").Serialize());

        // A whitespace-only organizer name is replaced by the word Organizer.
        Assert.Equal("Organizer", (string)json["organizer"]["name"]);
        Assert.Equal(JTokenType.Null, json["organizer"]["email"].Type);
        Assert.Equal(JTokenType.Null, json["participants"][0]["email"].Type);
        // The polling object travels as its compact JSON text in a string field, not as a nested
        // object.
        Assert.Equal("{\"q\":1}", (string)json["pollingobj"]);
        Assert.Equal("1234", (string)json["conferencepin"]);
        Assert.Equal("+3901", (string)json["conferencenumber"]);
        Assert.Equal("m1", (string)json["meetingid"]);
    }
}
