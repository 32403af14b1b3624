/*
 * Turns the segments of a finished joined call into per-extension call history rows and writes
 * each one as a database record. AnalyzeCall walks the segments in order and keeps one MPParty per
 * extension DN in a dictionary. Each MPParty holds the MyPhoneHistory entry being filled and the
 * extension's current opponent. When an extension's opponent changes on a non-ringing segment, the
 * finished entry is emitted and a new one starts, with the previous opponent recorded as
 * transferer. Entries left over after the walk are kept if valid. Each entry is then written
 * through SaveToDB and OnFillData.
 */
using _BRIVOLIA.CallHistory;
using LoggerNet;
using Npgsql.Access;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace CallHistoryReceiver
{
    /// <summary>
    /// One history row owned by DNOwner; the base constructor receives the target table name and
    /// its key column, and the fields below are read back only in OnFillData.
    /// </summary>
    internal class MyPhoneHistory : DBRecord
    {
        internal enum EndStatHint
        {
            Processed,
            AnsweredElsewhere,
            Redirected,
            Terminated,
            PickedUp
        };

        /// <summary>
        /// Answered is the first member, so End_Status stays Answered unless a shown path sets it;
        /// the analog-name rule in SetOpponent relies on that default.
        /// </summary>
        internal enum EndStatus
        {
            Answered,
            AnswerTimeOut,
            Busy,
            NotRegistered,
            Rejected,
            Cancelled
        };

        internal enum ViaRole
        {
            None,
            ForwardedBy,
            PickedUpFrom,
            TransferedBy,
            JoinedBy,
            RoutingPoint
        };

        /// <summary>
        /// Unknown entries fail IsValid and are skipped by SaveToDB, so they never reach the
        /// database.
        /// </summary>
        internal CallType callType;
        internal string DNOwner;
        internal string DialledNumber;

        internal string PartyDN;
        internal DNType PartyDNType;
        internal string PartyName;
        internal string PartyCallerId;
        /// <summary>
        /// The via group is written only when Via_DNType is non-zero; the constructor zeroes it,
        /// meaning no via party.
        /// </summary>
        internal ViaRole Via_Role;
        internal string Via_DN;
        internal DNType Via_DNType;
        internal string Via_DNName;
        internal string Via_CallerId;
        internal DateTime StartTime;
        internal DateTime? EstablishedTime;
        internal DateTime EndTime;
        internal EndStatus End_Status;
        internal EndStatHint EndStatusHint;
        /// <summary>
        /// The divert group follows the same rule: it is written only when Divert_DNType is
        /// non-zero, which only SetDiverted can cause.
        /// </summary>
        internal string Divert_DN;
        internal DNType Divert_DNType;
        internal string Divert_DNName;
        internal string Divert_CallerId;
        /// <summary>
        /// Copied from AnalyzeCall's running flags each time an incoming entry is touched, so they
        /// reflect what the call had passed through by then.
        /// </summary>
        internal bool IsRingGroupCall = false, IsQueueCall = false;
        internal string CallId;

        /// <summary>
        /// A null incoming gives CallType.Unknown, which keeps the entry out of the results and the
        /// database; zeroing the DN types marks the party, via and divert groups as empty.
        /// </summary>
        internal MyPhoneHistory(RoutingPoint rp, bool? incoming) : base("myphone_callhistory_v14", "idmpch14")
        {
            Via_DNType = Divert_DNType = PartyDNType = 0;

            StartTime = rp._start_at;
            DNOwner = rp._info.DN;

            if (incoming != null)
                callType = (incoming == true) ? CallType.Incoming : CallType.Outgoing;
            else
                callType = CallType.Unknown;
        }
        /// <summary>
        /// Carries over only the call type, owner and dialled number; times, party and via fields
        /// start empty, so a fresh entry can begin without changing the one already placed in the
        /// result list.
        /// </summary>
        public MyPhoneHistory(MyPhoneHistory _mph) : base("myphone_callhistory_v14", "idmpch14")
        {
            this.callType = _mph.callType;
            this.DNOwner = _mph.DNOwner;
            this.DialledNumber = _mph.DialledNumber;
        }

        public bool IsFinished { get; set; } = false;
        /// <summary>
        /// Expects arg to be the JoinedCall, which call_id links to; text values are limited to 255
        /// characters (0xff equals 255), the CRM contact to 65535, and optional groups are added
        /// only when present.
        /// </summary>
        public override Task OnFillData(IDBAccess db, object arg)
        {
            JoinedCall c = arg as JoinedCall;
  
            Params["call_id"] = new DBLink(c);
            Params["calltype"] = (int)callType;
            Params["dnowner"] = DBValue.From(DNOwner, 0xff);
            Params["party_dn"] = DBValue.From(PartyDN, 0xff);
            Params["party_dntype"] = (int)PartyDNType;
            Params["party_name"] = DBValue.From(PartyName, 0xff);
            Params["party_callerid"] = DBValue.From(PartyCallerId, 255);

            // The CRM contact is looked up by the party's caller id; both outcomes are logged and
            // the column is set only on a hit.
            string contactsCrmValue = JoinedCall.GetContact(PartyCallerId);
            if (contactsCrmValue != null)
            {
                Log.Info($"CHR: contact found for {PartyCallerId}");
                Params["party_crm_contact"] = DBValue.From(contactsCrmValue, 65535);
            }
            else
            {
                Log.Info($"CHR: contact for {PartyCallerId} is not found");
            }

            if (Via_DNType != 0)
            {
                Params["via_role"] = (int)Via_Role;
                Params["via_dn"] = DBValue.From(Via_DN, 255);
                Params["via_dntype"] = (int)Via_DNType;
                Params["via_dnname"] = DBValue.From(Via_DNName, 255);
                Params["via_callerid"] = DBValue.From(Via_CallerId, 255);
            }

            Params["start_time"] = DBValue.From(StartTime);
            // Left unset for calls that were never connected or talking, so established_time is
            // omitted for them.
            if (EstablishedTime != null)
            {
                Params["established_time"] = DBValue.From((DateTime)EstablishedTime);
            }
            Params["end_time"] = DBValue.From(EndTime);
            Params["end_status"] = (int)End_Status;
            Params["end_status_hint"] = (int)EndStatusHint;

            if (Divert_DNType != 0)
            {
                Params["divert_dn"] = DBValue.From(Divert_DN, 255);
                Params["divert_dntype"] = (int)Divert_DNType;
                Params["divert_dnname"] = DBValue.From(Divert_DNName, 255);
                Params["divert_callerid"] = DBValue.From(Divert_CallerId, 255);
            }

            if (!string.IsNullOrEmpty(DialledNumber))
            {
                Params["dialed_number"] = DBValue.From(DialledNumber, 255);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Unknown entries return an already completed task without touching the database; all
        /// others go to ExecuteAsync with the call.
        /// </summary>
        internal Task SaveToDB(IDBAccess db, JoinedCall call)
        {
            if (callType == CallType.Unknown)
                return Task.CompletedTask;
            else
                return ExecuteAsync(db, call);
        }

        /// <summary>
        /// Tracks one extension during AnalyzeCall: _rp is the extension, _opponent the current
        /// other side, _via the previous opponent after a transfer, and _segm_group the group of
        /// the segment that created it.
        /// </summary>
        class MPParty
        {
            internal MyPhoneHistory _mph;
            internal RoutingPoint _rp;
            internal RoutingPoint _opponent;
            internal RoutingPoint _via;
            internal int _segm_group = 0;

            public MPParty(RoutingPoint this_rp, bool incoming)
            {
                _mph = new MyPhoneHistory(this_rp, incoming);
                _rp = this_rp;
            }

            /// <summary>
            /// A ringing segment sets the start time. If it connected, the end of ringing becomes
            /// the established time. Otherwise the end of ringing closes the entry as
            /// Cancelled/Terminated. Any other segment type sets the established time once and
            /// moves the end time. Example: ringing from 10:00:00 to 10:00:05 that connects gives
            /// start 10:00:00 and established 10:00:05, while EndTime stays unset until a talking
            /// segment supplies it.
            /// </summary>
            internal void SetOpponent(CallSegment cs, RoutingPoint rp)
            {
                _opponent = rp;
                bool breakloop = false;
                if (cs._type == CallSegment.Type.Ringing)
                {
                    _mph.StartTime = cs._started_at;
                    if (cs._act == CallSegment.Action.Connected)
                    {
                        _mph.EstablishedTime = cs._ended_at;
                    }
                    else
                    {
                        _mph.EndTime = cs._ended_at;
                        _mph.End_Status = EndStatus.Cancelled;
                        _mph.EndStatusHint = EndStatHint.Terminated;
                        breakloop = true;
                    }
                }
                else
                {
                    if (_mph.EstablishedTime == null)
                        _mph.EstablishedTime = cs._started_at;

                    _mph.EndTime = cs._ended_at;
                }                
                _mph.PartyDNType = EndpointTypeToDNTypeConverter.Convert(_opponent._info.DNType);

                // An analog channel is an external line whose gateway type is FXO, FXS or Analog.
                // For such lines, party values already filled are kept instead of being replaced
                // with the new opponent's data.
                bool isAnalogChannel = false;

                if (_mph.PartyDNType == DNType.ExternalLine)
                {
                    GatewayType? gatewayType = (PhoneSystem.Root.GetDNByNumber(_opponent._info.DN) as ExternalLine)?.Gateway.Type;
                    isAnalogChannel = gatewayType == GatewayType.FXO || gatewayType == GatewayType.FXS || gatewayType == GatewayType.Analog;
                }

                if (string.IsNullOrEmpty(_mph.PartyDN) || (!isAnalogChannel))
                    _mph.PartyDN = _opponent._info.DN;
                // The name first takes the owner's private display name. The next line swaps in
                // the opponent's name when the owner's display and private names match, or when no
                // name was found.
                if (string.IsNullOrEmpty(_mph.PartyName) || (!isAnalogChannel))
                    _mph.PartyName = _rp._info?.PrivateDisplayName;
                if (_rp._info?.DisplayName == _rp._info?.PrivateDisplayName || string.IsNullOrEmpty(_mph.PartyName))
                    _mph.PartyName = _opponent._info.PrivateDisplayName;
                if (string.IsNullOrEmpty(_mph.PartyCallerId) || (!isAnalogChannel))
                    _mph.PartyCallerId = _opponent._info.CallerNumber;

                // For an answered outgoing call over an analog line, the caller id is also shown
                // as the party name.
                if (isAnalogChannel && _mph.callType == CallType.Outgoing && _mph.End_Status == EndStatus.Answered)
                {
                    _mph.PartyName = _mph.PartyCallerId;
                }

                // An unanswered ring with no party DN falls back to the name, then the caller id,
                // then the literal "Unknown", so the entry still passes IsValid's PartyDN check.
                if (breakloop && String.IsNullOrEmpty(_mph.PartyDN))
                {
                    if (!String.IsNullOrEmpty(_mph.PartyName))
                    {
                        _mph.PartyDN = _mph.PartyName;
                    }
                    else if (!String.IsNullOrEmpty(_mph.PartyCallerId))
                    {
                        _mph.PartyDN = _mph.PartyCallerId;
                    }
                    else
                    {
                        _mph.PartyDN = "Unknown";
                    }

                }
            }
            /// <summary>
            /// Matches on DN and DN type only; _opponent must already be set.
            /// </summary>
            internal bool IsSameOpponent(RoutingPoint rp)
            {
                if (
                    (_opponent._info.DN == rp._info.DN)
                    && (_opponent._info.DNType == rp._info.DNType)
                   )
                    return true;
                else
                    return false;
            }

            /// <summary>
            /// Starts a new entry for the same owner. The old opponent becomes the via party with
            /// role TransferedBy, and start and established times both take the segment's start.
            /// </summary>
            internal void ReplaceOpponentBy(CallSegment cs, RoutingPoint rp)
            {
                _mph = new MyPhoneHistory(_mph);
                _via = _opponent;
                _opponent = rp;

                _mph.StartTime = cs._started_at;
                _mph.EstablishedTime = cs._started_at;
                _mph.EndTime = cs._ended_at;
                _mph.PartyDN = _opponent._info.DN;
                _mph.PartyDNType = EndpointTypeToDNTypeConverter.Convert(_opponent._info.DNType);
                _mph.PartyName = _opponent._info.PrivateDisplayName;
                _mph.PartyCallerId = _opponent._info.CallerNumber;
                _mph.Via_DN = _via._info.DN;
                _mph.Via_DNType = EndpointTypeToDNTypeConverter.Convert(_via._info.DNType);
                _mph.Via_CallerId = _via._info.CallerNumber;
                _mph.Via_DNName = _via._info.DisplayName;
                _mph.Via_Role = ViaRole.TransferedBy;
            }

            /// <summary>
            /// Zero ticks means the DateTime was never assigned. For example, a connected ring with
            /// no later talking segment has no EndTime and is dropped.
            /// </summary>
            internal bool IsValid()
            {
                if ((_mph.StartTime.Ticks == 0)
                    || (_mph.EndTime.Ticks == 0)
                    || (String.IsNullOrEmpty(_mph.PartyDN))
                    || (_mph.callType == CallType.Unknown))
                    return false;
                return true;
            }
        };

        /// <summary>
        /// Segments are handled in the order GetCallSegments returns them. _pdir keys open entries
        /// by extension DN, so each extension has at most one open entry. Once bRingGroup or
        /// bRequeued is set, it stays set for every later segment.
        /// </summary>
        internal static List<MyPhoneHistory> AnalyzeCall(JoinedCall jc)
        {
            List<MyPhoneHistory> _l = new List<MyPhoneHistory>();
            List<CallSegment> _cs = jc.GetCallSegments();
            Dictionary<string, MPParty> _pdir = new Dictionary<string, MPParty>();
            bool bRingGroup = false;
            bool bRequeued = false;

            foreach (CallSegment cs in _cs)
            {
                // A segment whose source is an extension feeds that extension's outgoing entry,
                // created on first sight.
                if (
                    (cs._part_src != null)
                    && (cs._part_src._info.DNType == EndpointType.ExtensionDn)
                    )
                {
                    MPParty this_out;
                    if (!_pdir.TryGetValue(cs._part_src._info.DN, out this_out))
                    {
                        this_out = _pdir[cs._part_src._info.DN] = new MPParty(cs._part_src, false);
                        this_out._segm_group = cs.Group;
                        this_out._mph.CallId = cs.SegmId;
                    }
                    if (this_out._opponent == null)
                    {
                        this_out.SetOpponent(cs, cs._part_dst);
                    }
                    else
                    {
                        // When the extension dialled a feature and is now talking to a phone
                        // device, the device becomes the opponent within the same entry.
                        if (this_out._opponent._info.DNType == EndpointType.Feature
                            && cs._part_dst._info.DNType == EndpointType.PhoneDevice
                            && cs._type == CallSegment.Type.Talking)
                        {
                            this_out.SetOpponent(cs, cs._part_dst);
                        }

                        // A different opponent on a non-ringing segment closes the current entry,
                        // if it has an end time, and starts a transfer entry. A ringing segment
                        // toward a different party leaves the entry as it is.
                        if ((cs._part_dst != null) && (!this_out.IsSameOpponent(cs._part_dst)))
                        {
                            if (cs._type != CallSegment.Type.Ringing)
                            {
                                if (this_out._mph.EndTime.Ticks != 0)
                                {
                                    _l.Add(this_out._mph);
                                }
                                this_out.ReplaceOpponentBy(cs, cs._part_dst);
                            }

                        }
                        else
                        { // no or same opponent
                            if (cs._part_dst != null)
                            {
                                // The same opponent still talking extends the entry: the
                                // established time is set once, and the end time follows the
                                // latest segment.
                                switch (cs._type)
                                {
                                    case CallSegment.Type.Talking:
                                        if (this_out._mph.EstablishedTime == null)
                                            this_out._mph.EstablishedTime = cs._started_at;

                                        this_out._mph.EndTime = cs._ended_at;
                                        break;
                                }
                            }
                        }
                    }
                }

                // When ringing a group ends without connection or pickup, the loop follows
                // _routed_to from the group until GetRoutingPoint returns null. Each extension
                // member reached gets a missed entry with the caller as party, replacing any open
                // entry for that DN.
                if (cs._part_dst._info.DNType == EndpointType.ExtGroup || cs._part_dst._info.DNType == EndpointType.RingGroup)
                {
                    bRingGroup = true;

                    if (cs._act != CallSegment.Action.Connected
                        && cs._act != CallSegment.Action.PickedUp)
                    {
                        RoutingPoint p1 = cs._part_dst;
                        while ((p1 = jc.GetRoutingPoint(p1._routed_to)) != null)
                        {
                            if (p1._info.DNType == EndpointType.ExtensionDn)
                            {
                                MPParty this_out = new MPParty(p1, true);
                                this_out.SetOpponent(cs, cs._part_src);
                                this_out._mph.callType = CallType.Missed;
                                this_out._mph.IsRingGroupCall = bRingGroup;
                                this_out._mph.CallId = cs.SegmId;
                                _pdir[this_out._mph.DNOwner] = this_out;
                            }
                        }
                    }
                }
                else if (cs._part_dst._info.DNType == EndpointType.Queue)
                {
                    // Marks the call as queued. Later incoming entries are flagged IsQueueCall,
                    // and later unanswered rings become Incoming rather than Missed.
                    bRequeued = true;
                }
                else if (cs._part_dst._info.DNType == EndpointType.ExtensionDn)
                {
                    // Segments delivered to an extension from a queue do not create or update
                    // incoming entries.
                    if (cs._part_src == null
                        || cs._part_src._info.DNType != EndpointType.Queue)
                    {
                        MPParty this_in;
                        if (!_pdir.TryGetValue(cs._part_dst._info.DN, out this_in))
                        {
                            this_in = new MPParty(cs._part_dst, true);
                            _pdir.Add(cs._part_dst._info.DN, this_in);
                            this_in._segm_group = cs.Group;
                            this_in._mph.CallId = cs.SegmId;
                        }
                        // Reassigned on every matching segment, so the flags follow the most
                        // recent state of the call.
                        this_in._mph.IsRingGroupCall = bRingGroup;
                        this_in._mph.IsQueueCall = bRequeued;
                        if (this_in._opponent == null && cs._part_src != null)
                        {
                            this_in.SetOpponent(cs, cs._part_src);
                            if (cs._type == CallSegment.Type.Ringing)
                            {
                                if (cs._act == CallSegment.Action.PickedUp)
                                {
                                    // A ring that was picked up elsewhere drops this extension's
                                    // entry entirely.
                                    _pdir.Remove(this_in._mph.DNOwner);
                                }
                                else if (cs._act != CallSegment.Action.Connected)
                                {
                                    // call was diverted to voicemail or this DN was busy, i.e. not connected back
                                    if (_pdir.TryGetValue(this_in._opponent._info.DN, out MPParty _via) && _via._opponent._info.DN != this_in._mph.DNOwner)
                                    {
                                        // opponent has initiated this call
                                        this_in._mph.Via_DN = _via._opponent._info.DN;
                                        this_in._mph.Via_DNType = EndpointTypeToDNTypeConverter.Convert(_via._opponent._info.DNType);
                                        this_in._mph.Via_DNName = _via._opponent._info.DisplayName;
                                        this_in._mph.Via_CallerId = _via._opponent._info.CallerNumber;
                                        this_in._mph.Via_Role = ViaRole.TransferedBy;
                                    }
                                    // When the call was queued, the entry becomes Incoming but is
                                    // neither added here nor kept in _pdir, so it yields no row.
                                    // Otherwise it is emitted now as Missed.
                                    this_in._mph.callType = bRequeued ? CallType.Incoming : CallType.Missed;
                                    this_in._mph.End_Status = EndStatus.Cancelled;
                                    if (!bRequeued)
                                        _l.Add(this_in._mph);
                                    // Removing the DN lets a later segment to the same extension
                                    // start a fresh entry.
                                    _pdir.Remove(this_in._mph.DNOwner);
                                }
                            }
                        }
                        else if (cs._part_src == null || this_in.IsSameOpponent(cs._part_src))
                        {
                            // A talking segment with the same caller extends the entry; a segment
                            // with no source changes nothing.
                            if (cs._part_src != null)
                            {
                                switch (cs._type)
                                {
                                    case CallSegment.Type.Talking:
                                        if (this_in._mph.EstablishedTime == null)
                                            this_in._mph.EstablishedTime = cs._started_at;

                                        this_in._mph.EndTime = cs._ended_at;
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            // Result order: entries emitted during the walk come first, followed by the valid
            // leftovers in dictionary enumeration order.
            foreach (MPParty p in _pdir.Values)
            {
                if (p.IsValid())
                {
                    _l.Add(p._mph);
                }
            }
            return _l;
        }

        /// <summary>
        /// Fills the party group from a routing point; a null caller leaves the entry unchanged.
        /// </summary>
        internal void SetParty(RoutingPoint caller)
        {
            if (caller == null) return;

            PartyDN = caller._info.DN;
            PartyDNType = EndpointTypeToDNTypeConverter.Convert(caller._info.DNType);
            PartyName = caller._info.PrivateDisplayName;
            PartyCallerId = caller._info.CallerNumber;
        }

        /// <summary>
        /// Fills the divert group; a non-zero converted DN type makes OnFillData write these
        /// columns.
        /// </summary>
        private void SetDiverted(RoutingPoint rp)
        {
            if (rp == null) return;

            Divert_DN = rp._info.DN;
            Divert_DNType = EndpointTypeToDNTypeConverter.Convert(rp._info.DNType);
            Divert_DNName = rp._info.DisplayName;
            Divert_CallerId = rp._info.CallerNumber;
        }

        /// <summary>
        /// Maps the forwarding reason to an end status: no answer gives AnswerTimeOut, busy gives
        /// Busy, not registered gives NotRegistered, and every other action gives Rejected.
        /// </summary>
        private void SetEndStatus(CallSegment.Action act)
        {
            switch (act)
            {
                case CallSegment.Action.Fwd_NoAnswer:
                    End_Status = EndStatus.AnswerTimeOut;
                    break;
                case CallSegment.Action.Fwd_OnBusy:
                    End_Status = EndStatus.Busy;
                    break;
                case CallSegment.Action.Fwd_OnNotRegistered:
                    End_Status = EndStatus.NotRegistered;
                    break;
                default:
                    End_Status = EndStatus.Rejected;
                    break;
            }
        }
    }
}
