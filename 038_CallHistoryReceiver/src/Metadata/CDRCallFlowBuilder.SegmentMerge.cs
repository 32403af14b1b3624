/*
 * Collapses the record segments of each grouped call into fewer surviving segments, working on the
 * shared lists cdrItemsAll, recListFinished and unboundRecListFinished and the shared firstCDR
 * field. For every group, the call's segments with the matching source type and destination are
 * taken in SegmentId order. A pre-pass sets a leading segment aside or uses it as the source for
 * the destination number, and then adjacent pairs are merged according to their terminated
 * reasons. A merge moves start time, answer data, replacement links and party ids onto one
 * segment, flags the other IsDeleted, and re-points recordings from the dropped segment id to the
 * kept one. At the end of each group, deleted records leave cdrItemsAll and modified ones from the
 * working list are appended, so later groups filter an already updated cdrItemsAll.
 */
using System.Collections.Generic;
using System.Linq;
using _BRIVOLIA.CallHistory;
using GenericUtilsNet;
using Newtonsoft.Json;


namespace CallHistoryReceiver.Metadata
{
    public partial class CDRCallFlowBuilder
    {
        /// <summary>
        /// Each tuple is read as follows: Item1 is a call id, Item4 a destination DN, Item5 a
        /// source endpoint type, and Item3 a segment id bound that a carried-over
        /// ReplacedBySegmentId must exceed. Groups are handled in enumeration order, and each one
        /// sees the cdrItemsAll left by the previous group. An empty groupedList changes nothing.
        /// </summary>
        private void MergeExtensionToExtensionCallsWithDeviceTransfer(IEnumerable<(string, ulong?, ulong?, string, EndpointType?)> groupedList)
        {
            groupedList.ForEach(sp =>
            {
                // This is the working list for one group: segments of call Item1 with source type
                // Item5 and destination Item4, ascending by SegmentId. Index 0 is the earliest,
                // and each loop step below compares a segment with the one after it. ToList gives
                // a separate list, so Remove and index assignments on it leave cdrItemsAll as it
                // is. The CDR objects themselves are shared with cdrItemsAll, so field changes
                // show in both.
                List<CDR> filteredCDRItemsOrderedBySegmentId = cdrItemsAll.Where(c => c.CallId == sp.Item1 && c.SourceDNType == sp.Item5 && c.DestDN == sp.Item4).OrderBy(x => x.SegmentId).ToList();

                int lengthOfFilteredList = filteredCDRItemsOrderedBySegmentId.Count;

                // An empty group skips all merging, but the cleanup at the end of the lambda still
                // runs for it.
                if (lengthOfFilteredList > 0)
                {
                    // firstCDR is a shared field, not a local, so it is overwritten for every
                    // group and read again after the pre-pass below.
                    firstCDR = filteredCDRItemsOrderedBySegmentId.FirstOrDefault();

                    // This is the first pre-pass case. It applies when the earliest segment has a
                    // terminated reason, is DN to DN, and either the group has more segments, or
                    // it has only this one while the call also has a NoError Participant segment
                    // from a DN source to the same destination. Such a segment is kept out of the
                    // merging below.
                    if (firstCDR?.TerminatedReasonId != null &&
                        firstCDR.SourceDNType == EndpointType.DN &&
                        firstCDR.DestDNType == EndpointType.DN &&
                        ((lengthOfFilteredList > 1) ||
                         (lengthOfFilteredList == 1 && cdrItemsAll.Any(cdr => cdr.TerminatedReason == FailCode.NoError.ToString() && cdr.CallId == sp.Item1 && cdr.SegmentType == CallSegmentType.Participant && cdr.SourceDNType == EndpointType.DN && cdr.DestDN == sp.Item4))))
                    {
                        // The segment is only removed from the working list. It stays in
                        // cdrItemsAll unchanged and is not flagged deleted.
                        filteredCDRItemsOrderedBySegmentId.Remove(firstCDR);
                    }
                    else if (firstCDR?.TerminatedReasonId is (ulong)FailCode.Replaced)
                    {
                        // Replaced case: the destination number is taken from the first segment in
                        // order whose terminated reason is null or 0 and whose DestCallerNumber is
                        // set. If none qualifies, firstCDR keeps its own number.
                        var segmentToConsolidateInfoFrom =  filteredCDRItemsOrderedBySegmentId.FirstOrDefault(cdrItem => (cdrItem.TerminatedReasonId is null || cdrItem.TerminatedReasonId is 0) && cdrItem.DestCallerNumber != null);

                        if (segmentToConsolidateInfoFrom != null)
                        {
                            firstCDR.DestCallerNumber = segmentToConsolidateInfoFrom.DestCallerNumber;
                        }

                        // Only segments whose terminated reason is null or 0 are kept, so the
                        // firstCDR read again below is the earliest such segment. Example:
                        // segments 4, 5 and 6 with reasons 7, 0 and null keep 5 and 6. Segment 4
                        // then remains only in cdrItemsAll, carrying the copied number.
                        filteredCDRItemsOrderedBySegmentId.RemoveAll(cdrItem => cdrItem.TerminatedReasonId is not null && cdrItem.TerminatedReasonId is not 0);
                    }
                    else if (firstCDR?.TerminatedReasonId is 0 && firstCDR?.FwdReasonId is not null && firstCDR?.FwdReasonId is (ulong)CDR.FwdFailCode.Forward)
                    {
                        // Forward case, entered when the earliest segment has reason 0 and forward
                        // reason Forward. Both the destination number and DestPartyId come from
                        // the first reason-0 segment that has a number. That segment can be
                        // firstCDR itself, in which case nothing changes.
                        var segmentToConsolidateInfoFrom = filteredCDRItemsOrderedBySegmentId.FirstOrDefault(cdrItem => cdrItem.TerminatedReasonId is 0 && cdrItem.DestCallerNumber != null);

                        if (segmentToConsolidateInfoFrom is not null)
                        {
                            firstCDR.DestCallerNumber = segmentToConsolidateInfoFrom.DestCallerNumber;
                            firstCDR.DestPartyId = segmentToConsolidateInfoFrom.DestPartyId;
                        }

                        // This is the same filter as in the Replaced case. firstCDR has reason 0
                        // here, so it survives and stays at index 0.
                        filteredCDRItemsOrderedBySegmentId.RemoveAll(cdrItem => cdrItem.TerminatedReasonId is not null && cdrItem.TerminatedReasonId is not 0);
                    }
                    else if (firstCDR?.TerminatedReasonId is 0 && firstCDR?.FwdReasonId is not null && firstCDR?.FwdReasonId is (ulong)CDR.FwdFailCode.FalseFwd)
                    {
                        // The FalseFwd case differs from the Forward case only in copying the
                        // destination number and not DestPartyId.
                        var nameSegmentToConsolidateInfoFrom = filteredCDRItemsOrderedBySegmentId.FirstOrDefault(cdrItem => cdrItem.TerminatedReasonId is 0 && cdrItem.DestCallerNumber != null);

                        if (nameSegmentToConsolidateInfoFrom is not null)
                        {
                            firstCDR.DestCallerNumber = nameSegmentToConsolidateInfoFrom.DestCallerNumber;
                        }

                        filteredCDRItemsOrderedBySegmentId.RemoveAll(cdrItem => cdrItem.TerminatedReasonId is not null && cdrItem.TerminatedReasonId is not 0);
                    }

                    // firstCDR is re-read because the removals above may have changed which
                    // segment is earliest. It is null when the working list is now empty, which
                    // skips every merge below.
                    firstCDR = filteredCDRItemsOrderedBySegmentId.FirstOrDefault();

                    // Merging needs a known terminated reason on the earliest segment. The reason
                    // of that segment chooses which set of pairing rules applies to the whole
                    // group.
                    if (firstCDR?.TerminatedReasonId != null)
                    {
                        // This branch handles Redirected-led groups of three or more. Each step
                        // pairs the segment at cdrIndex with its successor. A branch either folds
                        // the earlier segment into the later one, or lets the earlier absorb the
                        // later and carries a copy forward, so a chain collapses step by step.
                        if (filteredCDRItemsOrderedBySegmentId.Count >= 3 && firstCDR.TerminatedReasonId is (ulong)FailCode.Redirected)
                        {
                            for (int cdrIndex = 0; cdrIndex < filteredCDRItemsOrderedBySegmentId.Count; cdrIndex++)
                            {
                                CDR cdr = filteredCDRItemsOrderedBySegmentId[cdrIndex];
                                // The last element has no successor, so nextCDR is null there and
                                // the guard below skips it.
                                CDR? nextCDR = cdrIndex < filteredCDRItemsOrderedBySegmentId.Count - 1 ? filteredCDRItemsOrderedBySegmentId[cdrIndex + 1] : null;

                                // Pairs where either side lacks a terminated reason are left as
                                // they are. A null-reason segment breaks the chain, and merging
                                // resumes after it.
                                if (nextCDR?.TerminatedReasonId == null || cdr?.TerminatedReasonId == null)
                                {
                                    continue;
                                }

                                // A redirected segment is folded forward into its successor, and
                                // the successor keeps its own reason.
                                if (cdr.TerminatedReasonId is (ulong)FailCode.Redirected)
                                {
                                    cdr.IsDeleted = true;
                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    // The successor inherits cdr's replacement link only if it has
                                    // none of its own and cdr's link points past the successor.
                                    // Example: with next.SegmentId 12, a cdr link of 15 gives 15,
                                    // while a cdr link of 11 or null leaves next without a link.
                                    nextCDR.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId == null && (cdr.ReplacedBySegmentId ?? 0) > nextCDR.SegmentId ? cdr.ReplacedBySegmentId : nextCDR.ReplacedBySegmentId;

                                    // Recordings of the dropped segment are handed the successor's
                                    // id through SetDBRecordForUpdate. Both the bound and the
                                    // unbound recording lists are walked, so neither keeps the old
                                    // id.
                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.UserTerminated &&
                                         nextCDR.TerminatedReasonId is (ulong)FailCode.Ok)
                                {
                                    // UserTerminated followed by Ok: here cdr absorbs its
                                    // successor. A replacement link moves over only when it is
                                    // larger than cdr's own (null counted as 0) and larger than
                                    // Item3. Example: with Item3 10, a null cdr link and a next
                                    // link of 14, cdr gets 14. A next link of 8 leaves cdr
                                    // unchanged, since 8 is not above 10.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    // The successor's start is combined with cdr's through Min, so
                                    // the merged segment keeps the earlier of the two starts.
                                    // Example: starts at second 20 and second 5 give 5.
                                    cdr.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    // Party ids are taken from the successor only where it has
                                    // them; otherwise cdr keeps its own.
                                    cdr.ReplacedPartyId = nextCDR.ReplacedPartyId ?? cdr.ReplacedPartyId;
                                    cdr.ReplacedByPartyId = nextCDR.ReplacedByPartyId ?? cdr.ReplacedByPartyId;
                                    // cdr is already UserTerminated in this branch, so these lines
                                    // mainly keep the id and its string form in step.
                                    cdr.TerminatedReasonId = (ulong)FailCode.UserTerminated;
                                    cdr.TerminatedReason = FailCode.UserTerminated.ToString();

                                    // CalleeAbsentTransfer segments in the working list, and in
                                    // the whole call, are relabelled with the outcome this branch
                                    // settles on. They are flagged IsModified so the final
                                    // AddRange picks up working-list items.
                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    // Segments whose replacement link points at the successor get
                                    // cdr's ReplacedByPartyId, so they agree with the party ids
                                    // cdr now carries.
                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == nextCDR.SegmentId).ForEach(cdrItem => { cdrItem.ReplacedByPartyId = cdr.ReplacedByPartyId; cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == nextCDR.SegmentId).ForEach(cdrItem => { cdrItem.ReplacedByPartyId = cdr.ReplacedByPartyId; cdrItem.IsModified = true; });

                                    // Recordings move the other way here: those on the successor's
                                    // segment are re-pointed to cdr's segment id.
                                    recListFinished.Where(r => r.SegmentId == nextCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(cdr.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == nextCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(cdr.SegmentId));

                                    // DestPartyId is copied before the next two statements push it
                                    // to segments linked as replaced by cdr. Swapping the order
                                    // would spread cdr's old value.
                                    cdr.DestPartyId = nextCDR.DestPartyId;

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == cdr.SegmentId).ForEach(cdrItem => { cdrItem.DestPartyId = cdr.DestPartyId; cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == cdr.SegmentId).ForEach(cdrItem => { cdrItem.DestPartyId = cdr.DestPartyId; cdrItem.IsModified = true; });

                                    // A Clone of the merged cdr takes the successor's slot, so the
                                    // next step compares the merged data with the following
                                    // segment. The clone is made before IsDeleted is set, so that
                                    // flag lands on the original only. The successor object is no
                                    // longer in the working list but stays in cdrItemsAll.
                                    filteredCDRItemsOrderedBySegmentId[cdrIndex + 1] = cdr.Clone();
                                    cdr.IsDeleted = true;

                                    continue;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.Ok &&
                                         nextCDR.TerminatedReasonId is (ulong)FailCode.Ok or (ulong)FailCode.Redirected)
                                {
                                    // Ok followed by Ok or Redirected: this uses the same
                                    // absorption as the UserTerminated-then-Ok case and the same
                                    // Item3 rule for the link, with the result labelled Ok.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    // This is the same Min of start times as above, applied to cdr
                                    // as the surviving segment.
                                    cdr.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    cdr.ReplacedPartyId = nextCDR.ReplacedPartyId ?? cdr.ReplacedPartyId;
                                    cdr.ReplacedByPartyId = nextCDR.ReplacedByPartyId ?? cdr.ReplacedByPartyId;

                                    // Answer data moves only when the successor was answered.
                                    // Otherwise cdr keeps its own answered time, terminated time
                                    // and IsAnswered flag.
                                    if (nextCDR.AnsweredDateTime != null)
                                    {
                                        // The terminated time is copied together with the answer
                                        // time, so the merged segment ends when the answered
                                        // successor ended.
                                        cdr.AnsweredDateTime = nextCDR.AnsweredDateTime;
                                        cdr.TerminatedDateTime = nextCDR.TerminatedDateTime;

                                        cdr.IsAnswered = true;
                                    }

                                    // The merged segment is labelled Ok whether the successor was
                                    // Ok or Redirected.
                                    cdr.TerminatedReasonId = (ulong)FailCode.Ok;
                                    cdr.TerminatedReason = FailCode.Ok.ToString();

                                    // Here CalleeAbsentTransfer segments become Ok, matching the
                                    // merged outcome, rather than UserTerminated.
                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.Ok; cdrItem.TerminatedReason = FailCode.Ok.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.Ok; cdrItem.TerminatedReason = FailCode.Ok.ToString(); cdrItem.IsModified = true; });

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == nextCDR.SegmentId).ForEach(cdrItem => { cdrItem.ReplacedByPartyId = cdr.ReplacedByPartyId; cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == nextCDR.SegmentId).ForEach(cdrItem => { cdrItem.ReplacedByPartyId = cdr.ReplacedByPartyId; cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == nextCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(cdr.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == nextCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(cdr.SegmentId));

                                    cdr.DestPartyId = nextCDR.DestPartyId;

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == cdr.SegmentId).ForEach(cdrItem => { cdrItem.DestPartyId = cdr.DestPartyId; cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == cdr.SegmentId).ForEach(cdrItem => { cdrItem.DestPartyId = cdr.DestPartyId; cdrItem.IsModified = true; });

                                    // As in the UserTerminated-then-Ok case, the clone carries the
                                    // merged Ok segment into the successor's slot for the next
                                    // comparison.
                                    filteredCDRItemsOrderedBySegmentId[cdrIndex + 1] = cdr.Clone();
                                    cdr.IsDeleted = true;

                                    continue;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.Ok &&
                                         nextCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated)
                                {
                                    // Ok followed by UserTerminated: the successor survives as
                                    // UserTerminated. cdr may first take the successor's link by
                                    // the Item3 rule, and then the successor's own link is
                                    // cleared.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    // Example of the start merge: if cdr started at second 5 and
                                    // next at second 20, the Min puts 5 on the surviving
                                    // successor.
                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);

                                    nextCDR.TerminatedReasonId = (ulong)FailCode.UserTerminated;
                                    nextCDR.TerminatedReason = FailCode.UserTerminated.ToString();
                                    nextCDR.ReplacedBySegmentId = null;

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    // No clone is placed here, so the successor object itself
                                    // stays in its slot and becomes the cdr of the next step.
                                    cdr.IsDeleted = true;
                                    continue;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.UserTerminated &&
                                         nextCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated)
                                {
                                    // Two UserTerminated segments in a row get the same fold into
                                    // the successor as the Ok-then-UserTerminated case. The
                                    // successor's reason is forced to UserTerminated and its link
                                    // is cleared.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);

                                    nextCDR.TerminatedReasonId = (ulong)FailCode.UserTerminated;
                                    nextCDR.TerminatedReason = FailCode.UserTerminated.ToString();
                                    nextCDR.ReplacedBySegmentId = null;

                                    // The call id test in this filter matches every working-list
                                    // item, since all of them were selected by CallId equal to
                                    // Item1.
                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });
                                    
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    cdr.IsDeleted = true;
                                }
                            }
                        }
                        else if (filteredCDRItemsOrderedBySegmentId.Count >= 3 && firstCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated)
                        {
                            // This branch handles UserTerminated-led groups of three or more.
                            // Every branch here folds cdr into its successor: the successor gets
                            // the Min start, cdr's recordings move to the successor's segment id,
                            // and cdr is flagged deleted, so the last segment of a run survives.
                            for (int cdrIndex = 0; cdrIndex < filteredCDRItemsOrderedBySegmentId.Count; cdrIndex++)
                            {
                                CDR cdr = filteredCDRItemsOrderedBySegmentId[cdrIndex];
                                CDR? nextCDR = cdrIndex < filteredCDRItemsOrderedBySegmentId.Count - 1 ? filteredCDRItemsOrderedBySegmentId[cdrIndex + 1] : null;

                                if (nextCDR?.TerminatedReasonId == null || cdr?.TerminatedReasonId == null)
                                {
                                    continue;
                                }

                                // Two UserTerminated segments: the successor is confirmed as
                                // UserTerminated, and its link is cleared after cdr may have taken
                                // it by the Item3 rule.
                                if (cdr.TerminatedReasonId is (ulong)FailCode.UserTerminated && nextCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated)
                                {
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    nextCDR.TerminatedReasonId = (ulong)FailCode.UserTerminated;
                                    nextCDR.TerminatedReason = FailCode.UserTerminated.ToString();
                                    nextCDR.ReplacedBySegmentId = null;

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    // Recordings move forward here, from cdr's segment to the
                                    // successor's, matching the direction of the fold.
                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    cdr.IsDeleted = true;
                                    continue;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.UserTerminated &&
                                         nextCDR.TerminatedReasonId is (ulong)FailCode.Forwarded or (ulong)FailCode.Transferred &&
                                         !cdr.AnsweredDateTime.HasValue)
                                {
                                    // UserTerminated then Forwarded or Transferred, only when cdr
                                    // was never answered. The successor keeps its own reason, so
                                    // only the start time and link change. If cdr was answered,
                                    // the pair is left alone.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    nextCDR.ReplacedBySegmentId = null;

                                    // CalleeAbsentTransfer segments become UserTerminated here
                                    // even though the successor stays Forwarded or Transferred.
                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    cdr.IsDeleted = true;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.Forwarded or (ulong)FailCode.Transferred &&
                                         nextCDR.TerminatedReasonId is (ulong)FailCode.Forwarded or (ulong)FailCode.Transferred &&
                                         !cdr.AnsweredDateTime.HasValue)
                                {
                                    // Two forwarded or transferred segments in a row, again only
                                    // when cdr was unanswered, are merged the same way as the case
                                    // above. The successor keeps its reason.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    nextCDR.ReplacedBySegmentId = null;

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    cdr.IsDeleted = true;
                                }
                            }
                        }
                        else if (filteredCDRItemsOrderedBySegmentId.Count >= 3 && firstCDR.TerminatedReasonId is (ulong)FailCode.Ok)
                        {
                            // This branch handles Ok-led groups of three or more. Ok pairs are
                            // absorbed into the earlier segment and carried forward by clone. The
                            // other branches fold cdr into its successor, and recordings go from
                            // cdr's segment id to the successor's.
                            for (int cdrIndex = 0; cdrIndex < filteredCDRItemsOrderedBySegmentId.Count; cdrIndex++)
                            {
                                CDR cdr = filteredCDRItemsOrderedBySegmentId[cdrIndex];
                                CDR? nextCDR = cdrIndex < filteredCDRItemsOrderedBySegmentId.Count - 1 ? filteredCDRItemsOrderedBySegmentId[cdrIndex + 1] : null;

                                if (nextCDR?.TerminatedReasonId == null || cdr?.TerminatedReasonId == null)
                                {
                                    continue;
                                }

                                // Two Ok segments follow the Ok-then-Ok rules of the Redirected
                                // loop, including the answer-data rule and the clone carried
                                // forward.
                                if (cdr.TerminatedReasonId is (ulong)FailCode.Ok && nextCDR.TerminatedReasonId is (ulong)FailCode.Ok)
                                {
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    cdr.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    cdr.ReplacedPartyId = nextCDR.ReplacedPartyId ?? cdr.ReplacedPartyId;
                                    cdr.ReplacedByPartyId = nextCDR.ReplacedByPartyId ?? cdr.ReplacedByPartyId;

                                    if (nextCDR.AnsweredDateTime != null)
                                    {
                                        cdr.AnsweredDateTime = nextCDR.AnsweredDateTime;
                                        cdr.TerminatedDateTime = nextCDR.TerminatedDateTime;

                                        cdr.IsAnswered = true;
                                    }

                                    cdr.TerminatedReasonId = (ulong)FailCode.Ok;
                                    cdr.TerminatedReason = FailCode.Ok.ToString();

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.Ok; cdrItem.TerminatedReason = FailCode.Ok.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.Ok; cdrItem.TerminatedReason = FailCode.Ok.ToString(); cdrItem.IsModified = true; });

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == nextCDR.SegmentId).ForEach(cdrItem => { cdrItem.ReplacedByPartyId = cdr.ReplacedByPartyId; cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == nextCDR.SegmentId).ForEach(cdrItem => { cdrItem.ReplacedByPartyId = cdr.ReplacedByPartyId; cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == nextCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(cdr.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == nextCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(cdr.SegmentId));

                                    cdr.DestPartyId = nextCDR.DestPartyId;

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == cdr.SegmentId).ForEach(cdrItem => { cdrItem.DestPartyId = cdr.DestPartyId; cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.ReplacedBySegmentId == cdr.SegmentId).ForEach(cdrItem => { cdrItem.DestPartyId = cdr.DestPartyId; cdrItem.IsModified = true; });

                                    filteredCDRItemsOrderedBySegmentId[cdrIndex + 1] = cdr.Clone();
                                    cdr.IsDeleted = true;

                                    continue;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.Ok && nextCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated)
                                {
                                    // Ok then UserTerminated: the successor keeps UserTerminated
                                    // and loses its link. cdr, flagged deleted afterwards, may
                                    // first take that link by the Item3 rule.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    nextCDR.ReplacedBySegmentId = null;
                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    nextCDR.TerminatedReasonId = (ulong)FailCode.UserTerminated;
                                    nextCDR.TerminatedReason = FailCode.UserTerminated.ToString();

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    cdr.IsDeleted = true;
                                    continue;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.UserTerminated && nextCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated)
                                {
                                    // Two UserTerminated segments get the same treatment as the
                                    // Ok-then-UserTerminated case just above.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    nextCDR.ReplacedBySegmentId = null;
                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    nextCDR.TerminatedReasonId = (ulong)FailCode.UserTerminated;
                                    nextCDR.TerminatedReason = FailCode.UserTerminated.ToString();

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    cdr.IsDeleted = true;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.UserTerminated &&
                                         nextCDR.TerminatedReasonId is (ulong)FailCode.Forwarded or (ulong)FailCode.Transferred &&
                                         !cdr.AnsweredDateTime.HasValue)
                                {
                                    // UserTerminated then Forwarded or Transferred, with cdr
                                    // unanswered: the successor keeps its reason, and only the
                                    // start and link are merged.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    nextCDR.ReplacedBySegmentId = null;

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    cdr.IsDeleted = true;
                                    
                                    continue;
                                }
                                else if (cdr.TerminatedReasonId is (ulong)FailCode.Forwarded or (ulong)FailCode.Transferred &&
                                         nextCDR.TerminatedReasonId is (ulong)FailCode.Forwarded or (ulong)FailCode.Transferred &&
                                         !cdr.AnsweredDateTime.HasValue)
                                {
                                    // Two forwarded or transferred segments, with cdr unanswered,
                                    // are merged the same way. CalleeAbsentTransfer segments are
                                    // still relabelled UserTerminated.
                                    if (nextCDR?.ReplacedBySegmentId != null && nextCDR?.ReplacedBySegmentId > (cdr.ReplacedBySegmentId ?? 0) && nextCDR?.ReplacedBySegmentId > sp.Item3)
                                    {
                                        cdr.ReplacedBySegmentId = nextCDR.ReplacedBySegmentId;
                                    }

                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(cdr.StartedDateTime);
                                    nextCDR.ReplacedBySegmentId = null;

                                    filteredCDRItemsOrderedBySegmentId.Where(cdrItem => cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });
                                    cdrItemsAll.Where(cdrItem => cdrItem.CallId == sp.Item1 && cdrItem.TerminatedReasonId is (ulong)FailCode.CalleeAbsentTransfer).ForEach(cdrItem => { cdrItem.TerminatedReasonId = (ulong?)FailCode.UserTerminated; cdrItem.TerminatedReason = FailCode.UserTerminated.ToString(); cdrItem.IsModified = true; });

                                    recListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == cdr.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));

                                    cdr.IsDeleted = true;
                                }
                            }
                        }
                        else if (filteredCDRItemsOrderedBySegmentId.Count == 2)
                        {
                            // Exactly two segments: the partner is not simply index 1 but the
                            // other segment that is an Initiator Connection from a DN source. If
                            // none matches, or the partner has no terminated reason, both segments
                            // stay as they are.
                            CDR? nextCDR = filteredCDRItemsOrderedBySegmentId.FirstOrDefault(cdr => cdr.ParticipantTypeId == CallParticipantType.Initiator && cdr.SegmentType == CallSegmentType.Connection && cdr.SourceDNType == EndpointType.DN && cdr.SegmentId != firstCDR.SegmentId);

                            if (nextCDR != null && nextCDR.TerminatedReasonId != null)
                            {
                                // Ok then UserTerminated: the partner survives. It takes the Min
                                // start and firstCDR's forward reason, and its replacement link is
                                // cleared. Recordings on firstCDR move to the partner.
                                if (firstCDR.TerminatedReasonId is (ulong)FailCode.Ok && nextCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated)
                                {
                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(firstCDR.StartedDateTime);
                                    nextCDR.FwdReasonId = firstCDR.FwdReasonId;
                                    nextCDR.FwdReason = firstCDR.FwdReason;
                                    nextCDR.ReplacedBySegmentId = null;

                                    firstCDR.IsDeleted = true;

                                    recListFinished.Where(r => r.SegmentId == firstCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == firstCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                }
                                else if (firstCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated && nextCDR.TerminatedReasonId is (ulong)FailCode.UserTerminated)
                                {
                                    // Both UserTerminated: the partner survives, and the start Min
                                    // is applied first. Then, only if the partner was never
                                    // answered and firstCDR was, the partner takes firstCDR's
                                    // start, answer and end times, replacing the Min just
                                    // computed.
                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(firstCDR.StartedDateTime);

                                    if (nextCDR.AnsweredDateTime == null)
                                    {
                                        if (firstCDR.AnsweredDateTime is not null)
                                        {
                                            nextCDR.StartedDateTime = firstCDR.StartedDateTime;
                                            nextCDR.AnsweredDateTime = firstCDR.AnsweredDateTime;
                                            nextCDR.TerminatedDateTime = firstCDR.TerminatedDateTime;

                                            // IsAnswered is set together with the copied times so
                                            // the flag and AnsweredDateTime agree.
                                            nextCDR.IsAnswered = true;
                                        }
                                    }

                                    firstCDR.IsDeleted = true;

                                    recListFinished.Where(r => r.SegmentId == firstCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == firstCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                }
                                else if (firstCDR.TerminatedReasonId is (ulong)FailCode.Redirected && nextCDR.TerminatedReasonId is (ulong)FailCode.Ok)
                                {
                                    // Redirected then Ok: the partner takes the Min start and
                                    // firstCDR's forward reason, and its link is cleared.
                                    nextCDR.StartedDateTime = nextCDR.StartedDateTime.Min(firstCDR.StartedDateTime);
                                    nextCDR.FwdReasonId = firstCDR.FwdReasonId;
                                    nextCDR.FwdReason = firstCDR.FwdReason;
                                    nextCDR.ReplacedBySegmentId = null;

                                    // The link was just cleared, so this compares against 0, and
                                    // the partner ends up with firstCDR's link only if that link
                                    // exceeds Item3. Example: with Item3 10, a link of 12 gives
                                    // 12, while a link of 9 leaves none.
                                    if (firstCDR.ReplacedBySegmentId != null && firstCDR.ReplacedBySegmentId > (nextCDR.ReplacedBySegmentId ?? 0) && firstCDR.ReplacedBySegmentId > sp.Item3)
                                    {
                                        nextCDR.ReplacedBySegmentId = firstCDR.ReplacedBySegmentId;
                                    }

                                    firstCDR.IsDeleted = true;

                                    recListFinished.Where(r => r.SegmentId == firstCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                    unboundRecListFinished.Where(r => r.SegmentId == firstCDR.SegmentId).ForEach(r => r.SetDBRecordForUpdate(nextCDR.SegmentId));
                                }
                                else if (firstCDR.TerminatedReasonId is (ulong)FailCode.Ok)
                                {
                                    // This covers any other pair led by Ok. Start times are
                                    // combined on firstCDR, and recordings on the partner's
                                    // segment are re-pointed to firstCDR's segment id.
                                    firstCDR.StartedDateTime = firstCDR.StartedDateTime.Min(nextCDR.StartedDateTime);

                                    var recListFinishedSegmentIdToSet = recListFinished.Where(r => r.SegmentId == nextCDR.SegmentId);
                                    recListFinishedSegmentIdToSet.ForEach(r => r.SetDBRecordForUpdate(firstCDR.SegmentId));

                                    var unboundRecListFinishedSegmentIdToSet = unboundRecListFinished.Where(r => r.SegmentId == nextCDR.SegmentId);
                                    unboundRecListFinishedSegmentIdToSet.ForEach(r => r.SetDBRecordForUpdate(firstCDR.SegmentId));

                                    nextCDR.IsDeleted = true;
                                }
                            }
                        }
                    }
                }

                // Group cleanup runs even for empty groups. Every deleted record, from this group
                // or an earlier one, leaves the shared list here.
                cdrItemsAll.RemoveAll(c => c.IsDeleted == true);
                // Working-list items flagged IsModified, not deleted and not already in cdrItemsAll
                // are then appended. Objects that live only in the working list reach cdrItemsAll
                // through this step alone.
                cdrItemsAll.AddRange(filteredCDRItemsOrderedBySegmentId.Where(c => c.IsModified == true && c.IsDeleted != true && !cdrItemsAll.Contains(c)).ToList());
            });
        }
    }
}
