/*
 * Rebuilds one call leg, keyed by _pbx_chid, into an ordered list of CallSegment entries from its
 * state events. AddEvent keeps incoming events sorted by timestamp, and Process replays that
 * queue. Each event goes to a handler that opens Ringing or Talking segments, closes them with an
 * action, and links parties through the shared JoinedCall, which holds the routing points and the
 * other legs. A pending attended-transfer request is kept from its request event until the connect
 * or change event that completes it. Recordings are tied to segments as parties change or leave.
 * Finished legs are read by CollectSegments and SaveToDB and released by CleanUp.
 */
using Npgsql.Access;
using SOLLAVEX.Configuration;
using _BRIVOLIA.CallHistory;
using LoggerNet;
using System.Diagnostics;

namespace CallHistoryReceiver
{
    internal class PbxCall
    {
        /// <summary>
        /// Identifier of this leg; Index exposes it, and it seeds the first segment and the merge
        /// and log calls.
        /// </summary>
        readonly string _pbx_chid;
        /// <summary>
        /// Pending attended-transfer request. OnAttnTransfReq sets it, and OnRouteConnected or
        /// OnPartyChanged completes and clears it. While it is set, those two handlers take their
        /// transfer path instead of their normal one.
        /// </summary>
        AttnTransfReq _att_req;
        readonly TarFactory _targetFactory;
        readonly Func<string, Target> _targetPrefixFactory;
        readonly RoutingFactory _routingPointFactory;
        internal DateTime _start_time, _end_time;
        internal JoinedCall _joined_call;
        /// <summary>
        /// Events not yet consumed, kept in timestamp order by AddEvent. Process removes each event
        /// it handles and leaves the rest for a later pass.
        /// </summary>
        readonly List<ICHEvent> _events = new List<ICHEvent>();
        /// <summary>
        /// The leg's history in creation order. Handlers mostly look at the last entry or scan
        /// backward for the latest entry that involves a party.
        /// </summary>
        readonly List<CallSegment> _segments = new List<CallSegment>();
        
        /// <summary>
        /// One recording file of a routing point. Segment and GroupSegment start empty and are
        /// filled in later by the party-removed or party-changed handlers, so that Save can work
        /// out the call direction and the names of the parties.
        /// </summary>
        internal class Recording
        {
            public RoutingPoint ReferenceToRoutingPoint { get; set; }
            public CallSegment GroupSegment { get; set; }
            public CallSegment Segment { get; set; }
            public DateTimeOffset? StartedAt { get; set; }
            public DateTimeOffset? EndedAt { get; set; }
            public bool Finished { get; set; }
            public string FileName { get; set; }
            /// <summary>
            /// Writes one recordings row and then up to two recording_participant rows, one for the
            /// segment source and one for its destination, all linked by the returned id_recording.
            /// It returns null without touching the database when the routing point or file name is
            /// missing. Any exception is logged and swallowed. In that case the result is null if
            /// the first insert failed, or the new id if a later insert failed.
            /// </summary>
            public async Task<int?> Save(IDBAccess db, JoinedCall call)
            {
                if (ReferenceToRoutingPoint == null || FileName == null)
                    return null;
                int? id = null;
                try
                {
                    using (var cmd = await db.CreateCommand("insert into recordings (cl_participants_id, recording_url, start_time, end_time, call_type) values (:prtid, :recurl, :started, :ended, :call_type) returning id_recording;"))
                    {
                        cmd.Parameters.AddWithValue("prtid", ReferenceToRoutingPoint.PrimaryKey);
                        // The start time falls back from the recording's own start, to the moment
                        // the routing point answered, to null. All times are converted to UTC
                        // before binding.
                        cmd.Parameters.AddWithValue("started", StartedAt.HasValue ? StartedAt.Value.ToUniversalTime() : ReferenceToRoutingPoint._answered_at.HasValue ? ((DateTimeOffset)ReferenceToRoutingPoint._answered_at.Value).ToUniversalTime() : null);
                        // The end time falls back to the routing point's end time when the stop
                        // event never arrived.
                        cmd.Parameters.AddWithValue("ended", EndedAt.HasValue ? EndedAt.Value.ToUniversalTime() : ((DateTimeOffset)ReferenceToRoutingPoint._end_at).ToUniversalTime());
                        cmd.Parameters.AddWithValue("recurl", FileName);
                        // call_type is 1 when the segment source is an extension, otherwise 2 when
                        // the destination is one, otherwise 0. For example, an external caller
                        // reaching an extension gives 2, and an extension calling an extension
                        // gives 1, because the source is checked first.
                        int call_type = 0;
                        var src = Segment?._part_src?._info;
                        if (src?.DNType == EndpointType.Extension)
                            call_type = 1;
                        else if (Segment?._part_dst?._info?.DNType == EndpointType.Extension)
                            call_type = 2;
                        cmd.Parameters.AddWithValue("call_type", call_type);
                        // The insert returns the new key through the returning clause. The
                        // participant rows below need that key, so they are written only after
                        // this succeeds.
                        var rid = await cmd.ExecuteScalarAsync();
                        id = (int)rid;
                        if (src != null)
                        {
                            var dispName = src.DisplayName ?? "";
                            // For calls with call_type 1 that came through a group, the group
                            // destination's display name is joined to the caller's name with a
                            // colon, but only when the APPENDCIDQUEUE parameter is "1".
                            // PREPENDNAMETOCID "1" puts the group first. For a group named Support
                            // and a caller named Reception, that gives "Support:Reception", and
                            // otherwise "Reception:Support".
                            if (GroupSegment?._part_dst?._info != null && call_type == 1 && PhoneSystem.Root.GetParameterValue("APPENDCIDQUEUE") == "1")
                            {
                                if (PhoneSystem.Root.GetParameterValue("PREPENDNAMETOCID") == "1")
                                    dispName = GroupSegment._part_dst._info.DisplayName + ":" + dispName;
                                else
                                    dispName = dispName + ":" + GroupSegment._part_dst._info.DisplayName;
                            }
                            var ctc = JoinedCall.GetContact(src.CallerNumber);
                            using (var cmd2 = await db.CreateCommand("insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, did_number, is_from, crm_contact) values (:id, :dn_type, :dn, :caller_number, :display_name, :did_number, :is_from, :crm_contact);"))
                            {
                                cmd2.Parameters.AddWithValue("id", id);
                                cmd2.Parameters.AddWithValue("dn_type", (int)src.DNType);
                                cmd2.Parameters.AddWithValue("dn", (object)src.DN ?? DBNull.Value);
                                cmd2.Parameters.AddWithValue("caller_number", (object)src.CallerNumber ?? DBNull.Value);
                                // Unlike the other text columns, the source display name is never
                                // bound as a database null, because it was defaulted to an empty
                                // string above.
                                cmd2.Parameters.AddWithValue("display_name", dispName);
                                cmd2.Parameters.AddWithValue("did_number", (object)src.DIDNumber ?? DBNull.Value);
                                // is_from marks this as the source row; the destination row below
                                // binds false.
                                cmd2.Parameters.AddWithValue("is_from", true);
                                cmd2.Parameters.AddWithValue("crm_contact", (object)ctc ?? DBNull.Value);
                                await cmd2.ExecuteNonQueryAsync();
                            }
                            
                        }
                        var dst = Segment?._part_dst?._info;
                        if (dst != null)
                        {
                            var ctc = JoinedCall.GetContact(dst.CallerNumber);
                            using (var cmd2 = await db.CreateCommand("insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, did_number, is_from, crm_contact) values (:id, :dn_type, :dn, :caller_number, :display_name, :did_number, :is_from, :crm_contact);"))
                            {
                                cmd2.Parameters.AddWithValue("id", id);
                                cmd2.Parameters.AddWithValue("dn_type", (int)dst.DNType);
                                cmd2.Parameters.AddWithValue("dn", (object)dst.DN ?? DBNull.Value);
                                cmd2.Parameters.AddWithValue("caller_number", (object)dst.CallerNumber ?? DBNull.Value);
                                cmd2.Parameters.AddWithValue("display_name", (object)dst.DisplayName ?? DBNull.Value);
                                cmd2.Parameters.AddWithValue("did_number", (object)dst.DIDNumber ?? DBNull.Value);
                                cmd2.Parameters.AddWithValue("is_from", false);
                                cmd2.Parameters.AddWithValue("crm_contact", (object)ctc ?? DBNull.Value);
                                await cmd2.ExecuteNonQueryAsync();
                            }
                            
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                return id;
            }
        }
        /// <summary>
        /// Recordings keyed by file name, used to find the matching start when a stop event
        /// arrives. A second start with the same file name replaces the entry.
        /// </summary>
        internal Dictionary<string, Recording> _recordings = new Dictionary<string, Recording>();
        /// <summary>
        /// Set once any answering or joining party has type Unknown, Service, Extension or
        /// Voicemail. No shown code resets it.
        /// </summary>
        internal bool IsAnswered { get; private set; }
        /// <summary>
        /// Only stores the dependencies. The leg has no segments until an incoming-call event is
        /// processed.
        /// </summary>
        public PbxCall(string pbx_chid, JoinedCall jc, TarFactory targetFactory, Func<string, Target> targetPrefixFactory, RoutingFactory routingPointFactory)
        {
            _targetPrefixFactory = targetPrefixFactory;
            _routingPointFactory = routingPointFactory;
            _targetFactory = targetFactory;
            _pbx_chid = pbx_chid;
            _joined_call = jc;
        }
        /// <summary>
        /// Insertion sort from the end of the queue. The new event goes right after the last queued
        /// event whose timestamp is not later than its own, so events with equal times keep their
        /// arrival order. For example, with queued times [1, 3, 5], a new event at 3 lands at index
        /// 2, after the existing 3. An empty queue, or one where every event is later, puts it at
        /// the front.
        /// </summary>
        public void AddEvent(ICHEvent evt)
        {
            for (var c = _events.Count - 1; c >= 0; c--)
            {
                if (_events[c].Timestamp <= evt.Timestamp)
                {
                    _events.Insert(c + 1, evt);
                    return;
                }
            }
            _events.Insert(0, evt);
        }
        internal bool Process(CallFlowParser parser)
        {
            // The loop runs over a snapshot, so removing handled events from _events does not
            // disturb the enumeration.
            foreach (CHEvent evt in _events.ToArray())
            {
                bool keepEvent = true;
                try
                {
                    
                    switch (evt.StateEvent)
                    {
                        case CHEventState.State.IncomingCall:
                            // A voicemail initiator makes the pass stop. That event and every
                            // later one stay queued, and the caller sees false.
                            if (OnIncomingCall(evt, parser))
                            {
                                return false;
                            }
                            break;
                        case CHEventState.State.TargetAdded:
                            OnTargetAdded(evt, parser);
                            break;
                        case CHEventState.State.TargetForwarded:
                            OnTargetForwarded(evt, parser);
                            break;
                        case CHEventState.State.TargetFailed:
                            OnTargetFailed(evt, parser);
                            break;
                        case CHEventState.State.RouteAdded:
                            OnRouteAdded(evt, parser);
                            break;
                        case CHEventState.State.RouteConnected:
                            OnRouteConnected(evt, parser);
                            break;
                        case CHEventState.State.RouteFailed:
                            OnRouteFailed(evt, parser);
                            break;
                        case CHEventState.State.AttnTransfReq:
                            // A false result from this handler or from OnPartyChanged breaks the
                            // loop before the event is removed, so it would be retried on the next
                            // pass.
                            keepEvent = OnAttnTransfReq(evt, parser);
                            break;
                        case CHEventState.State.PartyAdded:
                            OnPartyAdded(evt, parser);
                            break;
                        case CHEventState.State.Established:
                            OnPartyAnswered(evt, parser);
                            break;
                        case CHEventState.State.PartyChanged:
                            keepEvent = OnPartyChanged(evt, parser);
                            break;
                        case CHEventState.State.PartyRemoved:
                            OnPartyRemoved(evt, parser);
                            break;
                        case CHEventState.State.Disconnected:
                            // False here means an abandoned pickup branch. Stopping leaves the
                            // disconnect queued and IsFinished unset.
                            if (!OnDisconnected(evt, parser))
                            {
                                return false;
                            }
                            break;
                        case CHEventState.State.Recording:
                            OnRecording(evt, parser);
                            break;
                        default:
                            Log.Error("Unknown event: {0}", evt.GetFullString());
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    keepEvent = true;
                }
                if (!keepEvent)
                    break;
                _events.Remove(evt);
            }
            return true;
        }
        /// <summary>
        /// Starts the leg. It registers the initiator with the joined call, records the start time,
        /// and opens the first Ringing segment, which has no destination until a target is added. A
        /// voicemail initiator is not registered, and returning true makes Process stop.
        /// </summary>
        private bool OnIncomingCall(CHEvent evt, CallFlowParser parser)
        {
            var initiator = new Participant(evt);
            if (initiator._info.DNType == EndpointType.Voicemail)
                return true;
            _joined_call.AddInitiator(initiator);
            parser.AdjustParticipant(initiator, evt);
            // For extensions and outbound phones, any non-empty origin name and number recorded on
            // the participant replace the displayed ones.
            if (initiator._info.DNType == EndpointType.Extension || initiator._info.DNType == EndpointType.PhoneOut)
            {
                if (!string.IsNullOrEmpty(initiator.origin_dispname))
                    initiator._info.DisplayName = initiator.origin_dispname;
                if (!string.IsNullOrEmpty(initiator.origin_number))
                    initiator._info.CallerNumber = initiator.origin_number;
            }
            _start_time = evt.Timestamp;
            var seg = new CallSegment(_pbx_chid);
            _segments.Add(seg);
            seg._part_src = initiator;
            seg._started_at = evt.Timestamp;
            seg._type = CallSegment.Type.Ringing;
            return false;
        }
        /// <summary>
        /// Registers the new target. It then either fills the destination of the open first segment
        /// or closes the last segment and opens a new Ringing segment toward this target. With no
        /// segments yet, the target is only registered.
        /// </summary>
        private void OnTargetAdded(CHEvent evt, CallFlowParser parser)
        {
            var target = new Target(evt);
            _joined_call.AddTarget(target);
            var last_segment = _segments.LastOrDefault();
            if (last_segment == null)
                return;
            // For a file-playing endpoint, the dialed value from ep.dialing is used as both its
            // name and its number.
            if ( target._info.DNType == EndpointType.PlayFile)
            {
                var playing_file = evt.GetStringParam("ep.dialing");
                if (!string.IsNullOrEmpty(playing_file))
                {
                    target._info.DisplayName = playing_file;
                    target._info.CallerNumber = playing_file;
                    Log.Trace("Target has changed: " + target.ToString());
                }
            }
            // The ringing party is taken from the event's orig. party, falling back to the last
            // segment's source. When neither is a Participant, the target stays registered but no
            // segment changes.
            var src = GetRoutingPoint(evt, "orig.") as Participant;
            if (src == null)
            {
                src = last_segment._part_src as Participant;
                if (src == null)
                {
                    Log.Error("Target originator is not specified, no assumption can be made, ignore");
                    return;
                }
                Log.Error("Target originator is not specified, " + src.ToString() + " is assumed from last segment");
            }

            if (last_segment._part_dst != null)
            {
                last_segment._ended_at = evt.Timestamp;
                // When the closed segment was a redirect, the new target becomes the party that
                // the redirect acted on.
                if (last_segment._act == CallSegment.Action.Redirected)
                    last_segment._part_act = target;
                // The copy constructor carries state over from the closed segment, and the
                // initializer then replaces the time, both ends and the type.
                var seg = new CallSegment(last_segment)
                {
                    _started_at = evt.Timestamp,
                    _part_src = src,
                    _part_dst = target,
                    _type = CallSegment.Type.Ringing
                };
                _segments.Add(seg);
            }
            else
                last_segment._part_dst = target;
        }
        /// <summary>
        /// Handles a forward of the party named in the event to a target built from the fwd.
        /// parameters. A forward with no target Uid, or one toward an SBC, is recorded as a failure
        /// of the forwarded party instead of a new leg.
        /// </summary>
        private void OnTargetForwarded(CHEvent evt, CallFlowParser parser)
        {
            var rp = GetRoutingPoint(evt.Party.UID);
            var target = _targetFactory(evt, "fwd.");
            if (string.IsNullOrEmpty(target.Uid) || target._info.DNType == EndpointType.SBC)
            {
                if (rp != null)
                {
                    rp._end_status = EndStatus.Failed;
                    rp._info.Failure = target._fail_code;
                    if (evt.GetIntParam("fwd.reason", out ulong i))
                        rp._fwd_cause = (FwdCause)i;
                    else
                        rp._fwd_cause = FwdCause.Unknown;
                    var last_segment = _segments.LastOrDefault();
                    if (last_segment?._part_dst == rp)
                    {
                        // Action values are laid out so that the failure code is an offset from
                        // DialingErrorFwd. A failure code whose integer value is 3 gives the
                        // action DialingErrorFwd + 3. The same arithmetic is used by every failure
                        // branch below.
                        last_segment._act = CallSegment.Action.DialingErrorFwd + (int)target._fail_code;
                        last_segment._ended_at = evt.Timestamp;
                    }
                }
                return;
            }
            _joined_call.AddTarget(target);
            if( string.IsNullOrEmpty(target._info.DisplayName))
            {
                var DisplayName = evt.GetStringParam("fwd.ep.dialing");
                if (!string.IsNullOrEmpty(DisplayName))
                    target._info.DisplayName = DisplayName;
            }
            if (rp != null)
            {
                // The forwarded party ends as Forwarded, and _replaced_by and the new target's
                // _originator link the two, in both directions.
                rp._end_status = EndStatus.Forwarded;
                rp._end_at = evt.Timestamp;
                rp._replaced_by = target.Uid;
                if (evt.GetIntParam("fwd.reason", out ulong j))
                    rp._fwd_cause = (FwdCause)j;
                else
                    rp._fwd_cause = FwdCause.Unknown;
                target._originator = rp.Uid;
                var last_segment = _segments.Last();
                last_segment._ended_at = evt.Timestamp;
                // The segment ringing toward the forwarded party is closed with Forwarded offset
                // by the cause. A new Ringing segment then keeps the same source but rings the new
                // target.
                last_segment._act = CallSegment.Action.Forwarded + (int)rp._fwd_cause;
                last_segment._part_act = target;
                var seg = new CallSegment(last_segment)
                {
                    _part_src = last_segment._part_src,
                    _part_dst = target,
                    _type = CallSegment.Type.Ringing,
                    _started_at = evt.Timestamp
                };
                _segments.Add(seg);
            }
        }

        /// <summary>
        /// Marks a dialing failure. The failed party is looked up by the event's UID and falls back
        /// to the last segment's destination. The handling then depends on whether that party is a
        /// Target, a Route, or unknown.
        /// </summary>
        private void OnTargetFailed(CHEvent evt, CallFlowParser parser)
        {
            var rp = GetRoutingPoint(evt.Party.UID);
            if (rp == null && _segments.Last()._part_dst != null)
                rp = GetRoutingPoint(_segments.Last()._part_dst.Uid);
            if (rp is Target target)
            {
                target._end_status = EndStatus.Failed;
                target._end_at = evt.Timestamp;
                // A failure code above NoError that was stored earlier is kept, and only an empty
                // or no-error code is overwritten from the event.
                if (target._fail_code <= FailCode.NoError)
                    target._info.Failure = evt.Party.Failure;
                if (evt.Party.DNType == EndpointType.SBC && evt.Party.Failure == FailCode.TerminatedByRule)
                    target._info.DisplayName = "N/A";
                var last_segment = _segments.Last();
                last_segment._ended_at = evt.Timestamp;
                // Only an action not above DialingErrorFwd is overwritten, so a specific failure
                // or other later action that was already set stays.
                if (last_segment._act <= CallSegment.Action.DialingErrorFwd)
                {
                    last_segment._act = CallSegment.Action.DialingErrorFwd + (int)target._fail_code;
                }
            }
            else if (rp is Route route)
            {
                // For a failed route, the failure is written onto the last Ringing segment of the
                // party the route served, using the route's own failure code.
                var tgt_rp = route._target_rp;
                if( tgt_rp != null)
                {
                    var seg = FindMyLastSegment(tgt_rp, JoinedCall.FindSegmentMask.Ringing);
                    if( seg != null )
                    {
                        seg._act = CallSegment.Action.DialingErrorFwd + (int)route._fail_code;
                        seg._ended_at = evt.Timestamp;
                    }
                }
            }
            else
            {
                // An unknown party becomes a new Target that closes the last segment as its
                // destination.
                var tgt = new Target(evt);
                var last_segment = _segments.Last();
                last_segment._part_dst = tgt;
                last_segment._ended_at = evt.Timestamp;
                last_segment._act = CallSegment.Action.DialingErrorFwd + (int)tgt._fail_code;
                // A NullEp endpoint is shown as an SBC named after the number the source
                // originally dialed.
                if (tgt._info.DNType == EndpointType.NullEp)
                {
                    tgt._info.DNType = EndpointType.SBC;
                    tgt._info.DisplayName = (last_segment._part_src as Participant).origin_dial;
                }
                if (tgt._info.DNType == EndpointType.SBC && evt.Party.Failure == FailCode.TerminatedByRule)
                    tgt._info.DisplayName = "N/A";

                // A service code that succeeded is recorded as a ServiceWithCode endpoint with the
                // DialCodeService action instead of a dialing error. Its UID gets a trailing ^, so
                // it differs from the event party's UID.
                if (evt.Party.Failure == FailCode.ServiceCallOk)
                {
                    tgt._info.DNType = EndpointType.ServiceWithCode;
                    CallFlowParser.FillServiceEndpointInfo(tgt._info, last_segment._part_src as Participant);
                    last_segment._act = CallSegment.Action.DialCodeService;
                    tgt._info.UID += "^";
                }
                _joined_call.AddTarget(tgt);
            }
        }
        /// <summary>
        /// Registers a route at the event time. It is linked to the routing point it serves through
        /// _target_puid, which also becomes its originator.
        /// </summary>
        private void OnRouteAdded(CHEvent evt, CallFlowParser parser)
        {
            var route = new Route(evt)
            {
                _start_at = evt.Timestamp
            };
            route._target_rp = GetRoutingPoint(route._target_puid);
            route._originator = route._target_puid;
            _joined_call.AddRoute(route);
        }
        /// <summary>
        /// Handles a party that connects. With a pending attended transfer, it completes the
        /// transfer. Otherwise it resolves the answering participant, closes the segment that was
        /// ringing it, and opens a Talking segment from the caller to that participant.
        /// </summary>
        private void OnRouteConnected(CHEvent evt, CallFlowParser parser)
        {
            var rp = GetRoutingPoint(evt.Party.UID);
            if (_att_req != null && rp != null )
            {
                var joined = rp as Participant;
                if (joined == null)
                {
                    _att_req = null;
                    Log.Error("Joined participant is not found! Uid = " + evt.Party.UID);
                    return;
                }
                // Both the segment being continued and the segment the joined party came from must
                // be known. When either is missing, the request is dropped, so a later connect or
                // change event is handled normally.
                if (_att_req._cs_to_continue == null || _att_req._cs_joined_from == null)
                {
                    _att_req = null;
                    Log.Error("Attended transfer: segement is not set!");
                    return;
                }
                if( joined._info.DNType == EndpointType.Unknown || joined._info.DNType == EndpointType.Service || joined._info.DNType == EndpointType.Extension || joined._info.DNType == EndpointType.Voicemail)
                {
                    IsAnswered = true;
                }
                parser.AdjustParticipant(joined, null);
                var seg = new CallSegment(_att_req._cs_to_continue);
                _att_req._cs_to_continue.SetFinished(evt.Timestamp);
                // The joined party's previous segment gets TakeOut when the joined party was its
                // source, and TakeIn otherwise.
                _att_req._cs_joined_from._act = _att_req._cs_joined_from._part_src == _att_req._joined ? CallSegment.Action.TakeOut : CallSegment.Action.TakeIn;
                seg._started_at = evt.Timestamp;
                // This picks which side becomes the source of the new Talking segment. When both
                // parties have the same direction, the one that started earlier is the source.
                // Otherwise the inbound one is the source. For example, if both are inbound and
                // the joined party started at t=5 while the staying party started at t=1, the
                // staying party is the source.
                if (((joined._is_inbound == _att_req._staying._is_inbound) ? joined._start_at < _att_req._staying._start_at : joined._is_inbound))
                {
                    seg._part_src = joined;
                    seg._part_dst = _att_req._staying;
                }
                else
                {
                    seg._part_src = _att_req._staying;
                    seg._part_dst = joined;
                }
                seg._type = CallSegment.Type.Talking;
                _segments.Add(seg);
                _att_req = null;
                return;
            }

            // keepSegment is cleared only in the SBC branch, to stop the Connected action from
            // overwriting a dialing error set there.
            bool keepSegment = true;
            // This index is reused: the target search below lowers it, and the replacement scan at
            // the end starts from where that search stopped.
            var i = _segments.Count - 1;
            Participant answered = null;
            if (rp != null)
            {
                if (rp is Route route)
                {
                    answered = new Participant(route);
                }
                else if (rp is Target)
                {
                    // A connected Target is wrapped as a new Participant whose UID gets a trailing
                    // ^, so it differs from the target's UID.
                    answered = new Participant(evt);
                    answered._info.UID += "^";
                }
                else
                {
                    answered = rp as Participant;
                }
            }
            if (rp == null)
            {
                // When the connected party is not known, it is registered as a new route first, so
                // that later lookups by its UID succeed.
                var rt = new Route(evt);
                _joined_call.AddRoute(rt);
                answered = new Participant(rt);
            }

            _joined_call.AddAnsweredParty(answered);
            
            if (answered._info.DNType == EndpointType.Unknown || answered._info.DNType == EndpointType.Service || answered._info.DNType == EndpointType.Extension || answered._info.DNType == EndpointType.Voicemail)
            {
                IsAnswered = true;
            }
            
            answered._answered_at = evt.Timestamp;
            parser.AdjustParticipant(answered, null);
            var src = GetRoutingPoint(evt, "orig.");
            // When the orig. party is the answering party itself, the caller is taken from the
            // source of the latest Connected segment toward it, if there is one.
            if (src != null && src == answered )
                src = _segments.Where(x => x._part_dst == answered && x._act == CallSegment.Action.Connected).LastOrDefault()?._part_src ?? src;
            if (src != null && string.IsNullOrEmpty(src._info.PrivateDisplayName))
                src._info.PrivateDisplayName = evt.GetStringParam("ep.disp_name");
            var tgt = GetRoutingPoint(evt, "target.");
            // The following steps are specific to each endpoint type. An extension takes its name,
            // number and billing from ep.dialing. A queue or route takes its DN from ep.to and
            // copies it onto a queue-or-route target. An SBC is named after the number the caller
            // originally dialed.
            if (answered._info.DNType == EndpointType.Extension)
            {
                var serve = evt.GetStringParam("ep.dialing");
                if (!string.IsNullOrEmpty(serve))
                {
                    answered._info.DisplayName = serve;
                    answered._info.CallerNumber = serve;
                    answered.SetBilling(parser, serve);
                }
            }
            else if (answered._info.DNType == EndpointType.QueueOrRoute)
            {
                var grp = evt.GetStringParam("ep.to");
                if (!string.IsNullOrEmpty(grp))
                {
                    answered._info.DN = grp;
                    if (tgt != null && tgt._info.DNType == EndpointType.QueueOrRoute)
                        tgt._info.DN = grp;
                }
            }
            else if (answered._info.DNType == EndpointType.SBC)
            {
                if (src is Participant participant)
                {
                    answered._info.DisplayName = participant.origin_dial;
                    // When the caller already carries a failure, the caller's last Ringing segment
                    // keeps the dialing-error action, and the Connected action below is skipped.
                    if (participant._fail_code > FailCode.NoError)
                    {
                        var last_seg = FindMyLastSegment(participant, JoinedCall.FindSegmentMask.Ringing );
                        if (last_seg != null)
                        {
                            last_seg._act =  CallSegment.Action.DialingErrorFwd + (int)participant._fail_code;
                            keepSegment = false;
                        }
                    }
                }
            }

            var bargeIn = evt.GetStringParam("barge-in");
            // A barge-in participant is only registered and tagged. No segment is closed or opened
            // for it.
            if (bargeIn == "true")
            {
                answered._info.PartyType = ePartyType.BargeIn;
                Log.Info($"Barging-in participant is added: {answered.ToString()}");
                return;
            }

            CallSegment last_segment = null;
            if (tgt != null)
            {
                tgt._end_at = evt.Timestamp;
                tgt._end_status = EndStatus.Normal;
                tgt._info.Failure = FailCode.Ok;
                // This finds the latest segment that rings the target, and the index stops there
                // for the replacement scan.
                for (; i >= 0; i--)
                {
                    if (_segments[i]._part_dst == tgt)
                    {
                        last_segment = _segments[i];
                        break;
                    }
                }
                // When no segment rings the target, the last segment is used, and its destination
                // is filled with the answering party if it has none. When there are no segments at
                // all, the connect only registers the party.
                if (last_segment == null)
                {
                    Log.Error("Targeting segment is not found for target " + tgt.Uid);
                    if (_segments.Count == 0)
                    {
                        return;
                    }
                    i = _segments.Count - 1;
                    last_segment = _segments[i];
                    if (last_segment._part_dst == null)
                        last_segment._part_dst = answered;
                }
                last_segment._ended_at = evt.Timestamp;
                // A non-empty ep.pickup marks the closed segment PickedUp, with the caller, or the
                // segment source, as the party that acted.
                if (!string.IsNullOrEmpty(evt.GetStringParam("ep.pickup")))
                {
                    last_segment._act = CallSegment.Action.PickedUp;
                    last_segment._part_act = src ?? last_segment._part_src;
                }
                else if (last_segment._act != CallSegment.Action.PickedUp && keepSegment)
                {
                    last_segment._act = CallSegment.Action.Connected;
                    last_segment._part_act = null;
                }
            }
            else
            {
                Log.Error("Target is not specified, last segment is assumed");
                last_segment = _segments.Last();
                last_segment._ended_at = evt.Timestamp;
            }

            // The caller falls back to the source of the segment that was just closed.
            if (src == null)
            {
                src = last_segment._part_src;
                Log.Error("Caller is not specified, " + src.ToString() + " is assumed");
            }
            if( !src._answered_at.HasValue)
                src._answered_at = evt.Timestamp;
            var _seg = new CallSegment(last_segment)
            {
                _started_at = evt.Timestamp,
                _part_src = src,
                _part_dst = answered,
                _type = CallSegment.Type.Talking
            };
            _segments.Add(_seg);
            // The scan goes backward from the found index for the latest Talking segment that
            // involves the caller. That segment is marked ReplacedDst when the caller was its
            // source, or ReplacedSrc when the caller was its destination, and the new answering
            // party becomes the one that acted. A PickedUp segment stops the scan without any
            // change, and only the first match is updated.
            for (; i >= 0; i--)
            {
                var seg_cmp = _segments[i];
                if (seg_cmp._type == CallSegment.Type.Talking && (seg_cmp._part_src == src || seg_cmp._part_dst == src))
                {
                    if (seg_cmp._act == CallSegment.Action.PickedUp)
                        break;
                    if (seg_cmp._part_src == src)
                        seg_cmp._act = CallSegment.Action.ReplacedDst;
                    else
                        seg_cmp._act = CallSegment.Action.ReplacedSrc;
                    seg_cmp._part_act = _seg._part_dst;
                    return;
                }
            }
        }

        /// <summary>
        /// Appends the rp routing point to the end of the _routed_to chain that starts at tgt. The
        /// chain is a list of UIDs followed through GetRoutingPoint. For a chain A→B, adding C
        /// walks to B and sets B→C. When C already appears in the chain, nothing changes.
        /// </summary>
        void AddRoutedTo(RoutingPoint tgt, RoutingPoint rp)
        {
            if (tgt._routed_to == rp.Uid)
                return;
            if (!string.IsNullOrEmpty(tgt._routed_to))
            {
                var j = GetRoutingPoint(tgt._routed_to);
                while(!string.IsNullOrEmpty(j._routed_to))
                {
                    if (j._routed_to == rp.Uid)
                        return;
                    j = GetRoutingPoint(j._routed_to);
                }
                j._routed_to = rp.Uid;
            }
            else
                tgt._routed_to = rp.Uid;
        }
        /// <summary>
        /// Records a failed route. It reuses the known route for the party, or builds one from the
        /// event, marks it Failed, and finds the target it served either through _target_puid or
        /// through the target. party. It then closes that target's latest ringing segment.
        /// </summary>
        private void OnRouteFailed(CHEvent evt, CallFlowParser parser)
        {
            if (!(GetRoutingPoint(evt.Party.UID) is Route route))
                route = new Route(evt);
            _joined_call.AddRoute(route);
            route._end_status = EndStatus.Failed;
            Target target = null;
            if (!string.IsNullOrEmpty(route._target_puid))
            {
                route._target_rp = GetRoutingPoint(route._target_puid);
                target = route._target_rp as Target;
            }
            else
                target = GetRoutingPoint(evt, "target.") as Target;
            // The route is attached to the end of its target's routing chain, and the route's
            // failure code is copied onto the target.
            if (route._target_rp != null)
            {
                AddRoutedTo(route._target_rp, route);
                route._originator = route._target_rp.Uid;
                route._target_rp._info.Failure = route._fail_code;
            }
            if (target != null)
            {
                target._end_at = evt.Timestamp;
                if (target._info.DNType == EndpointType.PlayFile && string.IsNullOrEmpty(target._info.DisplayName))
                    target._info.DisplayName = route._dialed;
                var i = _segments.Count - 1;
                for (; i >= 0; i--)
                {
                    var segment = _segments[i];
                    if (segment._part_dst == target)
                    {
                        // Only a segment with no action yet is closed here. The route's display
                        // name is updated, and the search stops at the first segment toward the
                        // target in either case.
                        if (segment._act == CallSegment.Action.NotSet)
                        {
                            // A failure code of Ok, from a source that has a queue segment, toward
                            // a route that is not an extension, counts as a missed queue call
                            // instead of a dialing error.
                            if (route._fail_code == FailCode.Ok && FindQSegmentInParty(segment._part_src.Uid) != null && route._info.DNType != EndpointType.Extension)
                                segment._act = CallSegment.Action.MissedQCalls;
                            else
                                segment._act = CallSegment.Action.DialingErrorFwd + (int)route._fail_code;
                            segment._ended_at = evt.Timestamp;
                            target._end_status = EndStatus.Failed;
                            target._info.Failure = route._fail_code;
                            segment._part_src._info.PrivateDisplayName = evt.GetStringParam("ep.disp_name");
                        }
                        route._info.PrivateDisplayName = evt.GetStringParam("ep.disp_name");
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Records an attended-transfer request. The event's party stays, the replaced. party
        /// leaves, and the joining. party takes its place. The request is kept in _att_req so that
        /// a later connect or change event can open the Talking segment between the staying and
        /// joined parties.
        /// </summary>
        private bool OnAttnTransfReq(CHEvent evt, CallFlowParser parser)
        {
            _att_req = new AttnTransfReq
            {
                _staying = GetRoutingPoint(evt.Party.UID) as Participant,
                _replaced = GetRoutingPoint(evt, "replaced.") as Participant
            };
            // Finds the latest segment between the staying and replaced parties, in either
            // direction. This is the conversation that the transfer continues.
            for (var i = _segments.Count - 1; i >= 0; i--)
            {
                var seg = _segments[i];
                if ((seg._part_src == _att_req._staying && seg._part_dst == _att_req._replaced)
                  || (seg._part_src == _att_req._replaced && seg._part_dst == _att_req._staying))
                {
                    _att_req._cs_to_continue = seg;
                    break;
                }
            }
            
            // When no such segment exists, the request stays set without a segment. Its completion
            // step will then log and drop it.
            if (_att_req._cs_to_continue == null)
            {
                Log.Error("Cannot find segment in PbxCall " + Index + " having " + evt.Party.UID + " and " + evt.GetStringParam("replaced.party.id"));
                return true; // ignore event
            }
            _att_req._joined = GetRoutingPoint(evt, "joining.");
            _att_req._cs_to_continue._ended_at = evt.Timestamp;
            // The continued segment ends as JoinedDst when the replaced party was its source, and
            // as JoinedSrc otherwise.
            _att_req._cs_to_continue._act = _att_req._cs_to_continue._part_src == _att_req._replaced ? CallSegment.Action.JoinedDst : CallSegment.Action.JoinedSrc;
            _att_req._cs_to_continue._part_act = _att_req._joined;
            // When the joining party is not yet known, it is built from the event, and the parser
            // is asked to merge the joining leg with this one, passing this leg's Index and the
            // joining.chid. In that case the source segment is left unset.
            if (_att_req._joined == null)
            {
                _att_req._joined = _routingPointFactory(evt, "joining.");
                parser.MergeCalls(Index, evt.GetStringParam("joining.chid"));
            }
            else
            {
                // When the joining party is known, its last Talking segment in the joining leg is
                // used as the segment it came from. All of that leg's segments then move into this
                // leg and are cleared from the joining leg.
                var c = _joined_call.GetCall(evt.GetStringParam("joining.chid"));
                if (c != null)
                {
                    _att_req._cs_joined_from = c.FindMyLastSegment(_att_req._joined, JoinedCall.FindSegmentMask.Talking);
                    _segments.AddRange(c._segments);
                    c._segments.Clear();
                }
            }
            return true;
        }
        /// <summary>
        /// Party-added and party-established events are consumed without changing any state.
        /// </summary>
        private static void OnPartyAdded(CHEvent evt, CallFlowParser parser)
        {
        }
        private static void OnPartyAnswered(CHEvent evt, CallFlowParser parser)
        {

        }
        /// <summary>
        /// Handles a party being replaced by another party, named by the replaced_by. parameters.
        /// With a pending attended transfer, it completes that transfer instead, in the same way as
        /// OnRouteConnected, but also ties unassigned recordings to the segments.
        /// </summary>
        private bool OnPartyChanged(CHEvent evt, CallFlowParser parser)
        {
            if (_att_req == null)
            {
                var rp = GetRoutingPoint(evt.Party.UID);
                if (rp == null)
                    return true;
                Participant joined = null;
                RoutingPoint routpoint = null;
                // When the replacing party is a Participant, it is treated as joining the call.
                // Any other known routing point is treated as a pickup target. When the replacing
                // party is unknown, the event is ignored.
                var rb = GetRoutingPoint(evt.GetStringParam("replaced_by.party.id"));
                if( rb is Participant)
                    joined = rb as Participant;
                else if (rb != null)
                    routpoint = rb;
                else if( rb == null)
                    return true;
                var rb_chid = evt.GetStringParam("replaced_by.chid");
                if (!string.IsNullOrEmpty(rb_chid))
                {
                    // This looks in the replacing leg for the joined party's last Ringing segment.
                    // When that segment was a pickup, the party that performed the pickup becomes
                    // the pickup target. The pickup's Ringing segment, and the joined party's last
                    // Talking segment there, are removed from that leg.
                    var i = FindLastSegment(rb_chid, joined, JoinedCall.FindSegmentMask.Ringing);
                    if( i != null && i._act == CallSegment.Action.PickedUp )
                    {
                        routpoint = i._part_act;
                        _joined_call.RemoveSegment(rb_chid, i);
                        i = FindLastSegment(rb_chid, joined, JoinedCall.FindSegmentMask.Talking);
                        if( i != null )
                            _joined_call.RemoveSegment(rb_chid, i);
                    }
                    else if (i == null )
                    {
                        // When there is no Ringing segment, the changed party's last Talking
                        // segment in the replacing leg is closed, if it still has no action. The
                        // party that remains on it and the joined party then get a new Talking
                        // segment in this leg, and the joined party's recordings are moved onto
                        // that new segment.
                        i = FindLastSegment(rb_chid, rp, JoinedCall.FindSegmentMask.Talking);
                        if (i != null && i._act == CallSegment.Action.NotSet)
                        {
                            var l = i._part_src;
                            i._part_act = joined;
                            if (i._part_dst == rp)
                                i._act = CallSegment.Action.ReplacedDst;
                            else
                            {
                                i._act = CallSegment.Action.ReplacedSrc;
                                l = i._part_dst;
                            }
                            i.SetFinished(evt.Timestamp);
                            var _seg = new CallSegment(i)
                            {
                                _type = CallSegment.Type.Talking,
                                _started_at = evt.Timestamp,
                                _part_src = l,
                                _part_dst = joined
                            };
                            _segments.Add(_seg);
                            if (joined != null)
                                foreach (var rec in joined.RecordingList)
                                {
                                    rec.Segment = _seg;
                                }
                        }
                        if (i != null)
                        {
                            // A replaced destination that is a queue call is relabelled QFwdToDNA
                            // and turned into a Talking segment.
                            if (i._part_dst?._info?.DNType == EndpointType.QueueCall)
                            {
                                if (i._act == CallSegment.Action.ReplacedDst)
                                {
                                    i._act = CallSegment.Action.QFwdToDNA;
                                    i._type = CallSegment.Type.Talking;
                                }
                            }
                        }
                    }
                }
                // For a pickup, the latest segment ringing the changed party is closed as
                // PickedUp. A zero-length Ringing segment marked Connected is then added from the
                // same source to the party that picked up, and that party's recordings point to
                // it.
                if (routpoint != null)
                {
                    CallSegment last_segment = null;
                    for (var i = _segments.Count - 1; i >= 0; i--)
                    {
                        if (_segments[i]._part_dst == rp)
                        {
                            last_segment = _segments[i];
                            break;
                        }
                    }
                    if (last_segment != null)
                    {
                        last_segment.SetFinished(evt.Timestamp);
                        last_segment._act = CallSegment.Action.PickedUp;
                        last_segment._part_act = routpoint;
                        var _seg = new CallSegment(last_segment)
                        {
                            _type = CallSegment.Type.Ringing,
                            _act = CallSegment.Action.Connected
                        };
                        _seg._started_at = _seg._ended_at = evt.Timestamp;
                        _seg._part_src = last_segment._part_src;
                        _seg._part_dst = routpoint;

                        _segments.Add(_seg);
                        if (routpoint != null)
                            foreach (var rec in routpoint.RecordingList)
                            {
                                rec.Segment = _seg;
                            }
                    }
                }
            }
            else
            {
                var joined = _att_req._joined as Participant;
                if (joined == null)
                {
                    _att_req = null;
                    Log.Error("Joined participant is not found! Uid = " + evt.Party.UID);
                    return true;
                }
                if (_att_req._cs_to_continue == null || _att_req._cs_joined_from == null)
                {
                    _att_req = null;
                    Log.Error("Attended transfer: segement is not set!");
                    return true;
                }
                if (joined._info.DNType == EndpointType.Unknown || joined._info.DNType == EndpointType.Service || joined._info.DNType == EndpointType.Extension || joined._info.DNType == EndpointType.Voicemail)
                {
                    IsAnswered = true;
                }
                parser.AdjustParticipant(joined, null);
                var seg = new CallSegment(_att_req._cs_to_continue);
                // Recordings that have no segment yet are attached here. The joined party's
                // recordings go to the new Talking segment, and the replaced party's recordings go
                // to the segment that was continued.
                foreach (var rec in joined.RecordingList.Where(x => x.Segment == null))
                {
                    rec.Segment = seg;
                }
                foreach (var rec in _att_req._replaced?.RecordingList.Where(x => x.Segment == null) ?? Enumerable.Empty<Recording>())
                {
                    rec.Segment = _att_req._cs_to_continue;
                }
                _att_req._cs_to_continue.SetFinished(evt.Timestamp);
                _att_req._cs_joined_from._act = _att_req._cs_joined_from._part_src == _att_req._joined ? CallSegment.Action.TakeOut : CallSegment.Action.TakeIn;
                seg._started_at = evt.Timestamp;
                if (((joined._is_inbound == _att_req._staying._is_inbound) ? joined._start_at < _att_req._staying._start_at : joined._is_inbound))
                {
                    seg._part_src = joined;
                    seg._part_dst = _att_req._staying;
                }
                else
                {
                    seg._part_src = _att_req._staying;
                    seg._part_dst = joined;
                }
                seg._type = CallSegment.Type.Talking;
                _segments.Add(seg);
                _att_req = null;
            }
            return true;
        }
        /// <summary>
        /// Handles a party leaving. It closes or terminates the affected queue segment and the last
        /// segment, ties the party's unassigned recordings to its last Talking segment, and marks
        /// earlier untouched Talking segments of the same source as failed blind transfers.
        /// </summary>
        private void OnPartyRemoved(CHEvent evt, CallFlowParser parser)
        {
            var rp = GetRoutingPoint(evt.Party.UID);
            if (rp == null)
                return;
            rp._end_at = evt.Timestamp;
            var seg = _segments.LastOrDefault();
            if (seg == null)
            {
                Log.Error("OnPartyRemoved(): Segment not found");
                return;
            }
            
            // With inSrc false, this finds the latest segment whose destination is this party and
            // is a QueueCall.
            var q_seg = FindQSegmentInParty(evt.Party.UID, false);
            if( q_seg != null)
            {
                if (q_seg._act == CallSegment.Action.QFwdToDNA)
                {
                    // A queue call forwarded to a DN ends when the first later segment starts that
                    // either has an acting party or is a Connected Ringing segment. SegmOrder is
                    // used as the list index where this scan begins.
                    for (var j = q_seg.SegmOrder; j < _segments.Count; j++)
                    {
                        if (_segments[j]._part_act != null || (_segments[j]._act == CallSegment.Action.Connected && _segments[j]._type == CallSegment.Type.Ringing))
                        {
                            q_seg.SetFinished(_segments[j]._started_at);
                            break;
                        }
                    }
                }
                else if (q_seg._part_src == rp || q_seg._part_dst == rp)
                {
                    // A queue segment ends at the removal time when the last segment is a missed
                    // queue call, and otherwise at the moment the last segment started.
                    var ended_at = seg._act == CallSegment.Action.MissedQCalls ? evt.Timestamp : seg._started_at;
                    if (q_seg._act == CallSegment.Action.NotSet && q_seg._type == CallSegment.Type.Talking)
                        q_seg.SetTerminated(ended_at, rp);
                    else if (q_seg._act == CallSegment.Action.TerminatedBySrc)
                        q_seg._ended_at = ended_at;
                    else
                        q_seg.SetFinished(evt.Timestamp);
                }
                else
                {
                    if (q_seg._act != CallSegment.Action.NotSet)
                        q_seg.SetFinished(evt.Timestamp);
                }
            }

            var talking_seg = _segments.Where(x => x._type == CallSegment.Type.Talking && (x._part_src == rp || x._part_dst == rp)).ToArray();
            // Talking segments toward a queue-or-route or SBC endpoint are passed over when a
            // different Talking segment exists. The latest segment toward a queue call, DN or ring
            // group is recorded as the recording's group segment, which Save uses to build the
            // caller name.
            var last_talking_seg = talking_seg.LastOrDefault(x=>x._part_dst != null && x._part_dst._info.DNType != EndpointType.QueueOrRoute && x._part_dst._info.DNType != EndpointType.SBC ) ?? talking_seg.LastOrDefault();
            if( last_talking_seg != null)
            {
                foreach (var rec in rp.RecordingList.Where(x => x.Segment == null))
                {
                    rec.Segment = last_talking_seg;
                    var gs = _segments.LastOrDefault(x => x._part_dst != null && (x._part_dst._info.DNType == EndpointType.QueueCall || x._part_dst._info.DNType == EndpointType.DN || x._part_dst._info.DNType == EndpointType.RingGroup));
                    if (gs != null)
                        rec.GroupSegment = gs;
                }
            }

            // From here on, the queue segment found above takes priority over the last segment.
            seg = q_seg ?? seg;
            if (seg._part_src == rp || seg._part_dst == rp)
            {
                if (seg._type == CallSegment.Type.Talking)
                {
                    seg.SetTerminated(evt.Timestamp, rp);
                    return;
                }// if no there is a Ringing segment with Dialing error, then do not change it
                // When the departing party is the source of a queue segment, that segment is
                // terminated at the moment the Ringing segment started.
                q_seg = FindQSegmentInParty(evt.Party.UID);
                if (q_seg != null)
                {
                    q_seg.SetTerminated(seg._started_at, rp);
                    return;
                }
                seg.SetFinished(evt.Timestamp);
                var src = seg._part_src;
                // A Ringing segment that ends with no action gets a dialing-error action from the
                // source's failure code, or NoRouteExists when the code is below NoError.
                if (seg._act == CallSegment.Action.NotSet)
                {
                    if (src._fail_code >= FailCode.NoError )
                        seg._act = CallSegment.Action.DialingErrorFwd + (int)src._fail_code;
                    else
                        seg._act = CallSegment.Action.NoRouteExists;
                    // When the Ringing segment had no destination, a placeholder Target is built
                    // from the source's UID. It is named after the number originally dialed and
                    // carries the source's times and failure.
                    if (  src is Participant participant && seg._part_dst == null)
                    {
                        var target = _targetPrefixFactory(src.Uid);
                        seg._part_dst = target;
                        target._info.DisplayName = target._info.CallerNumber =participant.origin_dial;
                        target._start_at = src._start_at;
                        target._end_at = evt.Timestamp;
                        target._end_status = EndStatus.Failed;
                        target._info.Failure = src._fail_code;
                    }
                }
                else if( seg._act == CallSegment.Action.PickupOfConnectedLeg && _segments.Count == 1)
                    _segments.Remove(seg); // when current participant pick up itself then call ends at once and should be considered as non existent
                // This covers every segment except the last one. Each Talking segment that still
                // has no action and involves the departing source is marked as a failed blind
                // transfer, FailedBXferOfSrc or FailedBXferOfDst, by which end the source was on.
                for (var j = _segments.Count - 2; j >= 0; j--)
                {
                    seg = _segments[j];
                    if (seg._type == CallSegment.Type.Talking && seg._act == CallSegment.Action.NotSet)
                    {
                        if (seg._part_src == src )
                            seg._act = CallSegment.Action.FailedBXferOfSrc;
                        else if (seg._part_dst == src)
                            seg._act = CallSegment.Action.FailedBXferOfDst;
                    }
                }
            }
        }
        /// <summary>
        /// Ends the leg. When the event names a replacing leg, it asks the parser to merge, passing
        /// the replacing leg's id first and this leg's id second. Returning false for a lone
        /// PickedUp segment leaves the leg unfinished, with the event still queued.
        /// </summary>
        private bool OnDisconnected(CHEvent evt, CallFlowParser parser)
        {
            _end_time = evt.Timestamp;
            var rb_pbxcall = evt.GetStringParam("replaced_by.chid");
            if (!string.IsNullOrEmpty(rb_pbxcall))
                parser.MergeCalls(rb_pbxcall, Index);
            else if (_segments.Count == 1 && _segments[0]._act == CallSegment.Action.PickedUp)
            {
                Log.Info("Abandoned PUSH pickup branch is detected, this part is not reported");
                return false;
            }
            IsFinished = true;
            // Segments that never got an action are dropped. For example, [Connected Ringing,
            // Talking with no action] keeps only the first segment.
            var not_processed = new List<CallSegment>();
            foreach (var seg in _segments)
            {
                if (seg._act == CallSegment.Action.NotSet)
                    not_processed.Add(seg);
            }
            foreach (var seg in not_processed)
            {
                _segments.Remove(seg);
            }
            return true;
        }
        /// <summary>
        /// Tracks the start and stop of recordings by the flag in rec.ison.int. A value of 1
        /// creates a Recording on the party and indexes it by file name. Any other value closes the
        /// recording found under that file name, and a stop with no matching start is logged. When
        /// the flag is absent, nothing changes.
        /// </summary>
        private void OnRecording(CHEvent evt, CallFlowParser parser)
        {
            var routingPoint = GetRoutingPoint(evt.Party.UID);
            if (routingPoint != null)
            {
                string filename = evt.GetStringParam("rec.filename");
                if (evt.GetIntParam("rec.ison.int", out ulong isstarted))
                {
                    if (isstarted == 1)
                    {
                        routingPoint._recording = filename;
                        var rec = new Recording
                        {
                            ReferenceToRoutingPoint = routingPoint,
                            StartedAt = evt.Timestamp,
                            FileName = filename
                        };
                        routingPoint.RecordingList.Add(rec);
                        _recordings[filename] = rec;
                        return;
                    }
                    else if (_recordings.TryGetValue(filename, out var rec))
                    {
                        rec.Finished = true;
                        rec.EndedAt = evt.Timestamp;
                        return;
                    }
                    Log.Error($"Stop recording received without Start for {routingPoint}");
                }
            }
        }
        /// <summary>
        /// Adds this leg's segments to a combined list as one block. The block is appended when the
        /// list's first segment started earlier than this leg's first segment, and placed at the
        /// front otherwise, including on equal times. For example, if the list starts at t=10 and
        /// this leg starts at t=5, the block is inserted at the front. Only the first entries are
        /// compared, so the two lists are not interleaved.
        /// </summary>
        internal void CollectSegments(List<CallSegment> list)
        {
            if (_segments.Count == 0)
                return;
            if (list.Count == 0)
            {
                list.AddRange(_segments);
                return;
            }
            if (list[0]._started_at < _segments[0]._started_at)
                list.AddRange(_segments);
            else
                list.InsertRange(0, _segments);
        }

        /// <summary>
        /// Returns the latest segment that has the party at either end and whose type is allowed by
        /// the mask. Types other than Ringing and Talking match the Failed flag. Returns null when
        /// nothing matches.
        /// </summary>
        internal CallSegment FindMyLastSegment(RoutingPoint party, JoinedCall.FindSegmentMask mask)
        {
            for (var i = _segments.Count - 1; i >= 0; i--)
            {
                var segment = _segments[i];
                if (segment._part_src == party || segment._part_dst == party)
                {
                    switch (segment._type)
                    {
                        case CallSegment.Type.Ringing:
                            if ((mask & JoinedCall.FindSegmentMask.Ringing) != 0)
                                return segment;
                            break;
                        case CallSegment.Type.Talking:
                            if ((mask & JoinedCall.FindSegmentMask.Talking) != 0)
                                return segment;
                            break;
                        default:
                            if ((mask & JoinedCall.FindSegmentMask.Failed) != 0)
                                return segment;
                            break;
                    }
                }
            }
            return null;
        }
        CallSegment FindLastSegment(string pbxcall, RoutingPoint party, JoinedCall.FindSegmentMask mask)
        {
            return _joined_call.FindLastSegment(pbxcall, party, mask);
        }
        /// <summary>
        /// Finds the latest segment whose destination is a QueueCall. With inSrc true and a source
        /// that has a UID, the source UID must equal the given UID. Otherwise the destination UID
        /// must equal it. The comparisons ignore case, and an empty UID gives null.
        /// </summary>
        CallSegment FindQSegmentInParty(string pi, bool inSrc = true)
        {
            if (string.IsNullOrEmpty(pi))
                return null;
            return _segments.LastOrDefault(segment => segment._part_dst != null && segment._part_dst._info != null && (!inSrc || segment._part_src == null || string.IsNullOrEmpty(segment._part_src.Uid) ? (segment._part_dst != null && !string.IsNullOrEmpty(segment._part_dst.Uid) && segment._part_dst.Uid.Equals(pi, StringComparison.OrdinalIgnoreCase)
                && segment._part_dst._info.DNType == EndpointType.QueueCall) : segment._part_src.Uid.Equals(pi, StringComparison.OrdinalIgnoreCase) && segment._part_dst._info.DNType == EndpointType.QueueCall));
        }
        RoutingPoint GetRoutingPoint(string pi)
        {
            if (string.IsNullOrEmpty(pi))
                return null;
            return _joined_call.GetRoutingPoint(pi);
        }
        /// <summary>
        /// Resolves the party named by the event parameter formed from the prefix followed by
        /// party.id, for example orig.party.id. An empty value gives null.
        /// </summary>
        RoutingPoint GetRoutingPoint(CHEvent evt, string prefix)
        {
            string pi = evt.GetStringParam(prefix + "party.id");
            return GetRoutingPoint(pi);
        }
        internal void RemoveSegment(CallSegment cs)
        {
            _segments.Remove(cs);
        }
        internal List<CallSegment> Segments => _segments;
        /// <summary>
        /// Saves the segments in list order, numbering them from 1 for the order column.
        /// </summary>
        internal async Task SaveToDB(CallFlowParser parser)
        {
            Log.Trace(" Saving Pbx call " + Index);
            int order = 0;
            foreach (var seg in _segments)
            {
                await seg.SaveToDB(parser.DB, _joined_call, ++order);
            }
        }
        public bool IsFinished { get; set; }
        public string Index => _pbx_chid;
        /// <summary>
        /// Cleans up each segment, empties the list and drops the joined-call reference. Lookups
        /// through the joined call need that reference, so the leg cannot be processed afterwards.
        /// </summary>
        internal void CleanUp()
        {
            foreach (var seg in _segments)
                seg.CleanUp();
            _segments.Clear();
            _joined_call = null;
        }
    }
}
