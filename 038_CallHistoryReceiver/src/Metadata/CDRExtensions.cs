/*
 * Extension helpers that prune and relabel a call's segment records and compare call-history ids.
 * RemoveNoAnswerTimeoutCDRs and RemoveUnansweredCDRs both take an anchor segment, select the later
 * segments by SegmentId up to a bounding segment, and shrink the list in place. The first also
 * rewrites segment times and marks each selected segment as routed via the anchor's destination
 * through SetVia. GetCallGenPrefixAndId splits an id on underscores, and IsAfter uses it to order
 * calls. IsChildOf follows ReplacedByCallHistoryId links through a call list.
 */
using _BRIVOLIA.CallHistory;
using GenericUtilsNet;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System;

namespace CallHistoryReceiver.Metadata
{
    internal static class CDRExtensions
    {
        internal static void SetVia(this CDR cdr, string viaDN, EndpointType? viaDNType)
        {
            cdr.ViaRole = 3;
            cdr.ViaDN = viaDN;
            // The name is set to the DN itself because no display name is passed in.
            cdr.ViaDNName = viaDN;
            cdr.ViaDNType = viaDNType;
        }

        /// <summary>
        /// A null is treated as absent, so the other value wins: (null, 10:00) gives 10:00, and two
        /// nulls give null.
        /// </summary>
        internal static DateTime? Min(this DateTime? dt, DateTime? dtToCompare)
        {
            if (dt == null && dtToCompare == null) return null;

            if (dt == null && dtToCompare != null) return dtToCompare;

            if (dt != null && dtToCompare == null) return dt;

            return (dt < dtToCompare) ? dt : dtToCompare;
        }

        internal static void RemoveNoAnswerTimeoutCDRs(this List<CDR> cdrItems, CDR afterCDR, List<CDR> missedCDRs, bool isQueueOrRingGroupCall)
        {
            if (afterCDR == null || cdrItems == null) return;

            // The bound is the first later segment to an external line whose TerminatedReasonId is
            // set and is neither 13 nor 21. With anchor 5 and segment 8 matching, segments 6, 7
            // and 8 are processed, and 8 is included.
            CDR? beforeCDR = cdrItems.OrderBy(l => l.SegmentId).FirstOrDefault(l => l.SegmentId > afterCDR.SegmentId && (l.TerminatedReasonId != null && l.TerminatedReasonId != 13 && l.TerminatedReasonId != 21 && l.DestDNType == EndpointType.ExternalLine));

            IEnumerable<CDR> cdrsToMove =
            beforeCDR != null
            ? cdrItems.Where(l => l.SegmentId > afterCDR.SegmentId && l.SegmentId <= beforeCDR.SegmentId)
            : cdrItems.Where(l => l.SegmentId > afterCDR.SegmentId);

            cdrsToMove.ForEach(cdr =>
            {
                // For legs that do not end at a group, an unanswered leg shrinks to zero length.
                // An answered leg drops its ringing time by starting at the answer time.
                if (cdr.DestIsRingGroupOrQueue() == false)
                {
                    if (cdr.AnsweredDateTime == null)
                    {
                        cdr.TerminatedDateTime = cdr.StartedDateTime;
                    }
                    else
                    {
                        cdr.StartedDateTime = cdr.AnsweredDateTime;
                    }
                }

                cdr.IsQueueOrRingGroupCall = isQueueOrRingGroupCall;

                cdr.SetVia(afterCDR.DestDN, afterCDR.DestDNType);

                // The segment is only flagged here. Removal waits until after the loop because
                // cdrsToMove is a lazy query over cdrItems, and changing the list while
                // enumerating it would throw.
                if (cdr.TerminatedReasonId != null && cdr.DestIsRingGroupOrQueue() == false && (cdr.TerminatedReasonId == 13 || cdr.TerminatedReasonId == 21 || (cdr.TerminatedReasonId == 14 && cdr.AnsweredDateTime == null)))
                {
                    cdr.IsDeleted = true;
                }
            });

            cdrItems.RemoveAll(cdr => cdr.IsDeleted);
        }

        internal static void RemoveUnansweredCDRs(this List<CDR> cdrItems, CDR afterCDR, List<CDR> missedCDRs, bool isQueueOrRingGroupCall)
        {
            if (afterCDR != null)
            {
                // Here the bound is the next answered segment, and it is exclusive. With anchor 5
                // and the first answered segment at 8, unanswered segments 6 and 7 are removed. If
                // no later segment was answered, every later unanswered segment goes.
                var beforeCDR = cdrItems.OrderBy(l => l.SegmentId).FirstOrDefault(l => l.SegmentId > afterCDR.SegmentId && l.AnsweredDateTime != null);
                IEnumerable<CDR> cdrs =
                beforeCDR == null
                ? cdrItems.Where(l => l.SegmentId > afterCDR.SegmentId && l.AnsweredDateTime == null)
                : cdrItems.Where(l => l.SegmentId > afterCDR.SegmentId && l.SegmentId < beforeCDR.SegmentId && l.AnsweredDateTime == null);

                cdrItems.RemoveAll(cdr => cdrs.Contains(cdr));
            }
        }

        internal static (string callGenPrefix, int callGenId) GetCallGenPrefixAndId(this string callHistoryId)
        {
            // For example, 1275688497_1461041883_135 gives the prefix 1275688497 and the id
            // 1461041883. The third part is ignored.
            var components = callHistoryId.Split('_');
            var idStr = components.Length > 1 ? components[1] : "";
            var callGenId = -1;
            var callGenPrefix = components.Length > 1 ? components[0] : "";
            // A missing or non-numeric second part yields -1 as the id. In the first case the
            // prefix is empty.
            if (int.TryParse(idStr, out callGenId))
            {
                return (callGenPrefix,callGenId);
            }
            else
            {
                return (callGenPrefix,-1);
            }
        }

        internal static bool IsAfter(this Call call, string callHistoryIdToCompareWith)
        {
            bool matchFound = false;
            try
            {
                // e.g. 1275688497_1461041883_135
                var (callGenPrefix, currentCallId) = GetCallGenPrefixAndId(call.CallHistoryId);
                var (callGenPrefixToCompare, idToCompareWith) = GetCallGenPrefixAndId(callHistoryIdToCompareWith);
                // Only the numeric second parts are compared, and the prefixes are ignored. Any
                // exception, such as Split on a null id, makes the result false.
                if (currentCallId > idToCompareWith)
                {
                    matchFound = true;
                }
            }
            catch (Exception ex)
            {
                matchFound = false;
            }
            return matchFound;
        }

        internal static bool IsChildOf(this Call call, string rootCallHistoryId, List<Call> callList)
        {
            var isChildOf = false;
            if (call != null)
            {
                // The root is not its own child. A call with no replacement link is not a child
                // either.
                if (call.CallHistoryId == rootCallHistoryId)
                {
                    isChildOf = false;
                }
                else
                {
                    if ((call.ReplacedByCallHistoryId ?? "") == "")
                    {
                        isChildOf = false;
                    }
                    else if ((call.ReplacedByCallHistoryId ?? "") == rootCallHistoryId)
                    {
                        isChildOf = true;
                    }
                    else
                    {
                        var currentCall = call;
                        while (true)
                        {
                            if (currentCall == null)
                            {
                                isChildOf = false;
                                break;
                            }
                            else if ((currentCall.ReplacedByCallHistoryId ?? "") == "")
                            {
                                isChildOf = false;
                                break;
                            } 
                            else if ((currentCall.ReplacedByCallHistoryId ?? "") == rootCallHistoryId)
                            {
                                isChildOf = true;
                                break;
                            }

                            // The walk steps to the call that replaced the current one. If that id
                            // is not in callList, currentCall becomes null and the next pass
                            // returns false.
                            currentCall = callList.FirstOrDefault(c => c.CallHistoryId == currentCall.ReplacedByCallHistoryId);
                        }
                    }
                }
            }
            return isChildOf;
        }
    }
}
