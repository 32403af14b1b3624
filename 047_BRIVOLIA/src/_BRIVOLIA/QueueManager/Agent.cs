/*
 * Tracks one extension as a queue agent and decides, for a given queue, whether a call may be
 * offered to it. A QACfgMonitor built in the constructor supplies registration, membership, login
 * and forwarding state. The agent itself holds the wrap-up deadline, the per-queue reservations of
 * offered calls and the set of calls it is servicing. IsAvailableForPoll reads all of these in a
 * fixed order, Reserve and Unreserve change reservations under a lock on the agent, and Servicing,
 * Serviced and Rejected move calls in and out of service.
 */
using System.Data;
using System.Text;

using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager;
using Extension = SOLLAVEX.Configuration.Extension;

public class Agent
{
    /// <summary>
    /// Each value is a distinct power of two; IsAvailableForPoll returns exactly one of them: the
    /// first reason found why the agent cannot take a call, or Avail.
    /// </summary>
    internal enum Availability
    {
        Avail = 1,
        Unregistered = 2,
        NotMember = 4,
        LoggedOut = 8,
        OnCall = 16,
        TempNotAvail = 32,
        ReservedForPoll = 64,
        WrapsUp = 128,
        ReserverForThisQueue = 256,
        // Names the poll strategies use when a NeverBusy queue widens its search: agents on a
        // call first, then agents reserved for a poll.
        Busy = OnCall,
        Wired = OnCall,
        Logout = TempNotAvail,
        Rest = TempNotAvail,
        Forward = ReservedForPoll,
        Redirect = ReservedForPoll,
        None = ReserverForThisQueue
    }

    /// <summary>
    /// UTC ticks at which wrap-up ends, with 0 meaning none is pending; Serviced sets it and
    /// IsAvailableForPoll clears it once passed.
    /// </summary>
    private long   _avail_at = 0;                         // used for WrapupTime

    private readonly QACfgMonitor                _cfg_mon;
    private readonly ILogger<Agent>              logger;
    private readonly IGlobals                    globals;
    private readonly IQCfgMgr                    cfgMgr;
    internal         ScheduledTask?              _overrideTask = null;
    internal         Action?                     OnDeleted;              // вызывается при удалении агента

    internal int UID { get; }
    internal string Number  { get; }

    // Агент занят, если его номер сейчас обслуживает вызов из любой очереди
    internal bool     IsServicing => ServicingCalls.Count > 0;

    internal bool     Dialable   { get; set; } = true;     // is in system
    internal string?  ForwardNumber { get; set; } = null;  // forward number in case of Unconditional forward on

    /// <summary>
    /// Returns ForwardNumber only when the monitor reports forwarding on and the global parameter
    /// ALLOWFWDTOEXTFROMGRP is nonzero; otherwise the extension's own number.
    /// </summary>
    internal string DialNumber 
    { 
        get
        {
            // return ForwardNumber if forwarding is on
            // otherwise return normal agent's number
            if (_cfg_mon.IsForwardingOn && cfgMgr.GetGlobalParamInt("ALLOWFWDTOEXTFROMGRP", 0) != 0)
            {
                return (string)ForwardNumber;
            }
            return Number;
        }
    }

    /// <summary>
    /// Maps queue UID to the PBX call ids reserved in that queue; empty sets are removed, so Count
    /// is the number of queues holding a reservation.
    /// </summary>
    internal Dictionary<int, HashSet<uint>> _reserved = new ();
    internal Extension DNCfg => (Extension)_cfg_mon.Extension();

    public void LogConnections()
    {
        foreach (var iter in DNCfg?.GetActiveConnections())
            logger.LogTrace("{Connection}", iter);
    }

    internal int InCallsCount => DNCfg?.GetActiveConnections().Length ?? 0;

    /// <summary>
    /// GUIDs of calls being serviced, added by Servicing and removed by Serviced or Rejected.
    /// </summary>
    private readonly HashSet<string> ServicingCalls = new();

    internal Agent(ILoggerFactory loggerFactory, IPhoneSystem phoneSystem,
                   IGlobals globals, IQCfgMgr cfgMgr, IScheduler scheduler, DN dn)
    {
        UID                 = dn.ID;
        Number              = dn.Number;
        logger              = loggerFactory.CreateLogger<Agent>();
        this.globals        = globals;
        this.cfgMgr         = cfgMgr;
        _cfg_mon            = new (loggerFactory.CreateLogger<QACfgMonitor>(), phoneSystem, globals, cfgMgr, scheduler, UID, dn);
    }

    internal void Initialize()
    {
        _cfg_mon.Initialize();
    }

    internal void Update()
    {
        _cfg_mon.Update();
    }

    internal string ShowState()
    {
        FwdProfile profile = DNCfg.IsOverrideActiveNow ? DNCfg.CurrentProfileOverride : DNCfg.CurrentProfile;
        return $"{profile.Name}.BusyDetection = {profile.BusyDetection}";
    }

    private string _snapshot = "";
    /// <summary>
    /// Returns true only when the extension's snapshot differs from the one stored by the previous
    /// call, and stores the new one, so unchanged data returns false.
    /// </summary>
    internal bool ImportantUpdate(Extension ext)
    {
        var snapshot = MakeSnaphot(ext);
        if (_snapshot != snapshot)
        {
            _snapshot = snapshot;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Joins every setting that affects availability into one string, so a change in any of them
    /// changes the string.
    /// </summary>
    private string MakeSnaphot(Extension ext)
    {
        StringBuilder sb = new ();
        // Важные данные профиля:
        FwdProfile profile = (ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile) ?? ext.CurrentProfile;

        // Важные данные:
        sb.Append(ext.Enabled).Append(ext.IsRegistered).Append(ext.QueueStatus).Append(profile.ForceQueueStatus).Append(ext.OverrideExpiresAt.Ticks);

        // Собираем время:
        Schedule s = ext.Hours;
        sb.Append(s.HoursType.Type.ToString()).Append(s.IgnoreHolidays);
        foreach (var dh in s) // dh - KeyValuepair<DayOfWeek, PeriodsOfDay>
        {
            sb.Append(dh.Key.ToString());
            foreach (var p in dh.Value)
                sb.Append(p.begin.ToString("hh\\:mm")).Append(p.end.ToString("hh\\:mm"));
        }

        // Членство в очередях, отсортированное
        List<string> members = new (ext.QueueMembership.Select(x => $"{x.Queue.ID}_{x.QueueStatus}_{x.SkillGroup}"));
        // Sorted so that the same memberships listed in another order do not read as a change.
        sb.Append(string.Join(',', members.OrderBy(x => x)));

        // Текущее направление переадресации
        var dest = profile.GetCurrentDestination(DateTime.Now, RuleCallTypeType.NotAssigned, ext.Hours, RuleConditionType.NoAnswer);
        // The current no-answer destination is included, so a destination that changes with the
        // time of day also changes the snapshot.
        sb.Append($"{dest?.To}{dest?.External}{dest?.Internal?.ID}");
        return sb.ToString();
    }

    /// <summary>
    /// The first failing check decides the result: wrap-up, registration, membership of qid, login
    /// to qid, then servicing, reservations and active connections according to the queue's
    /// availability mode. Any exception gives NotMember.
    /// </summary>
    internal Availability IsAvailableForPoll(int qid)
    {

        try
        {
            // Проверяет, завершилось ли время WrapUp после последнего обслуживания вызова.
            if (_avail_at != 0)
            {
                // Example: with WrapupTime 30, WrapsUp is returned for 30 seconds after the last
                // serviced call; after that the deadline is reset and the check is skipped.
                if (_avail_at > DateTime.UtcNow.Ticks)
                    return Availability.WrapsUp; // Если таймаут не истек - агент занят.
                _avail_at = 0;            // Если время таймаута истекло - сбрасывает таймаут (неактивно).
            }

            // Если агент не зарегистрирован в системе → недоступен
            if (!Dialable) // Проверяет, доступен ли агент для вызова.
                return Availability.Unregistered;

            // Если агент не входит в указанную очередь (qid) → недоступен
            if (!_cfg_mon.IsMemberOf(qid))
                return Availability.NotMember;

            // Если агент не вошел в очередь (Logged Out: Queue Login) → недоступен
            if (!IsLoggedInForQ(qid))
                return Availability.LoggedOut;

            // Проверка, активен ли сейчас "Override Mode" (если агент использует альтернативный сценарий работы).
            FwdProfile profile = DNCfg.IsOverrideActiveNow ? DNCfg.CurrentProfileOverride : DNCfg.CurrentProfile;
            // With busy detection Available, servicing or a reservation counts as OnCall, and
            // active connections are counted even in NeverBusy mode.
            bool isBusyDetectionAvailable = profile.BusyDetection == BusyDetectionType.Available; // Проверяет, включено ли обнаружение занятости.

            // Логика проверки доступности агента для вызова (IsAvailable).
            CallsQ q = globals.Queue(qid);
            // In NeverBusy mode without busy detection Available, servicing gives TempNotAvail and
            // a reservation gives ReserverForThisQueue for qid or ReservedForPoll for another
            // queue.
            if (q.AvailabilityMode == AgentAvailabilityMode.NeverBusy) // "Never Consider An Agent Busy"
            {
                if (IsServicing) // агент обслуживает вызов из любой очереди
                {
                    return isBusyDetectionAvailable ? Availability.OnCall : Availability.TempNotAvail;
                }
                else if (_reserved.Count != 0) // агент зарезервирован под вызов
                {
                    if (isBusyDetectionAvailable) return Availability.OnCall;

                    return _reserved.ContainsKey(qid) ? Availability.ReserverForThisQueue : Availability.ReservedForPoll;
                }
            }
            else // AgentAvailabilityMode.BusyOnAnyCall
            {
                // In BusyOnAnyCall mode any serviced call gives TempNotAvail, whatever the busy
                // detection setting.
                if (IsServicing)
                    return Availability.TempNotAvail; // Агент занят и разговаривает [с ЛЮБЫМ] вызовом

                if (_reserved.Count != 0) // агент зарезервирован под вызов
                {
                    return _reserved.ContainsKey(qid) ? Availability.ReserverForThisQueue : Availability.ReservedForPoll;
                }
            }
            // Если у агента есть активные соединения
            if ((q.AvailabilityMode == AgentAvailabilityMode.BusyOnAnyCall || isBusyDetectionAvailable) && InCallsCount != 0)
                return Availability.OnCall;
        }
        catch (Exception exc) { LogMessages.Exception(logger, "QA.IsAvailForPoll", exc); return Availability.NotMember; }

        // Агент доступен
        return Availability.Avail;
    }

    // Проверяет, залогинен ли агент в указанную очередь (qid)
    internal bool IsLoggedInForQ(int qid)
    {
        try { return _cfg_mon?.IsLoggedFor(qid) ?? false; }
        catch (Exception exc) { LogMessages.Exception(logger, "QA.IsAvailForPoll", exc); return false; }
    }

    /// <summary>
    /// True when any queue's reservation set holds this call's PBX call id.
    /// </summary>
    internal bool IsPollingFor(QCall qc)
    {
        lock(this) return _reserved.Any(x => x.Value.Contains(qc.InCallPBXCallId));
    }

    internal bool IsPollingFor(int qid) // Used by queue when call is distribured
    {
        lock(this) return _reserved.ContainsKey(qid);
    }

    /// <summary>
    /// The first reservation always succeeds, and a queue not yet in the map gets a new set. For a
    /// queue already present, the id is added only while fewer than 2 ids are reserved in total and
    /// it is not already there; otherwise false. Example: one id held for queue 5; a second call
    /// for queue 5 is added, a third is refused.
    /// </summary>
    internal bool Reserve(QCall qc) //
    {
        lock(this) // lock-создает критическую секцию что бы при чтении (отдельных записей) объекта не могли получить доступ из ДРУГИХ ПОТОКОВ
        {
            if (_reserved.Count == 0)
            {
                _reserved.Add(qc.OwnerQueue.UID, new() { qc.InCallPBXCallId });
                return true;
            }

            // 1) agent could have at most 2 ids in reserve
            // 2) agent could have only one id from an incomming call
            CallsQ  q = qc.OwnerQueue;
            HashSet<uint>? ids;
            if (!_reserved.TryGetValue(q.UID, out ids)) _reserved.Add(q.UID, new() { qc.InCallPBXCallId });
            else if (_reserved.Sum(x => x.Value.Count) < 2 && !ids.Contains(qc.InCallPBXCallId)) ids.Add(qc.InCallPBXCallId); else return false;
            return true;
        }
    }

    internal void Unreserve(QCall qc)
    {
        lock(this)
        {
            if (_reserved.TryGetValue(qc.OwnerQueue.UID, out var ids))
            {
                ids.Remove(qc.InCallPBXCallId);
                // Dropping the empty set keeps _reserved.Count equal to the number of queues with
                // reservations, which the availability checks rely on.
                if (ids.Count == 0) _reserved.Remove(qc.OwnerQueue.UID);
            }
        }
    }

    internal string ReservedForDbg => $"{_reserved.Count} queues";

    /// <summary>
    /// Keyed by InCallGUID, so Serviced and Rejected must be given that same id to remove the call.
    /// </summary>
    internal void Servicing(QCall qc) => ServicingCalls.Add(qc.InCallGUID);

    /// <summary>
    /// Starts the queue's wrap-up period as the call is released; a WrapupTime of 0 gives a
    /// deadline that passes at once.
    /// </summary>
    internal void Serviced(string qcid, CallsQ cq)
    {
        _avail_at = (DateTime.UtcNow.AddSeconds(cq.WrapupTime)).Ticks;
        ServicingCalls.Remove(qcid);
    }

    /// <summary>
    /// Removes the call without starting wrap-up.
    /// </summary>
    internal void Rejected(string qcid) => ServicingCalls.Remove(qcid);

    internal void FireDeleted() => OnDeleted?.Invoke();

    /// <summary>
    /// Only when the monitor lists no queue memberships, removes the agent from globals and stops
    /// configuration monitoring of its extension.
    /// </summary>
    internal void OnEmptyMembership()
    {
        if (!_cfg_mon.MemberOf.Any())
        {
            globals.RemoveAgent(UID);
            cfgMgr.RemoveMonitorDNCfg(UID);
            logger.LogTrace("Extension {Number} is not an agent of any queue now", Number);
        }
    }

    public override string ToString() => "Ag." + Number;

    internal void PrintReport(StringBuilder sb)
    {
        sb.AppendFormat(
            "  - {0} Dial:{1} Logged-{2} Reg: {3}; Qs: {4}",
            ToString(),
            Dialable ? DialNumber : "<N/A>",
            _cfg_mon.IsLoggedFor(-1) ? "IN" : "OUT",
            _cfg_mon.IsPhoneRegistered ? "Yes" : "No",
            _cfg_mon.LoggedFor
            )
            .AppendLine();
    }
}
