/*
 * Models one segment of a call: a link from a source to a destination routing point, with an
 * optional acting party, a time span, an outcome type and an action, saved as one row of
 * cl_segments. Segments of one call share a call id and group, and the copy constructor continues
 * their order. SaveToDB takes the group from the joined call, logs the segment and passes a
 * FillDataArgs value through ExecuteAsync to OnFillData, which fills the columns.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Npgsql.Access;
using LoggerNet;

namespace CallHistoryReceiver {
internal class CallSegment : DBRecord {

/// <summary>
/// Saved as its integer value in the type column, so existing numbers must not change; failure
/// outcomes start at 100.
/// </summary>
public enum Type {
    Zero,			// destination does not exist
    Ringing,
    Talking,

    Failed = 100,
    Failed_NoAnswer,
    Failed_Busy,
    Failed_NotAvailable,
    Failed_Cancelled,
    Failed_Prohibited
}

/// <summary>
/// Saved as an integer in action_id, so members must keep their numbers; forwarding reasons start
/// at 100 and failure reasons at 400, e.g. Fwd_NoAnswer is 101 and CallerNotFound is 402.
/// </summary>
public enum Action {
    None,

    Connected,		// Alice started talking to Bob
    PickedUp,		// Alice has began talking to Bob by picking up after Bob's ringing
    Cancelled,		// Alice has taken the call from the Queue
    FailedResrved,
    TerminatedBySrc,	// Alice ended talking to Bob
    TerminatedByDst,
    FailedBXferOfSrc,
    FailedBXferOfDst,
    ReplacedSrc,
    ReplacedDst,
    TransferSrc,		// Alice has transferred her call
    TransferDst,
    QFwdToDNA,
    BargedIn,
    MissedQCalls,
    JoinedSrc, JoinedDst, TakeOut, TakeIn, Recall, Accept, Abort, VoiceMail,
    NotSet = None,

    Forwarded = 100, Fwd_NoAnswer, Fwd_OnBusy, Fwd_OnNotRegistered, Fwd_Unconditional, Fwd_ByCallerID, Fwd_ByDestinationID,
    Fwd_OnTransferToBusy, Fwd_Deflected, Fwd_OnOutOfOffice, Fwd_OnBreakTime, Fwd_OnHoliday, Fwd_OnOfficeTime,	Fwd_OnNoDestinations,
    DialingErrorFwd,

    Failed = 400, DialCodeService, CallerNotFound, CallerDisabled, CallerForbidden, CallerBlacklisted, LicenseLimit, SrcLineBusy, TargetNotFound, TerminatedByRule,
    FeatureDisabled, ForwardingLoop, TargetBusy, NoAnswerTimeout, UserTerminated, NotAvailable, NotRegistered, NoRouteExists, Failed_Cancelled, Redirected,
    ServerError, RouteBusy, RouteNotFound, RouteDisabled, NotSpecified, TargetDisabled, ExternalCallDisabled, PINProtected, ForwardEndsCall, PickupOfConnectedLeg,
    FwdFailedNoOutboundRule, ExternalCallForbiddenNow, ExternalCallDirectionForbidden, InvalidDialCode, Failed_Undefined
}


public int Group;					// used to update call history table
/// <summary>
/// Starts at 1 for a new call id and grows by one per copied segment; SaveToDB replaces it with the
/// order it is given.
/// </summary>
public int SegmOrder;

public RoutingPoint _part_src;				// source of the call / transition ("who")
public RoutingPoint _part_dst;				// destination of the call / transition ("to whom")
public RoutingPoint _part_act;				// performer of an action (aka "by whom")

public DateTime _started_at;				// generally, when the destination leg has been initiated
public DateTime _ended_at;
public Type _type;
public Action _act;
/// <summary>
/// Once true, SetFinished and SetTerminated leave the end time and action alone, so the first end
/// recorded wins.
/// </summary>
private bool _finished;
private readonly string _pbx_callid;
internal string SegmId => _pbx_callid;
internal bool IsFinished => _finished;

[JsonConstructor]
public CallSegment() : base("cl_segments") {
}

public CallSegment(string pbx_cid) : base("cl_segments") {
    Group = 0;
    SegmOrder = 1;
    _pbx_callid = pbx_cid;
}

/// <summary>
/// Copies only the group and call id and places the new segment right after prev; participants,
/// times, type and action start at their defaults.
/// </summary>
public CallSegment(CallSegment prev) : base("cl_segments") {
    Group = prev.Group;
    SegmOrder = prev.SegmOrder + 1;
    _pbx_callid = prev._pbx_callid;
}

/// <summary>
/// Each role is checked on its own, so a party holding several roles is replaced in all of them.
/// </summary>
public void ReplaceParticipant(Participant who, Participant replacement) {
    if (_part_src == who) _part_src = replacement;
    if (_part_dst == who) _part_dst = replacement;
    if (_part_act == who) _part_act = replacement;
}

public void SetFinished(DateTime dt) {
    if (_finished) return;

    _finished = true;
    _ended_at = dt;
}

/// <summary>
/// Any by_whom other than the source, including null, records TerminatedByDst.
/// </summary>
public void SetTerminated(DateTime when, RoutingPoint by_whom) {
    if (_finished) return;

    _finished = true;
    _ended_at = when;

    _act = (_part_src == by_whom) ? Action.TerminatedBySrc : Action.TerminatedByDst;
}

public void CleanUp() {
    _part_src = _part_dst = _part_act = null;
}

/// <summary>
/// Gives e.g. Seg[2/#3] src(number)=&gt;dst(number) (start..end) Talking Connected by act(number),
/// with local times and ???? for a missing end.
/// </summary>
public override string ToString() {
    string res = string.Format("Seg[{0}/#{1}] ", Group, SegmOrder);
    if (_part_src != null) res += _part_src.Uid + "(" + _part_src._info.CallerNumber + ")"; else res += "????";
    res += "=>";
    if (_part_dst != null) res += _part_dst.Uid + "(" + _part_dst._info.CallerNumber + ")"; else res += "????";

    res += $" ({_started_at.ToLocalTime().ToString("HH:mm:ss.fff")}..{_ended_at.ToLocalTime().ToString("HH:mm:ss.fff")})";
    res += " " + _type.ToString();
    res += " " + _act.ToString();
    if (_part_act != null) res += " by " + _part_act.Uid + "(" + _part_act._info.CallerNumber + ")";

    return res;
}

private struct FillDataArgs {
    public JoinedCall joinedCall;
    public int order;
}

/// <summary>
/// arg must be a FillDataArgs or the cast throws; action_party_id is written only when an acting
/// party exists.
/// </summary>
public override Task OnFillData(IDBAccess db, object arg) {
    var args = (FillDataArgs)arg;
    Params["call_id"] = new DBLink(args.joinedCall);
    Params["seq_order"] = DBValue.From(args.order);
    Params["seq_group"] = DBValue.From(Group);
    Params["src_part_id"] = new DBLink(_part_src);
    Params["dst_part_id"] = new DBLink(_part_dst);

    Params["start_time"] = DBValue.From(_started_at);
    Params["end_time"] = DBValue.From(_ended_at);
    Params["type"] = DBValue.From((int)_type);
    Params["action_id"] = DBValue.From((int)_act);
    if (_part_act != null) Params["action_party_id"] = new DBLink(_part_act);

    return Task.CompletedTask;
}

internal Task<bool> SaveToDB(IDBAccess db, JoinedCall joinedCall, int order) {
    Group = (int)joinedCall.GetSegmentsGroup(_pbx_callid);
    SegmOrder = order;

    Log.Info(" #{0}: {1}", order, ToString());

    var args = new FillDataArgs {
        joinedCall  = joinedCall,
        order       = order
    };

    return ExecuteAsync(db,args);
}

}
}
