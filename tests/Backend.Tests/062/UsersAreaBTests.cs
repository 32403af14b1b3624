/*
 * Tests the users API beyond creation against the test host, and checks the results directly in
 * its store (XapiHost.Ps). Tests make extensions in the 629xx range through NewExtension, save any
 * settings they change, and undo both in finally blocks. Commands finds the core commands whose
 * arguments carry a tag, and Eventually polls for work done in the background. Upload and Wav
 * build greeting uploads. RegisteredPhone writes a phone template, provisions a device for an
 * extension and saves a registrar record, then waits until the host's providers see them; its
 * Dispose removes them again.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using _BRIVOLIA.Mail;
using ConfigurationManagementModel.Phones;
using ExtensionUtils;
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area B: the users' jobs beyond creation (UsersTests), and the caller's own user, through the test host.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class UsersAreaBTests
{
    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>An extension of this area's own number range (629xx), saved in the store.</summary>
    internal static Extension NewExtension(string number, string email = null, string firstName = "AreaB")
    {
        // Deleting a leftover DN with the same number first lets a test rerun after a failed run;
        // GetDNByNumber gives null when there is none, so ?. skips the delete.
        XapiHost.Ps.GetDNByNumber(number)?.Delete();
        var ext = XapiHost.Ps.GetTenant().CreateExtension(number);
        ext.FirstName = firstName;
        ext.LastName = "B" + number;
        ext.EmailAddress = email;
        ext.Save();
        return ext;
    }

    /// <summary>
    /// Numbers with no DN are skipped through ?., so finally blocks may call this even when
    /// creation never happened.
    /// </summary>
    internal static void Remove(params string[] numbers)
    {
        foreach (var number in numbers)
            XapiHost.Ps.GetDNByNumber(number)?.Delete();
    }

    /// <summary>
    /// Matches on the command name and on any argument value containing the tag as a substring. For
    /// example, a tag placed in a SIP contact is found inside a "contact" argument. Callers use
    /// Assert.Single, so exactly one match is expected.
    /// </summary>
    internal static CoreCommand[] Commands(string name, string tag) =>
        XapiHost.Ps.GetAll<CoreCommand>().Where(c => c.Name == name && c.Args.Values.Any(v => v.Contains(tag))).ToArray();

    static async Task<string> Body(HttpResponseMessage response) => await response.Content.ReadAsStringAsync();

    [Fact]
    public async Task A_shared_e_mail_address_is_reported_as_duplicated_and_a_unique_one_is_not()
    {
        // A random Guid in each address keeps other users in the store from sharing it.
        var shared = $"areab.{Guid.NewGuid():N}@example.com";
        var unique = $"areab.{Guid.NewGuid():N}@example.com";
        using var client = XapiHost.Client();
        var ids = new List<int>();
        try
        {
            // Created without numbers: each gets the first free one.
            foreach (var email in new[] { shared, shared, unique })
            {
                var created = await client.PostAsync("/xapi/v1/Users", Json($$"""{ "FirstName": "Dup", "EmailAddress": "{{email}}" }"""));
                var body = await Body(created);
                Assert.True(created.IsSuccessStatusCode, body);
                ids.Add(JsonDocument.Parse(body).RootElement.GetProperty("Id").GetInt32());
            }
            // Three distinct numbers show that each user created without a number took a new free
            // one.
            Assert.Equal(3, ids.Select(id => XapiHost.Ps.GetByID<Extension>(id).Number).Distinct().Count());

            Assert.True(JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/Users({ids[0]})/Pbx.HasDuplicatedEmail()")).RootElement.GetProperty("value").GetBoolean());
            Assert.False(JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/Users({ids[2]})/Pbx.HasDuplicatedEmail()")).RootElement.GetProperty("value").GetBoolean());

            // The shared address is sent upper-cased but expected back in its stored lower-case
            // spelling, so the lookup must ignore case. The unique address must not be listed.
            var listed = await client.PostAsync("/xapi/v1/Users/Pbx.GetDuplicatedEmails", Json($$"""{ "emails": ["{{shared.ToUpperInvariant()}}", "{{unique}}"] }"""));
            var listBody = await Body(listed);
            Assert.True(listed.IsSuccessStatusCode, listBody);
            var value = JsonDocument.Parse(listBody).RootElement.GetProperty("value").EnumerateArray().Select(e => e.GetString()).ToArray();
            Assert.Equal([shared], value);

            // A user that is not there.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/xapi/v1/Users(987654321)/Pbx.HasDuplicatedEmail()")).StatusCode);
        }
        finally
        {
            // Cleans up by id; GetByID may give null if a step already removed the user.
            foreach (var id in ids)
                XapiHost.Ps.GetByID<Extension>(id)?.Delete();
        }
    }

    [Fact]
    public async Task Users_are_exported_as_CSV_and_an_edited_file_is_imported_while_a_non_CSV_file_is_refused()
    {
        // The exported row must carry this group's name, "AreaB Csv", as a field.
        var group = GroupHelper.CreateGroup(XapiHost.Ps, "AreaB Csv");
        group.Save();
        // An installed system has a prompt set, which imported users take.
        PromptSet prompts = null;
        // A prompt set is only made when the store has none, and prompts stays null otherwise. The
        // finally block therefore deletes only a set this test made.
        if (XapiHost.Ps.GetPromptSets().Length == 0)
        {
            prompts = new PromptSet { PromptSetName = "AreaB prompts", Folder = "areab" };
            prompts.Save();
        }
        // ... and a voicemail folder, where an imported user's box is made.
        var boxes = XapiHost.Ps.GetParameterValue("VOICEMAILBOX_PATH");
        var boxFolder = Path.Combine(Path.GetTempPath(), "areab-vm-" + Guid.NewGuid().ToString("N"));
        // Same pattern as the prompt set: a temporary voicemail folder is set only when the
        // setting is empty. The parameter and folder are removed under the same condition.
        if (string.IsNullOrEmpty(boxes)) XapiHost.Ps.SetParameter("VOICEMAILBOX_PATH", boxFolder);
        // Both stay null until known, so the finally block removes only the extensions that were
        // made.
        string number = null, free = null;
        try
        {
            using var client = XapiHost.Client();
            var created = await client.PostAsync("/xapi/v1/Users", Json($$"""{ "FirstName": "Csv", "LastName": "Source", "EmailAddress": "areab.csv@example.com", "Groups": [ { "GroupId": {{group.ID}}, "Rights": { "RoleName": "users" } } ] }"""));
            var createdBody = await Body(created);
            Assert.True(created.IsSuccessStatusCode, createdBody);
            number = JsonDocument.Parse(createdBody).RootElement.GetProperty("Number").GetString();
            // The OData $filter narrows the export to this user, so a header line plus one row is
            // expected.
            var export = await client.GetAsync($"/xapi/v1/Users/Pbx.ExportExtensions()?$filter=Number eq '{number}'");
            var csv = await Body(export);
            Assert.True(export.StatusCode == HttpStatusCode.OK, csv);
            Assert.Equal("text/csv", export.Content.Headers.ContentType?.MediaType);
            // Empty entries are dropped, so a trailing newline does not add a third line.
            var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            // The row starts with number, first name, last name and address, in that order.
            Assert.StartsWith($"{number},Csv,Source,areab.csv@example.com,", lines[1]);
            Assert.Contains(",AreaB Csv,", lines[1]);

            // The same row under the first free number and another address makes a new user.
            free = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/Users/Pbx.GetFirstAvailableExtensionNumber()")).RootElement.GetProperty("Number").GetString();
            Assert.Null(XapiHost.Ps.GetDNByNumber(free));
            // The header is kept, and the row gets the free number in front and a changed address.
            // The import therefore sees a new user rather than the existing one.
            var edited = lines[0] + "\n" + lines[1].Replace(number + ",", free + ",").Replace("areab.csv@", "areab.imported@") + "\n";
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(Encoding.UTF8.GetBytes(edited));
            file.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
            form.Add(file, "file", "users.csv");
            var import = await client.PostAsync("/xapi/v1/Users/Import", form);
            var result = await Body(import);
            Assert.True(import.StatusCode == HttpStatusCode.OK, result);
            Assert.True(JsonDocument.Parse(result).RootElement.GetProperty("importCount").GetInt32() == 1, result);
            // The import is saved in the background.
            var imported = await Eventually(() => XapiHost.Ps.GetDNByNumber(free) as Extension);
            Assert.Equal(("Csv", "areab.imported@example.com"), (imported.FirstName, imported.EmailAddress));

            using var wrong = new MultipartFormDataContent();
            // The same bytes as before, but named users.txt and with no content type set. The
            // refusal with FILE_FORMAT_IS_INCORRECT thus depends on the file's name or type, not
            // its content.
            wrong.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(edited)), "file", "users.txt");
            var refused = await client.PostAsync("/xapi/v1/Users/Import", wrong);
            var refusedBody = await Body(refused);
            Assert.True(refused.StatusCode == HttpStatusCode.BadRequest, refusedBody);
            Assert.Contains("FILE_FORMAT_IS_INCORRECT", refusedBody);
        }
        finally
        {
            if (number != null) Remove(number);
            if (free != null) Remove(free);
            XapiHost.Ps.GetByID<Group>(group.ID)?.Delete();
            if (prompts != null) XapiHost.Ps.GetByID<PromptSet>(prompts.ID)?.Delete();
            if (string.IsNullOrEmpty(boxes)) XapiHost.Ps.DeleteParameter("VOICEMAILBOX_PATH");
            if (Directory.Exists(boxFolder)) Directory.Delete(boxFolder, true);
        }
    }

    [Fact]
    public async Task A_welcome_e_mail_is_requested_and_mailed_by_the_maintenance_program_to_the_SMTP_listener()
    {
        var email = $"areab.welcome.{Guid.NewGuid():N}@example.com";
        var ext = NewExtension("62915", email, "Welcome");
        // Every mail setting the test changes is saved first. Absent ones map to null, and the
        // finally block deletes those instead of setting them.
        var names = new[] { "MAIL_SERVER_TYPE", "MLSRVADDR", "MLSRVPORT", "MLFROMADDR", "MAILTEMPLATE_EXTWELCOME_DEFAULT" };
        var before = names.ToDictionary(n => n, n => XapiHost.Ps.GetParameterValue(n));
        // A local SMTP listener; its Port is written into MLSRVPORT below so the sender delivers
        // to it.
        using var inbox = new Part025.SmtpInbox();
        try
        {
            using var client = XapiHost.Client();
            // The endpoint only flags the request: it answers 204 and sets REQUEST_WELCOME_EMAIL
            // to "1" on the extension, and no mail is sent yet.
            var sent = await client.PostAsync($"/xapi/v1/Users({ext.ID})/Pbx.SendWelcomeEmail", Json("{}"));
            Assert.True(sent.StatusCode == HttpStatusCode.NoContent, await Body(sent));
            Assert.Equal("1", ((Extension)XapiHost.Ps.GetDNByNumber("62915")).GetPropertyValue("REQUEST_WELCOME_EMAIL"));
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/xapi/v1/Users(987654321)/Pbx.SendWelcomeEmail", Json("{}"))).StatusCode);

            // The maintenance program (025) mails the request through the SMTP server of the settings.
            XapiHost.Ps.SetParameter("MAIL_SERVER_TYPE", "Custom");
            XapiHost.Ps.SetParameter("MLSRVADDR", "127.0.0.1");
            XapiHost.Ps.SetParameter("MLSRVPORT", inbox.Port.ToString());
            XapiHost.Ps.SetParameter("MLFROMADDR", "pbx@example.com");
            // The installed welcome template.
            XapiHost.Ps.SetParameter("MAILTEMPLATE_EXTWELCOME_DEFAULT", "<mail><subject>Welcome %%EXTFIRSTNAME%%</subject><body>Your extension is %%EXTNUMBER%%.</body></mail>");
            // The sender is built directly from the host's store and mail service with null
            // loggers. It is started here and stopped in the inner finally block, so it does not
            // outlive the test.
            using var models = new _torreLin.ObjectModelManager.ObjModelManager(XapiHost.Ps, NullLogger<_torreLin.ObjectModelManager.ObjModelManager>.Instance);
            var sender = new _torreLin.OtherTasks.WelcomeEmailSender(XapiHost.Ps, models, XapiHost.Services.GetRequiredService<IMailSenderService>(),
                NullLogger<_torreLin.OtherTasks.WelcomeEmailSender>.Instance);
            await sender.StartAsync(CancellationToken.None);
            try
            {
                var mail = await Eventually(() => inbox.Messages.Where(m => m.To == email).Select(m => m.Data).FirstOrDefault());
                Assert.Contains("Your extension is 62915", mail);
                // Eventually stops only on a non-null value, so the probe gives "" once the flag
                // is cleared and null while it remains. The cleared flag shows the sender took up
                // the request.
                await Eventually(() => ((Extension)XapiHost.Ps.GetDNByNumber("62915")).GetPropertyValue("REQUEST_WELCOME_EMAIL") == null ? "" : null);
            }
            finally
            {
                await sender.StopAsync(CancellationToken.None);
            }
        }
        finally
        {
            foreach (var (name, value) in before)
                if (value is null) XapiHost.Ps.DeleteParameter(name);
                else XapiHost.Ps.SetParameter(name, value);
            Remove("62915");
        }
    }

    [Fact]
    public async Task A_users_phone_is_reprovisioned_and_a_call_is_placed_from_it_both_recorded_by_the_core()
    {
        // "b" plus ten hex digits of a Guid makes an 11-character tag. It goes into the template
        // name, model, secret and SIP contact, so Commands can pick out this test's commands.
        var tag = "b" + Guid.NewGuid().ToString("N")[..10];
        var phone = RegisteredPhone.Create("62916", tag);
        try
        {
            using var client = XapiHost.Client();
            var reprovisioned = await client.PostAsync("/xapi/v1/Users/Pbx.ReprovisionPhone", Json($$"""{ "mac": "{{phone.Mac}}" }"""));
            Assert.True(reprovisioned.StatusCode == HttpStatusCode.NoContent, await Body(reprovisioned));
            // One reboot-phone command is expected. Its event is check-sync, the resync event of
            // the template RegisteredPhone writes, and its contact is the one registered.
            var reboot = Assert.Single(Commands("reboot-phone", tag));
            Assert.Equal(("check-sync", phone.Contact), (reboot.Args["event"], reboot.Args["contact"]));
            // A phone nobody has.
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/xapi/v1/Users/Pbx.ReprovisionPhone", Json("""{ "mac": "000b82629999" }"""))).StatusCode);

            // The call is answered with FinalStatus "Processed". A single tagged MakeCall command
            // must then record dn as origin and the dialled number as destination.
            var call = await client.PostAsync("/xapi/v1/Users/Pbx.MakeCall", Json("""{ "destination": "62999", "dn": "62916" }"""));
            var callBody = await Body(call);
            Assert.True(call.StatusCode == HttpStatusCode.OK, callBody);
            Assert.True(JsonDocument.Parse(callBody).RootElement.TryGetProperty("FinalStatus", out var status), callBody);
            Assert.Equal("Processed", status.GetString());
            var made = Assert.Single(Commands("MakeCall", tag));
            Assert.True(made.Args.TryGetValue("origin", out var origin), string.Join(";", made.Args));
            Assert.Equal(("62916", "62999"), (origin, made.Args["destination"]));

            // A number that is not a user.
            var refused = await client.PostAsync("/xapi/v1/Users/Pbx.MakeCall", Json("""{ "destination": "62999", "dn": "62998" }"""));
            var refusedBody = await Body(refused);
            Assert.True(refused.StatusCode == HttpStatusCode.BadRequest, refusedBody);
            Assert.Contains("NOT_FOUND", refusedBody);
        }
        finally
        {
            // Dispose removes the tagged commands, the registrar record, the extension and the
            // template file.
            phone.Dispose();
        }
    }

    [Fact]
    public async Task A_greeting_is_uploaded_listed_downloaded_recorded_by_call_and_deleted_while_an_unsupported_wave_is_refused()
    {
        var ext = NewExtension("62917");
        // The greetings folder is removed in the finally block together with everything written
        // into it.
        var folder = XapiHost.Ps.GetGreetingsPath("62917");
        try
        {
            using var client = XapiHost.Client();
            // An 8000 Hz wave is accepted; the 16000 Hz one below gets 415 and is not written to
            // the folder.
            var wav = Wav(8000);
            var uploaded = await client.PostAsync($"/xapi/v1/Users({ext.ID})/UploadGreeting", Upload(wav, "hello.wav"));
            Assert.True(uploaded.StatusCode == HttpStatusCode.NoContent, await Body(uploaded));

            var list = JsonDocument.Parse(await client.GetStringAsync($"/xapi/v1/Users({ext.ID})/Greetings")).RootElement.GetProperty("value");
            Assert.Equal(["hello.wav"], list.EnumerateArray().Select(g => g.GetProperty("Filename").GetString()));

            var download = await client.GetAsync($"/xapi/v1/Users/Pbx.DownloadGreeting(userId={ext.ID},fileName='hello.wav')");
            Assert.True(download.StatusCode == HttpStatusCode.OK, await Body(download));
            // The download must return the uploaded bytes unchanged.
            Assert.Equal(wav, await download.Content.ReadAsByteArrayAsync());

            // A wave the phone system cannot play is not kept.
            var refused = await client.PostAsync($"/xapi/v1/Users({ext.ID})/UploadGreeting", Upload(Wav(16000), "wide.wav"));
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, refused.StatusCode);
            Assert.False(File.Exists(Path.Combine(folder, "wide.wav")));

            // Recording a greeting by phone: the core is asked to call the user's phone and record into the folder.
            var recorded = await client.PostAsync($"/xapi/v1/Users({ext.ID})/Pbx.MakeCallUserRecordGreeting", Json("""{ "filename": "byphone.wav", "dn": "62917" }"""));
            Assert.True(recorded.StatusCode == HttpStatusCode.NoContent, await Body(recorded));
            // The command is found by the full path of byphone.wav inside the user's greetings
            // folder. It is deleted after the checks so it is not left in the store.
            var call = Assert.Single(Commands("make-call", Path.Combine(folder, "byphone.wav")));
            Assert.Equal(("RecordFile", "62917"), (call.Args["kind"], call.Args["extension"]));
            call.Delete();

            var deleted = await client.DeleteAsync($"/xapi/v1/Users({ext.ID})/DeleteGreeting/hello.wav");
            Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
            // A second delete of the same file gives 404, as it no longer exists.
            Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/xapi/v1/Users({ext.ID})/DeleteGreeting/hello.wav")).StatusCode);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Remove("62917");
        }
    }

    [Fact]
    public async Task The_operator_and_the_callers_own_user_are_not_deleted_and_another_user_is()
    {
        var op = NewExtension("62918");
        var own = NewExtension("62919");
        var other = NewExtension("62920");
        // The operator setting is saved and pointed at 62918, then restored, or deleted if it was
        // absent.
        var operatorBefore = XapiHost.Ps.GetParameterValue(ParameterDefinitions.OperatorExt.Name);
        XapiHost.Ps.SetParameter(ParameterDefinitions.OperatorExt.Name, "62918");
        try
        {
            // An admin signed in as 62919.
            using var client = XapiHost.Client("62919", "system_admins");
            var refusedOperator = await client.DeleteAsync($"/xapi/v1/Users({op.ID})");
            Assert.Contains("OPERATOR_CANNOT_BE_DELETED", await Body(refusedOperator));
            Assert.Equal(HttpStatusCode.BadRequest, refusedOperator.StatusCode);
            var refusedOwn = await client.DeleteAsync($"/xapi/v1/Users({own.ID})");
            Assert.Contains("USER_EXTENSION_CANNOT_BE_DELETED", await Body(refusedOwn));

            var deleted = await client.DeleteAsync($"/xapi/v1/Users({other.ID})");
            Assert.True(deleted.IsSuccessStatusCode, await Body(deleted));
            // Only the third user is gone; the operator and the caller remain.
            Assert.Null(XapiHost.Ps.GetDNByNumber("62920"));
            Assert.NotNull(XapiHost.Ps.GetDNByNumber("62918"));
            Assert.NotNull(XapiHost.Ps.GetDNByNumber("62919"));
        }
        finally
        {
            if (operatorBefore is null) XapiHost.Ps.DeleteParameter(ParameterDefinitions.OperatorExt.Name);
            else XapiHost.Ps.SetParameter(ParameterDefinitions.OperatorExt.Name, operatorBefore);
            Remove("62918", "62919", "62920");
        }
    }

    [Fact]
    public async Task A_user_reads_and_patches_their_own_user_but_may_not_change_their_name()
    {
        NewExtension("62921", "areab.me@example.com", "Me");
        try
        {
            // Signed in as 62921 with the plain users role, so MyUser resolves to that extension.
            using var client = XapiHost.Client("62921", "users");
            var me = JsonDocument.Parse(await client.GetStringAsync("/xapi/v1/MyUser")).RootElement;
            Assert.Equal(("62921", "Me"), (me.GetProperty("Number").GetString(), me.GetProperty("FirstName").GetString()));

            var patched = await client.PatchAsync("/xapi/v1/MyUser", Json("""{ "Mobile": "+4962921" }"""));
            Assert.True(patched.IsSuccessStatusCode, await Body(patched));
            Assert.Equal("+4962921", ((Extension)XapiHost.Ps.GetDNByNumber("62921")).GetMobileNumber());

            // Changing the first name gets 403, and the store still holds "Me".
            var renamed = await client.PatchAsync("/xapi/v1/MyUser", Json("""{ "FirstName": "Other" }"""));
            Assert.Equal(HttpStatusCode.Forbidden, renamed.StatusCode);
            Assert.Equal("Me", ((Extension)XapiHost.Ps.GetDNByNumber("62921")).FirstName);
        }
        finally
        {
            Remove("62921");
        }
    }

    /// <summary>
    /// The probe runs before the deadline is checked, so it runs at least once even with seconds 0.
    /// It is then retried every 100 ms, about 200 times over the default 20 seconds. A timeout
    /// fails the test with "timed out". T is a class, so null means "not yet".
    /// </summary>
    internal static async Task<T> Eventually<T>(Func<T> probe, int seconds = 20) where T : class
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (probe() is { } found) return found;
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// The file goes under the form field "file" with type audio/wav and the name given.
    /// </summary>
    static MultipartFormDataContent Upload(byte[] data, string name)
    {
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(data);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", name);
        return form;
    }

    /// <summary>A short 16-bit mono PCM wave at the rate given.</summary>
    static byte[] Wav(int rate)
    {
        // Writes a 44-byte header and then 320 zero data bytes, 364 bytes in all. The RIFF size is
        // 36 + 320 = 356, the file length less 8. The fmt chunk is 16 bytes: format 1 (PCM), one
        // channel, the rate, rate*2 bytes a second, block align 2 and 16 bits per sample. The 320
        // bytes hold 160 samples, which is 20 ms at 8000 Hz.
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        var data = new byte[320];
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        w.Flush();
        return ms.ToArray();
    }
}

/// <summary>
/// A user's desk phone registered from 192.0.2.10, of a phone template of its own in the templates folder
/// (as 040's provisioning tests lay it out), so that the registered-devices view lists it.
/// </summary>
internal sealed class RegisteredPhone : IDisposable
{
    /// <summary>
    /// Tag and TemplateFile are what Dispose uses to find this phone's commands and template file
    /// again.
    /// </summary>
    public string Mac, Contact, Number, Tag, TemplateFile;
    public Extension Extension;
    public RegistrarRecord Registrar;

    public static RegisteredPhone Create(string number, string tag)
    {
        var phone = new RegisteredPhone { Number = number, Tag = tag, TemplateFile = tag + "-phones.xml" };
        // The first 6 bytes of a new Guid, as 12 lower-case hex digits, serve as the phone's MAC.
        phone.Mac = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..6]).ToLowerInvariant();
        var path = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "phones", phone.TemplateFile);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The template's model ua is "{tag}UA" and its model name is "{tag} Model". Its resync
        // event is check-sync, which the reprovision test expects in the reboot-phone command.
        File.WriteAllText(path, $"""
            <template>
              <header><name>{tag} Phone</name><type>phone-template</type>
                <models><model ua="{tag}UA">{tag} Model</model></models>
                <resyncParams><event>check-sync</event></resyncParams>
                <firmwareParams><event>check-sync;reboot=true</event></firmwareParams>
                <rebootParams><event>reboot</event></rebootParams>
              </header>
              <data><device><type>phone</type><deviceconfig filename="%%mac_address%%.cfg"><![CDATA[mac=%%mac_address%%]]></deviceconfig></device></data>
            </template>
            """);
        var templates = XapiHost.Services.GetRequiredService<IPhoneTemplates>();
        // Blocks until the template service lists the model from the new file, so the device saved
        // below can name it.
        Wait(() => templates.Phones.Any(t => t.Name == tag + " Model"));
        phone.Extension = UsersAreaBTests.NewExtension(number);
        // A local-LAN phone device ties the MAC, the template file and the model name together. It
        // is then attached to the extension and saved with it.
        var local = LocalPhoneDevice.CreatePhoneDevice();
        local.ProvisionType = ProvType.LocalLan;
        local.Secret = "sec" + tag;
        var pd = new PhoneDevice { MAC = phone.Mac, TemplateFilename = phone.TemplateFile, ProvisioningFilename2 = tag + " Model", Interface = "192.0.2.5" };
        local.Save(pd);
        phone.Extension.PhoneDevices = [pd];
        phone.Extension.Save();
        // The tag is a parameter of the contact, so commands carrying the contact match
        // Commands(name, tag).
        phone.Contact = $"<sip:{number}@192.0.2.10:5062;{tag}>";
        // The user agent begins with the template's ua value, "{tag}UA".
        phone.Registrar = new RegistrarRecord { DN = phone.Extension, UserAgent = $"{tag}UA 1.2.3", Contact = phone.Contact };
        phone.Registrar["route"] = "";
        phone.Registrar.Save();
        var devices = XapiHost.Services.GetRequiredService<ICfgNetworkDevicesProvider>();
        // Blocks until the network-devices provider returns the new registrar record.
        Wait(() => devices.GetRegistrarById(phone.Registrar.ID) != null);
        return phone;
    }

    /// <summary>
    /// A blocking twin of Eventually for the synchronous Create, with the same 20-second limit and
    /// 100 ms pause.
    /// </summary>
    static void Wait(Func<bool> probe)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!probe())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Tagged commands go first, then the registrar record and the extension, and the template
        // file last.
        foreach (var command in XapiHost.Ps.GetAll<CoreCommand>().Where(c => c.Args.Values.Any(v => v.Contains(Tag))))
            command.Delete();
        XapiHost.Ps.GetByID<RegistrarRecord>(Registrar.ID)?.Delete();
        UsersAreaBTests.Remove(Number);
        File.Delete(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "phones", TemplateFile));
    }
}
