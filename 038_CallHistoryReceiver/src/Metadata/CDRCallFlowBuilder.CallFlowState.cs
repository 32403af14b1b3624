/*
 * Rewrites each call leg record in place so that it carries a reported termination reason, an
 * "act" party (the party the leg ended with) and, where needed, corrected answered and terminated
 * times and a via endpoint. One pass walks the full record list in list order. Records whose
 * TerminatedReasonId is in a fixed set go through per-reason branches, which also edit their
 * creator, sibling or child records. Any other record is touched only when it has no creator
 * segment, and it is then resolved against the record whose SegmentId is one higher. Records are
 * linked only by segment and party ids, so every lookup scans the whole list, and state passes
 * between steps through the records themselves: a record marked deleted or already given a
 * reported reason is skipped or left alone by later steps, so the outcome depends on list order.
 */
using _BRIVOLIA.CallHistory;
using CallHistoryReceiver.Settings;
using GenericUtilsNet;

namespace CallHistoryReceiver.Metadata;

public partial class CDRCallFlowBuilder
{
    /// <summary>
    /// Remove all unnecessary records and modifies info
    /// </summary>
    /// <param name="cdrItemsAll"></param>
    /// <param name="cdrListFinished"></param>
    /// <param name="missedCDRs"></param>
    /// <param name="attendedTransferListFinished"></param>
    public void BuildCallFlowState(List<CDR> cdrItemsAll, List<CDR> cdrListFinished, List<int> missedCDRs, List<AttendedTransfer> attendedTransferListFinished)
    {
        // Group test used by the root-record branches. Ring, hunt and paging destinations always
        // count. A Special destination counts only when its DN is non-null and contains "GRP" in
        // any letter case, so a Special DN containing "grp" also matches, while a Special leg with
        // a null DN does not.
        static bool IsGroupDestination(CDR item) =>
            item.DestDNType is EndpointType.RingGroup or EndpointType.HuntGroup or EndpointType.Paging ||
            (item.DestDNType == EndpointType.Special && item.DestDN != null && item.DestDN.Contains("GRP", StringComparison.OrdinalIgnoreCase));

        // List.ForEach runs the lambda once per record in list order, and a return inside it only
        // ends work on the current record. Because the lambda changes other records, an earlier
        // record can change what a later one sees, for example by marking it deleted or by filling
        // its reported reason first.
        cdrItemsAll.ForEach(cdr =>
        {
            // Records with one of these ids go through the per-reason branches below; reasons 19
            // and 14 do so only when the record has a creator. A record
            // with any other id is handled only when it has no CreatedFromSegmentId, so a child
            // record with an unlisted reason leaves this pass unchanged.
            if (cdr.TerminatedReasonId is 34 or 35 or 36 or 37 or 38 or 39 or 40 or 41 or 42 or 9 or 13 ||
                ((cdr.TerminatedReasonId is 19 or 14) && cdr.CreatedFromSegmentId.HasValue))
            {
                // IsDeleted is also set during this pass, for merged ghost segments and for
                // children absorbed into their parent, so such a record is not processed again
                // when the pass reaches it.
                if (cdr.IsDeleted)
                    return;

                // Every listed reason first closes the record this one was created from,
                // overwriting both of its times. For reason 34 they become this record's
                // termination time, and for the other reasons its start time. Example: a reason 9
                // child started at 10:00:05 sets its creator's answered and terminated times to
                // 10:00:05.
                var createdFromWasUnanswered = false;
                if (cdr.CreatedFromSegmentId.HasValue)
                {
                    var createdFromCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.CreatedFromSegmentId);
                    if (createdFromCDR != null)
                    {
                        createdFromWasUnanswered = createdFromCDR.AnsweredDateTime == null;
                        if (cdr.TerminatedReasonId == 34)
                        {
                            createdFromCDR.AnsweredDateTime = cdr.TerminatedDateTime;
                            createdFromCDR.TerminatedDateTime = cdr.TerminatedDateTime;
                        }
                        else
                        {
                            createdFromCDR.AnsweredDateTime = cdr.StartedDateTime;
                            createdFromCDR.TerminatedDateTime = cdr.StartedDateTime;
                        }
                    }
                }

                // The reason 34 branch always ends at the return below, so none of the later
                // reason branches run for such a record.
                if (cdr.TerminatedReasonId == 34)
                {
                    // With no answer time, the leg is reported as picked up. The picking party
                    // comes from the child created with reason "Pickup", or failing that from the
                    // segment that replaced this one. If neither is found, the reason is still set
                    // but the act party stays as it was.
                    if (cdr.AnsweredDateTime == null)
                    {
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.PickedUp;
                        cdr.ReportedTerminatedReason = CallSegment.Action.PickedUp.ToString();

                        var pickupCDR = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == cdr.SegmentId && x.CreatedReason == "Pickup") ??
                                        cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.ReplacedBySegmentId);

                        if (pickupCDR != null)
                            cdr.SetActPartyById(pickupCDR, pickupCDR.DestPartyId);
                    }
                    else if (cdr.DestDNType == EndpointType.VoiceMail)
                    {
                        // An answered voicemail leg is marked PickedUp only when its replacing
                        // segment is in the list and it has a replaced party; otherwise this
                        // branch leaves its reported reason untouched.
                        var replByCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.ReplacedBySegmentId);

                        if (replByCDR != null && cdr.ReplacedPartyId != null)
                        {
                            var parties = cdr.GetPartyDnAndNumberById(cdr.ReplacedPartyId);

                            // The side of this record that matches the replaced party by both DN
                            // and number is dropped, and the other side becomes the act party.
                            // Example: if the replaced party resolves to SourceDN and
                            // SourceNumber, the act DN and number are DestDN and DestNumber; any
                            // mismatch, including a null lookup, picks the source.
                            var actPartyDN = parties.Item1 == cdr.SourceDN && parties.Item2 == cdr.SourceNumber ? cdr.DestDN : cdr.SourceDN;
                            var actNumber = parties.Item1 == cdr.SourceDN && parties.Item2 == cdr.SourceNumber ? cdr.DestNumber : cdr.SourceNumber;

                            cdr.SetActPartyByNonReplacedDnAndNumber(replByCDR, actPartyDN, actNumber);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.PickedUp;
                            cdr.ReportedTerminatedReason = CallSegment.Action.PickedUp.ToString();
                        }
                    }
                    else
                    {
                        // Answered legs to any other destination report PickedUp without changing
                        // the act party.
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.PickedUp;
                        cdr.ReportedTerminatedReason = CallSegment.Action.PickedUp.ToString();
                    }

                    // The creator is adjusted only when its own TerminatedReasonId is 0 or 19. A
                    // missing creator makes the null-conditional pattern test false, so nothing
                    // below runs.
                    if (cdr.CreatedFromSegmentId.HasValue)
                    {
                        var parentCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.CreatedFromSegmentId);

                        if (parentCDR?.TerminatedReasonId is 0 or 19)
                        {
                            if (parentCDR.TerminatedReasonId == 0)
                            {
                                // A ring group or queue creator with reason 0 is reported as
                                // picked up by the same pickup record found for this leg. The
                                // lookup is repeated here because this point is also reached for
                                // answered legs, where the earlier lookup did not run. Without a
                                // pickup record, the creator keeps its reason.
                                if (parentCDR.DestIsRingGroupOrQueue())
                                {
                                    var parentPickupCDR = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == cdr.SegmentId && x.CreatedReason == "Pickup") ??
                                                          cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.ReplacedBySegmentId);

                                    if (parentPickupCDR != null)
                                    {
                                        parentCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.PickedUp;
                                        parentCDR.ReportedTerminatedReason = CallSegment.Action.PickedUp.ToString();
                                        parentCDR.SetActPartyById(parentPickupCDR, parentPickupCDR.DestPartyId);
                                    }
                                }
                                else
                                {
                                    // Any other creator with reason 0 is reported as having its
                                    // destination replaced, with this leg's source as the party
                                    // left in the call.
                                    parentCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                                    parentCDR.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                                    parentCDR.SetActPartyByNonReplacedDnAndNumber(cdr, cdr.SourceDN, cdr.SourceNumber);
                                }
                            }
                            else
                            {
                                // A creator with reason 19 absorbs this leg. It takes the leg's
                                // reported reason and its act party (or, if the leg has none yet,
                                // the leg's destination party), its answer time collapses onto its
                                // termination time, and the leg is marked deleted.
                                parentCDR.ReportedTerminatedReasonId = cdr.ReportedTerminatedReasonId;
                                parentCDR.ReportedTerminatedReason = cdr.ReportedTerminatedReason;

                                if (cdr.ActPartyId != null)
                                {
                                    parentCDR.ActPartyId = cdr.ActPartyId;
                                    parentCDR.ActDN = cdr.ActDN;
                                    parentCDR.ActDNType = cdr.ActDNType;
                                    parentCDR.ActCallerNumber = cdr.ActCallerNumber;
                                    parentCDR.ActDisplayName = cdr.ActDisplayName;
                                }
                                else
                                {
                                    // The destination fields are used as the act party when this
                                    // leg has none of its own, so the creator always ends with a
                                    // concrete party.
                                    parentCDR.ActPartyId = cdr.DestPartyId;
                                    parentCDR.ActDN = cdr.DestDN;
                                    parentCDR.ActDNType = cdr.DestDNType;
                                    parentCDR.ActCallerNumber = cdr.DestCallerNumber;
                                    parentCDR.ActDisplayName = cdr.DestDisplayName;
                                }

                                parentCDR.AnsweredDateTime = parentCDR.TerminatedDateTime;
                                cdr.IsDeleted = true;
                            }

                            // Group cleanup on the creator runs only after its outcome has been
                            // settled above, and for both creator reasons.
                            if (parentCDR.DestIsRingGroupOrQueue())
                            {
                                parentCDR.CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(cdrItemsAll, missedCDRs);
                            }
                        }
                    }

                    return;
                }

                // For reason 36, the reported action is NoReason shifted by the forward reason.
                // Example: a null FwdReasonId gives NoReason itself, and FwdReasonId 2 gives the
                // Action whose numeric value is NoReason + 2, so this relies on how the Action
                // enum is laid out after NoReason.
                if (cdr.TerminatedReasonId == 36)
                {
                    var reasonId = (int)CallSegment.Action.NoReason;
                    if (cdr.FwdReasonId.HasValue)
                        reasonId += (int)cdr.FwdReasonId.Value;

                    cdr.ReportedTerminatedReasonId = (ulong)reasonId;
                    cdr.ReportedTerminatedReason = ((CallSegment.Action)reasonId).ToString();

                    // The replacing segment is looked up in cdrListFinished rather than
                    // cdrItemsAll, so the act party is fixed only when that segment is in the
                    // finished list.
                    var lastCDR = cdrListFinished.FirstOrDefault(x => x.SegmentId == cdr.ReplacedBySegmentId);
                    if (lastCDR != null && cdr.ReplacedByPartyId != null)
                    {
                        var parties = cdr.GetPartyDnAndNumberById(cdr.ReplacedPartyId);

                        // When the replaced party's DN cannot be resolved, the destination is
                        // taken as the replaced side. Unless the destination and source share DN
                        // and number, the comparison below then fails and the source becomes the
                        // act party.
                        if (parties.Item1 == null)
                        {
                            parties.Item1 = cdr.DestDN;
                            parties.Item2 = cdr.DestNumber;
                        }

                        var actPartyDN = parties.Item1 == cdr.SourceDN && parties.Item2 == cdr.SourceNumber ? cdr.DestDN : cdr.SourceDN;
                        var actNumber = parties.Item1 == cdr.SourceDN && parties.Item2 == cdr.SourceNumber ? cdr.DestNumber : cdr.SourceNumber;

                        // The act party is taken from the replacing segment, matched by the
                        // non-replaced DN and number chosen above.
                        cdr.SetActPartyByNonReplacedDnAndNumber(lastCDR, actPartyDN, actNumber);

                        // External parties get their caller number as the display name.
                        if (cdr.ActDNType == EndpointType.External)
                            cdr.ActDisplayName = cdr.ActCallerNumber;

                        // Only when the forward reason left the value at NoReason (FwdReasonId
                        // null or zero) is it upgraded to Pickedup_TransferSuccess.
                        if (cdr.ReportedTerminatedReasonId == (ulong)CallSegment.Action.NoReason)
                        {
                            reasonId = (int)CallSegment.Action.Pickedup_TransferSuccess;

                            cdr.ReportedTerminatedReasonId = (ulong)reasonId;
                            cdr.ReportedTerminatedReason = ((CallSegment.Action)reasonId).ToString();
                        }
                    }

                    // Every record sharing this record's non-null ReplacedPartyId gets only its
                    // numeric reported id set to Pickedup_TransferSuccess; the reason text of
                    // those records is not changed. This record is included when its own
                    // ReplacedPartyId is set.
                    cdrItemsAll.Where(x => x.ReplacedPartyId != null && x.ReplacedPartyId == cdr.ReplacedPartyId)
                               .ForEach(zz => zz.ReportedTerminatedReasonId = (ulong)CallSegment.Action.Pickedup_TransferSuccess);

                    // Group cleanup runs after the act party is resolved and for every reason 36
                    // record, whether or not a replacing segment was found.
                    if (cdr.DestIsRingGroupOrQueue())
                    {
                        cdr.CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(cdrItemsAll, missedCDRs);
                    }
                    return;
                }

                // Reason 37 is reported as Failed_NoNumberRoute, and no party is changed.
                if (cdr.TerminatedReasonId == 37)
                {
                    var reasonId = (ulong)CallSegment.Action.Failed_NoNumberRoute;
                    cdr.ReportedTerminatedReasonId = reasonId;
                    cdr.ReportedTerminatedReason = ((CallSegment.Action)reasonId).ToString();
                    return;
                }

                // Reasons 39, 40 and 41 share this branch. Group cleanup runs first, before any
                // act party is chosen.
                if (cdr.TerminatedReasonId is 39 or 40 or 41)
                {
                    if (cdr.DestIsRingGroupOrQueue())
                    {
                        cdr.CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(cdrItemsAll, missedCDRs);
                    }

                    // The replacing leg is the sibling created from this record's ParentSegmentId
                    // with reason "Transfer". All transfer handling below needs that leg and a
                    // ReplacedByPartyId; without them, only the reason 41 step and the parent fix
                    // run.
                    var replByCDR = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == cdr.ParentSegmentId && x.CreatedReason == "Transfer");

                    // This pair is resolved once and then used by the non-blind path as the (DN,
                    // number) of the replaced party.
                    var parties = cdr.GetPartyDnAndNumberById(cdr.ReplacedPartyId);

                    if (replByCDR != null && cdr.ReplacedByPartyId != null)
                    {
                        // When the replacing leg has reason 9, a ghost record is merged into this
                        // one. The ghost is the record whose SegmentId is exactly one lower than
                        // the replacing leg's and that also has reason 9. Its termination time
                        // moves onto this record, and it is marked deleted so the pass skips it if
                        // it comes later in the list.
                        if (replByCDR.TerminatedReasonId != null && replByCDR.TerminatedReasonId == 9)
                        {
                            var ghostSegmentCDR =
                                cdrItemsAll.FirstOrDefault(x => x.SegmentId + 1 == replByCDR.SegmentId && x.TerminatedReasonId == 9);
                            if (ghostSegmentCDR != null)
                            {
                                cdr.TerminatedDateTime = ghostSegmentCDR.TerminatedDateTime;
                                ghostSegmentCDR.IsDeleted = true;
                            }
                        }

                        // res holds the opponent party found by the blind transfer check. It stays
                        // null when the check does not run or finds no opponent, and that later
                        // decides whether the generic replaced or failed reason is applied.
                        string res = null;
                        var blindTransferChecked = false;

                        if (cdr.OriginDN != null)
                        {
                            // The blind transfer check needs OriginDN to resolve to a party of
                            // this record.
                            var originPartyId = cdr.GetPartyIdByDN(cdr.OriginDN);

                            if (originPartyId != null)
                            {
                                // The leg is treated as a failed blind transfer when all of these
                                // hold: the replacing leg was never answered, this leg goes to
                                // neither a Group nor a Trunk, the replacing leg has a reason
                                // other than 36, and it does not target a ring group.
                                if (replByCDR.AnsweredDateTime == null && cdr.DestDNType != EndpointType.Group &&
                                    cdr.DestDNType != EndpointType.Trunk && replByCDR.TerminatedReasonId != null && replByCDR.TerminatedReasonId != 36 &&
                                    !replByCDR.DestIsRingGroup())
                                {
                                    blindTransferChecked = true;
                                    // The party opposite the origin becomes the act party, taken
                                    // from this record itself. If that party is this record's
                                    // source, the failure is reported against the source;
                                    // otherwise against the destination.
                                    res = cdr.GetOpponentPartyId(originPartyId);
                                    if (res != null)
                                    {
                                        cdr.SetActPartyById(cdr, res);
                                        if (res == cdr.SourcePartyId)
                                        {
                                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.FailedBXferOfSrc;
                                            cdr.ReportedTerminatedReason = CallSegment.Action.FailedBXferOfSrc.ToString();
                                        }
                                        else
                                        {
                                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.FailedBXferOfDst;
                                            cdr.ReportedTerminatedReason = CallSegment.Action.FailedBXferOfDst.ToString();
                                        }
                                    }
                                }
                            }
                        }

                        // Without the blind transfer check, the act party is the side that was not
                        // replaced: the destination when the replaced party is the source, the
                        // source otherwise. Only Group and Trunk destinations get a reported
                        // reason here; other destinations get theirs in the block further down.
                        if (!blindTransferChecked)
                        {
                            if (parties.Item1 == cdr.SourceDN && parties.Item2 == cdr.SourceNumber)
                            {
                                cdr.SetActPartyByNonReplacedDnAndNumber(replByCDR, cdr.DestDN, cdr.DestNumber);

                                if (cdr.DestDNType == EndpointType.Group || cdr.DestDNType == EndpointType.Trunk)
                                {
                                    cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                                    cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                                }
                            }
                            else
                            {
                                cdr.SetActPartyByNonReplacedDnAndNumber(replByCDR, cdr.SourceDN, cdr.SourceNumber);

                                if (cdr.DestDNType == EndpointType.Group || cdr.DestDNType == EndpointType.Trunk)
                                {
                                    cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                                    cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                                    // A Group leg with reason 39 whose destination was replaced
                                    // also loses its answer time.
                                    if (cdr.DestDNType == EndpointType.Group && cdr.TerminatedReasonId == 39)
                                        cdr.AnsweredDateTime = null;
                                }
                            }
                        }

                        // The replacing leg is passed to SourceIsInitialCaller only when all of
                        // these hold: this record's SourceDN is not "MakeCall", the replacing
                        // leg's SourceDN is not "IVRForward", the replacing leg has a reason other
                        // than 9, and the two source DNs differ.
                        if (cdr.SourceDN != "MakeCall" && replByCDR.SourceDN != "IVRForward" && replByCDR.TerminatedReasonId != null &&
                            replByCDR.TerminatedReasonId != 9 && replByCDR.SourceDN != cdr.SourceDN)
                            replByCDR.SourceIsInitialCaller(cdrItemsAll);

                        // For non-Group, non-Trunk legs with no blind transfer opponent, success
                        // is judged on the replacing leg: it was answered, or it ended with 36 or
                        // 19. Example: if the source was replaced and the replacing leg ended with
                        // 14 and no answer time, the result is FailedBXferOfSrc; with an answer
                        // time it is ReplacedSrc.
                        if (res == null && cdr.DestDNType != EndpointType.Group && cdr.DestDNType != EndpointType.Trunk)
                        {
                            var transferCompleted = replByCDR.AnsweredDateTime != null || replByCDR.TerminatedReasonId is 36 or 19;

                            if (cdr.ReplacedPartyId == cdr.SourcePartyId)
                            {
                                var reason = transferCompleted ? CallSegment.Action.ReplacedSrc : CallSegment.Action.FailedBXferOfSrc;
                                cdr.ReportedTerminatedReasonId = (ulong)reason;
                                cdr.ReportedTerminatedReason = reason.ToString();
                            }
                            else
                            {
                                var reason = transferCompleted ? CallSegment.Action.ReplacedDst : CallSegment.Action.FailedBXferOfDst;
                                cdr.ReportedTerminatedReasonId = (ulong)reason;
                                cdr.ReportedTerminatedReason = reason.ToString();
                            }
                        }

                        // Children created from this record get the origin endpoint as their via,
                        // with its type resolved from this record's parties.
                        if (cdr.OriginDN != null)
                        {
                            var originDNType = cdr.GetDNTypeByDN(cdr.OriginDN);

                            cdrItemsAll.Where(x => x.CreatedFromSegmentId == cdr.SegmentId)
                                       .ForEach(x => x.SetVia(cdr.OriginDN, originDNType));
                        }
                    }

                    // Extra handling for reason 41 runs when the record has no children at all, or
                    // has a child created by "Transfer".
                    if (cdr.TerminatedReasonId == 41 &&
                        (!cdrItemsAll.Any(x => x.CreatedFromSegmentId == cdr.SegmentId) ||
                         cdrItemsAll.Any(x => x.CreatedFromSegmentId == cdr.SegmentId && x.CreatedReason == "Transfer")))
                    {
                        // previousCDR is the last record in list order with a lower SegmentId. It
                        // is the immediately preceding segment only if the list is sorted by
                        // SegmentId.
                        var previousCDR = cdrItemsAll.LastOrDefault(x => x.SegmentId < cdr.SegmentId);

                        if (previousCDR != null)
                        {
                            // If the previous record created this one, this leg is reported as the
                            // transfer destination with itself as act party, and the previous
                            // record is left unchanged.
                            if (cdr.CreatedFromSegmentId.HasValue && cdr.CreatedFromSegmentId == previousCDR.SegmentId)
                            {
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.TransferDst;
                                cdr.ReportedTerminatedReason = CallSegment.Action.TransferDst.ToString();
                                cdr.SetActParty(cdr, false, cdrItemsAll);
                            }
                            else if (previousCDR.SourceDN != "IVRForward")
                            {
                                // The reported action and via are swapped with the previous record
                                // only when some record names this one as its replacing segment,
                                // or when the two segments are consecutive. Previous records with
                                // SourceDN "IVRForward" skip this block entirely.
                                if (cdrItemsAll.Any(x => x.ReplacedBySegmentId == cdr.SegmentId) || cdr.SegmentId == previousCDR.SegmentId + 1)
                                    cdr.SwapReportedTerminationActionViaProperties(previousCDR);

                                // The previous record's reason depends on whether the replaced
                                // party's DN equals its source DN. In both cases this record's
                                // source becomes its act party.
                                if (cdr.GetPartyDnById(cdr.ReplacedPartyId) == previousCDR.SourceDN)
                                {
                                    previousCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                                    previousCDR.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                                    previousCDR.SetActPartyByNonReplacedDnAndNumber(cdr, cdr.SourceDN, cdr.SourceNumber);
                                }
                                else
                                {
                                    previousCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                                    previousCDR.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                                    previousCDR.SetActPartyByNonReplacedDnAndNumber(cdr, cdr.SourceDN, cdr.SourceNumber);
                                }
                            }
                        }

                        // SourceIsInitialCaller is called on the "Transfer" child only after the
                        // previous record has been rewritten.
                        var transferTargetCDR = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == cdr.SegmentId && x.CreatedReason == "Transfer");
                        if (transferTargetCDR != null)
                            transferTargetCDR.SourceIsInitialCaller(cdrItemsAll);
                    }

                    // The parent fix runs for every 39, 40 and 41 record, whether or not a
                    // replacing leg was found.
                    cdr.CheckAndFixParentAnsweredDateTimeAndReportedTerminatedReason(cdrItemsAll);
                    return;
                }

                // Reason 38 is reported as Failed_Busy, and no party is changed.
                if (cdr.TerminatedReasonId == 38)
                {
                    var reasonId = (ulong)CallSegment.Action.Failed_Busy;
                    cdr.ReportedTerminatedReasonId = reasonId;
                    cdr.ReportedTerminatedReason = ((CallSegment.Action)reasonId).ToString();

                    return;
                }

                // For reason 42, a voicemail destination reports TransferSrc and takes its act
                // party with the flag true. Any other destination reports TransferDst with the
                // flag false.
                if (cdr.TerminatedReasonId == 42)
                {
                    if (cdr.DestDNType == EndpointType.VoiceMail)
                    {
                        var reasonId = (ulong)CallSegment.Action.TransferSrc;
                        cdr.ReportedTerminatedReasonId = reasonId;
                        cdr.ReportedTerminatedReason = ((CallSegment.Action)reasonId).ToString();
                        cdr.SetActParty(cdr, true, cdrItemsAll);

                    }
                    else
                    {
                        var reasonId = (ulong)CallSegment.Action.TransferDst;
                        cdr.ReportedTerminatedReasonId = reasonId;
                        cdr.ReportedTerminatedReason = ((CallSegment.Action)reasonId).ToString();
                        cdr.SetActParty(cdr, false, cdrItemsAll);
                    }

                    // A record that is not marked deleted and has a creator and a CreatedOriginDN
                    // gets that origin DN as its via. The DN's type is resolved from the creator
                    // record's parties, not from this record's.
                    if (!cdr.IsDeleted && cdr.CreatedFromSegmentId != null)
                    {
                        var act = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.CreatedFromSegmentId);

                        if (act != null && cdr.CreatedOriginDN != null)
                        {
                            var cdrType = act.GetDNTypeByDN(cdr.CreatedOriginDN);

                            cdr.SetVia(cdr.CreatedOriginDN, cdrType);
                        }
                    }

                    // Group cleanup and the parent fix run after the via is set, for every reason
                    // 42 record.
                    if (cdr.DestIsRingGroupOrQueue())
                    {
                        cdr.CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(cdrItemsAll, missedCDRs);
                    }

                    cdr.CheckAndFixParentAnsweredDateTimeAndReportedTerminatedReason(cdrItemsAll);
                    return;
                }

                // Reason 14 branch. Group cleanup runs first, then ring group roots and members
                // are closed from this leg.
                if (cdr.TerminatedReasonId == 14)
                {
                    if (cdr.DestIsRingGroupOrQueue())
                    {
                        cdr.CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(cdrItemsAll, missedCDRs);
                    }

                    // SourceIsInitialCaller is skipped for records whose CreatedOriginDN is
                    // "MakeCall".
                    if (cdr.CreatedOriginDN != "MakeCall")
                        cdr.SourceIsInitialCaller(cdrItemsAll);

                    // The ring group root is the first record in the whole list that has no
                    // creator and targets a ring group. The lookup is not limited to this record's
                    // own ancestors.
                    var parentGroupCDR = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == null && x.DestIsRingGroup());

                    if (parentGroupCDR != null)
                    {
                        // The root takes this leg's destination as its outcome only when no
                        // earlier step gave it a reported reason, so the first record to reach it
                        // wins.
                        if (parentGroupCDR.ReportedTerminatedReasonId == null)
                        {
                            parentGroupCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                            parentGroupCDR.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                            parentGroupCDR.SetActPartyById(cdr, cdr.DestPartyId);
                        }

                        // The member leg is the first record whose SourceDN equals this record's
                        // CreatedOriginDN. It is closed at this leg's start time and reported
                        // PickedUp when it targets a ring group, ReplacedDst otherwise, with this
                        // leg's destination party as act party.
                        var groupMember = cdrItemsAll.FirstOrDefault(x => x.SourceDN == cdr.CreatedOriginDN);

                        if (groupMember != null)
                        {
                            groupMember.AnsweredDateTime = cdr.StartedDateTime;
                            groupMember.TerminatedDateTime = cdr.StartedDateTime;

                            var groupMemberFinalReasonId = (ulong)(groupMember.DestIsRingGroup() ? CallSegment.Action.PickedUp : CallSegment.Action.ReplacedDst);

                            groupMember.ReportedTerminatedReasonId = groupMemberFinalReasonId;
                            groupMember.ReportedTerminatedReason = ((CallSegment.Action)groupMemberFinalReasonId).ToString();
                            groupMember.SetActPartyById(cdr, cdr.DestPartyId);
                        }

                        // The root's first child is closed too when all of these hold: its reason
                        // is not 36, it targets this leg's origin DN, it precedes this segment,
                        // and it is unanswered. On top of that it must be a trunk, not a ring
                        // group, or this leg must not have been created by "Pickup".
                        var followingCDR = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == parentGroupCDR.SegmentId);

                        if (null != followingCDR)
                        {
                            if (followingCDR.TerminatedReasonId != 36 && followingCDR.DestDN == cdr.CreatedOriginDN && followingCDR.SegmentId < cdr.SegmentId &&
                                followingCDR.AnsweredDateTime == null && (followingCDR.DestDNType == EndpointType.Trunk ||
                                                                          !followingCDR.DestIsRingGroup() || cdr.CreatedReason != "Pickup"))
                            {
                                // For a ring group child, the close time is this leg's answer
                                // time, falling back to its start time; any other child uses the
                                // start time.
                                followingCDR.AnsweredDateTime = followingCDR.DestIsRingGroup() ? (cdr.AnsweredDateTime ?? cdr.StartedDateTime) : cdr.StartedDateTime;
                                followingCDR.TerminatedDateTime = followingCDR.DestIsRingGroup() ? (cdr.AnsweredDateTime ?? cdr.StartedDateTime) : cdr.StartedDateTime;
                                var followingCDRReasonId = (ulong)(followingCDR.DestIsRingGroup() ? CallSegment.Action.PickedUp : CallSegment.Action.ReplacedDst);

                                followingCDR.ReportedTerminatedReasonId = followingCDRReasonId;
                                followingCDR.ReportedTerminatedReason = ((CallSegment.Action)followingCDRReasonId).ToString();
                                followingCDR.SetActPartyById(cdr, cdr.DestPartyId);
                            }
                        }
                    }
                    else
                    {
                        // Without a ring group root, a parent found by ParentSegmentId whose
                        // reason is not 36 gets the answered-time and reason fix.
                        var parentCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.ParentSegmentId);

                        if (null != parentCDR && parentCDR.TerminatedReasonId != 36)
                            cdr.CheckAndFixParentAnsweredDateTimeAndReportedTerminatedReason(cdrItemsAll);
                        else if (cdr.AnsweredDateTime == null && cdr.ReplacedBySegmentId == null && cdr.ReplacedPartyId == null &&
                                 cdr.CreatedReason == "Transfer" && cdr.CreatedOriginDN != null && cdr.CreatedFromSegmentId != null)
                        {
                            // A leg that matches every condition above is reported
                            // Failed_Cancelled when the segment just before its creator ran the
                            // other way, that is from this leg's DestDN to its CreatedOriginDN.
                            // Example: for a leg created from segment 20 with DestDN "101" and
                            // origin "102", segment 19 must have SourceDN "101" and DestDN "102".
                            var failedTransferSegment = cdrItemsAll.FirstOrDefault(x => x.SegmentId == (cdr.CreatedFromSegmentId - 1) && x.DestDN == cdr.CreatedOriginDN &&
                                                                                        x.SourceDN == cdr.DestDN);
                            if (null != failedTransferSegment)
                            {
                                cdr.ReportedTerminatedReasonId = (int)CallSegment.Action.Failed_Cancelled;
                                cdr.ReportedTerminatedReason = CallSegment.Action.Failed_Cancelled.ToString();
                            }
                        }
                    }

                    // An unreplaced group leg whose next member exists is reported ReplacedDst.
                    // The next member is a child with reason "GroupMember" targeting this leg's
                    // CreatedOriginDN. SetActPartyById runs first, and
                    // SetActPartyByNonReplacedDnAndNumber then applies the member side chosen
                    // below.
                    if (cdr.DestIsGroup() && cdr.ReplacedBySegmentId == null)
                    {
                        var nextRingGroupMember = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == cdr.SegmentId && x.CreatedReason == "GroupMember" &&
                                                                                  x.DestDN == cdr.CreatedOriginDN);
                        if (nextRingGroupMember != null)
                        {
                            cdr.ReportedTerminatedReasonId = (int)CallSegment.Action.ReplacedDst;
                            cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                            cdr.SetActPartyById(nextRingGroupMember, nextRingGroupMember.DestPartyId);

                            var parties = cdr.GetPartyDnAndNumberById(cdr.ReplacedPartyId);

                            // If the replaced party's DN and number equal the member's source, the
                            // member's destination is kept; otherwise its source is kept.
                            var actPartyDN = parties.Item1 == nextRingGroupMember.SourceDN && parties.Item2 == nextRingGroupMember.SourceNumber
                                ? nextRingGroupMember.DestDN
                                : nextRingGroupMember.SourceDN;

                            var actNumber = parties.Item1 == nextRingGroupMember.SourceDN && parties.Item2 == nextRingGroupMember.SourceNumber
                                ? nextRingGroupMember.DestNumber
                                : nextRingGroupMember.SourceNumber;

                            cdr.SetActPartyByNonReplacedDnAndNumber(nextRingGroupMember, actPartyDN, actNumber);
                        }
                    }
                    return;
                }

                // For reason 19 to a ring group or queue, cleanup always runs. The rest of the
                // branch needs a child that was answered, and returns without changes otherwise.
                if (cdr.TerminatedReasonId == 19 && cdr.DestIsRingGroupOrQueue())
                {
                    cdr.CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(cdrItemsAll, missedCDRs);

                    var answeredByCDR = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == cdr.SegmentId && x.AnsweredDateTime != null);
                    if (answeredByCDR == null)
                        return;

                    // An existing answer time is kept. Only a missing one is backfilled with the
                    // answering child's start time, and the termination time follows it.
                    if (cdr.AnsweredDateTime == null)
                    {
                        cdr.AnsweredDateTime = answeredByCDR.StartedDateTime;
                        cdr.TerminatedDateTime = answeredByCDR.StartedDateTime;
                    }

                    // A child created by "Pickup" makes the report PickedUp, and any other
                    // answering child makes it ReplacedDst. In both cases the child's destination
                    // is the act party.
                    if (answeredByCDR.CreatedReason == "Pickup")
                    {
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.PickedUp;
                        cdr.ReportedTerminatedReason = CallSegment.Action.PickedUp.ToString();
                    }
                    else
                    {
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                    }

                    cdr.SetActPartyById(answeredByCDR, answeredByCDR.DestPartyId);
                    return;
                }

                // Reason 19 to a group is handled here only when replacing segment, replaced party
                // and replacing party are all present; a replacing segment missing from the list
                // returns without changes.
                if (cdr.TerminatedReasonId == 19 && cdr.DestIsGroup() && cdr.ReplacedBySegmentId != null && cdr.ReplacedPartyId != null &&
                    cdr.ReplacedByPartyId != null)
                {
                    var replByCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.ReplacedBySegmentId);
                    if (replByCDR == null)
                        return;

                    var parties = cdr.GetPartyDnAndNumberById(cdr.ReplacedPartyId);

                    // The replaced party is compared against the replacing leg's source. If it
                    // matches, the replacing leg's destination becomes the act party; otherwise
                    // its source does.
                    var actPartyDN = parties.Item1 == replByCDR.SourceDN && parties.Item2 == replByCDR.SourceNumber ? replByCDR.DestDN : replByCDR.SourceDN;
                    var actNumber = parties.Item1 == replByCDR.SourceDN && parties.Item2 == replByCDR.SourceNumber ? replByCDR.DestNumber : replByCDR.SourceNumber;

                    // The reported reason depends only on which side of this record was replaced,
                    // not on the act party chosen above.
                    if (cdr.ReplacedPartyId == cdr.SourcePartyId)
                    {
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                    }
                    else
                    {
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                    }

                    cdr.SetActPartyByNonReplacedDnAndNumber(replByCDR, actPartyDN, actNumber);

                    // External act parties show their caller number as the display name.
                    if (cdr.ActDNType == EndpointType.External)
                        cdr.ActDisplayName = cdr.ActCallerNumber;

                    return;
                }

                // For reason 9, a creator record without an answer time gets this leg's start time
                // as both its times. It also gets ReplacedDst with this leg's destination party,
                // but only when it has no reported reason yet.
                if (cdr.TerminatedReasonId == 9)
                {
                    var createdFromParentCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.CreatedFromSegmentId);

                    if (createdFromParentCDR != null && createdFromWasUnanswered)
                    {
                        createdFromParentCDR.AnsweredDateTime = cdr.StartedDateTime;
                        createdFromParentCDR.TerminatedDateTime = cdr.StartedDateTime;

                        if (createdFromParentCDR.ReportedTerminatedReasonId == null)
                        {
                            createdFromParentCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                            createdFromParentCDR.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                            createdFromParentCDR.SetActPartyById(cdr, cdr.DestPartyId);
                        }
                    }

                    if (cdr.DestIsRingGroupOrQueue())
                    {
                        cdr.CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(cdrItemsAll, missedCDRs);
                    }
                    return;
                }

                // Reason 13 gets only group cleanup. Reasons 35 and 13, and reason 19 legs not
                // matched above, keep only the creator time adjustment made at the top.
                if (cdr.TerminatedReasonId == 13 && cdr.DestIsRingGroupOrQueue())
                {
                    cdr.CheckRingGroupOrQueueIsAnsweredRemoveChildUnansweredCDRs(cdrItemsAll, missedCDRs);
                }
            }
            else if (!cdr.CreatedFromSegmentId.HasValue)
            {
                //If call has no parent (initial call) - adjust finish reason of handed off call (PIA -> FwdReasonId == 1)

                var nextCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == (cdr.SegmentId + 1));

                // Resolution of a root record runs only when the segment numbered one higher
                // exists and both records have a reason. When the next segment exists but has no
                // reason, the fallback at the end handles reason 14.
                if (nextCDR?.TerminatedReasonId != null && cdr.TerminatedReasonId != null)
                {
                    // FwdReasonId 1 towards a queue sets ReplacedSrc without returning, so the
                    // later checks can still override it.
                    if (cdr.TerminatedReasonId == 0 && cdr.FwdReasonId != null)
                    {
                        if (cdr.FwdReasonId == 1 && nextCDR.DestDNType == EndpointType.Queue)
                        {
                            cdr.SetActParty(nextCDR, false, cdrItemsAll);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                            cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                        }
                    }

                    // ReplacedBySegmentId > SegmentId is false when ReplacedBySegmentId is null,
                    // so only legs replaced by a later segment qualify.
                    if (cdr.TerminatedReasonId == 0 && cdr.FwdReasonId == null && cdr.AnsweredDateTime == null &&
                        cdr.ReplacedBySegmentId > cdr.SegmentId)
                    {
                        if (nextCDR.FwdReasonId != null && nextCDR.FwdReasonId == 1)
                        {
                            // When the next segment was forwarded with FwdReasonId 1, the act
                            // party comes from the first record by SegmentId that has the same
                            // source party and a creator above this segment. The record returns
                            // whether or not such a record is found.
                            nextCDR = cdrItemsAll.OrderBy(x => x.SegmentId).FirstOrDefault(x => x.SourcePartyId == cdr.SourcePartyId && x.CreatedFromSegmentId > cdr.SegmentId);

                            if (nextCDR != null && nextCDR.SourcePartyId == cdr.SourcePartyId)
                            {
                                cdr.SetActParty(nextCDR, false, cdrItemsAll);
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.Fwd_NoAnswer;
                                cdr.ReportedTerminatedReason = CallSegment.Action.Fwd_NoAnswer.ToString();
                            }

                            return;
                        }
                    }

                    if (cdr.TerminatedReasonId == 0 && cdr.FwdReasonId != null)
                    {
                        // FwdReasonId 2 reports Fwd_OnBusy, with the act party taken from the next
                        // segment.
                        if (cdr.FwdReasonId == 2)
                        {
                            cdr.SetActParty(nextCDR, false, cdrItemsAll);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.Fwd_OnBusy;
                            cdr.ReportedTerminatedReason = CallSegment.Action.Fwd_OnBusy.ToString();

                            return;
                        }
                    }

                    // Reason 21 with no replacement info also reports Fwd_OnBusy. The flag passed
                    // to SetActParty depends on whether the next segment keeps this record's
                    // source party.
                    if (cdr.TerminatedReasonId == 21 && cdr.ReplacedBySegmentId == null && cdr.ReplacedPartyId == null && cdr.ReplacedByPartyId == null)
                    {
                        if (nextCDR.SourcePartyId == cdr.SourcePartyId)
                            cdr.SetActParty(nextCDR, false, cdrItemsAll);
                        else
                            cdr.SetActParty(nextCDR, true, cdrItemsAll);

                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.Fwd_OnBusy;
                        cdr.ReportedTerminatedReason = CallSegment.Action.Fwd_OnBusy.ToString();

                        return;
                    }

                    // For a Group destination, unanswered children go through
                    // RemoveUnansweredCDRs. The follow-up is then the first child by SegmentId
                    // created by "Transfer" or "Failure", and a follow-up with an Unknown
                    // destination is flagged as a queue or ring group call. This branch always
                    // returns.
                    if (cdr.DestDNType == EndpointType.Group)
                    {
                        cdrItemsAll.RemoveUnansweredCDRs(cdr, missedCDRs, true);
                        nextCDR = cdrItemsAll.OrderBy(x => x.SegmentId).FirstOrDefault(x => x.CreatedFromSegmentId ==
                                                                                        cdr.SegmentId && (x.CreatedReason == "Transfer" || x.CreatedReason == "Failure"));
                        if (nextCDR != null && nextCDR.DestDNType == EndpointType.Unknown)
                            nextCDR.IsQueueOrRingGroupCall = true;

                        // Reason 0 marks the group leg answered, and it reports ReplacedDst only
                        // when the follow-up keeps this source party. Other reasons move the
                        // termination time onto the answer time when there is one.
                        if (cdr.TerminatedReasonId == 0)
                        {
                            cdr.IsAnswered = true;

                            if (nextCDR != null && nextCDR.SourcePartyId == cdr.SourcePartyId)
                            {
                                cdr.SetActParty(nextCDR, false, cdrItemsAll);
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                                cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                                nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            }
                        }
                        else
                        {
                            cdr.TerminatedDateTime = cdr.AnsweredDateTime ?? cdr.TerminatedDateTime;
                        }

                        return;
                    }

                    // Group destinations (per IsGroupDestination) that ended with 14, or with 0
                    // and FwdReasonId 1, have their no-answer-timeout children removed and are
                    // resolved against the follow-up child. Without a follow-up, only the cleanup
                    // has happened.
                    if ((cdr.TerminatedReasonId == 14 || (cdr.TerminatedReasonId == 0 && cdr.FwdReasonId == 1)) && IsGroupDestination(cdr))
                    {
                        cdrItemsAll.RemoveNoAnswerTimeoutCDRs(cdr, missedCDRs, true);
                        nextCDR = cdrItemsAll.OrderBy(x => x.SegmentId).FirstOrDefault(x => x.CreatedFromSegmentId ==
                                                                                        cdr.SegmentId && (x.CreatedReason == "Transfer" || x.CreatedReason == "Failure"));
                        if (nextCDR == null)
                            return;

                        // Only ring and hunt group legs mark an Unknown follow-up destination;
                        // paging and Special group legs do not.
                        if ((cdr.DestDNType is EndpointType.RingGroup or EndpointType.HuntGroup) && nextCDR.DestDNType == EndpointType.Unknown)
                            nextCDR.IsQueueOrRingGroupCall = true;

                        cdr.SetActParty(nextCDR, false, cdrItemsAll);
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                        nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                        return;
                    }

                    // Reason 19 on a Group or group destination gets the same follow-up handling
                    // as above, and then its answer state is decided by where the follow-up goes.
                    if (cdr.TerminatedReasonId == 19 && (cdr.DestDNType == EndpointType.Group || IsGroupDestination(cdr)))
                    {
                        cdrItemsAll.RemoveNoAnswerTimeoutCDRs(cdr, missedCDRs, true);
                        nextCDR = cdrItemsAll.OrderBy(x => x.SegmentId).FirstOrDefault(x => x.CreatedFromSegmentId ==
                                                                                        cdr.SegmentId && (x.CreatedReason == "Transfer" || x.CreatedReason == "Failure"));
                        if (nextCDR == null)
                            return;

                        if ((cdr.DestDNType is EndpointType.RingGroup or EndpointType.HuntGroup) && nextCDR.DestDNType == EndpointType.Unknown)
                            nextCDR.IsQueueOrRingGroupCall = true;

                        cdr.SetActParty(nextCDR, false, cdrItemsAll);
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                        nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);

                        // If the follow-up itself goes to a group and was forwarded with
                        // FwdReasonId 1, this leg is reported unanswered, even after ReplacedDst
                        // was set.
                        if ((nextCDR.DestDNType == EndpointType.Group || IsGroupDestination(nextCDR)) && nextCDR.FwdReasonId == 1)
                        {
                            cdr.IsAnswered = false;
                            cdr.AnsweredDateTime = null;
                            return;
                        }

                        // Otherwise the leg counts as answered at its termination time, but only
                        // when its replacing segment exists in the list.
                        if (cdr.ReplacedBySegmentId == null)
                            return;

                        nextCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.ReplacedBySegmentId);
                        if (nextCDR == null)
                            return;

                        cdr.IsAnswered = true;
                        cdr.AnsweredDateTime = cdr.TerminatedDateTime;
                        return;
                    }

                    // Remaining ring group and queue roots get only no-answer-timeout cleanup.
                    if (cdr.DestIsRingGroupOrQueue())
                    {
                        cdrItemsAll.RemoveNoAnswerTimeoutCDRs(cdr, missedCDRs, true);
                        return;
                    }

                    // Attended transfers that ended at this segment are matched against the next
                    // segment in three ways, tried in order: participant party equals the next
                    // destination party, participant party equals the next source party, or
                    // participant DN equals the next DestDN. The first match that applies returns.
                    if (attendedTransferListFinished.Count > 0 && cdr.TerminatedReasonId is 0 or 14)
                    {
                        var at1 = attendedTransferListFinished.FirstOrDefault(x => x.SegEndPostFinishedId == cdr.SegmentId &&
                                                                                   x.ParticipantPartyId == nextCDR.DestPartyId);
                        if (at1 != null)
                        {
                            cdr.SetActParty(nextCDR, false, cdrItemsAll);

                            // For a destination-party match, a transfer joined into this record's
                            // own call history reports ReplacedDst; for a source-party match the
                            // mapping is reversed. Either way the next segment is reported
                            // TransferDst with this record's destination as via.
                            if (at1.JoiningCallHistoryId == cdr.CallHistoryId)
                            {
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                                cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                            }
                            else
                            {
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                                cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                            }

                            cdr.SetActParty(nextCDR, false, cdrItemsAll);
                            nextCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.TransferDst;
                            nextCDR.ReportedTerminatedReason = CallSegment.Action.TransferDst.ToString();
                            nextCDR.SetActParty(nextCDR, false, cdrItemsAll);
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            return;
                        }

                        var at2 = attendedTransferListFinished.FirstOrDefault(x => x.SegEndPostFinishedId == cdr.SegmentId &&
                                                                                   x.ParticipantPartyId == nextCDR.SourcePartyId);
                        if (at2 != null)
                        {
                            cdr.SetActParty(nextCDR, false, cdrItemsAll);

                            if (at2.JoiningCallHistoryId == cdr.CallHistoryId)
                            {
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                                cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                            }
                            else
                            {
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                                cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                            }

                            cdr.SetActParty(nextCDR, false, cdrItemsAll);
                            nextCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.TransferDst;
                            nextCDR.ReportedTerminatedReason = CallSegment.Action.TransferDst.ToString();
                            nextCDR.SetActParty(nextCDR, false, cdrItemsAll);
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            return;
                        }

                        var at3 = attendedTransferListFinished.FirstOrDefault(x => x.SegEndPostFinishedId == cdr.SegmentId &&
                                                                                   x.ParticipantDN == nextCDR.DestDN);
                        if (at3 != null)
                        {
                            // The DN match takes its act party from the first record of the
                            // joining call history and reports ReplacedDst. It marks that record's
                            // first child TransferDst and swaps the parties of the joining record.
                            // Without a record in the joining history, nothing changes here and
                            // the checks continue.
                            var atEndCDR = cdrItemsAll.FirstOrDefault(x => x.CallHistoryId == at3.JoiningCallHistoryId);

                            if (atEndCDR != null)
                            {
                                cdr.SetActParty(atEndCDR, true, cdrItemsAll);
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                                cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();

                                nextCDR = cdrItemsAll.FirstOrDefault(x => x.CreatedFromSegmentId == atEndCDR.SegmentId);

                                if (nextCDR != null)
                                {
                                    nextCDR.SetActParty(nextCDR, false, cdrItemsAll);
                                    nextCDR.ReportedTerminatedReasonId = (ulong)CallSegment.Action.TransferDst;
                                    nextCDR.ReportedTerminatedReason = CallSegment.Action.TransferDst.ToString();
                                }

                                atEndCDR.SwapParties();
                                return;
                            }
                        }
                    }

                    // A record replaced by itself, with the same party as replaced, replacing and
                    // destination party, is reported as its own transfer destination.
                    if ((cdr.TerminatedReasonId is 0 or 14) && cdr.ReplacedBySegmentId != null && cdr.ReplacedBySegmentId == cdr.SegmentId &&
                        cdr.ReplacedPartyId != null && cdr.ReplacedByPartyId != null && cdr.ReplacedPartyId == cdr.ReplacedByPartyId &&
                        cdr.DestPartyId != null && cdr.DestPartyId == cdr.ReplacedPartyId)
                    {
                        cdr.SetActParty(cdr, false, cdrItemsAll);
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.TransferDst;
                        cdr.ReportedTerminatedReason = CallSegment.Action.TransferDst.ToString();
                        nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                        return;
                    }

                    // Reason 14 with a replacing segment always returns here. A self-replacement
                    // not caught above, or a replacing segment missing from the list, leaves the
                    // record unchanged.
                    if (cdr.TerminatedReasonId == 14 && cdr.ReplacedBySegmentId != null)
                    {
                        if (cdr.ReplacedBySegmentId == cdr.SegmentId)
                            return;

                        nextCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId == cdr.ReplacedBySegmentId);
                        if (nextCDR == null)
                            return;

                        // The four cases check which party of this record reappears on which side
                        // of the replacing segment. When the party changed sides, the replacing
                        // segment's parties are swapped so it reads in the same direction.
                        // Example: if this source is the replacing segment's destination, the
                        // report is ReplacedDst and that segment is swapped. If no case matches,
                        // nothing changes.
                        if (cdr.SourcePartyId == nextCDR.SourcePartyId)
                        {
                            cdr.SetActParty(nextCDR, false, cdrItemsAll);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                            cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            nextCDR.CheckForPickUp(cdr);
                        }
                        else if (cdr.SourcePartyId == nextCDR.DestPartyId)
                        {
                            cdr.SetActParty(nextCDR, true, cdrItemsAll);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                            cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                            nextCDR.SwapParties();
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            nextCDR.CheckForPickUp(cdr);
                        }
                        else if (cdr.DestPartyId == nextCDR.DestPartyId)
                        {
                            cdr.SetActParty(nextCDR, true, cdrItemsAll);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                            cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            nextCDR.CheckForPickUp(cdr);
                        }
                        else if (cdr.DestPartyId == nextCDR.SourcePartyId)
                        {
                            cdr.SetActParty(nextCDR, false, cdrItemsAll);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                            cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                            nextCDR.SwapParties();
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            nextCDR.CheckForPickUp(cdr);
                        }

                        return;
                    }

                    // Example: reason 0 with SegmentId 10 and ReplacedBySegmentId 12 gives true;
                    // reason 0 or 14 with a null ReplacedBySegmentId gives true; reason 0 with
                    // ReplacedBySegmentId 8 gives false. Reason 14 with a replacing segment never
                    // gets here, because it returned above.
                    var replacedAfterSegment = (cdr.TerminatedReasonId == 0 && cdr.ReplacedBySegmentId >= cdr.SegmentId) ||
                                               ((cdr.TerminatedReasonId is 0 or 14) && cdr.ReplacedBySegmentId == null);

                    // ReplacedDst applies in either of two cases. In the first, the destination
                    // was replaced by another party that appears as the next segment's
                    // destination, or the next segment has the same destination DN. In the second,
                    // there is no replacement info, and the next segment keeps the source but goes
                    // to a different DN.
                    if (replacedAfterSegment &&
                        ((cdr.ReplacedPartyId != null && cdr.ReplacedByPartyId != null && cdr.DestPartyId != null && cdr.ReplacedPartyId == cdr.DestPartyId &&
                          cdr.ReplacedByPartyId != cdr.ReplacedPartyId &&
                          ((nextCDR.DestPartyId != null && nextCDR.DestPartyId == cdr.ReplacedByPartyId) || nextCDR.DestDN == cdr.DestDN)) ||
                         (cdr.ReplacedPartyId == null && cdr.ReplacedByPartyId == null && nextCDR.SourcePartyId != null && cdr.SourcePartyId != null &&
                          nextCDR.SourcePartyId == cdr.SourcePartyId && nextCDR.DestDN != null && cdr.DestDN != null && nextCDR.DestDN != cdr.DestDN)))
                    {
                        cdr.SetActParty(nextCDR, false, cdrItemsAll);
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                        nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                        nextCDR.CheckForPickUp(cdr);
                        return;
                    }

                    // This is the same rule for a replaced source, but a next segment with reason
                    // 12 is excluded.
                    if (replacedAfterSegment && cdr.ReplacedPartyId != null && cdr.ReplacedByPartyId != null && cdr.SourcePartyId != null &&
                        cdr.ReplacedPartyId == cdr.SourcePartyId && cdr.ReplacedByPartyId != cdr.ReplacedPartyId &&
                        ((nextCDR.DestPartyId != null && nextCDR.DestPartyId == cdr.ReplacedByPartyId) || nextCDR.DestDN == cdr.DestDN) &&
                        nextCDR.TerminatedReasonId != 12)
                    {
                        cdr.SetActParty(nextCDR, false, cdrItemsAll);
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                        nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                        nextCDR.CheckForPickUp(cdr);
                        return;
                    }

                    // Reason 0 legs replaced by exactly the next segment, with no party ids: if
                    // the source stays and the destination changes, the report is ReplacedDst.
                    if (cdr.TerminatedReasonId == 0 && cdr.ReplacedBySegmentId > cdr.SegmentId && cdr.ReplacedPartyId == null && cdr.ReplacedByPartyId == null &&
                        nextCDR.SegmentId == cdr.ReplacedBySegmentId && nextCDR.SourcePartyId == cdr.SourcePartyId &&
                        ((nextCDR.DestPartyId != null && nextCDR.DestPartyId != cdr.DestPartyId) || nextCDR.DestDN != cdr.DestDN))
                    {
                        cdr.SetActParty(nextCDR, false, cdrItemsAll);
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                        nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                        nextCDR.CheckForPickUp(cdr);
                        return;
                    }

                    // If the destination stays and the source changes, the report is ReplacedSrc,
                    // with the act party taken using the flag true.
                    if (cdr.TerminatedReasonId == 0 && cdr.ReplacedBySegmentId > cdr.SegmentId && cdr.ReplacedPartyId == null && cdr.ReplacedByPartyId == null &&
                        nextCDR.SegmentId == cdr.ReplacedBySegmentId &&
                        (nextCDR.DestPartyId == cdr.DestPartyId || nextCDR.DestDN == cdr.DestDN) &&
                        ((nextCDR.SourcePartyId != null && nextCDR.SourcePartyId != cdr.SourcePartyId) || nextCDR.SourceDN != cdr.SourceDN))
                    {
                        cdr.SetActParty(nextCDR, true, cdrItemsAll);
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                        cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                        nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                        nextCDR.CheckForPickUp(cdr);
                        return;
                    }

                    // Reason 14 with no replacing segment, where the next segment was forwarded
                    // with 1 or 2, tries four cases in order: a replaced destination, a replaced
                    // source, the same source going to another DN (FailedBXferOfSrc), and the
                    // reversed direction (FailedBXferOfDst). It always returns.
                    if (cdr.TerminatedReasonId == 14 && cdr.ReplacedBySegmentId == null && nextCDR.FwdReasonId is 1 or 2)
                    {
                        if (cdr.ReplacedPartyId != null && cdr.ReplacedByPartyId != null && cdr.ReplacedPartyId == cdr.DestPartyId)
                        {
                            // The replacing party is searched for on the matching side of later
                            // segments; if none is found, the next case is tried.
                            var replByDestCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId > cdr.SegmentId && x.DestPartyId == cdr.ReplacedByPartyId);

                            if (replByDestCDR != null)
                            {
                                cdr.SetActParty(replByDestCDR, false, cdrItemsAll);
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedDst;
                                cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedDst.ToString();
                                replByDestCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                                replByDestCDR.CheckForPickUp(cdr);
                                return;
                            }
                        }

                        if (cdr.ReplacedPartyId != null && cdr.ReplacedByPartyId != null && cdr.ReplacedPartyId == cdr.SourcePartyId)
                        {
                            var replBySourceCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId > cdr.SegmentId && x.SourcePartyId == cdr.ReplacedByPartyId);

                            if (replBySourceCDR != null)
                            {
                                cdr.SetActParty(replBySourceCDR, true, cdrItemsAll);
                                cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.ReplacedSrc;
                                cdr.ReportedTerminatedReason = CallSegment.Action.ReplacedSrc.ToString();
                                // The via here is this record's source endpoint, whereas the other
                                // cases use its destination.
                                replBySourceCDR.SetVia(cdr.SourceDN, cdr.SourceDNType);
                                replBySourceCDR.CheckForPickUp(cdr);
                                return;
                            }
                        }

                        if (cdr.SourcePartyId == nextCDR.SourcePartyId && cdr.DestDN != nextCDR.DestDN)
                        {
                            cdr.SetActParty(nextCDR, false, cdrItemsAll);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.FailedBXferOfSrc;
                            cdr.ReportedTerminatedReason = CallSegment.Action.FailedBXferOfSrc.ToString();
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            nextCDR.CheckForPickUp(cdr);
                            return;
                        }

                        if (cdr.DestDN == nextCDR.SourceDN && cdr.SourceDN != nextCDR.DestDN)
                        {
                            cdr.SetActParty(nextCDR, true, cdrItemsAll);
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.FailedBXferOfDst;
                            cdr.ReportedTerminatedReason = CallSegment.Action.FailedBXferOfDst.ToString();
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                            nextCDR.CheckForPickUp(cdr);
                        }

                        return;
                    }

                    // Reason 14 without party replacement ends the root handling whichever
                    // sub-case applies.
                    if (cdr.TerminatedReasonId == 14 && cdr.ReplacedPartyId == null && cdr.ReplacedByPartyId == null)
                    {
                        // For voicemail DN "*1", the leg counts as answered at its termination
                        // time and reports TransferSrc, and the next segment gets it as via.
                        // SourceIsInitialCaller is always called; the next segment is swapped only
                        // when that call returns false and the next destination is this record's
                        // source party or source DN.
                        if (cdr.DestDNType == EndpointType.VoiceMail && cdr.DestDN == "*1")
                        {
                            cdr.SetActParty(cdr, true, cdrItemsAll);
                            cdr.IsAnswered = true;
                            cdr.AnsweredDateTime = cdr.TerminatedDateTime;
                            cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.TransferSrc;
                            cdr.ReportedTerminatedReason = CallSegment.Action.TransferSrc.ToString();
                            nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);

                            if (!nextCDR.SourceIsInitialCaller(cdrItemsAll) && (nextCDR.DestPartyId == cdr.SourcePartyId || nextCDR.DestDN == cdr.SourceDN))
                                nextCDR.SwapParties();
                        }
                        else if (cdr.TerminatedPartyId == cdr.SourcePartyId)
                        {
                            // Otherwise the side used for the act party follows who terminated the
                            // leg: the flag is true when the source terminated it.
                            cdr.SetActParty(cdr, true, cdrItemsAll);
                        }
                        else
                        {
                            cdr.SetActParty(cdr, false, cdrItemsAll);
                        }

                        return;
                    }

                    // Only reason 0 records whose replaced and replacing parties are both non-null
                    // and different reach the generic replacement below.
                    if (cdr.TerminatedReasonId != 0 || cdr.ReplacedPartyId == null || cdr.ReplacedByPartyId == null || cdr.ReplacedPartyId == cdr.ReplacedByPartyId)
                        return;

                    var sourceReplaced = cdr.ReplacedPartyId == cdr.SourcePartyId;

                    // The first record in list order, among those with a higher SegmentId, that
                    // has the replacing party on either side supplies the act fields directly. If
                    // no such record exists, the record is left as it is.
                    nextCDR = cdrItemsAll.FirstOrDefault(x => x.SegmentId > cdr.SegmentId &&
                                                              (x.SourcePartyId == cdr.ReplacedByPartyId || x.DestPartyId == cdr.ReplacedByPartyId));
                    if (nextCDR == null)
                        return;

                    if (nextCDR.SourcePartyId == cdr.ReplacedByPartyId)
                    {
                        cdr.ActPartyId = nextCDR.SourcePartyId;
                        cdr.ActDN = nextCDR.SourceDN;
                        cdr.ActDNType = nextCDR.SourceDNType;
                        cdr.ActCallerNumber = nextCDR.SourceCallerNumber;
                    }
                    else
                    {
                        cdr.ActPartyId = nextCDR.DestPartyId;
                        cdr.ActDN = nextCDR.DestDN;
                        cdr.ActDNType = nextCDR.DestDNType;
                        cdr.ActCallerNumber = nextCDR.DestCallerNumber;
                    }

                    // Example: when ReplacedPartyId equals SourcePartyId the report is
                    // ReplacedSrc; otherwise it is ReplacedDst.
                    var replacedReason = sourceReplaced ? CallSegment.Action.ReplacedSrc : CallSegment.Action.ReplacedDst;
                    cdr.ReportedTerminatedReasonId = (ulong)replacedReason;
                    cdr.ReportedTerminatedReason = replacedReason.ToString();
                }
                else if (nextCDR != null && cdr.TerminatedReasonId == 14 && cdr.ReplacedPartyId == null && cdr.ReplacedByPartyId == null)
                {
                    if (cdr.DestDNType == EndpointType.VoiceMail && cdr.DestDN == "*1")
                    {
                        cdr.SetActParty(cdr, true, cdrItemsAll);
                        cdr.IsAnswered = true;
                        cdr.AnsweredDateTime = cdr.TerminatedDateTime;
                        cdr.ReportedTerminatedReasonId = (ulong)CallSegment.Action.TransferSrc;
                        cdr.ReportedTerminatedReason = CallSegment.Action.TransferSrc.ToString();
                        nextCDR.SetVia(cdr.DestDN, cdr.DestDNType);
                    }
                    else if (cdr.TerminatedPartyId == cdr.SourcePartyId)
                    {
                        cdr.SetActParty(cdr, true, cdrItemsAll);
                    }
                    else
                    {
                        cdr.SetActParty(cdr, false, cdrItemsAll);
                    }
                }
            }
        });
    }
}
