/*
 * Turns one binary packet of length-prefixed name/value pairs into call events, and from them
 * builds lists of calls, segment records, recordings, pickups, party changes and attended
 * transfers. CreateFromPacket walks the packet with a single position cursor that ReadString and
 * ReadInt advance. Each "cs" name closes the current event and opens the next one, and the state
 * of the new event decides whether a segment record or a recording collects the values that
 * follow. Records and recordings carried in from earlier packets go at the head of the lists, so
 * lookups by segment id reach them. After the walk, later passes fill in missing source data,
 * retire duplicate terminated records, drop calls that have no record, and split finished output
 * from unfinished output.
 */
using _BRIVOLIA.CallHistory;
using CallHistoryReceiver.Metadata;
using GenericUtilsNet;
using LoggerNet;

namespace CallHistoryReceiver
{
    /// <summary>
    /// PBX call history  packets parser.
    /// </summary>
    class PacketParser : IPacketParser
    {
        /// <summary>
        /// Called once up front and once per "cs" name. Each result is cast with "as CHEvent", so
        /// the factory must yield CHEvent instances for the event fields used below to be
        /// reachable.
        /// </summary>
        readonly private Func<ICHEvent> _cHEventFactory;

        public PacketParser(Func<ICHEvent> cHEventFactory)
        {
            _cHEventFactory = cHEventFactory;
        }

        /// <summary>
        /// List of known parameter that are always assumed ints
        /// Normally this covers parameters ending in .int but few exceptions do not use the standard
        /// Please add here known int-values param if packets parsing fails
        /// </summary>
        private readonly string[] __KnownIntParams = { "fail.reason", "fwd.reason", "role" };

        /// <summary>
        /// Create a list of call history meta data from call history packets.
        /// </summary>
        /// <param name="buffer">a call history packet.</param>
        public PacketParserResult CreateFromPacket(byte[] buffer, List<CDR> unfinishedCdrList, List<Recording> unboundRecList)
        {
            var result = new PacketParserResult();
            List<ICHEvent> events = new List<ICHEvent>();
            var callList = new List<Call>();
            var cdrList = new List<CDR>();
            // The carried-in lists are copied into new lists and are not modified. Their items
            // become the first entries of cdrList and recordingList, so the segment lookups below
            // (FirstOrDefault, LastOrDefault) see them before anything read from this packet.
            if (unfinishedCdrList != null && unfinishedCdrList.Count > 0)
            {
                cdrList.AddRange(unfinishedCdrList);
            }
            var recordingList = new List<Recording>();
            if (unboundRecList != null && unboundRecList.Count > 0)
            {
                recordingList.AddRange(unboundRecList);
            }
            var partyChangedList = new List<PartyChanged>();
            var attendedTransferList = new List<AttendedTransfer>();
            Log.Trace($"Received {buffer.Length} bytes, start parsing");
            // Parsing starts at offset 4; the first four bytes are skipped and never read.
            int pos = 4;
            // The starting event is Invalid, so the first "cs" has nothing to flush. An event only
            // counts once a "cs" value has set its state.
            var singleEvent = _cHEventFactory() as CHEvent;
            singleEvent.StateEvent = CHEventState.State.Invalid;

            CDR cdr = null;
            Recording rec = null;
            // Held as ulong so they compare directly with the raw value ReadInt returns for "cs".
            List<ulong> keepAliveIndicators = new List<ulong>
            {
                (ulong)CHEventState.State.KeepAliveReq,
                (ulong)CHEventState.State.KeepAliveRes
            };
            // Each pass reads one name and then exactly one value, whose encoding the name
            // decides. The chosen reader must match how the sender encoded the value, or pos
            // drifts and every later name is misread.
            while (pos < buffer.Length)
            {
                string paramName = ReadString(buffer, ref pos);
                switch (paramName)
                {
                    case "cs": // State
                    {
                        // A "cs" ends the event in progress. A valid event is added to events, and
                        // any segment record or recording opened for it is moved into its list and
                        // cleared, so later values cannot reach it.
                        if (singleEvent.StateEvent != CHEventState.State.Invalid)
                        {
                            singleEvent.TraceEvent("Adding event: {0}");
                            events.Add(singleEvent);

                            if (cdr != null)
                            {
                                // For a KeepAliveRes record, the caller-side fields come from the
                                // first record already in cdrList with the same SegmentId. That
                                // record may have been carried in from an earlier packet or read
                                // earlier in this packet.
                                if (cdr.EventId == (ulong)CHEventState.State.KeepAliveRes) // KeepAliveRes
                                {
                                    CDR storedKeepAlive = cdrList.FirstOrDefault(l => l.SegmentId == cdr.SegmentId);
                                    if (storedKeepAlive != null)
                                    {
                                        // If KeepAliveRes, copy stored source data
                                        cdr.SourceCallerNumber = storedKeepAlive.SourceCallerNumber;
                                        cdr.SourceNumber = storedKeepAlive.SourceNumber;
                                        cdr.SourceDisplayName = storedKeepAlive.SourceDisplayName;
                                        cdr.TargetPrivateDisplayName = storedKeepAlive.TargetPrivateDisplayName;
                                        cdr.SourceDN = storedKeepAlive.SourceDN;
                                        cdr.SourceDNType = storedKeepAlive.SourceDNType;
                                        cdr.SourcePartyId = storedKeepAlive.SourcePartyId;
                                        cdr.SourcePartyType = storedKeepAlive.SourcePartyType;
                                        cdr.TargetDialing = storedKeepAlive.TargetDialing;
                                        cdr.TargetDN = storedKeepAlive.TargetDN;
                                        cdr.SourceDIDNumber = storedKeepAlive.SourceDIDNumber;
                                        cdr.BillingCodeFromDial = storedKeepAlive.BillingCodeFromDial;

                                        // Only these two fields keep this record's own values when
                                        // they are set; every other copied field overwrites what
                                        // the packet sent.
                                        cdr.DestDNType = cdr.DestDNType ?? storedKeepAlive.DestDNType;
                                        cdr.DestDisplayNameOfSource = cdr.DestDisplayNameOfSource ?? storedKeepAlive.DestDisplayNameOfSource;
                                    }
                                }

                                cdrList.Add(cdr);
                                cdr = null;
                            }

                            if (rec != null)
                            {
                                recordingList.Add(rec);
                                rec = null;
                            }
                        }

                        // Attended Transfer Event
                        if (singleEvent.StateEvent == CHEventState.State.AttnTransfReq)
                        {
                            // Runs on the event just closed, because singleEvent is only replaced
                            // further down. The replaced and joining ids come from that event's
                            // string parameters.
                            attendedTransferList.Add(new AttendedTransfer(singleEvent.CallHistId, singleEvent.Timestamp, singleEvent.Party.UID,
                                singleEvent.GetStringParam("replaced.chid"), singleEvent.GetStringParam("replaced.party.id"), singleEvent.GetStringParam("joining.chid"), singleEvent.GetStringParam("joining.party.id")
                                ));
                        }

                        // PartyChanged in a call
                        if (singleEvent.StateEvent == CHEventState.State.PartyChanged)
                        {
                            // Also runs on the closed event; the replacing call and party ids are
                            // read from its string parameters.
                            partyChangedList.Add(new PartyChanged(
                                singleEvent.CallHistId, singleEvent.GetStringParam("replaced_by.chid"), singleEvent.Party.UID, singleEvent.GetStringParam("replaced_by.party.id")
                            ));
                        }

                        // Switch to new event and start processing…
                        singleEvent = _cHEventFactory() as CHEvent;

                        // Any code value becomes the new state through a plain cast. Only a value
                        // equal to Invalid keeps the event out of the events list at the next
                        // "cs".
                        var eventState = ReadInt(buffer, ref pos);
                        singleEvent.StateEvent = (CHEventState.State)eventState;

                        // Stats events or not
                        if (keepAliveIndicators.Any(s => s == eventState))
                        {
                            cdr = new CDR
                            {
                                EventId = eventState
                            };
                            break;
                        }
                        // Only a Recording state opens a recording. For any other state neither
                        // cdr nor rec is set, so that event's values land only on the event
                        // itself.
                        if (singleEvent.StateEvent == CHEventState.State.Recording)
                        {
                            rec = new Recording
                            {
                                EventId = eventState
                            };
                        }

                        break;
                    }
                    case "ts": // TimestampUTC
                    {
                        // The value is a Windows file time (100-nanosecond ticks since 1601 UTC),
                        // as DateTime.FromFileTimeUtc expects. A value above long.MaxValue turns
                        // negative in the cast, and that method then throws.
                        var ulongDateTime = ReadInt(buffer, ref pos);
                        var timestamp = DateTime.FromFileTimeUtc((long)ulongDateTime);
                        singleEvent.Timestamp = timestamp;
                        // cdr and rec are never both set, because a "cs" opens at most one of
                        // them.
                        if (cdr != null)
                        {
                            cdr.EventDateTime = timestamp;
                        }
                        else if (rec != null)
                        {
                            rec.EventDateTime = timestamp;
                        }
                        break;
                    }
                    case "chid": // CallHistId
                    {
                        var callId = ReadString(buffer, ref pos);
                        singleEvent.CallHistId = callId;
                        // Each call id is registered once per packet as unfinished, the first time
                        // any event names it. Calls are removed again later if no segment record
                        // carries their id.
                        if (!callList.Any(c => c.CallHistoryId == callId))
                        {
                            callList.Add(new Call { CallHistoryId = callId, IsFinished = false });
                        }
                        // Recordings do not take the call id; they are tied to records by segment
                        // id only.
                        if (cdr != null)
                        {
                            cdr.CallHistoryId = callId;
                        }
                        break;
                    }
                    case "ep.party.id": // UID
                    {
                        var uid = ReadString(buffer, ref pos);
                        singleEvent.Party.UID = uid;
                        if (cdr != null)
                        {
                            // For a segment record, the event's own endpoint is stored as the
                            // source side. Destination values come from the dest.* names handled
                            // in the default case.
                            cdr.SourcePartyId = uid;
                        }
                        else if (rec != null)
                        {
                            rec.PartyId = uid;
                        }
                        break;
                    }
                    case "ep.party.type": // Party type
                    {
                        // This name and ep.dn.type are matched here, before the suffix rule in the
                        // default case. Their values therefore go onto the party and the record
                        // rather than into IntParams.
                        var type = (ePartyType)ReadInt(buffer, ref pos);
                        singleEvent.Party.PartyType = type;
                        if (cdr != null)
                        {
                            cdr.SourcePartyType = type;
                        }
                        break;
                    }
                    case "ep.dn": // Directory number
                    {
                        var dn = ReadString(buffer, ref pos);
                        singleEvent.Party.DN = dn;
                        if (cdr != null)
                        {
                            cdr.SourceDN = dn;
                        }
                        else if (rec != null)
                        {
                            rec.PartyDN = dn;
                        }
                        break;
                    }
                    case "ep.dn.type": // Directory number type
                    {
                        var dnType = (EndpointType)ReadInt(buffer, ref pos);
                        singleEvent.Party.DNType = dnType;
                        if (cdr != null)
                        {
                            cdr.SourceDNType = dnType;
                        }
                        break;
                    }
                    case "ep.dn.name": // Display name
                    {
                        var name = ReadString(buffer, ref pos);
                        singleEvent.Party.DisplayName = name;
                        if (cdr != null)
                        {
                            cdr.SourceDisplayName = name;
                        }

                        break;
                    }
                    case "ep.name": // Caller id (something like DN but can be hidden)
                    {
                        // ep.name holds the caller number, which can differ from the directory
                        // number; the display name comes from ep.dn.name.
                        var callerNumber = ReadString(buffer, ref pos);
                        singleEvent.Party.CallerNumber = callerNumber;
                        if (cdr != null)
                        {
                            cdr.SourceCallerNumber = callerNumber;
                        }

                        break;
                    }

                    case "ep.failed": // Party failure
                    {
                        // The failure code is kept only on the party; no record or recording field
                        // takes it.
                        var failed = (FailCode)ReadInt(buffer, ref pos);
                        singleEvent.Party.Failure = failed;
                        break;
                    }
                    default: // For any parameter with no name or no value
                    {
                        // An empty name ends parsing at once with a new, empty result. Nothing
                        // from this packet reaches the caller, and neither do the carried-in
                        // records and recordings.
                        if (string.IsNullOrEmpty(paramName))
                        {
                            return new PacketParserResult();
                        }

                        // Names ending in .type, .failed or .int carry an integer;
                        // "dest.ep.dn.type", for example, reaches this branch by its suffix. A
                        // name not matched below is kept only in IntParams, where a repeated name
                        // overwrites the earlier value.
                        if (paramName.EndsWith(".type", StringComparison.Ordinal)
                            || paramName.EndsWith(".failed", StringComparison.Ordinal)
                            || paramName.EndsWith(".int", StringComparison.Ordinal))
                        {
                            var iVal = ReadInt(buffer, ref pos);
                            singleEvent.IntParams[paramName] = iVal;

                            if (cdr != null)
                            {
                                if (paramName == "segmid.int") // Segment id
                                {
                                    cdr.SegmentId = iVal;
                                }
                                else if (paramName == "started.int") // StartTimestampUTC
                                {
                                    // Like "ts", these timestamps are file times; both the raw
                                    // value and the converted date are kept on the record.
                                    cdr.StartedInt = iVal;
                                    cdr.StartedDateTime = DateTime.FromFileTimeUtc((long)iVal);
                                }
                                else if (paramName == "dest.ep.dn.type") // Destination DN type
                                {
                                    cdr.DestDNType = (EndpointType)iVal;
                                }
                                else if (paramName == "answered.int") // AnswerTimestampUTC
                                {
                                    cdr.AnsweredInt = iVal;
                                    cdr.AnsweredDateTime = DateTime.FromFileTimeUtc((long)iVal);
                                }
                                else if (paramName == "terminated.int") // StopTimestampUTC
                                {
                                    cdr.TerminatedInt = iVal;
                                    cdr.TerminatedDateTime = DateTime.FromFileTimeUtc((long)iVal);

                                    // Calculate start date if not available
                                    if (!cdr.StartedInt.HasValue || !cdr.StartedDateTime.HasValue)
                                    {
                                        cdr.StartedInt = cdr.TerminatedInt;
                                        cdr.StartedDateTime = cdr.TerminatedDateTime;
                                    }
                                }
                                else if (paramName == "terminated.reason.int") // Stop reason
                                {
                                    cdr.TerminatedReasonId = iVal;
                                    // Reported as it ends unless the call flow gives the segment
                                    // another outcome.
                                    cdr.ReportedTerminatedReasonId = iVal;
                                }
                                else if (paramName == "replaced_by.int") // New Segment id
                                {
                                    cdr.ReplacedBySegmentId = iVal;
                                }
                                else if (paramName == "fwdreason.int") // Forward reason id
                                {
                                    cdr.FwdReasonId = iVal;
                                    // Converting through FwdCase gives the member name for a
                                    // defined value and the plain number as text otherwise, so an
                                    // undefined 42 becomes "42".
                                    cdr.FwdReason = ((FwdCase)iVal).ToString();
                                }
                                else if (paramName == "created.reason.int") // Created reason id
                                {
                                    cdr.CreatedReasonId = iVal;
                                }
                                else if (paramName == "created.from.segm.int") // Created from segment id
                                {
                                    cdr.CreatedFromSegmentId = iVal;
                                }
                            }
                            else if (rec != null)
                            {
                                // For a recording, only these two int names are stored.
                                // rec.segment.int is what later ties the recording to a finished
                                // record.
                                if (paramName == "rec.ison.int")
                                {
                                    rec.Ison = iVal;
                                }
                                else if (paramName == "rec.segment.int")
                                {
                                    rec.SegmentId = iVal;
                                }
                            }
                            break;
                        }

                        // When the meta data Type is Int but it is not part of the standard
                        // So if the Type is not detectable from the param-name then check against a known list
                        if (__KnownIntParams.Contains(paramName))
                        {
                            singleEvent.IntParams[paramName] = ReadInt(buffer, ref pos);
                            break;
                        }

                        // Everything else is considered a string value!
                        {
                            // Any name not matched by suffix or by the list is read as a
                            // length-prefixed UTF-8 string and added to Params.
                            var sVal = ReadString(buffer, ref pos);
                            singleEvent.Params.Add(paramName, sVal);

                            if (cdr != null)
                            {
                                // Destination fields come only from dest.* names: "dest.ep.name"
                                // fills the destination caller number and "dest.ep.dialing" the
                                // dialed number.
                                if (paramName == "dest.ep.party.id") // Destination Party Id
                                {
                                    cdr.DestPartyId = sVal;
                                }
                                else if (paramName == "dest.ep.dn") // Destination DN
                                {
                                    cdr.DestDN = sVal;
                                }
                                else if (paramName == "dest.ep.name") // Destination Name
                                {
                                    cdr.DestCallerNumber = sVal;
                                }
                                else if (paramName == "dest.ep.dialing") // Destination Dialing
                                {
                                    cdr.DestNumber = sVal;
                                }
                                else if (paramName == "dest.ep.disp_name") // Destination Display Name
                                {
                                    cdr.DestDisplayNameOfSource = sVal;
                                }
                                else if (paramName == "terminated.reason.text") // Terminating reason message
                                {
                                    cdr.TerminatedReason = sVal;
                                }
                                else if (paramName == "terminated.party.id") // Terminating partyId
                                {
                                    cdr.TerminatedPartyId = sVal;
                                }
                                else if (paramName == "did_number")
                                {
                                    cdr.SourceDIDNumber = sVal;
                                }
                                else if (paramName == "target.dial")
                                {
                                    cdr.TargetDialing = sVal;
                                }
                                else if (paramName == "target.dn")
                                {
                                    cdr.TargetDN = sVal;
                                }
                                else if (paramName == "caller_id")
                                {
                                    // caller_id fills SourceNumber, which is separate from
                                    // SourceCallerNumber; that one comes from ep.name.
                                    cdr.SourceNumber = sVal;
                                }
                                else if (paramName == "ep.disp_name")
                                {
                                    cdr.TargetPrivateDisplayName = sVal;
                                }
                                else if (paramName == "billingcode")
                                {
                                    cdr.BillingCodeFromDial = sVal;
                                }
                                else if (paramName == "created.reason")
                                {
                                    cdr.CreatedReason = sVal;
                                }
                                else if (paramName == "created.origin.dn")
                                {
                                    cdr.CreatedOriginDN = sVal;
                                }
                                else if (paramName == "created.replaced.party.id")
                                {
                                    cdr.CreatedReplacedPartyId = sVal;
                                }
                                else if (paramName == "created.replaced_by.party.id")
                                {
                                    cdr.CreatedReplacedByPartyId = sVal;
                                }
                                else if (paramName == "origin.party.dn")
                                {
                                    cdr.OriginDN = sVal;
                                }
                                else if (paramName == "replaced.party.id")
                                {
                                    cdr.ReplacedPartyId = sVal;
                                }
                                else if (paramName == "replaced_by.party.id")
                                {
                                    cdr.ReplacedByPartyId = sVal;
                                }
                            }
                            else if (rec != null)
                            {
                                // For a recording, only the file name is taken from string values.
                                if (paramName == "rec.filename")
                                {
                                    rec.FileName = sVal;
                                }
                            }

                            break;
                        }
                    }
                }
            }

            // Wrap up last event…
            if (singleEvent.StateEvent != CHEventState.State.Invalid)
            {
                // The loop adds an event only when the next "cs" starts, so the packet's last
                // event is added here.
                singleEvent.TraceEvent("Adding event: {0}");
                events.Add(singleEvent);

                // On termination, distinguish between ReplacedBy and Blindxfer/AttendedXfer                
                if (singleEvent.StateEvent == CHEventState.State.Disconnected)
                {
                    // Only this final event is checked for a Disconnected state with a
                    // replaced_by.chid. A non-empty id marks its call as replaced and keeps it
                    // unfinished.
                    var chId = singleEvent.CallHistId;
                    var replacedById = singleEvent.GetStringParam("replaced_by.chid");
                    Call call = callList.FirstOrDefault(c => c.CallHistoryId == chId);
                    if (call != null && replacedById != null && replacedById != "")
                    {
                        call.ReplacedByCallHistoryId = replacedById;
                        call.IsFinished = false;
                    }
                }
            }

            // Fill in missing source values of terminated CDRs from the unfinished CDR of the same segment
            cdrList.Where(l => l.TerminatedDateTime.HasValue && l.SourceDN == null)
                .ForEach(cdr =>
                {
                    // For each terminated record lacking SourceDN, the first unterminated record
                    // of the same segment supplies the call ids and caller-side fields. Example: a
                    // carried-in record for segment 12 holds SourceDN "200". A segment-12 record
                    // terminated in this packet without source values takes "200" and the rest
                    // from it. Without a match, SourceDN stays null and the record is left out of
                    // the finished list.
                    var storedKeepAlive = cdrList.FirstOrDefault(l => l.SegmentId == cdr.SegmentId && !l.TerminatedDateTime.HasValue);
                    if (storedKeepAlive != null)
                    {
                        // If KeepAliveRes, copy stored source data
                        cdr.RootCallHistoryId = storedKeepAlive.RootCallHistoryId;
                        cdr.CallHistoryId = storedKeepAlive.CallHistoryId;
                        cdr.SourceCallerNumber = storedKeepAlive.SourceCallerNumber;
                        cdr.SourceNumber = storedKeepAlive.SourceNumber;
                        cdr.SourceDisplayName = storedKeepAlive.SourceDisplayName;
                        cdr.TargetPrivateDisplayName = storedKeepAlive.TargetPrivateDisplayName;
                        cdr.SourceDN = storedKeepAlive.SourceDN;
                        cdr.SourceDNType = storedKeepAlive.SourceDNType;
                        cdr.SourcePartyId = storedKeepAlive.SourcePartyId;
                        cdr.SourcePartyType = storedKeepAlive.SourcePartyType;
                        cdr.TargetDialing = storedKeepAlive.TargetDialing;
                        cdr.TargetDN = storedKeepAlive.TargetDN;
                        cdr.SourceDIDNumber = storedKeepAlive.SourceDIDNumber;
                        cdr.BillingCodeFromDial = storedKeepAlive.BillingCodeFromDial;

                        // As in the keep-alive copy above, these two keep the record's own values
                        // when present.
                        cdr.DestDNType = cdr.DestDNType ?? storedKeepAlive.DestDNType;
                        cdr.DestDisplayNameOfSource = cdr.DestDisplayNameOfSource ?? storedKeepAlive.DestDisplayNameOfSource;
                    }
                });

            // Of the terminated cdrs sharing a segment id, keep the last one and mark the others as deleted
            cdrList.Where(l => l.TerminatedDateTime.HasValue).ForEach(cdr =>
            {
                // Search for same terminated cdrs
                var storedCdrStat = cdrList.FirstOrDefault(l => l.SegmentId == cdr.SegmentId
                                                             && l.TerminatedDateTime.HasValue
                                                             && !l.IsDeleted
                                                             && l != cdr);
                // When another undeleted terminated record shares this segment, every terminated
                // record of that segment except the last in list order is marked deleted. Example:
                // records A, B and C terminated for segment 5, in that order, leave only C.
                // Carried-in records come first, so the newest values from this packet win.
                if (storedCdrStat != null)
                {
                    var lastCDR = cdrList.LastOrDefault(l => l.SegmentId == cdr.SegmentId && l.TerminatedDateTime.HasValue && !l.IsDeleted);
                    if (lastCDR != null)
                    {
                        // Mark the other terminated segment-cdrs as deleted
                        cdrList.Where(l => l.SegmentId == cdr.SegmentId && l.TerminatedDateTime.HasValue && !l.IsDeleted && l != lastCDR)
                            .ForEach(c => c.IsDeleted = true);
                    }
                }
            });

            // ToList iterates over a copy, so callList can be changed inside the loop.
            foreach (var con in callList.ToList())
            {
                // A call stays only if some record in cdrList has its id, including deleted and
                // unfinished ones. Otherwise its party changes and attended transfers are removed
                // along with it.
                var entryCdr = cdrList.Any(cdr => cdr.CallHistoryId == con.CallHistoryId);
                if (!entryCdr)
                {
                    partyChangedList.RemoveAll(r => r.CallHistoryId == con.CallHistoryId);
                    attendedTransferList.RemoveAll(at => at.CallHistoryId == con.CallHistoryId);
                    callList.Remove(con);
                }
            }
            result.Calls = callList;
            // A record is finished when it is terminated, has a SourceDN, is not deleted and has a
            // termination reason id.
            result.CDRs = cdrList
                .Where(l => l.TerminatedDateTime.HasValue && l.SourceDN != null && !l.IsDeleted && l.TerminatedReasonId.HasValue).ToList();
            // Unfinished output is every other undeleted record that is still in progress or has
            // a termination reason id, and whose segment has no finished record.
            result.UnfinishedCDRs = cdrList
                .Where(l => !result.CDRs.Any(cdr => cdr.SegmentId == l.SegmentId) && !l.IsDeleted && (!l.TerminatedDateTime.HasValue || l.TerminatedReasonId.HasValue)).ToList();
            // Recordings holds every recording, the unbound ones included. A recording is unbound
            // when no finished record has its segment id. With no finished records, All over an
            // empty list is true, so every recording is unbound.
            result.Recordings = recordingList;
            result.UnboundRecordings =
                recordingList.Where(l => result.CDRs.All(cdr => cdr.SegmentId != l.SegmentId)).ToList();
            result.PartyChangedList = partyChangedList;
            result.AttendedTransferList = attendedTransferList;

            // A pickup comes from a RouteConnected event that has both an "ep.pickup" and an
            // "orig.party.id" parameter. Only the presence of ep.pickup is checked, not its value.
            // The pickup runs from the original party to this event's party.
            events.Cast<CHEvent>()
                .Where(e => e.StateEvent == CHEventState.State.RouteConnected 
                    && e.Party != null && e.Party.UID != null
                    && e.Params != null
                    && e.Params.Any(p => p.Key == "ep.pickup") 
                    && e.Params.Any(p => p.Key == "orig.party.id"))
                .ForEach(e => result.Pickups.Add(
                    new Pickup(
                        e.GetStringParam("orig.party.id"),
                        e.Party.UID
                        )
                    ));

            result.Events = events;
            return result;
        }

        /// <summary>
        /// Read an integer (as a byte array) from buffer and move byte offset to next element.
        /// </summary>
        /// <param name="buffer">Binary packet.</param>
        /// <param name="pos">Current position, it will be updated accordingly to the parser.</param>
        /// <returns>The decoded integer.</returns>
        private static ulong ReadInt(byte[] buffer, ref int pos)
        {
            // One byte is always read. Values 0 to 127 are the value itself. From 128 up, the top
            // three bits (h >> 5, giving 4 to 7) choose how many bytes follow.
            EnsureAvailable(buffer, pos, 1);
            var h = buffer[pos];
            pos++;
            // If h is less than 128, it's the integer value
            if (h < 128)
            {
                return h;
            }

            ulong result = 0;
            // If it is not directly the value calculate length of the int
            int numDataBytes = h >> 5;

            // Calculate the actual value
            switch (numDataBytes)
            {
                // For 128 to 159, the low five bits of h and one more byte form a 13-bit value.
                // Example: 0x81 0x2C gives 1 * 256 + 44 = 300.
                case 4:
                    EnsureAvailable(buffer, pos, 1);
                    return (ulong)((h & 31) * 256 + buffer[pos++]);
                // For 160 to 191, the low five bits and three bytes form a big-endian value of up
                // to 29 bits. Example: 0xA0 0x01 0x00 0x00 gives 65536.
                case 5:
                    EnsureAvailable(buffer, pos, 3);
                    result = (ulong)((h & 31) * 16777216 + buffer[pos] * 65536 + buffer[pos + 1] * 256 + buffer[pos + 2]);
                    pos += 3;
                    break;
                // For 192 to 223, the low five bits are followed by seven bytes, giving up to 61
                // bits.
                case 6:
                    EnsureAvailable(buffer, pos, 7);
                    result = (ulong)(h & 31);
                    for (int i = 0; i < 7; i++)
                    {
                        result = (result * 256) + buffer[pos];
                        pos++;
                    }

                    break;
                // For 224 to 255, the low five bits of h are not used; eight bytes form the full
                // 64-bit value.
                case 7:
                    EnsureAvailable(buffer, pos, 8);
                    for (int i = 0; i < 8; i++)
                    {
                        result = (result * 256) + buffer[pos];
                        pos++;
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Read a string from a binary buffer.
        /// </summary>
        /// <param name="buffer">Binary packet.</param>
        /// <param name="pos">Current position, it will be updated accordingly to the parser.</param>
        /// <returns>The read string.</returns>
        private static string ReadString(byte[] buffer, ref int pos)
        {
            // String the first string info char (a.k.a. length of the string)
            var len = ReadInt(buffer, ref pos);
            // A length longer than the bytes left throws InvalidDataException instead of reading
            // past the buffer. Comparing as ulong also rejects lengths too large for int before
            // the casts below.
            if (len > (ulong)(buffer.Length - pos))
            {
                throw new System.IO.InvalidDataException($"String length {len} at offset {pos} exceeds packet size {buffer.Length}");
            }

            // Get the actual string
            string value = System.Text.Encoding.UTF8.GetString(buffer, pos, (int)len);
            pos += (int)len;
            return value;
        }

        /// <summary>
        /// Ensure that the buffer holds the given number of bytes from the given position.
        /// </summary>
        private static void EnsureAvailable(byte[] buffer, int pos, int count)
        {
            // Written as count > buffer.Length - pos rather than pos + count > buffer.Length, so
            // the comparison does not depend on a sum that could exceed int.
            if (pos < 0 || count > buffer.Length - pos)
            {
                throw new System.IO.InvalidDataException($"Unexpected end of packet at offset {pos}, {count} bytes expected");
            }
        }

    }

}
