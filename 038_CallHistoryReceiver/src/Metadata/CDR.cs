/*
 * Holds one segment of a call (source and destination parties, timings, billing and the party that
 * acted on it) and reconciles it against the other segments of the same call. Most methods take
 * the full segment list and find related segments through SegmentId, CreatedFromSegmentId and
 * ReplacedBySegmentId, then change this segment or the related one in place. The SetAct* methods
 * copy one side of a chosen segment into the Act* fields, and the parent-fixing method reuses
 * SetActPartyById for that. The child-pruning method fills the caller's missed list. The swap
 * methods take a MemberwiseClone snapshot first, so no value is overwritten before it is copied.
 */
using CallHistoryReceiver.Metadata;
using _BRIVOLIA.CallHistory;
using GenericUtilsNet;

namespace CallHistoryReceiver.Metadata
{
    /// <summary>
    /// Mutable record for one call segment. Two segments of the same call are linked when one's
    /// CreatedFromSegmentId equals the other's SegmentId; the methods below depend on that link.
    /// </summary>
    public class CDR
    {
        public CDR()
        {
        }

        public string CallHistoryId { get; set; }
        public string RootCallHistoryId { get; set; }
        public DateTime? EventDateTime { get; set; }
        /// <summary>
        /// Non-nullable and starts at 0, unlike most ids here, which stay null when no value is
        /// given.
        /// </summary>
        public ulong EventId { get; set; } = 0;
        public ulong? SegmentId { get; set; }
        public ulong? CreatedFromSegmentId { get; set; }
        public string CreatedReason { get; set; }
        public ulong? CreatedReasonId { get; set; }
        public string CreatedOriginDN { get; set; }
        public string CreatedReplacedPartyId { get; set; }
        public string CreatedReplacedByPartyId { get; set; }
        public string OriginDN { get; set; }
        public string ReplacedPartyId { get; set; }
        public string ReplacedByPartyId { get; set; }
        /// <summary>
        /// Defaults to 0 like EventId; ToString does not print it.
        /// </summary>
        public ulong SubIndex { get; set; } = 0;
        public string SourcePartyId { get; set; }
        public string SourceCallerNumber { get; set; }
        public string SourceNumber { get; set; }
        public string SourceDN { get; set; }
        public string SourceDialing { get; set; }
        public EndpointType? SourceDNType { get; set; }
        public string SourceDisplayName { get; set; }
        public string SourcePhoneSystemDisplayName { get; set; }
        public string TargetPrivateDisplayName { get; set; }
        public ePartyType? SourcePartyType { get; set; }
        public string DestPartyId { get; set; }
        public string DestCallerNumber { get; set; }
        public string DestDN { get; set; }
        public string DestServiceCodeDnName { get; set; }
        public EndpointType? DestDNType { get; set; }
        public string TargetDialing { get; set; }
        public string TargetDN { get; set; }
        public string DestDialing { get; set; }
        public string DestNumber { get; set; }
        public string DestDisplayName { get; set; }
        public string DestDisplayNameOfSource { get; set; }
        public string DestPhoneSystemDisplayName { get; set; }
        public string SourceDIDNumber { get; set; }
        public string DestDIDNumber { get; set; }
        public ulong? StartedInt { get; set; }
        public DateTime? StartedDateTime { get; set; }
        public ulong? AnsweredInt { get; set; }
        public DateTime? AnsweredDateTime { get; set; }
        public ulong? TerminatedInt { get; set; }
        public DateTime? TerminatedDateTime { get; set; }
        public DateTime? BillEndDateTime { get; set; }
        public string TerminatedReason { get; set; }
        public ulong? TerminatedReasonId { get; set; }
        public string TerminatedPartyId { get; set; }
        public string ReportedTerminatedReason { get; set; }
        public ulong? ReportedTerminatedReasonId { get; set; }
        /// <summary>
        /// Kept apart from AnsweredDateTime; the methods in this class decide "answered" only from
        /// AnsweredDateTime being non-null.
        /// </summary>
        public bool? IsAnswered { get; set; }
        public TimeSpan? RingDuration { get; set; }
        public TimeSpan? TalkDuration { get; set; }
        public TimeSpan? QueueWaitDuration { get; set; }

        public string BillingCodeFromDial { get; set; }
        public string DestBillingCode { get; set; }
        public string DestBillingRateName { get; set; }
        public double? DestBillingRate { get; set; }
        public double? DestBillingCost { get; set; }
        public TimeSpan? DestBillingDuration { get; set; }
        public string DestBillingGroup { get; set; }

        public string SourceBillingCode { get; set; }
        public string SourceBillingRateName { get; set; }
        public double? SourceBillingRate { get; set; }
        public double? SourceBillingCost { get; set; }
        public TimeSpan? SourceBillingDuration { get; set; }
        public string SourceBillingGroup { get; set; }

        public string RecordingUrl { get; set; }
        public int SeqOrder { get; set; }
        /// <summary>
        /// Read by the child-pruning method, so the replacing segment is never marked deleted or
        /// missed.
        /// </summary>
        public ulong? ReplacedBySegmentId { get; set; }

        // info about party who terminated the call
        public string ActPartyId { get; set; }
        public string ActCallerNumber { get; set; }
        public string ActDisplayName { get; set; }
        public string ActDN { get; set; }
        /// <summary>
        /// When an Act* field is taken from a segment's destination side, a Conference type is
        /// stored as ExternalLine, and an empty number or display name falls back to the DN.
        /// </summary>
        public EndpointType? ActDNType { get; set; }

        public string FwdReason { get; set; }
        public ulong? FwdReasonId { get; set; }

        public int? ViaRole { get; set; }
        public string ViaDN { get; set; }
        public EndpointType? ViaDNType { get; set; }
        public string ViaDNName { get; set; }
        public string ViaCallerId { get; set; }
        /// <summary>
        /// Set to true by CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs; nothing in this
        /// class sets it back to false.
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Set only together with adding the segment to the caller's missed list.
        /// </summary>
        public bool IsQueueOrRingGroupCall { get; set; }
        /// <summary>
        /// Set only by CheckForPickUp, and never cleared.
        /// </summary>
        public bool IsPickedUp { get; set; }
        /// <summary>
        /// Set by SwapParties; a second swap restores the party fields but this flag stays true.
        /// </summary>
        public bool IsSwapped { get; set; }
        /// <summary>
        /// Both participant ids start at -1 rather than the int default of 0.
        /// </summary>
        public int SourceParticipantDBId { get; set; } = -1;
        public int DestParticipantDBId { get; set; } = -1;
        /// <summary>
        /// The leg this segment belongs to in a third-party call and that leg's party; the call
        /// flow builder hands an original leg's party to the last segment of the same call.
        /// </summary>
        public Leg? Leg { get; set; }
        public string LegPartyId { get; set; }
        public string ThirdPSCallId { get; set; }
        /// <summary>
        /// The setter is private but the list is mutable; Clone and the MemberwiseClone snapshots
        /// share this same list instance.
        /// </summary>
        public List<Recording> Recordings { get; private set; } = new List<Recording>();

        /// <summary>
        /// Marks this segment as picked up when it has an answer time and the previous segment has
        /// none. prevCdr must not be null, because it is read without a check.
        /// </summary>
        public void CheckForPickUp(CDR prevCdr)
        {
            if (AnsweredDateTime != null && prevCdr.AnsweredDateTime == null)
            {
                this.IsPickedUp = true;
            }
        }

        /// <summary>
        /// Returns false only when the earliest related segment at or before this one reaches this
        /// segment through a crossed DN. Example: segment 3 is A→B and this is segment 5, B→C.
        /// Segment 3 matches because its DestDN equals this SourceDN, but its SourceDN A is not B
        /// and its DestDN B is not C, so the result is false.
        /// </summary>
        public bool SourceIsInitialCaller(List<CDR> cdrList)
        {
            bool isInitialCaller = false;

            // The list is sorted by SegmentId, so the earliest match wins. If either SegmentId is
            // null, the lifted <= comparison is false. Two null DNs compare as equal, so segments
            // with a null DN on both sides can match.
            CDR firstCDR = cdrList.OrderBy(l => l.SegmentId).FirstOrDefault(l =>
                l.SegmentId <= this.SegmentId &&
                (
                    ((l.SourceDNType != EndpointType.ExternalLine &&
                    l.SourceDNType != EndpointType.Conference && l.SourceDNType != EndpointType.Extension)
                    || (l.SourceDNType != EndpointType.Extension
                    && l.DestDNType != EndpointType.ExternalLine && l.DestDNType != EndpointType.Conference))
                    &&
                    (l.SourceDN == this.SourceDN || l.DestDN == this.SourceDN || l.SourceDN == this.DestDN || l.DestDN == this.DestDN))
            );

            // A destination of VmRecorder always counts as the initial caller, whatever the
            // earlier segments look like.
            if (this.DestDNType == EndpointType.VmRecorder)
            {
                isInitialCaller = true;
            }
            else
            {
                // No match, or the earliest match is this segment itself, means nothing earlier
                // links to it.
                if (firstCDR == null || firstCDR.SegmentId == this.SegmentId)
                {
                    isInitialCaller = true;
                }
                else if (firstCDR != null && (firstCDR.SourceDN == this.SourceDN || firstCDR.DestDN == this.DestDN))
                {
                    // The earliest match shares this caller on the same side (or the callee on the
                    // same side), so the source is still the original caller.
                    isInitialCaller = true;
                }
            }

            return isInitialCaller;
        }

        /// <summary>
        /// Ring group here covers RingGroup, GroupPilot and QueueBackup, plus Queue;
        /// DestIsRingGroup is the same set without Queue.
        /// </summary>
        public bool DestIsRingGroupOrQueue()
        {
            return (this.DestDNType == EndpointType.RingGroup || this.DestDNType == EndpointType.GroupPilot || this.DestDNType == EndpointType.QueueBackup
               || this.DestDNType == EndpointType.Queue);
        }

        public bool DestIsRingGroup()
        {
            return (this.DestDNType == EndpointType.RingGroup || this.DestDNType == EndpointType.GroupPilot || this.DestDNType == EndpointType.QueueBackup);
        }

        public bool DestIsGroup()
        {
            // A case-insensitive substring test on the DN text rather than on DestDNType; for
            // example "grp01" and "MyGRP" both match, and a null DN returns false.
            return (this.DestDN != null && this.DestDN.Contains("GRP", StringComparison.OrdinalIgnoreCase));
        }

        public bool DestIsQueue()
        {
            return (this.DestDNType == EndpointType.Queue);
        }

        public void SwapParties()
        {
            // Snapshot taken before any overwrite, so the destination side receives the original
            // source values.
            CDR backupCDR = (CDR)this.MemberwiseClone();

            // Only party id, caller number, display name, DN, DN type, number and DID move.
            // Dialing strings, phone system display names, billing and participant ids stay on
            // their original sides.
            this.SourcePartyId = this.DestPartyId;
            this.SourceCallerNumber = this.DestCallerNumber;
            this.SourceDisplayName = this.DestDisplayName;
            this.SourceDN = this.DestDN;
            this.SourceDNType = this.DestDNType;
            this.SourceNumber = this.DestNumber;
            this.SourceDIDNumber = this.DestDIDNumber;

            this.DestPartyId = backupCDR.SourcePartyId;
            this.DestCallerNumber = backupCDR.SourceCallerNumber;
            this.DestDisplayName = backupCDR.SourceDisplayName;
            this.DestDN = backupCDR.SourceDN;
            this.DestDNType = backupCDR.SourceDNType;
            this.DestNumber = backupCDR.SourceNumber;
            this.DestDIDNumber = backupCDR.SourceDIDNumber;

            this.IsSwapped = true;
        }

        /// <summary>
        /// Exchanges the reported termination reason and all Act* fields between this segment and
        /// swapWithCDR. A null argument does nothing. Because of the snapshot, passing this segment
        /// itself leaves the values unchanged.
        /// </summary>
        public void SwapReportedTerminationActionViaProperties(CDR swapWithCDR)
        {
            if (swapWithCDR != null)
            {
                CDR backupCDR = (CDR)this.MemberwiseClone();

                this.ReportedTerminatedReasonId = swapWithCDR.ReportedTerminatedReasonId;
                this.ReportedTerminatedReason = swapWithCDR.ReportedTerminatedReason;
                this.ActPartyId = swapWithCDR.ActPartyId;
                this.ActDN = swapWithCDR.ActDN;
                this.ActDNType = swapWithCDR.ActDNType;
                this.ActCallerNumber = swapWithCDR.ActCallerNumber;
                this.ActDisplayName = swapWithCDR.ActDisplayName;

                swapWithCDR.ReportedTerminatedReasonId = backupCDR.ReportedTerminatedReasonId;
                swapWithCDR.ReportedTerminatedReason = backupCDR.ReportedTerminatedReason;
                swapWithCDR.ActPartyId = backupCDR.ActPartyId;
                swapWithCDR.ActDN = backupCDR.ActDN;
                swapWithCDR.ActDNType = backupCDR.ActDNType;
                swapWithCDR.ActCallerNumber = backupCDR.ActCallerNumber;
                swapWithCDR.ActDisplayName = backupCDR.ActDisplayName;
            }
        }

        /// <summary>
        /// The source side is checked first, so if both sides carry the same party id the source DN
        /// is returned. A null id, or an id matching neither side, gives null.
        /// </summary>
        public string GetPartyDnById(string partyId)
        {
            string partyDn = null;

            if (partyId != null)
            {
                if (this.SourcePartyId == partyId)
                {
                    partyDn = this.SourceDN;
                }
                else if (this.DestPartyId == partyId)
                {
                    partyDn = this.DestDN;
                }
            }

            return partyDn;
        }

        /// <summary>
        /// Reverse of GetPartyDnById with the same source-first order. A null DN, or a DN on
        /// neither side, gives null.
        /// </summary>
        public string GetPartyIdByDN(string partyDN)
        {
            string partyId = null;

            if (partyDN != null)
            {
                if (this.SourceDN == partyDN)
                {
                    partyId = this.SourcePartyId;
                }
                else if (this.DestDN == partyDN)
                {
                    partyId = this.DestPartyId;
                }
            }

            return partyId;
        }

        /// <summary>
        /// Returns the party id on the other side of this segment from the given id, or null when
        /// the id is null or not on this segment.
        /// </summary>
        public string GetOpponentPartyId(string partyId)
        {
            string opponentPartyId = null;

            if (partyId != null)
            {
                if (this.SourcePartyId == partyId)
                {
                    opponentPartyId = this.DestPartyId;
                }
                else if (this.DestPartyId == partyId)
                {
                    opponentPartyId = this.SourcePartyId;
                }
            }

            return opponentPartyId;
        }

        /// <summary>
        /// Same lookup as GetPartyDnById, but it also returns the number from the same side. Both
        /// values are null when there is no match.
        /// </summary>
        public (string dn, string number) GetPartyDnAndNumberById(string partyId)
        {
            string partyDn = null;
            string partyNumber = null;

            if (partyId != null)
            {
                if (this.SourcePartyId == partyId)
                {
                    partyDn = this.SourceDN;
                    partyNumber = this.SourceNumber;
                }
                else if (this.DestPartyId == partyId)
                {
                    partyDn = this.DestDN;
                    partyNumber = this.DestNumber;
                }
            }

            return (partyDn, partyNumber);
        }

        /// <summary>
        /// Unlike the other lookups, an empty string is rejected as well as null, so "" returns
        /// null even if a side has an empty DN.
        /// </summary>
        public EndpointType? GetDNTypeByDN(string dn)
        {
            EndpointType? dnType = null;

            if (!string.IsNullOrEmpty(dn))
            {
                if (this.SourceDN == dn)
                {
                    dnType = this.SourceDNType;
                }
                else if (this.DestDN == dn)
                {
                    dnType = this.DestDNType;
                }
            }

            return dnType;
        }

        /// <summary>
        /// Takes the party opposite the non-replaced one as the actor. Example: segment 101→200
        /// with DestNumber "555", called with "200" and "555", makes 101 the actor. The actor is
        /// set only when both DN and number match; null and empty numbers count as equal.
        /// </summary>
        public void SetActPartyByNonReplacedDnAndNumber(CDR actPartyCDR, string nonReplacedDN, string nonReplacedNumber)
        {
            if (actPartyCDR != null && !string.IsNullOrEmpty(nonReplacedDN))
            {
                if (actPartyCDR.DestDN == nonReplacedDN
                    && (actPartyCDR?.DestNumber ?? "") == (nonReplacedNumber ?? ""))
                {
                    this.ActPartyId = actPartyCDR.SourcePartyId;
                    this.ActDN = actPartyCDR.SourceDN;
                    this.ActDNType = actPartyCDR.SourceDNType;
                    this.ActCallerNumber = actPartyCDR.SourceNumber;
                    this.ActDisplayName = actPartyCDR.SourceDisplayName;
                }
                else if (actPartyCDR.SourceDN == nonReplacedDN)
                {
                    if ((actPartyCDR?.SourceNumber ?? "") == (nonReplacedNumber ?? ""))
                    {
                        this.ActPartyId = actPartyCDR.DestPartyId;
                        this.ActDN = actPartyCDR.DestDN;

                        // The destination side is normalised here: Conference becomes
                        // ExternalLine, and an empty number or display name falls back to DestDN.
                        this.ActDNType = ((actPartyCDR.DestDNType == EndpointType.Conference) ?
                            EndpointType.ExternalLine : actPartyCDR.DestDNType);

                        this.ActCallerNumber = ((actPartyCDR?.DestNumber ?? "") != "") ?
                                actPartyCDR?.DestNumber : actPartyCDR.DestDN;
                        this.ActDisplayName = ((actPartyCDR?.DestDisplayName ?? "") != "") ?
                            actPartyCDR?.DestDisplayName : actPartyCDR.DestDN;
                    }
                }
            }
        }

        /// <summary>
        /// Same choice of actor as SetActPartyByNonReplacedDnAndNumber, without the number check.
        /// If the DN matches neither side, the Act* fields keep their previous values.
        /// </summary>
        public void SetActPartyByDN(CDR actPartyCDR, string nonReplacedDN)
        {
            if (actPartyCDR != null && !string.IsNullOrEmpty(nonReplacedDN))
            {
                if (actPartyCDR.DestDN == nonReplacedDN)
                {
                    this.ActPartyId = actPartyCDR.SourcePartyId;
                    this.ActDN = actPartyCDR.SourceDN;
                    this.ActDNType = actPartyCDR.SourceDNType;
                    this.ActCallerNumber = actPartyCDR.SourceNumber;
                    this.ActDisplayName = actPartyCDR.SourceDisplayName;
                }
                else if (actPartyCDR.SourceDN == nonReplacedDN)
                {
                    this.ActPartyId = actPartyCDR.DestPartyId;
                    this.ActDN = actPartyCDR.DestDN;

                    this.ActDNType = ((actPartyCDR.DestDNType == EndpointType.Conference) ?
                        EndpointType.ExternalLine : actPartyCDR.DestDNType);

                    this.ActCallerNumber = ((actPartyCDR?.DestNumber ?? "") != "") ?
                            actPartyCDR?.DestNumber : actPartyCDR.DestDN;
                    this.ActDisplayName = ((actPartyCDR?.DestDisplayName ?? "") != "") ?
                        actPartyCDR?.DestDisplayName : actPartyCDR.DestDN;
                }
            }
        }

        /// <summary>
        /// Unlike the DN-based setters, this copies the side whose party id matches, not the
        /// opposite side. The destination side gets the same Conference and empty-value
        /// normalisation.
        /// </summary>
        public void SetActPartyById(CDR actPartyCDR, string actPartyId)
        {
            if (actPartyCDR != null && !string.IsNullOrEmpty(actPartyId))
            {
                if (actPartyCDR.SourcePartyId == actPartyId)
                {
                    this.ActPartyId = actPartyCDR.SourcePartyId;
                    this.ActDN = actPartyCDR.SourceDN;
                    this.ActDNType = actPartyCDR.SourceDNType;
                    this.ActCallerNumber = actPartyCDR.SourceNumber;
                    this.ActDisplayName = actPartyCDR.SourceDisplayName;
                }
                else if (actPartyCDR.DestPartyId == actPartyId)
                {
                    this.ActPartyId = actPartyCDR.DestPartyId;
                    this.ActDN = actPartyCDR.DestDN;
                    this.ActDNType = ((actPartyCDR.DestDNType == EndpointType.Conference) ?
                        EndpointType.ExternalLine : actPartyCDR.DestDNType);
                    this.ActCallerNumber = ((actPartyCDR?.DestNumber ?? "") != "") ?
                            actPartyCDR?.DestNumber : actPartyCDR.DestDN;
                    this.ActDisplayName = ((actPartyCDR?.DestDisplayName ?? "") != "") ?
                        actPartyCDR?.DestDisplayName : actPartyCDR.DestDN;
                }
            }
        }

        /*
         * actPartyCDR - actParty CDR
         * actPartyIsSource - specifies if actionParty is source or destination
         * cdrList - All segments
         */
        public void SetActParty(CDR actPartyCDR, bool actPartyIsSource, List<CDR> cdrList)
        {
            // actPartyCDR must not be null, because it is read before any check.
            if (actPartyIsSource)
            {
                // A missing party id or a web meeting participant on the chosen side makes the
                // method look for a later segment with the same source DN and use that segment
                // instead.
                if (actPartyCDR.SourcePartyId == null || actPartyCDR.SourceDNType == EndpointType.WebMeetingParticipant)
                {
                    // This uses the first hit in cdrList order, which is not sorted here, so with
                    // several later segments the caller's ordering decides which one is used. A
                    // null SegmentId on either side never matches.
                    var replacerCDR = cdrList.FirstOrDefault(l => l.SegmentId > actPartyCDR.SegmentId
                        && l.SourceDN != null && actPartyCDR.SourceDN != null && l.SourceDN == actPartyCDR.SourceDN);
                    if (replacerCDR != null)
                    {
                        actPartyCDR = replacerCDR;
                    }
                }

                this.ActPartyId = actPartyCDR.SourcePartyId;
                this.ActDN = actPartyCDR.SourceDN;
                this.ActDNType = actPartyCDR.SourceDNType;
                this.ActCallerNumber = actPartyCDR.SourceNumber;
                this.ActDisplayName = actPartyCDR.SourceDisplayName;
            }
            else
            {
                // The same replacement search as on the source side, matched by destination DN.
                if (actPartyCDR.DestPartyId == null || actPartyCDR.DestDNType == EndpointType.WebMeetingParticipant)
                {
                    var replacerCdr = cdrList.FirstOrDefault(
                        l => l.SegmentId > actPartyCDR.SegmentId && l.DestDN != null
                        && actPartyCDR.DestDN != null && l.DestDN == actPartyCDR.DestDN
                    );
                    if (replacerCdr != null)
                    {
                        actPartyCDR = replacerCdr;
                    }
                }

                this.ActPartyId = actPartyCDR.DestPartyId;
                this.ActDN = actPartyCDR.DestDN;
                // Same destination-side normalisation as the other setters, applied to whichever
                // segment was finally chosen.
                this.ActDNType = ((actPartyCDR.DestDNType == EndpointType.Conference) ?
                    EndpointType.ExternalLine : actPartyCDR.DestDNType);
                this.ActCallerNumber = ((actPartyCDR?.DestNumber ?? "") != "") ?
                         actPartyCDR?.DestNumber : actPartyCDR.DestDN;
                this.ActDisplayName = ((actPartyCDR?.DestDisplayName ?? "") != "") ?
                    actPartyCDR?.DestDisplayName : actPartyCDR.DestDN;
            }
        }

        /// <summary>
        /// Applies only when this segment targets a ring group or queue. Every unanswered anonymous
        /// child created from it, apart from its replacing segment, is marked deleted. The children
        /// are reported as missed only when this segment did not end in Abort and no anonymous
        /// child created with Accept was answered.
        /// </summary>
        public void CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(List<CDR> cdrList, List<CDR> missedCDRs)
        {
            if (this.DestIsRingGroupOrQueue())
            {
                // The query is deferred, so it is evaluated when ForEach runs, against the list as
                // it is at that moment.
                var childSegments = cdrList.Where(l =>
                    (l.CreatedFromSegmentId == SegmentId && l.SegmentId != SegmentId
                    && l.DestDNType == EndpointType.DN_anonymous
                    && l.AnsweredDateTime == null && l.SegmentId != this.ReplacedBySegmentId)
                    );

                childSegments.ForEach(c =>
                {
                    // Deletion happens even when the child is then not reported as missed, for
                    // example after another child answered.
                    c.IsDeleted = true;

                    // The Contains check stops a child already listed by an earlier pass from
                    // being added twice.
                    if (!missedCDRs.Contains(c))
                    {
                        // The Any scan is repeated for every child. Its result depends only on
                        // cdrList and this segment, so either all new children are reported or
                        // none are.
                        if (this.TerminatedReasonId != (int)CallSegment.Action.Abort
                            && !cdrList.Any(l => ((l.CreatedFromSegmentId == SegmentId && l.SegmentId != SegmentId &&
                            l.CreatedReasonId == (int)CallSegment.Action.Accept
                            && l.DestDNType == EndpointType.DN_anonymous
                            && l.AnsweredDateTime != null))))
                        {
                            c.IsQueueOrRingGroupCall = true;
                            missedCDRs.Add(c);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Shallow copy: reference members, including the Recordings list, are shared with the
        /// original.
        /// </summary>
        public CDR Clone()
        {
            return (CDR)this.MemberwiseClone();
        }

        /// <summary>
        /// Only external-line sources have an external number; every other source type gives an
        /// empty string.
        /// </summary>
        public string GetExternalSourceNumber()
        {
            if (this.SourceDNType != EndpointType.ExternalLine)
            {
                return string.Empty;
            }
            var DIDNumber = this.SourceDIDNumber ?? "";
            var sourceNumber = this.SourceNumber ?? "";
            // When the caller number holds the DID without a plus sign followed by "@", the DID is
            // returned as stored. For example, DID "+123" and caller "123@x" return "+123". Without
            // a DID the source number is returned.
            if (DIDNumber != "" && (SourceCallerNumber ?? "").Contains(DIDNumber.Replace("+", string.Empty) + "@"))
            {
                return DIDNumber;
            }
            return sourceNumber;
        }

        /// <summary>
        /// Runs from the answered child's point of view. It finds the parent segment (queue, ring
        /// group or extension) and, if the parent has no answer, marks it answered by this child.
        /// It then tags a "GRP" grandparent as ReplacedDst. This child must itself be answered, or
        /// nothing happens.
        /// </summary>
        public void CheckAndFixParentAnsweredDateTimeAndReportedTerminatedReason(List<CDR> cdrList)
        {
            // The check on this segment's answer time sits inside the predicate, so an unanswered
            // child finds no parent and the method ends here.
            var parentQueueCDR = cdrList.FirstOrDefault(l => CreatedFromSegmentId != null &&
                l.SegmentId == CreatedFromSegmentId &&
                (l.DestIsRingGroupOrQueue() || l.DestDNType == EndpointType.Extension) && this.AnsweredDateTime != null);

            if (parentQueueCDR != null)
            {
                // A parent that ended in Recall is left fully untouched, including the grandparent
                // step below.
                if (parentQueueCDR.TerminatedReasonId != (ulong)CallSegment.Action.Recall)
                {
                    if (parentQueueCDR.AnsweredDateTime == null)
                    {
                        // The parent is skipped only when it is a ring group and this child was
                        // created by "Pickup". Queue and extension parents are always updated.
                        if (parentQueueCDR.DestDNType == EndpointType.Extension ||
                            !parentQueueCDR.DestIsRingGroup() || (CreatedReason ?? "") != "Pickup")
                        {
                            if (parentQueueCDR.DestIsRingGroup())
                            {
                                // Ring group parents take the child's answer time for both
                                // answered and terminated; the StartedDateTime fallback applies
                                // only if that is null.
                                parentQueueCDR.AnsweredDateTime = this.AnsweredDateTime ?? this.StartedDateTime;
                                parentQueueCDR.TerminatedDateTime = this.AnsweredDateTime ?? this.StartedDateTime;
                            }
                            else
                            {
                                // Queue parents that ended in VoiceMail keep a null answer time
                                // but still get a termination time. Other queue parents and
                                // extension parents take the child's start time for both.
                                if (parentQueueCDR.DestDNType != EndpointType.Queue
                                    || (parentQueueCDR.TerminatedReasonId == null
                                    || parentQueueCDR.TerminatedReasonId != (ulong)CallSegment.Action.VoiceMail))
                                    parentQueueCDR.AnsweredDateTime = this.StartedDateTime;

                                parentQueueCDR.TerminatedDateTime = this.StartedDateTime;
                            }

                            // The ring group parent reports Accept and the others report
                            // ReplacedDst. The reason text is the enum name, so the id and the
                            // text always agree.
                            parentQueueCDR.ReportedTerminatedReasonId = (ulong)(parentQueueCDR.DestIsRingGroup() ?
                                CallSegment.Action.Accept : CallSegment.Action.ReplacedDst);
                            parentQueueCDR.ReportedTerminatedReason =
                                 ((CallSegment.Action)parentQueueCDR.ReportedTerminatedReasonId).ToString();

                            // The actor becomes this child's destination party, copied with the
                            // usual destination-side normalisation.
                            parentQueueCDR.SetActPartyById(this, this.DestPartyId);
                        }
                    }

                    // Runs even when the parent was already answered, and it looks one level
                    // further up, at the segment the parent was created from. The grandparent is
                    // changed only when its DN contains "GRP" and it has no reported reason yet,
                    // so earlier results are not overwritten.
                    var replacerCDR = cdrList.FirstOrDefault(l => CreatedFromSegmentId != null
                    && l.SegmentId == parentQueueCDR.CreatedFromSegmentId && l.DestIsGroup()
                    && AnsweredDateTime != null && l.ReportedTerminatedReasonId == null);
                    if (replacerCDR != null)
                    {
                        replacerCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                        replacerCDR.ReportedTerminatedReason =  CallSegment.Action.ReplacedDst.ToString();
                        replacerCDR.SetActPartyById(this, this.DestPartyId);
                    }
                }
            }
        }

        /// <summary>
        /// Produces a single log line with fixed-width fields wrapped in braces; the tripled braces
        /// in each placeholder emit literal "{" and "}". Null strings and ids print as padded
        /// blanks, times use microsecond precision, and null DN types print as Unknown.
        /// </summary>
        public override string ToString()
        {
            return
                $"CallHistID={{{CallHistoryId ?? ""}}}; " +
                $"SegID={{{(SegmentId.HasValue ? SegmentId.Value.ToString() : "").PadRight(6)}}}; " +
                $"CreatFromSegID={{{(CreatedFromSegmentId.HasValue ? CreatedFromSegmentId.Value.ToString() : "").PadRight(6)}}}; " +
                $"CreatRsn={{{(CreatedReason ?? "").PadRight(11)}}}; " +
                $"CreatRsnID={{{(CreatedReasonId.HasValue ? CreatedReasonId.Value.ToString() : "").PadRight(3)}}}; " +
                $"CreatOrigDN={{{(CreatedOriginDN ?? "").PadRight(10)}}}; " +
                $"CreatReplPrtID={{{(CreatedReplacedPartyId ?? "").PadRight(12)}}}; " +
                $"CreatReplByPrtID={{{(CreatedReplacedByPartyId ?? "").PadRight(12)}}}; " +
                $"SrcPrtID={{{(SourcePartyId ?? "").PadRight(12)}}}; " +
                $"SrcDN={{{(SourceDN ?? "").PadRight(10)}}}; " +
                $"DstPrtID={{{(DestPartyId ?? "").PadRight(12)}}}; " +
                $"DstDN={{{(DestDN ?? "").PadRight(10)}}}; " +
                $"TermRsn={{{(TerminatedReason ?? "").PadRight(20)}}}; " +
                $"TermRsnID={{{(TerminatedReasonId.HasValue ? TerminatedReasonId.Value.ToString() : "").PadRight(3)}}}; " +
                $"RptTermRsn={{{(ReportedTerminatedReason ?? "").PadRight(20)}}}; " +
                $"RptTermRsnID={{{(ReportedTerminatedReasonId.HasValue ? ReportedTerminatedReasonId.Value.ToString() : "").PadRight(3)}}}; " +
                $"FwdRsn={{{(FwdReason?.ToString() ?? "").ToString().PadRight(16)}}}; " +
                $"FwdRsnID={{{(FwdReasonId.HasValue? FwdReasonId.GetValueOrDefault().ToString() : null ?? "").ToString().PadRight(3)}}}; " +
                $"ReplBySegID={{{(ReplacedBySegmentId.HasValue ? ReplacedBySegmentId.Value.ToString() : "").PadRight(6)}}}; " +
                $"OrigPrtDN={{{(OriginDN ?? "").PadRight(10)}}}; " +
                $"ReplPrtID={{{(ReplacedPartyId ?? "").PadRight(12)}}}; " +
                $"ReplByPrtID={{{(ReplacedByPartyId ?? "").PadRight(12)}}}; " +
                $"StartedDT={{{(StartedDateTime.HasValue ? StartedDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26))}}}; " +
                $"AnsweredDT={{{(AnsweredDateTime.HasValue ? AnsweredDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26))}}}; " +
                $"TerminatedDT={{{(TerminatedDateTime.HasValue ? TerminatedDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26))}}}; " +
                $"TerminatedPrtID={{{(TerminatedPartyId ?? "").PadRight(12)}}}; " +
                $"SrcDNType={{{(SourceDNType ?? EndpointType.Unknown).ToString().PadRight(11)}}}; " +
                $"DstDNType={{{(DestDNType ?? EndpointType.Unknown).ToString().PadRight(11)}}}; " +
                $"ActPrtID={{{(ActPartyId ?? "").PadRight(12)}}}; " +
                $"ActCallerNum={{{(ActCallerNumber ?? "").PadRight(10)}}}; " +
                $"ActDN={{{(ActDN ?? "").PadRight(10)}}}; " +
                $"ActDNType={{{(ActDNType ?? EndpointType.Unknown).ToString().PadRight(11)}}}; "
            ;
        }
    }
}
