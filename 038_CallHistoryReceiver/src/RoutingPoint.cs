/*
 * Models the points a call passes through and saves each one as a row of cl_participants, linked
 * to its call and to its PartyInfo row. RoutingPoint holds the party, timing, status and
 * forwarding data. Target, Route and Participant add originator, target and dialled details, and
 * Participant adds billing columns. Saving is ordered: OnFillData saves the PartyInfo first so it
 * can link to it, then fills its own columns. CleanUp drops references once a point is no longer
 * needed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using _BRIVOLIA.CallHistory;
using LoggerNet;
using Npgsql.Access;
using CallHistoryReceiver.Autofac.Factory;
using Newtonsoft.Json;


namespace CallHistoryReceiver;

internal class RoutingPoint : DBRecord // ExtensionInfo
{
    public PartyInfo _info;
    public string _originator;
    public string _replaced_by;
    public string _routed_to;
    public string _recording;
    public FwdCause _fwd_cause = FwdCause.NotForwarded;

    /// <summary>
    /// Read through to the party info, so routing points that share a PartyInfo also share this
    /// value.
    /// </summary>
    internal FailCode _fail_code => _info.Failure;
    public EndStatus _end_status = EndStatus.Cancelled;
    internal List<PbxCall.Recording> RecordingList { get; } = new List<PbxCall.Recording>();

    public System.DateTime _start_at;
    public System.DateTime? _answered_at;
    public System.DateTime _end_at;

    public bool _is_inbound;
    public bool _is_connected = false;

    [JsonConstructor]
    public RoutingPoint() : base("cl_participants")
    { }

    /// <summary>
    /// Shares the same PartyInfo instance instead of cloning it; _recording and RecordingList are
    /// not copied.
    /// </summary>
    public RoutingPoint(RoutingPoint rp) : base("cl_participants")
    {
        _info = rp._info;
        _originator = rp._originator;
        _replaced_by = rp._replaced_by;
        _routed_to = rp._routed_to;

        _start_at = rp._start_at;
        _answered_at = rp._answered_at;
        _end_at = rp._end_at;

        _is_inbound = rp._is_inbound;
        _is_connected = rp._is_connected;

        _end_status = rp._end_status;
        _fwd_cause = rp._fwd_cause;
    }

    public RoutingPoint(CHEvent evt) : base("cl_participants")
    {
        _info = evt.Party;

        // An empty caller number falls back to the DN, which call classification and contact
        // lookup then use.
        if (string.IsNullOrEmpty(_info.CallerNumber))
        {
            _info.CallerNumber = _info.DN;
        }

        _start_at = evt.Timestamp;
        _end_at = evt.Timestamp;
    }

    public RoutingPoint(CHEvent evt, string prefix, IPartyInfoFactory partyFactory) : base("cl_participants")
    {
        _info = partyFactory.GetParty(evt, prefix);

        if (string.IsNullOrEmpty(_info.CallerNumber))
        {
            _info.CallerNumber = _info.DN;
        }

        _start_at = evt.Timestamp;
        _end_at = evt.Timestamp;
    }

    /// <summary>
    /// Builds a synthetic end-of-call party: DN "EndCall", type IVR, and a random non-negative
    /// number as its uid.
    /// </summary>
    public RoutingPoint(IPartyInfoFactory partyFactory) : base("cl_participants")
    {
        _info = partyFactory.GetParty();
        _info.DN = "EndCall";
        _info.DNType = EndpointType.IVR;

        _info.UID = System.Random.Shared.Next().ToString();
    }

    internal virtual long getEndStatus()
    {
        return (int)_end_status;
    }

    public override async Task OnFillData(IDBAccess db, object arg)
    {
        JoinedCall jc = arg as JoinedCall;

        // arg must be the JoinedCall being saved; call_id links this row to it.
        Params["call_id"] = new DBLink(jc);

        if (_info != null)
        {
            // The party row is saved before this one so that info_id can link to it.
            await _info.SaveToDB(db, jc);
            Params["info_id"] = new DBLink(_info);
        }

        Params["role"] = DBValue.From((long)_info.PartyType);

        Params["is_inbound"] = DBValue.From(_is_inbound);
        Params["end_status"] = DBValue.From(getEndStatus());
        Params["forward_reason"] = DBValue.From((long)_fwd_cause);
        // Stored as the failure code's value plus one.
        Params["failure_reason"] = DBValue.From((long)_fail_code + 1);

        Params["start_time"] = DBValue.From(_start_at);

        // answer_time is written only for answered points and is left unset otherwise.
        if (_answered_at != null)
            Params["answer_time"] = DBValue.From(_answered_at.Value);

        Params["end_time"] = DBValue.From(_end_at);

        if (!string.IsNullOrEmpty(_recording))
        {
            Params["recording_url"] = DBValue.From(_recording, 511);
        }
    }

    internal virtual Task<bool> SaveToDB(IDBAccess db, JoinedCall call)
    {
        LogIt();
        return ExecuteAsync(db, call);
    }

    internal virtual void LogIt()
    {
        Log.Trace("   * Routing point {0}", _info);
    }

    internal string Uid => _info.UID;

    public override string ToString()
    {
        return "RP " + Uid + "{" + _info.DN + "}";
    }

    internal virtual void CleanUp()
    {
        _info = null;
    }
}

internal class Target : RoutingPoint
{
    public Target(CHEvent evt) : base(evt)
    {
        // The originator is the party id given under orig.party.id in the event.
        _originator = evt.GetStringParam("orig.party.id");
    }

    public Target(CHEvent evt, string prefix, IPartyInfoFactory partyFactory) : base(evt, prefix, partyFactory)
    {
        _info = partyFactory.GetParty(evt, prefix);
    }

    /// <summary>
    /// A target with the synthetic EndCall party, attributed to the originator id given.
    /// </summary>
    public Target(string orig, IPartyInfoFactory partyFactory) : base(partyFactory)
    {
        _originator = orig;
    }

    internal override Task<bool> SaveToDB(IDBAccess db, JoinedCall call)
    {
        return base.SaveToDB(db, call);
    }

    internal override void LogIt()
    {
        Log.Trace("   * Target {0}; originated by {1}", _info, _originator);
    }

    public override string ToString()
    {
        return "Tgt " + Uid + "{" + _info.DN + "}[" + _fail_code.ToString() + "/" + _fwd_cause.ToString() + "]";
    }
}

internal class Route : RoutingPoint
{
    /// <summary>
    /// Party id of the target this route serves; RPPair.is_same compares it with a PC_INITIATOR's
    /// uid.
    /// </summary>
    internal string _target_puid;
    internal string _dialed;
    public RoutingPoint _target_rp = null;

    public Route(CHEvent evt) : base(evt)
    {
        _originator = evt.GetStringParam("orig.party.id");
        _target_puid = evt.GetStringParam("target.party.id");
        _dialed = evt.GetStringParam("ep.dialed");
    }

    internal override Task<bool> SaveToDB(IDBAccess db, JoinedCall call)
    {
        return base.SaveToDB(db, call);
    }

    internal override void LogIt()
    {
        Log.Trace("Route {0}; originated by {1} for Target {2}", _info, _originator, _target_puid);
    }

    public override string ToString()
    {
        return "Rt " + Uid + "{" + _info.DN + "}[" + _fail_code.ToString() + "/" + _fwd_cause.ToString() + "]";
    }

    /// <summary>
    /// Also drops the link to the target routing point.
    /// </summary>
    internal override void CleanUp()
    {
        base.CleanUp();
        _target_rp = null;
    }
}

internal class Participant : RoutingPoint
{
    internal string origin_number;
    internal string origin_dispname;
    internal string origin_dial;
    internal string target_dialed;
    internal string billing_code;
    internal BillingInfo? _billing = null;
    internal string _target_puid;

    public Participant(CHEvent evt) : base(evt)
    {
        // Origin number, display name and dialled target come from unprefixed event keys.
        origin_number = evt.GetStringParam("number");
        origin_dispname = evt.GetStringParam("disp_name");
        origin_dial = evt.GetStringParam("target");
        _info.DIDNumber = evt.GetStringParam("did_number");
    }

    /// <summary>
    /// Shares the route's PartyInfo, so setting PartyType here also changes the route's party type.
    /// </summary>
    public Participant(Route rt) : base(rt)
    {
        _info.PartyType = ePartyType.Participant;
        _target_puid = rt._target_puid;
    }

    /// <summary>
    /// Built from a temporary EndCall point, so the participant gets the synthetic IVR party.
    /// </summary>
    public Participant(IPartyInfoFactory partyFactory) : base(new RoutingPoint(partyFactory))
    {
        _info.PartyType = ePartyType.Participant;
    }

    public override async Task OnFillData(IDBAccess db, object arg)
    {
        await base.OnFillData(db, arg);

        // Billing needs an answer, a found rate and positive talk time. Cost is minutes times
        // rate: 90 s at rate 0.5 gives 1.5 × 0.5 = 0.75. Rate and cost are stored as absolute
        // values.
        if (_answered_at != null)
        {
            System.TimeSpan talk_time = _end_at - _answered_at.Value;

            if (_billing != null && talk_time.TotalSeconds > 0)
            {
                Params["billing_code"] = DBValue.From(_billing.Value.Prefix, 20);
                Params["billing_ratename"] = DBValue.From(_billing.Value.Name, 255);
                Params["billing_rate"] = DBValue.From(System.Math.Abs(_billing.Value.Rate));
                double cost =  System.Math.Abs(talk_time.TotalSeconds / 60 * _billing.Value.Rate);
                Params["billing_cost"] = DBValue.From(cost, 0.01);
                Params["billing_duration"] = DBValue.From(talk_time);
            }
        }

        // Written whether or not billing was found or the call was answered.
        Params["billing_group"] = DBValue.From(billing_code, 255);
    }

    internal override Task<bool> SaveToDB(IDBAccess db, JoinedCall call)
    {
        return base.SaveToDB(db, call);
    }

    internal override void LogIt()
    {
        // Shows the answer time converted to local time.
        Log.Trace("   * Participant {0}{1}", _info, (_answered_at == null) ? "; not answered" : ("; answered at " + ((System.DateTime)_answered_at).ToLocalTime()));
    }

    public override string ToString()
    {
        return "Party " + Uid + "{" + _info.DN + "}";
    }

    /// <summary>
    /// Keeps the dialled number and looks up its billing; with no result, no billing columns are
    /// saved.
    /// </summary>
    internal void SetBilling(CallFlowParser parser, string dial)
    {
        target_dialed = dial;
        _billing = parser.FindBilling(dial);
    }

    internal override void CleanUp()
    {
        base.CleanUp();
        // Also drops the billing so a cleaned-up participant keeps no rate.
        _billing = null;
    }
}
