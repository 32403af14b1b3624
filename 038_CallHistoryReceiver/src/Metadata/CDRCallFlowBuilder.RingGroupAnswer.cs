/*
 * Changes one record in place and reads the full list only to find the record whose SegmentId
 * equals this record's CreatedFromSegmentId.
 */
using _BRIVOLIA.CallHistory;
using CallHistoryReceiver;
using System.Collections.Generic;
using System.Linq;

namespace CallHistoryReceiver.Metadata
{
    public partial class CDRCallFlowBuilder
    {
        private static void UpdateDestCallIfItWasAnsweredByRingGroup(CDR cdr, List<CDR> cdrItemsAll)
        {
            // Records with any other destination skip the lookup and are deleted below.
            if (cdr.DestIsRingGroupOrQueue())
            {
                // this cdr is generated from ring group
                CDR rgCDR = cdrItemsAll.FirstOrDefault(l =>
                                l.SegmentId == cdr.CreatedFromSegmentId &&
                                l.TerminatedReasonId == 36);

                if (rgCDR != null) // and it has been answered by RG member
                {
                    // FirstOrDefault takes only the first matching record, so any later matches
                    // for the same segment are ignored.
                    cdr.ReportedTerminatedReasonId = rgCDR.ReportedTerminatedReasonId;
                    cdr.ReportedTerminatedReason = rgCDR.ReportedTerminatedReason;
                    cdr.ActPartyId = rgCDR.ActPartyId;
                    cdr.ActDN = rgCDR.ActDN;
                    cdr.ActDNType = rgCDR.ActDNType;
                    cdr.ActCallerNumber = rgCDR.ActCallerNumber;
                    cdr.ActDisplayName = rgCDR.ActDisplayName;
                    // Returning here keeps the record visible, so the deletion is reached only
                    // when no match was found.
                    return;
                }
            }

            // mark to never display it
            cdr.IsDeleted = true;
        }
    }
}
