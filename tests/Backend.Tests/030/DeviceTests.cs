/*
 * Tests FXS device configuration files, the store of multi-account devices kept per MAC address,
 * and the client for the remote provisioning service. RpsServer plays that service over HTTP on
 * the loopback interface: it queues each request and replies with whatever Answer holds at that
 * moment, so a test can switch the reply between calls. The RPS tests point RPS_URL_CUSTOM at it
 * and set WEB_ROOT_EXT_SEC before Start builds the container. They then compare the query string,
 * the stored key and the logged events.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using _BRIVOLIA.SBC;
using Autofac;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Xunit;

namespace Backend.Tests.Part030;

/// <summary>
/// The remote provisioning service, played on 127.0.0.1: it records each request and answers
/// with <see cref="Answer"/>.
/// </summary>
internal sealed class RpsServer : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly ConcurrentQueue<HttpListenerRequest> Requests = new();
    public (int Status, string Body) Answer = (200, "OK");
    public string Url { get; }

    public RpsServer()
    {
        // Binds port 0 so the OS picks a free port, reads that port, then releases it so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The client gets a full path, and the listener's prefix accepts any path on that port.
        Url = $"http://127.0.0.1:{port}/rps/rps.php";
        // A background loop serves one request at a time. GetContextAsync throws once Dispose
        // closes the listener, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The request is queued before the reply is written, so by the time the client's
                // call returns it is already in Requests.
                Requests.Enqueue(context.Request);
                // Answer is read for each request, so a change made between calls applies to the
                // next reply.
                var body = Encoding.UTF8.GetBytes(Answer.Body);
                context.Response.StatusCode = Answer.Status;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Takes the oldest request and fails the test if none has arrived.
    /// </summary>
    public HttpListenerRequest Next()
    {
        Assert.True(Requests.TryDequeue(out var request));
        return request;
    }

    public void Dispose() => listener.Close();
}

/// <summary>FXS device files, the multi-account device store and the remote provisioning service client.</summary>
public sealed class DeviceTests : TemplatesTestBase
{
    [Fact]
    public void Fxs_file_enables_the_ports_with_lines_and_refuses_devices_it_cannot_fill()
    {
        // $$ raw string: {{Tag}} is interpolated while the single braces of {IF}, {ELSE} and
        // {ENDIF} stay literal.
        WriteTemplate("fxs", $$"""
            <template><header><name>{{Tag}} FXS</name><type>fxs-template</type>
              <models><model ua="{{Tag}}FX">{{Tag}} FXS 2</model></models>
              <enable_extension enable="yes" disable="no"/></header>
            <data><device><field name="NumberOfExtensions">2</field>
              <variable name="%%LINE%%"><option name="line"><value name="Loop start">loop</value></option><result name="loop">LS</result></variable>
              <deviceconfig filename="fxs%%mac_address%%.cfg"><![CDATA[mac=%%mac_address%%
            {IF network=SBC}
            proxy=%%local_sbc_ip%%:%%local_sbc_port%%
            {ELSE}
            server=%%pbx_ip%%:%%pbx_sip_port%%
            {ENDIF}
            line=%%LINE%%
            p1=%%ext_01_enabled%% %%ext_int_num_01%% %%ext_auth_id_01%% %%ext_auth_pw_01%% %%ext_first_name_01%%
            p2=%%ext_02_enabled%% %%ext_int_num_02%%]]></deviceconfig>
            </device></data></template>
            """);
        var ext = NewExtension(Tag + "20");
        var c = Start();
        var device = new MultiaccountDevice
        {
            MacAddress = Tag + "mac", Brand = Tag, Model = Tag + "FX", FxsLineCount = 2,
            FxsLines = [new() { Key = 1, Number = ext.Number }, new() { Key = 2 }],
            Provisioning = new() { Method = ProvType.LocalLan, LocalInterface = "192.0.2.5" },
            VariableChoices = new() { ["%%LINE%%"] = "loop" },
        };
        // The template is found by the device's brand and model and has exactly one file.
        var file = Assert.Single(c.Resolve<IFxsTemplates>().GetFxsTemplate(device)!.DeviceProvFiles);
        var sbcs = c.Resolve<ISbcItemsManager>();

        // Empty lines left where the IF branch was removed are dropped before comparing.
        var text = Encoding.UTF8.GetString(file.GenerateFor(device, sbcs)).ReplaceLineEndings("\n").Split('\n').Where(l => l.Length > 0);
        // Port 1 has a line: "yes" plus the extension's number, auth id, password and first name.
        // Port 2 has none: "no" and an empty number, which leaves a trailing space.
        Assert.Equal(new[] { $"mac={Tag}mac", "server=192.0.2.5:5060", "line=LS", $"p1=yes {ext.Number} auth{ext.Number} pw{ext.Number} Ann", "p2=no " }, text);

        // An SBC name that is not known throws, and the exception carries that name.
        var behindSbc = device with { Provisioning = new() { Method = ProvType.SBC, SbcName = Tag + "-unknown" } };
        Assert.Equal(Tag + "-unknown", Assert.Throws<UnknownSbcAddressException>(() => file.GenerateFor(behindSbc, sbcs)).SbcName);
        // With no choice for %%LINE%%, the file cannot be made.
        var unset = device with { VariableChoices = new() };
        Assert.Equal("Variable %%LINE%% is not set", Assert.Throws<TemplateException>(() => file.GenerateFor(unset, sbcs)).Message);
    }

    [Fact]
    public void Multiaccount_devices_are_stored_per_MAC_and_their_changes_are_announced()
    {
        // A mixed-case MAC, used to check how case is handled.
        var mac = Tag + ":aa";
        // Clears the parameters the store keeps devices under (MLTACC_ plus the uppercase MAC) for
        // both MACs used below.
        SetParameter("MLTACC_" + mac.ToUpperInvariant(), null);
        SetParameter("MLTACC_" + mac.ToUpperInvariant() + "2", null);
        var repo = Start().Resolve<IMultiaccountDeviceRepository>();
        var updated = new List<MultiaccountDevice>();
        var deleted = new List<MultiaccountDevice>();
        repo.Updated += (_, e) => updated.Add(e.MultiaccountDevice);
        repo.Deleted += (_, e) => deleted.Add(e.MultiaccountDevice);

        repo.Save(new MultiaccountDevice
        {
            MacAddress = mac, Name = "Base", Brand = "Acme", FxsLineCount = 2,
            FxsLines = [new() { Key = 1, Number = "100" }, new() { Key = 2 }],
            Provisioning = new() { Method = ProvType.SBC, SbcName = "branch" },
            VariableChoices = new() { ["%%A%%"] = "b" }, Codecs = ["PCMU", "G722"],
        });

        // Found by the uppercase MAC, yet MacAddress keeps the case it was saved with.
        var found = repo.Find(mac.ToUpperInvariant())!;
        Assert.Equal((mac, "Base", "Acme", 2, ProvType.SBC, "branch", "b"),
            (found.MacAddress, found.Name, found.Brand, found.FxsLineCount, found.Provisioning.Method, found.Provisioning.SbcName, found.VariableChoices["%%A%%"]));
        Assert.Equal(new[] { "PCMU", "G722" }, found.Codecs);
        // Only the line with a number is stored; the empty second line is dropped.
        Assert.Equal((1, "100"), (Assert.Single(found.FxsLines).Key, found.FxsLines[0].Number));
        Assert.Contains(repo.GetAll(), d => d.MacAddress == mac);

        found.Name = "Renamed";
        repo.Save(found);
        // Exactly one Updated event: the rename raised it and the first save did not.
        Assert.Equal("Renamed", Assert.Single(updated).Name);

        // a new MAC moves the device
        found.MacAddress = mac + "2";
        repo.Save(found);
        // The old MAC no longer finds anything, and the move raised Deleted for the old address.
        Assert.Null(repo.Find(mac));
        Assert.Equal(mac, Assert.Single(deleted).MacAddress);

        // Remove returns true for a stored device and raises Deleted with its MAC.
        Assert.True(repo.Remove(repo.Find(mac + "2")!));
        Assert.Null(repo.Find(mac + "2"));
        Assert.Equal(mac + "2", deleted[^1].MacAddress);
    }

    [Fact]
    public async Task Rps_registration_stores_a_key_only_when_the_service_accepts_it()
    {
        using var rps = new RpsServer();
        // Both parameters must be set before Start: the client sends requests to RPS_URL_CUSTOM
        // and builds device links from WEB_ROOT_EXT_SEC.
        SetParameter("RPS_URL_CUSTOM", rps.Url);
        SetParameter("WEB_ROOT_EXT_SEC", "https://pbx.test.example:5001/");
        var ext = NewExtension(Tag + "30", first: Tag);
        var service = Start().Resolve<IRpsService>();

        // The tuple holds MAC, vendor and two optional values. On success the service's reply
        // body, OK, is returned.
        Assert.Equal("OK", await service.Register((Tag + "a1", "Acme", null, null), ext));
        var stored = (Extension)Ps.GetDNByNumber(ext.Number);
        var key = stored.GetPropertyValue("RPS_KEY_VALUE");
        var request = rps.Next();
        Assert.Equal(((Tag + "a1").ToUpperInvariant(), "ACME", $"https://pbx.test.example:5001/rps/{ext.Number}:{key}"),
            (request.QueryString["mac"], request.QueryString["vendor"], request.QueryString["url"]));
        Assert.StartsWith("Basic ", request.Headers["Authorization"]);
        // The stored key is eight characters long.
        Assert.Equal(8, key.Length);
        // Exactly one event 10018, naming the extension's full name.
        Assert.Single(Events(10018, Tag + " Lee"));

        Assert.True(service.CheckRpsAccessKey(stored, key));
        Assert.False(service.CheckRpsAccessKey(stored, "wrong"));
        // An expiry one minute in the past, written with the invariant culture, makes even the
        // right key fail.
        stored.SetProperty("RPS_KEY_EXPIRE", DateTimeOffset.UtcNow.AddMinutes(-1).ToString(CultureInfo.InvariantCulture));
        Assert.False(service.CheckRpsAccessKey(stored, key));
        // Each refusal logs event 30043: first Invalid for the wrong key, then Expired.
        Assert.Equal(new[] { "Invalid", "Expired" }, Events(30043, ext.Number).Select(e => e.Args[0]));

        // refused: the service's error is returned and reported with a manual provisioning link
        rps.Answer = (400, "<rps><status>Error: unknown MAC</status></rps>");
        var other = NewExtension(Tag + "31", first: Tag);
        // On a refusal, the status text from the XML body is returned and no key is kept.
        Assert.Equal("Error: unknown MAC", await service.Register((Tag + "a2", "Acme", "sec", null), other));
        Assert.Null(Ps.GetDNByNumber(other.Number).GetPropertyValue("RPS_KEY_VALUE"));
        var reported = Assert.Single(Events(30018, $"Acme (MAC:{Tag}a2)"));
        // The third tuple element, sec, forms the manual link: WEB_ROOT_EXT_SEC +
        // "provisioning/sec/".
        Assert.Equal("https://pbx.test.example:5001/provisioning/sec/", reported.Args[2]);

        rps.Answer = (200, "OK");
        // Unregister takes vendor and MAC, and its request carries method=del.
        await service.Unregister("acme", Tag + "a1");
        Assert.Equal("del", rps.Requests.Last().QueryString["method"]);
    }

    [Fact]
    public async Task Rps_registers_a_multiaccount_device_under_the_dect_user()
    {
        using var rps = new RpsServer();
        SetParameter("RPS_URL_CUSTOM", rps.Url);
        SetParameter("WEB_ROOT_EXT_SEC", "https://pbx.test.example:5001/");
        var service = Start().Resolve<IRpsService>();
        // No Brand is set; the vendor sent is ACME, the first word of the name in uppercase.
        var device = new MultiaccountDevice { MacAddress = Tag + "b1", Name = "Acme Base", Provisioning = new() };

        // This overload returns true on success rather than the reply text.
        Assert.True(await service.Register(device));

        var request = rps.Next();
        // The url uses "dect" where an extension number would go, together with the key the
        // service stored in RpsKey.
        Assert.Equal(("ACME", $"https://pbx.test.example:5001/rps/dect:{device.RpsKey}"), (request.QueryString["vendor"], request.QueryString["url"]));
        Assert.True(service.CheckRpsAccessKey(device, device.RpsKey));
        Assert.False(service.CheckRpsAccessKey(device, "wrong"));
    }
}
