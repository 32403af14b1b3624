/*
 * Tracks voice quality statistics for the legs of live calls and turns them into reports when legs
 * or whole calls end. Connection updates and media statistic notifications arrive through the
 * registered handlers. Each media endpoint is paired with its connection in CallStats and
 * ActiveConnections, and legs are grouped by call ID in MonitoredCalls. When a leg's statistics
 * are deleted, two legs are chosen for a report, which is raised as an event, written to the log
 * and inserted into cl_quality in the background. All shared dictionaries are guarded by SyncRoot,
 * and the echo test numbers are swapped atomically when their parameters change.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using System.Text.Json;

namespace _BRIVOLIA.QualityMonitor;

using Extension = SOLLAVEX.Configuration.Extension;

/// <summary>
/// Runs as a hosted service: StartAsync must run before any notifications are handled, and
/// StopAsync disposes the instance.
/// </summary>
public sealed class CallMonitor : PsTypeEventListener<ActiveConnection>, ICallMonitor, IHostedService
{
    public const string MonitorProperty = "FORCE_MS_REPORT";
    public const string ExpiresProperty = "FORCE_MS_EXPIRE";
    public const string MSEndpointName = "msep_id";
    public const string MediaStats = "MEDIASTATS";
    public const string EchoTestParameter = "ECHOTEST";
    public const string EchoTestCBParameter = "CBTEST";
    public const string EchoTestName = "BRIVOLIA Echo Test";
    public const string IVRName = "BRIVOLIA IVR";
    public const string CallSaveParameter = "CHR_HISTORY_ID_SAVE";
    public const string CallDumpParameter = "CHR_HISTORY_ID_DUMP";
    
    /// <summary>
    /// Reused for every log event so the serialized report is multi-line JSON.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Guards CallStats, ActiveConnections, MonitoredCalls, CallHistory and MonitoredDNs; private
    /// helpers such as InitCallLeg and Monitor(DN, ...) touch these without locking and rely on the
    /// caller holding this lock.
    /// </summary>
    private readonly object SyncRoot = new();
    private readonly IPhoneSystem PhoneSystem;
    private readonly IDbOperationAsync Database;
    private readonly ILogger<CallMonitor> logger;

    // endpoint: CallLeg
    private readonly Dictionary<string, CallLeg> CallStats = new();
    // endpoint: ActiveConnection
    private readonly Dictionary<string, ActiveConnection> ActiveConnections = new();
    // callId: CallLeg[]
    private readonly Dictionary<int, List<CallLeg>> MonitoredCalls = new();
    // callHistoryId
    private readonly HashSet<string> CallHistory = new();
    // dnId : number
    private readonly Dictionary<int, (string number, long expires)> MonitoredDNs = new();
    /// <summary>
    /// Read once in the constructor and then replaced through Interlocked.Exchange whenever the
    /// matching parameter notification arrives.
    /// </summary>
    private string EchoTestIVR;
    private string EchoTestCBIVR;
    /// <summary>
    /// Created without a schedule, so it does not fire until StartAsync calls Change.
    /// </summary>
    private readonly System.Threading.Timer ExpirationTimer;
    
    public CallMonitor(IPhoneSystem phoneSystem, IDbOperationAsync database, ILogger<CallMonitor> logger)
    {
        PhoneSystem = phoneSystem;
        Database = database;
        this.logger = logger;
        // Captures the current echo test numbers so that calls to them are monitored automatically
        // from the start.
        EchoTestIVR = PS.GetParameterValue(EchoTestParameter);
        EchoTestCBIVR = PS.GetParameterValue(EchoTestCBParameter);
        ExpirationTimer = new(CheckExpiredDNs);
    }
    
    public Task StartAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Starting");
        // The DN load and the handler subscription share one lock, so a notification cannot touch
        // MonitoredDNs until the initial load has finished.
        lock (SyncRoot)
        {
            LoadMonitoredDNs();
            
            // Inserts and updates share one handler, because both paths only need to re-read the
            // current object.
            PS.Inserted += PSUpdated;
            PS.Updated += PSUpdated;
            PS.Deleted += PSDeleted;

            // Connection creation and update are treated alike by ACUpdated; deletions go to
            // ACDeleted.
            SetTypeHandler(ACUpdated, ACUpdated, ACDeleted);
            
            // Checks for expired DN monitoring once a minute, with the first check one minute
            // after start.
            ExpirationTimer.Change(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
        logger.LogInformation("Started");
        return Task.CompletedTask;
    }
    
    public Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Stopping");
        Dispose();
        logger.LogInformation("Stopped");
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Stops the base listener first, then detaches the timer and notification handlers under the
    /// lock so that none is removed while a handler holds it.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        lock (SyncRoot)
        {
            ExpirationTimer.Dispose();
            PS.Inserted -= PSUpdated;
            PS.Updated -= PSUpdated;
            PS.Deleted -= PSDeleted;
        }
    }

    /// <summary>
    /// Allows monitoring when the requester shares at least one group with the target in which the
    /// requester's rights permit operations. Only the target's memberships that are not hidden and
    /// whose role is not "observers" count: if the target is a visible member of group 7 and the
    /// requester is in group 7 with performOperations true, the result is true.
    /// </summary>
    public static bool CanMonitorUser(DN ext, DN target)
    {
        var targetGroups = target.GroupMembership.Where(m =>
            m.CumulativeRights.rolename != "observers" && !m.IsHidden()).Select(x => x.Group.ID).ToHashSet();

        return ext.GroupMembership.Any(x =>
            targetGroups.Contains(x.Group.ID) && x.CumulativeRights.performOperations == true);
    }
    
    /// <summary>
    /// Changes only the DN properties and saves them; MonitoredDNs itself is updated when the
    /// resulting DN update notification reaches PSUpdated_ActiveMonitor.
    /// </summary>
    public void MonitorDNs(string[] dns, bool onOff, TimeSpan? expires)
    {
        // Numbers that resolve to no DN are dropped by OfType, and the disposer releases every
        // fetched DN when the method ends.
        using var disposer = dns.Select(x => PS.GetDNByNumber(x)).OfType<DN>().ToArray().GetDisposer();
        foreach (var dn in disposer)
        {
            if (onOff)
            {
                dn.SetProperty(MonitorProperty, "1");
                if (!expires.HasValue)
                {
                    dn.DeleteProperty(ExpiresProperty);
                    DebugLog($"Monitor for DN {dn.Number} switched on by request (no expiration)");
                }
                else
                {
                    // The expiry is stored as Unix seconds; for example, a two-hour request made
                    // at 1000000000 stores "1000007200".
                    dn.SetProperty(ExpiresProperty, (DateTimeOffset.UtcNow.Add(expires.Value))
                        .ToUnixTimeSeconds().ToString());
                    DebugLog($"Monitor for DN {dn.Number} switched on by request (expires in {expires.Value})");
                }
            }
            else
            {
                dn.SetProperty(MonitorProperty, "0");
                dn.DeleteProperty(ExpiresProperty);
                DebugLog($"Monitor for DN {dn.Number} switched off by request");
            }

            // A failed save of one DN is ignored and the loop goes on with the next.
            try
            {
                dn.Save();
            }
            catch (SOLLAVEX.Configuration.Exceptions.ObjectSavingException) { }
        }
    }
    
    /// <summary>
    /// Copies the values under the lock and builds the result objects outside it.
    /// </summary>
    public MonitoringState[] GetMonitoredDNs()
    {
        (string Number, long Expires)[] dns;
        lock (SyncRoot)
        {
            dns = MonitoredDNs.Values.ToArray();
        }
        return dns.Select(x => new MonitoringState(x.Number, x.Expires)).ToArray();
    }

    /// <summary>
    /// A null onOff toggles the current state: if the call is already in MonitoredCalls, monitoring
    /// is requested off, otherwise on.
    /// </summary>
    public void MonitorCall(int callId, bool? onOff)
    {
        if (onOff is null)
        {
            onOff = !IsCallMonitored(callId);
            DebugLog($"Monitor call {callId}: {!onOff} -> {onOff}");
        }
        else
            DebugLog($"Monitor call {callId}: {onOff}");
        Monitor(callId, onOff.Value);
    }
    
    public void MonitorCallLeg(int callId, int legId, bool onOff)
    {
        DebugLog($"Monitor call {callId}.{legId} {onOff}");
        RequestMSReport(callId, legId, onOff);
    }

    /// <summary>
    /// Returns false when the connection or the requester's DN is missing or the requester is not
    /// allowed. A requester who is the connection's own DN or its external party is always allowed,
    /// and anyone else must pass CanMonitorUser.
    /// </summary>
    public bool RequestReportForActiveConnection(int acId, string requestor)
    {
        var ac = PS.GetByID<ActiveConnection>(acId);
        if (ac is null)
        {
            DebugLog($"Monitor AC {acId}: no such call leg");
            return false;
        }
        using var ext = PhoneSystem.GetDNByNumber(requestor);
        if (ext is null)
            return false;
        if (requestor != ac.DN.Number && requestor != ac.ExternalParty && !CanMonitorUser(ext, ac.DN))
        {
            DebugLog($"Monitor AC {acId}: {requestor} has no right to request report");
            return false;
        }
        DebugLog($"Monitor AC {acId} = {ac.CallID}.{ac.CallConnectionID} by {requestor}");
        DebugLog("InitStatForAC from RequestReportForActiveConnection");
        // Registers the leg with the requester first so that RequestedMyPhoneReport is set before
        // MonitorCall starts reports for every participant of the call.
        InitStatForAC(ac, requestor);
        MonitorCall(ac.CallID, true);
        return true;
    }
    
    /// <summary>
    /// Creates or reuses the CallLeg for the connection's media endpoint and returns true only when
    /// the requester is one of the connection's own parties. A connection without an endpoint in
    /// AttachedData is ignored and yields false.
    /// </summary>
    private bool InitStatForAC(ActiveConnection ac, string? requestor = null)
    {
        var result = false;
        if (ac.AttachedData.TryGetValue(MSEndpointName, out var endpoint))
        {
            bool isNew = false;
            CallLeg leg;
            lock (SyncRoot)
            {
                ActiveConnections[endpoint] = ac;
                // A null value is the placeholder left by UpdateAC and is replaced here by a real
                // leg.
                if (!CallStats.TryGetValue(endpoint, out leg!) || leg == null)
                {
                    leg = new(logger)
                    {
                        InitiatedReport = requestor is not null
                    };
                    CallStats[endpoint] = leg;
                    DebugLog($"Added Stat {endpoint} {leg.Name}: {CallStats.Count}");
                    isNew = InitCallLeg(leg, ac, endpoint);
                    
                }
                // A third party who passes the rights check gets InitiatedReport and no personal
                // report; the connection's own party gets both.
                if (requestor is not null)
                {
                    result = leg.RequestedMyPhoneReport = 
                        ac.DN.Number == requestor || ac.ExternalParty == requestor;
                    DebugLog("MyPhone report will " + (result ? "" : "not ") + "be generated");
                    if (leg.RequestedMyPhoneReport)
                    {
                        leg.InitiatedReport = true;
                    }
                }
            }

            // Runs outside the lock, because CheckIntermediateReport takes SyncRoot itself and
            // then calls ReportEndedCallLeg, which raises events.
            if (isNew)
                CheckIntermediateReport(leg.CallID);
        }
        else
        {
            DebugLog("Monitor AC: no media endpoint");
        }
        return result;
    }
    
    /// <summary>
    /// Returns null when the call is not monitored, otherwise only the legs of that call that
    /// already have a Summary.
    /// </summary>
    public CallLegStats[]? GetStats(int callId)
    {
        lock (SyncRoot)
        {
            if (!MonitoredCalls.TryGetValue(callId, out var legs))
            {
                DebugLog($"GetStats for {callId} - null");
                return null;
            }
            DebugLog($"GetStats for {callId}");
            return legs.Where(x => x.CallID == callId && x.Summary is not null).Select(x => x.Summary!).ToArray();
        }
    }

    /// <summary>
    /// Turns a missing or DBNull column into default(T), so nullable columns become null and
    /// reference types become null.
    /// </summary>
    static T? GetField<T>(DbDataReader reader, string name)
    {
        var value = reader[name];
        if (value is null || value is DBNull)
            return default;
        return (T?)value;
    }

    /// <summary>
    /// Reads stored reports for a call, and when userid is given only rows joined to call history
    /// entries owned by that DN. Any failure is logged and the rows read before it are still
    /// returned.
    /// </summary>
    public async Task<CallReport[]> GetReportAsync(int callId, string? userid = null)
    {
        var result = new List<CallReport>();
        var sql = "SELECT * FROM cl_quality WHERE call_id=:call_id";
        var @params = new List<NpgsqlParameter>(1)
        {
            new NpgsqlParameter<int>("call_id", callId),
        };
        if (!string.IsNullOrEmpty(userid))
        {
            sql = "select * from cl_quality left join myphone_callhistory_v14 on (cl_quality.call_id=myphone_callhistory_v14.call_id) where cl_quality.call_id=:call_id and dnowner=:dn;";
            @params.Add(new NpgsqlParameter<string>("dn", userid));
        }
        try
        {
            await Database.ExecuteReaderAsync(sql, @params.ToArray(), reader =>
            {
                var report = new CallReport
                {
                    CallID = callId,
                    CallHistoryID = (string)reader["call_history_id"],
                    Summary = (CallReport.Conclusion)reader["summary"],
                    Transcoding = (bool)reader["transcoding"],
                    Party1 = new CallReport.LegReport
                    {
                        Number = (string)reader["a_number"],
                        Name = GetField<string>(reader, "a_name"),
                        Inbound = !(bool)reader["a_caller"],
                        UserAgent = (string)reader["a_useragent"],
                        EndpointAddress = GetField<System.Net.IPAddress>(reader, "a_address")?.ToString(),
                        TunnelAddress = GetField<System.Net.IPAddress>(reader, "a_tun_address")?.ToString(),
                        Codec = (string)reader["a_codec"],
                        RTT = GetField<float?>(reader, "a_rtt"),
                        MOSFromPBX = GetField<float?>(reader, "a_mos_from_pbx"),
                        MOSToPBX = GetField<float?>(reader, "a_mos_to_pbx"),
                        RxPackets = GetField<int?>(reader, "a_rx"),
                        TxPackets = GetField<int?>(reader, "a_tx"),
                        RxLost = GetField<float?>(reader, "a_rx_loss"),
                        RxJitter = GetField<float?>(reader, "a_rx_jitter"),
                        TxJitter = GetField<float?>(reader, "a_tx_jitter"),
                        TxLost = GetField<float?>(reader, "a_tx_loss"),
                        TxBursts = GetField<int?>(reader, "a_tx_bursts"),
                        Burst = GetField<short?>(reader, "a_burst_len"),
                        Duration = TimeSpan.FromSeconds(GetField<short?>(reader, "a_duration") ?? 0),
                    },
                    Party2 = new CallReport.LegReport
                    {
                        Number = (string)reader["b_number"],
                        Name = GetField<string>(reader, "b_name"),
                        Inbound = !(bool)reader["b_caller"],
                        UserAgent = (string)reader["b_useragent"],
                        EndpointAddress = GetField<System.Net.IPAddress>(reader, "b_address")?.ToString(),
                        TunnelAddress = GetField<System.Net.IPAddress>(reader, "b_tun_address")?.ToString(),
                        Codec = (string)reader["b_codec"],
                        RTT = GetField<float?>(reader, "b_rtt"),
                        MOSFromPBX = GetField<float?>(reader, "b_mos_from_pbx"),
                        MOSToPBX = GetField<float?>(reader, "b_mos_to_pbx"),
                        RxPackets = GetField<int?>(reader, "b_rx"),
                        TxPackets = GetField<int?>(reader, "b_tx"),
                        RxLost = GetField<float?>(reader, "b_rx_loss"),
                        RxJitter = GetField<float?>(reader, "b_rx_jitter"),
                        TxJitter = GetField<float?>(reader, "b_tx_jitter"),
                        TxLost = GetField<float?>(reader, "b_tx_loss"),
                        TxBursts = GetField<int?>(reader, "b_tx_bursts"),
                        Burst = GetField<short?>(reader, "b_burst_len"),
                        Duration = TimeSpan.FromSeconds(GetField<short?>(reader, "b_duration") ?? 0),
                    },
                };
                // Averages the four MOS values only when all four are present and non-zero. For
                // example, 4.1, 4.3, 4.0 and 4.2 give 16.6 / 4 = 4.15, while a single missing or
                // zero value makes MOS 0.
                int mosCounted = 0;
                if (report.Party1.MOSFromPBX != null && report.Party1.MOSFromPBX != 0)
                {
                    report.MOS += report.Party1.MOSFromPBX.Value;
                    mosCounted++;
                }
                if (report.Party1.MOSToPBX != null && report.Party1.MOSToPBX != 0)
                {
                    report.MOS += report.Party1.MOSToPBX.Value;
                    mosCounted++;
                }
                if (report.Party2.MOSFromPBX != null && report.Party2.MOSFromPBX != 0)
                {
                    report.MOS += report.Party2.MOSFromPBX.Value;
                    mosCounted++;
                }
                if (report.Party2.MOSToPBX != null && report.Party2.MOSToPBX != 0)
                {
                    report.MOS += report.Party2.MOSToPBX.Value;
                    mosCounted++;
                }
                report.MOS = mosCounted == 4 ? report.MOS / mosCounted : 0;
                result.Add(report);
                return Task.CompletedTask;
            });
        }
        catch (Exception ex)
        {
            DebugLog($"Failed to fetch report {callId}: {ex}");
        }

        return result.ToArray();
    }

    /// <summary>
    /// Raised with a StatChangedEventArgs holding the single leg that changed, always outside
    /// SyncRoot.
    /// </summary>
    public event EventHandler StatChanged;
    /// <summary>
    /// Raised once for each leg that asked for a personal report, and only when the report is
    /// final.
    /// </summary>
    public event EventHandler<CallReport> CallEnded;
    
    private void ACUpdated(ActiveConnection ac)
    {
        if (ac == null)
            return;
        UpdateAC(ac);
    }

    /// <summary>
    /// The first sighting of an endpoint only records a null placeholder and decides whether to ask
    /// for media reports. Later updates for an endpoint that already has a CallLeg re-run
    /// InitCallLeg and notify subscribers when it succeeds.
    /// </summary>
    private void UpdateAC(ActiveConnection ac)
    {
        ac.AttachedData.TryGetValue(MSEndpointName, out var endpoint);
        DebugLog($"ACUpdated {ac.CallID}.{ac.CallConnectionID} -> {endpoint}");
        if (string.IsNullOrEmpty(endpoint))
            return;

        CallLeg? leg = null;
        lock (SyncRoot)
        {
            ActiveConnections[endpoint] = ac;
            if (!CallStats.TryGetValue(endpoint, out leg))
            {
                // The null value marks the endpoint as seen, so the monitoring decision below is
                // made only once per endpoint.
                CallStats.Add(endpoint, null!);
                DebugLog($"Added Stat {endpoint} null for DN {ac.DN.Number}: {CallStats.Count}");
                
                // A monitored DN or either echo test number starts monitoring of the whole call;
                // otherwise only this leg is added when its call is already monitored.
                if (MonitoredDNs.ContainsKey(ac.DN.ID) || ac.DN.Number == EchoTestIVR || ac.DN.Number == EchoTestCBIVR)
                {
                    DebugLog($"Monitor call {ac.CallID} for {ac.DN.Number} [AUTO]");
                    MonitorCall(ac.CallID, true);
                }
                else if (IsCallMonitored(ac.CallID))
                {
                    DebugLog($"Monitor call leg {ac.CallID}.{ac.CallConnectionID} for {ac.DN.Number}");
                    RequestMSReport(ac.CallID, ac.CallConnectionID, true);
                }
                else
                {
                    DebugLog($"Monitor call leg {ac.CallID}.{ac.CallConnectionID} [SKIPPED]");
                }
                
                return;
            }

            // A placeholder stays null until statistics arrive, so repeated updates before then do
            // nothing.
            if (leg is null)
                return;
            if (!InitCallLeg(leg, ac, endpoint))
                return;

            CheckIntermediateReport(leg.CallID);
        }
        // Notification happens outside the lock so that subscribers cannot block other handlers.
        NotifySubscribers(leg);
    }

    /// <summary>
    /// Drops the connection for the endpoint, marks a real leg as deleted, and removes a bare
    /// placeholder. The CallStats entry of a real leg is kept, because StatDeleted needs it to
    /// build the report.
    /// </summary>
    private void ACDeleted(ActiveConnection ac, int id)
    {
        if (ac == null)
            return;
        ac.AttachedData.TryGetValue(MSEndpointName, out var endpoint);
        DebugLog($"ACDeleted {ac.CallID}.{ac.CallConnectionID} -> {endpoint}");
        if (string.IsNullOrEmpty(endpoint))
            return;
        bool clear = false;
        lock (SyncRoot)
        {
            ActiveConnections.Remove(endpoint);
            if (CallStats.TryGetValue(endpoint, out var leg))
            {
                if (leg != null)
                {
                    leg.Deleted(ac);
                }
                else
                {
                    CallStats.Remove(endpoint);
                }
            }
            // When the call is not monitored and no other connection of it is left, nothing will
            // ever report on it, so its history ID is sent under the dump parameter at once.
            if (!MonitoredCalls.ContainsKey(ac.CallID) && !ActiveConnections.Values.Any(x => x.CallID == ac.CallID))
            {
                clear = true;
            }
        }
        if (clear)
        {
            PhoneSystem.SetParameter(CallDumpParameter, ac.HistoryIDOfTheCall);
            DebugLog($"CHR {ac.HistoryIDOfTheCall} : {CallDumpParameter} (empty)");
        }
    }
    
    /// <summary>
    /// Media statistics are handled here; every other notification goes to the DN and parameter
    /// handling.
    /// </summary>
    private void PSUpdated(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName == MediaStats && e.ConfObject is MediaStatsData mss)
        {
            StatUpdated(mss);
        }
        else
        {
            PSUpdated_ActiveMonitor(sender, e);
        }
    }

    /// <summary>
    /// Creates a CallLeg on the first statistics for an endpoint and links it to its connection
    /// when that is already known. Then it applies the new values and notifies subscribers.
    /// </summary>
    private void StatUpdated(MediaStatsData s)
    {
        bool isNew = false;
        CallLeg? leg = null;
        lock (SyncRoot)
        {
            var e = s.Name;
            DebugLog("StatUpdated " + e);
            if (!CallStats.TryGetValue(e, out leg) || leg == null)
            {
                leg = new(logger);
                CallStats[e] = leg;
                DebugLog($"Added Stat {e} {leg.Name}: {CallStats.Count}");
                
                // If statistics arrive before the connection, the leg stays uninitialised until a
                // later UpdateAC finds it in CallStats and calls InitCallLeg.
                if (ActiveConnections.TryGetValue(e, out var ac))
                {
                    isNew = InitCallLeg(leg, ac, e);
                }
                else
                {
                    DebugLog("AC not found for " + e);
                }
            }

            leg.Update(s);
        }
        // A newly registered leg may push the call to three legs, which is when
        // CheckIntermediateReport can report a finished transfer.
        if (isNew)
        {
            CheckIntermediateReport(leg.CallID);
        }
        NotifySubscribers(leg);
    }

    private void PSDeleted(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName == MediaStats && e.ConfObject is MediaStatsData mss)
        {
            StatDeleted(mss);
        }
        else
        {
            PSDeleted_ActiveMonitor(sender, e);
        }
    }
    
    /// <summary>
    /// Removes the leg and decides between waiting, an intermediate report and a final report. For
    /// a two-leg call, the first deletion leaves one running leg and returns. The second deletion
    /// leaves none, removes the call from MonitoredCalls and reports on both legs. With more legs
    /// still running, the deleted leg is paired with the running leg of lowest LegID for a
    /// non-final report.
    /// </summary>
    private void StatDeleted(MediaStatsData s)
    {
        CallLeg? A = null, B = null;
        CallReport? report = null;
        bool finalReport = true;
            
        lock (SyncRoot)
        {
            if (!CallStats.Remove(s.Name, out var leg) || leg == null)
            {
                DebugLog("StatDeleted " + s.Name + ": not found");
                return;
            }
            
            DebugLog($"StatDeleted {s.Name} {leg.Name}: {CallStats.Count}");
            leg.Finished();
            if (!MonitoredCalls.TryGetValue(leg.CallID, out var list))
            {
                DebugLog($"Call {leg.CallID} is not monitored");
                // then don't care
                return;
            }

            // endedLegs holds the legs whose HasEnded is still false, after this leg was marked
            // Finished.
            var endedLegs = list.FindAll(x => x.HasEnded == false);
            // Exactly one leg still running means the other side of the call is alive, so the
            // report waits for its deletion.
            if (endedLegs.Count == 1)
            {
                DebugLog($"Leg {endedLegs[0].LegID} has not ended yet for call {leg.CallID}");
                return;
            }

            CallLeg? intermediate = null;
            if (endedLegs.Count > 1)
            {
                list.Remove(leg);
                DebugLog($"Removed call leg {leg.CallID}.{leg.LegID}");
                
                // A removed leg without report data produces no intermediate report.
                if (!leg.NonEmptyReport)
                {
                    return;
                }

                // a transfer just has ended
                intermediate = endedLegs.MinBy(x => x.LegID);
                intermediate.SetSummary(true);
                // Narrows the report to the removed leg and the lowest-numbered running leg.
                list = new([leg, intermediate]);
                finalReport = false;
            }
            else
            {
                // No legs are left running, so this is the final report and the call stops being
                // tracked.
                MonitoredCalls.Remove(leg.CallID);
                DebugLog($"Removed call {leg.CallID}: {MonitoredCalls.Count}");
            }

            foreach (var l in list)
            {
                DebugLog($"{l.LegID} {l.State} {l.Type} {l.Mode}");
            }

            // get non-empty as A (prefer caller), empty as B (prefer callee)
            if (list.Count < 2)
            {
                DebugLog("StatDeleted " + s.Name + ": not all legs present for report");
                return;
            }
            
            // The first leg with report data is used, otherwise the first leg; the second is
            // another leg with data, otherwise any other leg, compared by LegID.
            A = list.FirstOrDefault(x => x.NonEmptyReport) ?? list.First();
            B = list.FirstOrDefault(x => x.NonEmptyReport && x.LegID != A?.LegID) ?? 
                list.FirstOrDefault(x => x.LegID != A?.LegID);
            if (A?.Mode == "SDP_DIRECT" || B?.Mode == "SDP_DIRECT")
            {
                DebugLog("Direct SDP mode (bypass)");
            }
            // CallReport.Generate may return null, in which case nothing is stored or raised.
            report = CallReport.Generate(logger, A, B, PhoneSystem, EchoTestIVR, EchoTestCBIVR);
            
            // The intermediate leg's statistics are reset right after use, including when no
            // report was generated.
            intermediate?.ResetStats();
            if (report is null)
            {
                // The history ID is still settled on a final report even without a report: save if
                // an earlier report recorded it in CallHistory, dump otherwise.
                if (finalReport)
                {
                    Task.Run(() => NotifyCallHistoryReceiver(leg.CallHistoryID));
                }
                return;
            }
        
            // Recording the history ID before StoreReport runs makes its later
            // NotifyCallHistoryReceiver choose the save parameter.
            CallHistory.Add(leg.CallHistoryID);
        }
        
        // Events, log entries and storage run outside the lock.
        ReportEndedCallLeg(A, B, report, finalReport);
    }

    /// <summary>
    /// Raises CallEnded for each side that asked for a personal report, writes log events for the
    /// sides that started the report, and stores the report in the background.
    /// </summary>
    private void ReportEndedCallLeg(CallLeg? A, CallLeg? B, CallReport report, bool finalReport)
    {
        // Starts as an empty string so that, when A did not start the report, B's group is
        // compared against "" and is logged if B started it.
        string? groupNumber = "";
        // The same report object is raised for both sides, with ActiveConnectionID set just before
        // each event, so a handler that keeps it sees the last value written.
        if (A?.RequestedMyPhoneReport == true)
        {
            report.ActiveConnectionID = A.ActiveConnectionID;
            if (finalReport)
            {
                CallEnded?.Invoke(this, report);
            }
        }
        if (B?.RequestedMyPhoneReport == true)
        {
            report.ActiveConnectionID = B.ActiveConnectionID;
            if (finalReport)
            {
                CallEnded?.Invoke(this, report);
            }
        }
        if (A?.InitiatedReport == true)
        {
            groupNumber = PhoneSystem.GetPrimaryGroupNumber(A.DN?.Number);
            ReportLogEvent(report, groupNumber);
        }

        // A null primary group for A suppresses B's log event, and B is skipped when it shares A's
        // group so the group gets a single entry.
        if (B?.InitiatedReport == true && groupNumber is not null)
        {
            var bGroup = PhoneSystem.GetPrimaryGroupNumber(B.DN?.Number);
            if (groupNumber != bGroup)
            {
                ReportLogEvent(report, bGroup);
            }
        }

        // Storage runs on the thread pool; the history ID is settled only after the insert attempt
        // finishes.
        Task.Run(() => StoreReport(report, finalReport));
    }

    /// <summary>
    /// Sends the history ID under the save parameter when a report was recorded for it and under
    /// the dump parameter otherwise. Removing the ID keeps the set from growing and makes a second
    /// call for the same ID choose dump.
    /// </summary>
    private void NotifyCallHistoryReceiver(string historyId)
    {
        string param;
        lock (SyncRoot)
        {
            param = CallHistory.Remove(historyId) ? CallSaveParameter : CallDumpParameter;
        }
        PhoneSystem.SetParameter(param, historyId);
        DebugLog("CHR " + historyId + " : " + param);
    }
    
    /// <summary>
    /// Serialization and logging errors are caught and written to the debug log, so a bad report
    /// never stops storage.
    /// </summary>
    private void ReportLogEvent(CallReport report, string? group)
    {
        try
        {
            var message = JsonSerializer.Serialize(report, IndentedOptions);
            DebugLog("EVENT REPORT\n" + message);
            PhoneSystem.ReportLogEvent(
                SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Client,
                "Call Monitor",
                10034,
                group,
                [message],
                false);
        } catch (Exception ex)
        {
            DebugLog(ex.ToString());
        }
    }

    /// <summary>
    /// Inserts one cl_quality row for the report, writing missing packet counts and durations as 0.
    /// Errors are only logged, and when notifyCHR is true the history ID is settled afterwards even
    /// if the insert failed.
    /// </summary>
    private async Task StoreReport(CallReport report, bool notifyCHR)
    {
        string sql = "INSERT INTO cl_quality(call_history_id,summary,transcoding,a_caller,b_caller,a_number,b_number,a_name,b_name,a_useragent,b_useragent,a_address,b_address,a_rtt,b_rtt,a_codec,b_codec,a_mos_to_pbx,b_mos_to_pbx,a_mos_from_pbx,b_mos_from_pbx,a_rx,a_tx,b_rx,b_tx,a_rx_loss,a_tx_loss,b_rx_loss,b_tx_loss,a_tx_bursts,b_tx_bursts,a_burst_len,b_burst_len,a_rx_jitter,a_tx_jitter,b_rx_jitter,b_tx_jitter,a_duration,b_duration,a_tun_address,b_tun_address) " +
                     "VALUES(:call_history_id,:summary,:transcoding,:a_caller,:b_caller,:a_number,:b_number,:a_name,:b_name,:a_useragent,:b_useragent,:a_address,:b_address,:a_rtt,:b_rtt,:a_codec,:b_codec,:a_mos_to_pbx,:b_mos_to_pbx,:a_mos_from_pbx,:b_mos_from_pbx,:a_rx,:a_tx,:b_rx,:b_tx,:a_rx_loss,:a_tx_loss,:b_rx_loss,:b_tx_loss,:a_tx_bursts,:b_tx_bursts,:a_burst_len,:b_burst_len,:a_rx_jitter,:a_tx_jitter,:b_rx_jitter,:b_tx_jitter,:a_duration,:b_duration,:a_tun_address,:b_tun_address)";
        var a  = report.Party1;
        var b = report.Party2;
        // Text values go through Utils.Limit with the per-column limits shown, and durations are
        // cast to short whole seconds, dropping any fraction: 12.8 s is stored as 12.
        var @params = new NpgsqlParameter[]
        {
            new NpgsqlParameter<string>(":call_history_id", report.CallHistoryID),
            new NpgsqlParameter<short>(":summary", (short)report.Summary),
            new NpgsqlParameter<bool>(":transcoding", report.Transcoding),
            new NpgsqlParameter<bool>(":a_caller", !a.Inbound),
            new NpgsqlParameter<bool>(":b_caller", !b.Inbound),
            new NpgsqlParameter<string>(":a_number", Utils.Limit(a.Number, 25)),
            new NpgsqlParameter<string>(":b_number", Utils.Limit(b.Number, 25)),
            new NpgsqlParameter<string>(":a_name", Utils.Limit(a.Name, 50, "")),
            new NpgsqlParameter<string>(":b_name", Utils.Limit(b.Name, 50, "")),
            new NpgsqlParameter<string>(":a_useragent", Utils.Limit(a.UserAgent, 50)),
            new NpgsqlParameter<string>(":b_useragent", Utils.Limit(b.UserAgent, 50)),
            new NpgsqlParameter<System.Net.IPAddress>(":a_address", a.LocalAddress!),
            new NpgsqlParameter<System.Net.IPAddress>(":b_address", b.LocalAddress!),
            new NpgsqlParameter<System.Net.IPAddress>(":a_tun_address", a.GlobalAddress!),
            new NpgsqlParameter<System.Net.IPAddress>(":b_tun_address", b.GlobalAddress!),
            new NpgsqlParameter<float?>(":a_rtt", a.RTT),
            new NpgsqlParameter<float?>(":b_rtt", b.RTT),
            new NpgsqlParameter<string>(":a_codec", Utils.Limit(a.Codec, 10)),
            new NpgsqlParameter<string>(":b_codec", Utils.Limit(b.Codec, 10)),
            new NpgsqlParameter<float?>(":a_mos_to_pbx", a.MOSToPBX),
            new NpgsqlParameter<float?>(":b_mos_to_pbx", b.MOSToPBX),
            new NpgsqlParameter<float?>(":a_mos_from_pbx", a.MOSFromPBX),
            new NpgsqlParameter<float?>(":b_mos_from_pbx", b.MOSFromPBX),
            new NpgsqlParameter<int>(":a_rx", a.RxPackets ?? 0),
            new NpgsqlParameter<int>(":a_tx", a.TxPackets ?? 0),
            new NpgsqlParameter<int>(":b_rx", b.RxPackets ?? 0),
            new NpgsqlParameter<int>(":b_tx", b.TxPackets ?? 0),
            new NpgsqlParameter<float?>(":a_rx_loss", a.RxLost),
            new NpgsqlParameter<float?>(":a_tx_loss", a.TxLost),
            new NpgsqlParameter<float?>(":a_rx_jitter", a.RxJitter),
            new NpgsqlParameter<float?>(":a_tx_jitter", a.TxJitter),
            new NpgsqlParameter<float?>(":b_rx_loss", b.RxLost),
            new NpgsqlParameter<float?>(":b_tx_loss", b.TxLost),
            new NpgsqlParameter<float?>(":b_rx_jitter", b.RxJitter),
            new NpgsqlParameter<float?>(":b_tx_jitter", b.TxJitter),
            new NpgsqlParameter<int?>(":a_tx_bursts", a.TxBursts),
            new NpgsqlParameter<int?>(":b_tx_bursts", b.TxBursts),
            new NpgsqlParameter<short?>(":a_burst_len", a.Burst),
            new NpgsqlParameter<short?>(":b_burst_len", b.Burst),
            new NpgsqlParameter<short>(":a_duration", (short)(a.Duration?? TimeSpan.Zero).TotalSeconds),
            new NpgsqlParameter<short>(":b_duration", (short)(b.Duration ?? TimeSpan.Zero).TotalSeconds),
        };
        try
        {
            await Database.ExecuteScalarAsync(sql, @params);
        }
        catch (Exception ex)
        {
            DebugLog("Failed to save report: " + ex.Message);
        }
        finally
        {
            if (notifyCHR)
            {
                NotifyCallHistoryReceiver(report.CallHistoryID);
            }
            else
            {
                DebugLog("Not final report for " + report.CallHistoryID);
            }
        }
    }

    /// <summary>
    /// Subscribers receive only the changed leg, not the whole call.
    /// </summary>
    private void NotifySubscribers(CallLeg leg)
    {
        StatChanged?.Invoke(this, new StatChangedEventArgs
            {
                CallId = leg.CallID,
                Legs = [leg],
            });
    }

    /// <summary>
    /// Takes the lock itself, so it can be called both with and without SyncRoot held, because the
    /// lock is re-entrant.
    /// </summary>
    private bool IsCallMonitored(int callId)
    {
        lock (SyncRoot)
        {
            return MonitoredCalls.ContainsKey(callId);
        }
    }

    /// <summary>
    /// Requests start or stop of media reports for every participant of the call. When starting,
    /// each participant's leg is also registered, so a leg whose connection is known is counted
    /// even before statistics arrive.
    /// </summary>
    private void Monitor(int callId, bool onOff)
    {
        using var ac = PS.GetCallParticipants(callId).GetDisposer();
        foreach (var x in ac)
        {
            RequestMSReport(x.CallID, x.CallConnectionID, onOff);
            if (onOff)
            {
                DebugLog("InitStatForAC from Monitor");
                InitStatForAC(x);
            }
        }
    }
    
    /// <summary>
    /// Must be called with SyncRoot held. Marks the leg as report initiator when its DN is
    /// monitored or its party is an echo test number. Then it adds the leg to its call's list and
    /// returns false when leg.Init rejects the connection.
    /// </summary>
    private bool InitCallLeg(CallLeg leg, ActiveConnection ac, string endpoint)
    {
        // only one of a,b is the target DN for monitoring on an IVR Application/echo test
        if (MonitoredDNs.ContainsKey(ac.DN.ID) ||
            leg.PartyNumber == EchoTestIVR || leg.PartyNumber == EchoTestCBIVR)
        {
            leg.InitiatedReport = true;
        }

        if (!leg.Init(ac, endpoint))
            return false;
        
        // The first leg of a call creates its list and turns on reports for all participants. This
        // runs re-entrantly under the same lock, and the list already exists by then, so later
        // registrations join it.
        if (!MonitoredCalls.TryGetValue(leg.CallID, out var list))
        {
            MonitoredCalls[leg.CallID] = list = [];
            DebugLog($"Monitor call {ac.CallID} for {ac.DN.Number}");
            MonitorCall(ac.CallID, true);
        }
        list.Add(leg);
        DebugLog($"Added call leg {leg.CallID}.{leg.LegID}: {list.Count}");
        return true;
    }

    /// <summary>
    /// Handles a transfer that finished while the call goes on: with at least three legs and one of
    /// them ended, the ended leg is removed and reported together with the remaining leg of lowest
    /// LegID, as a non-final report.
    /// </summary>
    private void CheckIntermediateReport(int callId)
    {
        CallLeg? A = null, B = null;
        CallReport? report = null;
        lock (SyncRoot)
        {
            // Fewer than three legs means no transfer can have completed yet.
            if (!MonitoredCalls.TryGetValue(callId, out var list) || list.Count < 3)
            {
                return;
            }
            var ended = list.Find(x => x.HasEnded);
            if (ended is null)
            {
                return;
            }

            list.Remove(ended);
            DebugLog($"Removed call leg {ended.CallID}.{ended.LegID}");
            
            var intermediate = list.MinBy(x => x.LegID);
            if (intermediate is null)
                return;
            
            // An ended leg without data still resets the intermediate leg, so the next report for
            // it starts from the time of the transfer.
            if (!ended.NonEmptyReport)
            {
                intermediate.ResetStats();
                return;
            }
            
            list = [ended, intermediate];
            foreach (var l in list)
            {
                DebugLog($"{l.LegID} {l.State} {l.Type}");
            }

            if (list.Count < 2)
            {
                DebugLog("Not all legs present for report");
                return;
            }
            
            // Unlike StatDeleted, there is no fallback to a leg without data here, so the second
            // leg may be null when only one side has data.
            A = list.FirstOrDefault(x => x.NonEmptyReport);
            B = list.FirstOrDefault(x => x.NonEmptyReport && x.LegID != A?.LegID);
            
            report = CallReport.Generate(logger, A, B, PhoneSystem, EchoTestIVR, EchoTestCBIVR);
            intermediate.ResetStats();
            if (report is null)
            {
                return;
            }
            
            // Recording the history ID now means the final NotifyCallHistoryReceiver will choose
            // save, even if the final report itself is null.
            CallHistory.Add(ended.CallHistoryID);
        }
        ReportEndedCallLeg(A, B, report, false);
    }
    
    /// <summary>
    /// Returns the stored expiry as UTC, or null when the property is absent or not a number.
    /// </summary>
    public static DateTime? GetMonitorExpiration(DN dn)
    {
        if (long.TryParse(dn.GetPropertyValue(ExpiresProperty), out var ticks))
        {
            return DateTimeOffset.FromUnixTimeSeconds(ticks).UtcDateTime;
        }

        return null;
    }
    
    /// <summary>
    /// Monitoring needs the monitor property to be exactly "1". A numeric expiry keeps it on only
    /// while now is before that Unix second, and ticks is set to it; without a parsable expiry the
    /// result is true with ticks 0.
    /// </summary>
    public static bool ShouldMonitor(DN dn, out long ticks)
    {
        if (dn.GetPropertyValue(MonitorProperty) != "1")
        {
            ticks = 0;
            return false;
        }

        if (long.TryParse(dn.GetPropertyValue(ExpiresProperty), out ticks))
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < ticks;
        }
        return true;
    }

    /// <summary>
    /// Echo test parameter changes replace the stored numbers atomically. Extension updates
    /// re-evaluate monitoring, so setting the properties and saving (see MonitorDNs and
    /// CheckExpiredDNs) ends up here.
    /// </summary>
    private void PSUpdated_ActiveMonitor(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName == "PARAMETER" && e.ConfObject is Parameter p)
        {
            if (p.Name == EchoTestParameter)
            {
                Interlocked.Exchange(ref EchoTestIVR, p.Value);
            }
            else if (p.Name == EchoTestCBParameter)
            {
                Interlocked.Exchange(ref EchoTestCBIVR, p.Value);
            }
            return;
        }

        // Only Extension objects are handled; other DN kinds are ignored.
        if (e.EntityName != "DN" || e.ConfObject is not Extension dn)
            return;
        var shouldMonitor = ShouldMonitor(dn, out var ticks);
        lock (SyncRoot)
        {
            Monitor(dn, shouldMonitor, ticks);
        }
    }

    /// <summary>
    /// A deleted extension leaves MonitoredDNs, while any legs already being tracked continue until
    /// their calls end.
    /// </summary>
    private void PSDeleted_ActiveMonitor(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName != "DN" || e.ConfObject is not Extension dn)
            return;
        lock (SyncRoot)
        {
            MonitoredDNs.Remove(dn.ID);
        }
    }

    /// <summary>
    /// Runs inside StartAsync's lock, which Monitor(DN, ...) requires.
    /// </summary>
    private void LoadMonitoredDNs()
    {
        DebugLog("Loading automatically monitored DNs...");
        using var dns = PS.GetAll<DN>().GetDisposer();
        foreach (var dn in dns)
        {
            if (ShouldMonitor(dn, out var ticks))
            {
                Monitor(dn, true, ticks);
            }
        }
    }

    /// <summary>
    /// Must be called with SyncRoot held. Switching off only forgets the DN, and calls already
    /// monitored go on. Switching on records the DN with its expiry and passes each of its active
    /// connections through UpdateAC, so calls already running are picked up, then requests reports
    /// for that leg.
    /// </summary>
    private void Monitor(DN dn, bool onOff, long ticks)
    {
        DebugLog("Monitor DN " + dn.Number + " " + (onOff ? "ON" : "OFF"));
        if (!onOff)
        {
            MonitoredDNs.Remove(dn.ID);
            return;
        }
        // Stored under the DN ID with its number and Unix-second expiry, or 0 for none.
        MonitoredDNs[dn.ID] = (dn.Number, ticks);
        using var ac = dn.GetActiveConnections().GetDisposer();
        foreach (var a in ac)
        {
            UpdateAC(a);
            RequestMSReport(a.CallID, a.CallConnectionID, onOff);
        }
    }

    /// <summary>
    /// Timer callback that finds expired DNs under the lock and switches them off outside it by
    /// clearing the properties and saving. The DN leaves MonitoredDNs only when the resulting
    /// update notification is handled, so a failed save leaves it listed and it is tried again on
    /// the next tick.
    /// </summary>
    private void CheckExpiredDNs(object? _)
    {
        var forRelease = new List<DN>();
        lock (SyncRoot)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var (id, data) in MonitoredDNs)
            {
                var (_, ticks) = data;
                // An expiry of 0 means no expiry; for example, an expiry of 1000007200 is released
                // on the first tick at or after that second.
                if (ticks > 0 && now >= ticks)
                {
                    var dn = PS.GetByID<Extension>(id);
                    if (dn is not null)
                        forRelease.Add(dn);
                }
            }
        }
        foreach (var dn in forRelease)
        {
            using (dn)
            {
                DebugLog("Monitor for DN " + dn.Number + " expired, switching off");
                dn.SetProperty(MonitorProperty, "0");
                dn.DeleteProperty(ExpiresProperty);
                try
                {
                    dn.Save();
                }
                catch (Exception ex)
                {
                    DebugLog($"Monitor for DN {dn.Number} could not be switched off:\n{ex}");
                }
            }
        }
    }

    /// <summary>
    /// Asks for media reports to start ("1") or stop ("0") for one leg; any failure is logged and
    /// never thrown to the caller.
    /// </summary>
    void RequestMSReport(int callId, int legId, bool onOff)
    {
        try
        {
            PS.InvokeCommand("request-ms-report", new Dictionary<string, string>
                {
                    { "call-id", callId.ToString() },
                    { "leg-id", legId.ToString() },
                    { "startstop", onOff ? "1" : "0" },
                }
            );
            DebugLog($"request-ms-report for {callId}.{legId}: {(onOff ? "ON" : "OFF")}");
        }
        catch (Exception ex)
        {
            DebugLog($"request-ms-report for {callId}.{legId} failed:\n{ex}");
        }
    }
    
    /// <summary>
    /// Every diagnostic message goes to debug level, tagged with "[QM]" unless prefix is false.
    /// </summary>
    public void DebugLog(string msg, bool prefix = true)
    {
        if (prefix)
            logger.LogDebug("[QM] {Message}", msg);
        else
            logger.LogDebug("{Message}", msg);
    }
}
