/*
 * Gathers the per-leg call objects of one call, keyed by their call history id, with the parties
 * they involve, and turns them into one call record. Events reach a leg through AddEvent, which
 * makes missing legs with the factory, and two joined calls merge with JoinInto. Process drives
 * each unfinished leg, and if one fails it drops this call from the parser's set and clears it.
 * SaveToDB then collects all segments, numbers their groups and works out start, end, answered
 * state and duration totals. OnFillData copies such totals into the cl_calls record parameters,
 * and SaveToDB writes that record, then its parties, segments and the users' history rows.
 */
using _BRIVOLIA.CallHistory;
using _BRIVOLIA.Recordings;
using Npgsql.Access;

namespace CallHistoryReceiver {
  internal class JoinedCall : DBRecord {
    /// <summary>
    /// Shared by every instance, so a later AddCrmContact for the same number overwrites the
    /// earlier contact for all calls.
    /// </summary>
    private static readonly Dictionary<string, string> _contacts = new Dictionary<string, string>();
    private readonly PbxFactory _pbxCallFactory;
    internal Dictionary<string, PbxCall> _joined_calls = new Dictionary<string, PbxCall>();
    private readonly Dictionary<string, RoutingPoint> _parts = new Dictionary<string, RoutingPoint>();
    internal List<CallSegment> _segm_list = new List<CallSegment>();
    private readonly List<string> _segm_grp_list = new List<string>();
    internal struct FillDataParams {
      internal DateTime _start_time;
      internal DateTime _end_time;
      internal bool _is_answered;
      internal TimeSpan? _ring_dur, _talk_dur, _wait_dur;
    }

    public JoinedCall(string pci, PbxFactory pbxCallFactory) : base("cl_calls") {
      _pbxCallFactory = pbxCallFactory;
      // The leg for the id that created the call is always the first entry.
      _joined_calls.Add(pci, _pbxCallFactory(pci, this));
    }

    internal static void AddCrmContact(string number, string contact) {
      _contacts[number] = contact;
    }

    internal static string GetContact(string number) {
      // Gives null both for an empty number and for a number with no contact.
      return string.IsNullOrEmpty(number) || !_contacts.TryGetValue(number, out string contact) ? null : contact;
    }

    internal List<CallSegment> GetCallSegments() {
      return _segm_list;
    }

    internal void AddPbxCall(string pci, PbxCall pc) {
      // An id that is already present keeps its leg and the passed call is ignored, and a null
      // call is replaced by a new one from the factory.
      if (!_joined_calls.ContainsKey(pci))
        _joined_calls.Add(pci, pc != null ? pc : _pbxCallFactory(pci, this));
    }

    public bool IsJoinedToMe(string pci) {
      return _joined_calls.ContainsKey(pci);
    }

    public bool IsCompleted() { // all joined calls completed
      // A null leg counts as unfinished, while an empty dictionary counts as completed.
      return !_joined_calls.Values.Any(x => x == null || x.IsFinished == false);
    }

    internal void JoinInto(JoinedCall jc_recipient) {
      // Joining into itself must return early, since the Clear calls below would otherwise wipe
      // every leg and party.
      if (ReferenceEquals(this, jc_recipient))
        return;
      foreach (var item in _joined_calls.Values) {
        // Each leg is pointed at the recipient before it moves, and a leg with the same index in
        // the recipient is overwritten.
        item._joined_call = jc_recipient;
        jc_recipient._joined_calls[item.Index] = item;
      }
      _joined_calls.Clear();
      foreach (var item in _parts.Values)
        jc_recipient._parts[item.Uid] = item;
      _parts.Clear();
    }

    internal enum FindSegmentMask { Ringing = 0x1, Talking = 0x02, Failed = 0x03 };

    internal CallSegment FindLastSegment(string pci, RoutingPoint party, FindSegmentMask mask) {
      return _joined_calls.TryGetValue(pci, out PbxCall pc) ? pc.FindMyLastSegment(party, mask) : null;
    }

    internal void RemoveSegment(string pci, CallSegment cs) {
      if (_joined_calls.TryGetValue(pci, out PbxCall pc))
        pc.RemoveSegment(cs);
    }

    internal void Process(CallFlowParser parser) {
      // Loops over a copy because CleanUp inside the loop clears _joined_calls.
      foreach (var pc in _joined_calls.Values.ToArray()) {
        if (pc != null && !pc.IsFinished && !pc.Process(parser)) {
          parser._joined.Remove(this);
          CleanUp();
          break;
        }
      }
    }

    internal void CleanUp() {
      foreach (var item in _parts.Values)
        item.CleanUp();
      _parts.Clear();
      foreach (var item in _joined_calls.Values)
        item.CleanUp();
      _joined_calls.Clear();
      _segm_grp_list.Clear();
      _segm_list.Clear();
    }

    internal async Task SaveToDB(CallFlowParser parser, IRecordings recordings) {
      LoggerNet.Log.Trace("Saving joined call:");
      // Needs at least one leg, because First() throws on an empty dictionary, and the first leg
      // seeds the earliest-start and latest-end search.
      FillDataParams pms = new FillDataParams() { _start_time = _joined_calls.Values.First()._start_time, _end_time = _joined_calls.Values.First()._end_time };
      HashSet<RoutingPoint> rps = new HashSet<RoutingPoint>();
      foreach (PbxCall pc in _joined_calls.Values) {
        pc.CollectSegments(_segm_list);
        if (pc._start_time < pms._start_time) // find "smallest" start time
          pms._start_time = pc._start_time;
        if (pc._end_time > pms._end_time) // find "latest" end time
          pms._end_time = pc._end_time;
        pms._is_answered |= pc.IsAnswered;
      }
      foreach (var segm in _segm_list) {
        // Segments sharing a SegmId share a group number.
        segm.Group = (int)GetSegmentsGroup(segm.SegmId);
        if (segm._part_src != null)
          rps.Add(segm._part_src);
        if (segm._part_dst != null)
          rps.Add(segm._part_dst);
        if (segm._part_act != null)
          rps.Add(segm._part_act);
        // Until the first talking segment, ringing times add up, and after it only talking times
        // add. Example: ringing 10 s, ringing 5 s, talking 60 s, ringing 4 s gives 15 s ringing
        // and 60 s talking.
        if (pms._talk_dur == null) {
          if (segm._type == CallSegment.Type.Ringing) {
            TimeSpan ring_dur = segm._ended_at - segm._started_at;
            if (pms._ring_dur != null)
              pms._ring_dur = pms._ring_dur + ring_dur;
            else
              pms._ring_dur = ring_dur;
          } else if (segm._type == CallSegment.Type.Talking) {
            pms._talk_dur = segm._ended_at - segm._started_at;
            if (segm._part_dst != null && segm._part_dst._info.DNType == EndpointType.MyPhoneAppDevice)
              pms._wait_dur = pms._talk_dur;
          }
        } else if (segm._type == CallSegment.Type.Talking) {
          TimeSpan talk_dur = segm._ended_at - segm._started_at;
          pms._talk_dur += talk_dur;
          if (segm._part_dst != null && segm._part_dst._info.DNType == EndpointType.MyPhoneAppDevice)
            pms._wait_dur = (pms._wait_dur ?? TimeSpan.Zero) + talk_dur;
        }
      }
      rps.UnionWith(_parts.Values.Where(x => x._info.PartyType == ePartyType.BargeIn));
      // Queue waiting is taken out of talk time, so 90 s talking with 30 s waiting leaves 60 s.
      if (pms._wait_dur != null)
        pms._talk_dur -= pms._wait_dur;
      // The call row goes first, so that the parties, segments and history rows link to its id.
      await ExecuteAsync(parser.DB, pms);
      foreach (var rp in rps)
        await rp.SaveToDB(parser.DB, this);
      foreach (var pc in _joined_calls.Values)
        await pc.SaveToDB(parser);
      foreach (var mph in MyPhoneHistory.AnalyzeCall(this))
        await mph.SaveToDB(parser.DB, this);
    }

    public override Task OnFillData(IDBAccess db, object o) {
      FillDataParams pms = (FillDataParams)o;
      Params["start_time"] = DBValue.From(pms._start_time);
      Params["end_time"] = DBValue.From(pms._end_time);
      Params["is_answered"] = DBValue.From(pms._is_answered);
      // A duration that stays null gets no parameter at all.
      if (pms._ring_dur != null)
        Params["ringing_dur"] = DBValue.From((TimeSpan)pms._ring_dur);
      if (pms._talk_dur != null)
        Params["talking_dur"] = DBValue.From((TimeSpan)pms._talk_dur);
      if (pms._wait_dur != null)
        Params["q_wait_dur"] = DBValue.From((TimeSpan)pms._wait_dur);
      return Task.CompletedTask;
    }

    internal PbxCall GetCall(string idx) {
      _joined_calls.TryGetValue(idx, out PbxCall pc);
      return pc;
    }

    internal void AddEvent(ICHEvent evt) {
      var pc = GetCall(evt.CallHistId);
      if (pc == null) {
        // A new leg is stored under its own Index, not under the event's id.
        pc = _pbxCallFactory(evt.CallHistId, this);
        _joined_calls[pc.Index] = pc;
      }
      pc.AddEvent(evt);
    }

    internal void AddInitiator(Participant party) {
      // The initiator is always marked as an inbound participant, and a party with the same Uid
      // replaces the earlier one.
      party._info.PartyType = ePartyType.Participant;
      party._is_inbound = true;
      _parts[party.Uid] = party;
    }

    internal void AddTarget(Target target) {
      target._is_inbound = false;
      _parts[target.Uid] = target;
    }

    internal void AddAnsweredParty(Participant participant) {
      participant._is_inbound = false;
      _parts[participant.Uid] = participant;
    }

    internal void AddRoute(Route rt) {
      _parts[rt.Uid] = rt;
    }

    internal List<RoutingPoint> GetAllParticipants() {
      return _parts.Values.ToList();
    }

    internal RoutingPoint GetRoutingPoint(string pi) {
      if (string.IsNullOrEmpty(pi))
        return null;
      _parts.TryGetValue(pi, out RoutingPoint rp);
      return rp;
    }

    internal long GetSegmentsGroup(string pbx_callid) {
      // Group numbers are 1-based positions of first appearance, so ids A, B, A give groups 1, 2,
      // 1.
      int idx = _segm_grp_list.IndexOf(pbx_callid);
      if (idx < 0) {
        _segm_grp_list.Add(pbx_callid);
        idx = _segm_grp_list.IndexOf(pbx_callid);
      }
      return idx + 1;
    }
  }
}
