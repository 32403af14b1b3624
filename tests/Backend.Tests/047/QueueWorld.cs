using Backend.Tests.Part045;
using Npgsql;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part047;

/// <summary>
/// A queue with its agents in the configuration stand-in, the queue manager running in WelleRia's
/// host, and the phone system's core played by the test: it puts callers' legs and dialog records
/// into the store, rings agents for the reroute-to commands the engine sends and answers, cancels
/// or ends legs, as the core reports them. Everything made is removed at Dispose.
/// </summary>
internal sealed class QueueWorld : IAsyncDisposable
{
    private static int next = new Random().Next(100, 800) * 10;
    private static int nextCall = new Random().Next(10000, 90000);
    private readonly List<OMObject> made = new();
    private readonly List<Call> calls = new();
    private readonly DateTime since = DateTime.UtcNow.AddSeconds(-1);

    public PhoneSystem Ps => PhoneSystem.Root;
    public Queue Queue { get; private set; }
    public ExternalLine Line { get; private set; }
    public List<Extension> Agents { get; } = new();
    public WelleRiaHost Host { get; private set; }

    /// <summary>Prompts of the test prompt set: each one a file named after it.</summary>
    public static readonly string[] PromptIds =
    [
        "ERROR", "YOUR_AT_POSITION", "QUEUE_TOBE_CONNECTED", "QUEUE_UNATT", "CB_REQ", "CB_CONFIRM", "CB_BYE", "CANCELLED",
        "NOACTPERF", "PLSENTER", "NUMBER_ENT", "THENPRESPND", "NUM_0", "NUM_1", "NUM_2", "NUM_3", "NUM_4", "NUM_5", "NUM_6",
        "NUM_7", "NUM_8", "NUM_9", "NUM_AND", "NUM_HNDR", "NUM_THSND", "NUM_MLN",
    ];

    /// <summary>A queue (number "77&lt;n&gt;") with <paramref name="agents"/> registered, logged-in agents and a prompt set of its own.</summary>
    public static QueueWorld Create(int agents, PollingStrategyType strategy = PollingStrategyType.RingAll, Action<QueueWorld, Queue> configure = null)
    {
        WelleRiaHost.InstallSampleIni();
        var w = new QueueWorld();
        var n = Interlocked.Add(ref next, 10);
        var tenant = w.Ps.GetTenant();
        // prompt files live under IVRPROMPTPATH (a folder of the run), the set's in Sets/<folder>
        if (w.Ps.GetParameterValue("IVRPROMPTPATH") == null)
            w.Ps.SetParameter("IVRPROMPTPATH", Path.Combine(TestEnvironment.AppData, "Prompts"));
        var set = new PromptSet { PromptSetName = "Queue prompts " + n, Folder = "qset" + n };
        set.Prompts = PromptIds.Select(id => set.CreatePrompt(id, id + ".wav", id)).ToArray();
        set.Save();
        w.made.Add(set);
        for (var i = 1; i <= agents; i++)
        {
            var ext = tenant.CreateExtension($"7{n + i}");
            ext.Enabled = true;
            ext.QueueStatus = QueueStatusType.qsLoggedIn;
            ext.Save();
            w.made.Add(ext);
            var record = new RegistrarRecord();
            w.Track(record).DN = ext;
            record.Contact = $"sip:{ext.Number}@127.0.0.1";
            record.UserAgent = "Test Phone 1.0";
            record.Save();
            w.Agents.Add(ext);
        }
        // a line is always on a gateway (062's listener, alive in the same run, reads it)
        var gateway = w.Ps.CreateGateway();
        gateway.Save();
        w.made.Add(gateway);
        w.Line = tenant.CreateExternalLine(gateway, $"10{n}");
        w.Line.Save();
        w.made.Add(w.Line);
        var q = tenant.CreateQueue($"77{n}");
        q.Name = "Queue " + n;
        q.PollingStrategy = strategy;
        q.RingTimeout = 20;
        q.MasterTimeout = 300;
        q.QueueAgents = w.Agents.Select(a => new QueueAgent { DN = a, QueueStatus = QueueStatusType.qsLoggedIn }).ToArray();
        q.SetProperty("PROMPTSETID", set.Folder);
        q.SetProperty("WRAPUP_TIME", "0");
        w.Queue = q;
        configure?.Invoke(w, q);
        q.Save();
        w.made.Add(q);
        w.Queue = q;
        return w;
    }

    private T Track<T>(T o) where T : OMObject
    {
        made.Add(o);
        return o;
    }

    public async Task<QueueWorld> StartAsync()
    {
        Host = await WelleRiaHost.StartAsync("--Logging:LogLevel:Default=Trace");
        // the worker thread loads the queues, then takes the calls in progress and subscribes
        await WaitFor(() => Log, l => l.Contains("** PollProcessor's thread starts **"), what: "queue manager running");
        await Task.Delay(500);
        return this;
    }

    /// <summary>A caller on the line: the caller's leg, the dialog record and the queue's leg (with its ticket).</summary>
    public Call Dial(string caller = "+15550100")
    {
        var id = Interlocked.Increment(ref nextCall);
        var call = new Call(this, id, "dlg-" + id);
        var outside = Track(new ActiveConnection());
        outside.CallID = id;
        outside.InternalParty = Line;
        outside.ExternalParty = caller;
        outside.Status = ConnectionStatus.Connected;
        outside["caller_name"] = "Caller " + id;
        outside.Save();
        call.Outside = outside;
        var dialog = Ps.CreateStatistics("S_QCALLDIALOG", call.DialogId);
        dialog["dtmf"] = "";
        dialog.update();
        made.Add(dialog);
        call.Dialog = dialog;
        calls.Add(call);
        var leg = Track(new ActiveConnection());
        leg.CallID = id;
        leg.CallConnectionID = 1;
        leg.HistoryIDOfTheCall = "hist-" + id;
        leg.InternalParty = Queue;
        leg.Status = ConnectionStatus.Connected;
        leg["public_qticket"] = "ticket-" + id;
        leg["sip_dialog_set_id"] = call.DialogId;
        leg.Save();
        call.QueueLeg = leg;
        return call;
    }

    /// <summary>The commands of the given name the engine sent to the core since the world was made.</summary>
    public CoreCommand[] Commands(string name) =>
        Ps.GetAll<CoreCommand>().Where(c => c.Name == name && c.Time >= since).OrderBy(c => c.ID).ToArray();

    /// <summary>Waits until <paramref name="check"/> holds (or fails after <paramref name="seconds"/>).</summary>
    public static async Task<T> WaitFor<T>(Func<T> check, Func<T, bool> done, int seconds = 15, string what = "condition")
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = check();
            if (done(value)) return value;
            if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    public static NpgsqlDataSource Db { get; } = NpgsqlDataSource.Create("Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Database=database_single");

    /// <summary>Rows of the table whose column <paramref name="key"/> is <paramref name="value"/>, as column maps.</summary>
    public static List<Dictionary<string, object>> Rows(string table, string key, string value)
    {
        using var cmd = Db.CreateCommand($"select * from {table} where {key} = $1");
        cmd.Parameters.AddWithValue(value);
        using var r = cmd.ExecuteReader();
        var rows = new List<Dictionary<string, object>>();
        while (r.Read())
            rows.Add(Enumerable.Range(0, r.FieldCount).ToDictionary(r.GetName, r.GetValue));
        return rows;
    }

    public string Log => File.Exists(Host?.LogFile) ? ReadShared(Host.LogFile) : "";

    private static string ReadShared(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(s).ReadToEnd();
    }

    /// <summary>An extension that is no agent (an operator, a no-answer destination).</summary>
    public Extension NewExtension()
    {
        var ext = Ps.GetTenant().CreateExtension($"7{Interlocked.Add(ref next, 10) + 9}");
        ext.Save();
        return Keep(ext);
    }

    /// <summary>Keeps <paramref name="o"/> to be removed at the end.</summary>
    public T Keep<T>(T o) where T : OMObject
    {
        made.Add(o);
        return o;
    }

    /// <summary>Rings the agents of the call's reroute-to commands, <paramref name="answering"/> answers, then the call ends and is recorded.</summary>
    public async Task Serve(Call call, int rung, Extension answering)
    {
        var before = Rows("callcent_queuecalls", "q_num", Queue.Number).Count;
        var legs = await call.RingAgents(rung);
        var leg = legs[answering.Number];
        leg.Status = ConnectionStatus.Connected;
        leg.Save();
        await Task.Delay(600);
        call.HangUp();
        await WaitFor(() => Rows("callcent_queuecalls", "q_num", Queue.Number), r => r.Count > before, what: "queue call record");
    }

    public async ValueTask DisposeAsync()
    {
        if (Host != null) await Host.StopAsync();
        foreach (var call in calls)
        {
            foreach (var s in Ps.InitializeStatistics("S_QCALLBACK").Where(s => s.Key == call.QueueLeg?["public_qticket"]))
                try { s.Delete(); } catch { }
            foreach (var c in Ps.GetAll<ActiveConnection>().Where(c => c.CallID == call.Id))
                try { c.Delete(); } catch { }
        }
        foreach (var o in made.AsEnumerable().Reverse())
            try { if (Ps.GetByID<OMObject>(o.ID) != null) o.Delete(); } catch { }
        foreach (var c in Ps.GetAll<ActiveConnection>().Where(c => c.DN?.ID == Queue.ID || Agents.Any(a => a.ID == c.DN?.ID)))
            try { c.Delete(); } catch { }
        foreach (var s in Ps.GetAll<Statistics>().Where(s => s.EntityName?.StartsWith("T0.Q" + Queue.Number) == true))
            try { s.Delete(); } catch { }
        foreach (var table in new[] { "callcent_queuecalls", "callcent_ag_dropped_calls", "callcent_ag_queuestatus" })
        {
            using var cmd = Db.CreateCommand($"delete from {table} where q_num = $1");
            cmd.Parameters.AddWithValue(Queue.Number);
            cmd.ExecuteNonQuery();
        }
    }
}

/// <summary>One caller's call as the core reports it.</summary>
internal sealed class Call(QueueWorld world, int id, string dialogId)
{
    public int Id { get; } = id;
    public string DialogId { get; } = dialogId;
    public ActiveConnection Outside { get; set; }
    public ActiveConnection QueueLeg { get; set; }
    public Statistics Dialog { get; set; }

    /// <summary>The reroute-to commands of this call.</summary>
    public CoreCommand[] Reroutes => world.Commands("reroute-to").Where(c => c.Args["call-id"] == Id.ToString()).ToArray();

    /// <summary>The cancel-reroute commands of this call.</summary>
    public CoreCommand[] Cancels => world.Commands("cancel-reroute").Where(c => c.Args["call-id"] == Id.ToString()).ToArray();

    /// <summary>The service requests (music, prompts, transfers) sent for this call's dialog.</summary>
    public CoreCommand[] ServiceCalls => world.Commands("service-call").Where(c => c.Args.GetValueOrDefault("sip_dialog_id") == DialogId).ToArray();

    /// <summary>Waits for <paramref name="count"/> reroute-to commands and rings each agent: its ringing leg.</summary>
    public async Task<Dictionary<string, ActiveConnection>> RingAgents(int count)
    {
        var reroutes = await QueueWorld.WaitFor(() => Reroutes, r => r.Length >= count, what: $"{count} reroute-to");
        var legs = new Dictionary<string, ActiveConnection>();
        foreach (var r in reroutes)
        {
            var agent = world.Ps.GetDNByNumber(r.Args["destination"]);
            var leg = world.Ps.GetAll<ActiveConnection>().FirstOrDefault(c => c["requested-target-id"] == r.Args["requested-target-id"]);
            if (leg == null)
            {
                leg = new ActiveConnection();
                leg.CallID = Id;
                leg.InternalParty = agent;
                leg.Status = ConnectionStatus.Ringing;
                leg["requested-target-id"] = r.Args["requested-target-id"];
                leg.Save();
            }
            legs[agent.Number] = leg;
        }
        return legs;
    }

    /// <summary>The core ends the ringing legs of the agents whose rings the engine cancelled.</summary>
    public void EndCancelledRings()
    {
        foreach (var cancel in Cancels)
            foreach (var leg in world.Ps.GetAll<ActiveConnection>().Where(c => c["requested-target-id"] == cancel.Args["requested-target-id"]))
                leg.Delete();
    }

    /// <summary>The prompt requests (play_prompt with files) sent for the call, as their file names without folder and extension.</summary>
    public (string id, string[] files)[] Prompts => ServiceCalls
        .Where(c => c.Args["method"] == "play_prompt" && c.Args.ContainsKey("file000"))
        .Select(c => (c.Args["prompt_id"], c.Args.Where(a => a.Key.StartsWith("file")).OrderBy(a => a.Key).Select(a => Path.GetFileNameWithoutExtension(a.Value)).ToArray()))
        .ToArray();

    /// <summary>The blind transfers requested for the call, as their destinations.</summary>
    public string[] Transfers => ServiceCalls.Where(c => c.Args["method"] == "blind_transfer").Select(c => c.Args["dest"]).ToArray();

    /// <summary>The caller presses keys: the core adds them to the dialog record.</summary>
    public void Press(string keys)
    {
        Dialog["dtmf"] = (Dialog["dtmf"] ?? "") + keys;
        Dialog.update();
    }

    /// <summary>The core reports a prompt played to its end.</summary>
    public void PromptPlayed(string promptId)
    {
        Dialog["prompt"] = promptId;
        Dialog.update();
    }

    /// <summary>The caller hangs up: every leg of the call ends.</summary>
    public void HangUp()
    {
        foreach (var c in world.Ps.GetAll<ActiveConnection>().Where(c => c.CallID == Id))
            c.Delete();
    }
}
