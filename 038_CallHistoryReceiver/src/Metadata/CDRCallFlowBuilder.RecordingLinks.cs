/*
 * Groups call detail records into chains and links each chain's recordings, storing the links in a
 * list shared by all instances. FirstPassMethod converts every record's times to UTC and takes
 * each record with a SegmentId as the start of a chain. TraverseForwardAndBackward walks from
 * that start through transfer, forward and answered-elsewhere hops. The chain is logged, every
 * member gets the start's SegmentId, and LinkRecordings hands the chain's recordings to a handler
 * chosen by how many there are. Every link is added through AddRecordingLink and can be read back
 * with GetRecordingLinks.
 */
using System.Data;
using CallHistoryReceiver.SpecialTypes;
using PhoneSystem.CallHistory;
using _Logger;

namespace CallHistoryReceiver.Metadata
{
    public partial class CDRCallFlowBuilder
    {
        /// <summary>
        /// Static, so links from every instance and every call build up in one list, and nothing in
        /// this class ever clears it.
        /// </summary>
        private static List<RecordingLink> _recordingLinks = new List<RecordingLink>();
        
        /// <summary>
        /// Changes the passed CDRs in place: their times and their SegmentId. A chain is built for
        /// each record that had a SegmentId at entry, and its recordings are linked before the
        /// next chain starts.
        /// </summary>
        private void FirstPassMethod(List<CDR> cdrs, List<Recording> recordings)
        {
            // Normalize CDR Times
            foreach (var cdr in cdrs)
            {
                if (cdr.StartTime.HasValue)
                    cdr.StartTime = cdr.StartTime.Value.ToUniversalTime();
                if (cdr.ConnectTime.HasValue)
                    cdr.ConnectTime = cdr.ConnectTime.Value.ToUniversalTime();
                if (cdr.EndTime.HasValue)
                    cdr.EndTime = cdr.EndTime.Value.ToUniversalTime();
            }

            // ToList takes a snapshot, so the SegmentId writes made further down do not change
            // which records this loop visits.
            var sortedCdrs = cdrs.Where(cdr => cdr.SegmentId.HasValue).ToList();
            
            foreach (var firstCDR in sortedCdrs)
            {
                NormalizeCDRTimes(firstCDR);
                
                var currentChain = new List<CDR> { firstCDR };
                
                // Forward traversal for transfers and forwards
                TraverseForwardAndBackward(cdrs, firstCDR, currentChain);
                
                // Logs the chain as, for example, "Transaction Chain L1 is L1 -> L4 -> L7".
                _logger.Log(LogLevel.INFO, $"Transaction Chain L{firstCDR.DisplayId} is {string.Join(" -> ", currentChain.Select(cdr => "L" + cdr.DisplayId))}");
                
                // Every member of the chain, the first CDR included, ends up with the same
                // SegmentId, the one the first CDR had.
                var chainSegmentId = firstCDR.SegmentId;
                foreach (CDR chainedCdr in currentChain)
                {
                    chainedCdr.SegmentId = chainSegmentId;
                }

                // Runs once per chain, right after that chain's SegmentIds are set.
                LinkRecordings(firstCDR, currentChain, recordings);
            }
        }
        
        /// <summary>
        /// Changes only the times that have a value and leaves missing ones as they are.
        /// </summary>
        private void NormalizeCDRTimes(CDR cdr)
        {
            // Normalize StartTime
            if (cdr.StartTime.HasValue)
            {
                cdr.StartTime = cdr.StartTime.Value.ToUniversalTime();
            }

            // Normalize ConnectTime
            if (cdr.ConnectTime.HasValue)
            {
                cdr.ConnectTime = cdr.ConnectTime.Value.ToUniversalTime();
            }

            // Normalize EndTime
            if (cdr.EndTime.HasValue)
            {
                cdr.EndTime = cdr.EndTime.Value.ToUniversalTime();
            }
        }
        
        /// <summary>
        /// Despite the name, the walk only follows later records. Each hop needs a strictly greater
        /// SegmentId, so no record is visited twice and the loop always ends.
        /// </summary>
        private void TraverseForwardAndBackward(List<CDR> possibleCDRs, CDR currentCDR, List<CDR> currentChain)
        {
            // The walk stops at the first record with no DestCallerNumber.
            while (currentCDR.DestCallerNumber != null)
            {
                switch (currentCDR.CallType)
                {
                    case "Forwarded-Accepted":
                    case "Transferred":
                    {
                        // Picks the first record, in list order, that has a greater SegmentId, the
                        // same DestDN and a DestCallerNumber. A comparison with a null SegmentId
                        // on either side is false, so records with a null SegmentId are never
                        // picked.
                        CDR nextCDR = possibleCDRs.FirstOrDefault(l =>
                            l.SegmentId > currentCDR.SegmentId &&
                            l.DestDN == currentCDR.DestDN &&
                            l.DestCallerNumber != null);
                        
                        if (nextCDR == null) 
                            return;
                        
                        currentChain.Add(nextCDR);
                        currentCDR = nextCDR;
                        break;
                    }
                    case "Answered-Elsewhere":
                    {
                        // For calls answered elsewhere, only a greater SegmentId is needed. DestDN
                        // and DestCallerNumber are not checked.
                        CDR nextCDR = possibleCDRs.FirstOrDefault(l =>
                            l.SegmentId > currentCDR.SegmentId);
                        
                        if (nextCDR == null) 
                            return;
                        
                        currentChain.Add(nextCDR);
                        currentCDR = nextCDR;
                        break;
                    }
                    // Any other CallType ends the chain at the current record.
                    default:
                        return;
                }
            }
        }
        
        /// <summary>
        /// Any exception is only logged, with its message, so FirstPassMethod goes on to the next
        /// chain. Links added before the failure stay in the list.
        /// </summary>
        private void LinkRecordings(CDR firstCDR, List<CDR> currentChain, List<Recording> recordings)
        {
            try
            {
                // Compares each recording's SegmentId with the first CDR's value as set just
                // before this call.
                var callingRecordings = recordings.Where(r => r.SegmentId == firstCDR.SegmentId).ToList();

                if (callingRecordings.Any())
                {
                    switch (callingRecordings.Count)
                    {
                        case 1:
                        {
                            var recording = callingRecordings.First();
                            ProcessSingleRecording(recording, firstCDR, currentChain);
                            break;
                        }
                        case 2:
                            ProcessDoubleRecording(callingRecordings, firstCDR, currentChain);
                            break;
                        default:
                            ProcessMultipleRecordings(callingRecordings, firstCDR, currentChain);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.ERROR, $"Error in LinkRecordings: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Links the recording to the whole chain, from its first CDR to its last. With a
        /// one-record chain, the start and end ids are the same.
        /// </summary>
        private void ProcessSingleRecording(Recording recording, CDR firstCDR, List<CDR> currentChain)
        {
            var lastCDR = currentChain.Last();
            _logger.Log(LogLevel.INFO, $"Single recording found: ExtTime={recording.ExtTime} GroupId={recording.GroupId}");
            
            AddRecordingLink(recording.RecordingId, firstCDR.DisplayId, lastCDR.DisplayId, currentChain, -1);
        }
        
        private void ProcessDoubleRecording(List<Recording> callingRecordings, CDR firstCDR, List<CDR> currentChain)
        {
            var firstRec = callingRecordings[0];
            var secondRec = callingRecordings[1];
            var lastCDR = currentChain.Last();

            // A1 holds when ExtTime is at least GroupId and below EndTime. For example, ExtTime=5,
            // GroupId=3 and EndTime=10 make A1 true.
            bool A1 = firstRec.ExtTime >= firstRec.GroupId && firstRec.ExtTime < firstRec.EndTime;
            bool A2 = firstRec.NodeId.HasValue && firstRec.RecId.HasValue;
            bool B1 = secondRec.ExtTime >= secondRec.GroupId && secondRec.ExtTime < secondRec.EndTime;
            bool B2 = secondRec.NodeId.HasValue && secondRec.RecId.HasValue;
            
            // Links are added only when neither recording's ExtTime lies in its range and both
            // have NodeId and RecId. Every other combination is only logged, and no link is made.
            switch (A1, A2, B1, B2)
            {
                case (false, true, false, true):
                    _logger.Log(LogLevel.INFO,
                        $"Double recording found: FirstRec(ExtTime={firstRec.ExtTime} GroupId={firstRec.GroupId}) SecondRec(ExtTime={secondRec.ExtTime} GroupId={secondRec.GroupId})");
                    
                    AddRecordingLink(firstRec.RecordingId, firstCDR.DisplayId, lastCDR.DisplayId, currentChain, -1);
                    AddRecordingLink(secondRec.RecordingId, firstCDR.DisplayId, lastCDR.DisplayId, currentChain, -1);
                    break;
                    
                default:
                    _logger.Log(LogLevel.INFO,
                        $"Multiple recording found: FirstRec(ExtTime={firstRec.ExtTime} GroupId={firstRec.GroupId}) SecondRec(ExtTime={secondRec.ExtTime} GroupId={secondRec.GroupId})");
                    break;
            }
        }
        
        /// <summary>
        /// Handles three or more recordings.
        /// </summary>
        private void ProcessMultipleRecordings(List<Recording> callingRecordings, CDR firstCDR, List<CDR> currentChain)
        {
            var lastCDR = currentChain.Last();
            _logger.Log(LogLevel.INFO, $"Multiple recording found: {callingRecordings.Count}");

            // Group recordings by CDR ID
            var recordingsByCdr = new Dictionary<int, List<Recording>>();
            
            // Initialize the dictionary with empty lists for each CDR
            foreach (var cdr in currentChain)
            {
                // CDRs with DisplayId -1 get no bucket. If two CDRs share a DisplayId, the second
                // one resets the bucket instead of throwing.
                if (cdr.DisplayId != -1)
                {
                    recordingsByCdr[cdr.DisplayId] = new List<Recording>();
                }
            }
            
            // Assign each recording to at most one CDR
            foreach (var recording in callingRecordings)
            {
                // Recordings missing NodeId or RecId are dropped and never linked.
                if (recording.NodeId.HasValue && recording.RecId.HasValue)
                {
                    // Take the earliest CDR of the chain
                    var bestMatch = currentChain
                        .Where(cdr => cdr.DisplayId != -1)
                        .OrderBy(cdr => cdr.StartTime) // Prefer earlier CDRs
                        .FirstOrDefault();
                    
                    // Null only when every CDR in the chain has DisplayId -1. In that case no
                    // links are made.
                    if (bestMatch != null)
                    {
                        recordingsByCdr[bestMatch.DisplayId].Add(recording);
                    }
                }
            }
            
            // Process each CDR-Recording group
            foreach (var cdrGroup in recordingsByCdr)
            {
                var cdrId = cdrGroup.Key;
                var matchingRecordings = cdrGroup.Value;
                
                if (matchingRecordings.Any())
                {
                    foreach (var recording in matchingRecordings)
                    {
                        // Still records the whole chain's start and end, but also names the CDR
                        // the recording matched.
                        AddRecordingLink(recording.RecordingId, firstCDR.DisplayId, lastCDR.DisplayId, currentChain, cdrId);
                    }
                }
            }
        }
        
        /// <summary>
        /// Every link copies the DisplayIds of all CDRs in the chain, -1 entries included, into a
        /// new list.
        /// </summary>
        private void AddRecordingLink(ulong recordingId, int transactionStartDisplayId, int transactionEndDisplayId, 
            List<CDR> currentChain, int matchedCdrDisplayId)
        {
            // Extract all CDR IDs from the current chain
            var linkedCdrDisplayIds = currentChain.Select(cdr => cdr.DisplayId).ToList();
            
            var link = new RecordingLink 
            {
                RecordingId = recordingId,
                TransactionStartDisplayId = transactionStartDisplayId,
                TransactionEndDisplayId = transactionEndDisplayId,
                LinkedCdrDisplayIds = linkedCdrDisplayIds,
                MatchedCdrDisplayId = matchedCdrDisplayId // -1 means matched to the whole transaction
            };
            
            _recordingLinks.Add(link);
            _logger.Log(LogLevel.INFO, $"Added recording link: Recording {recordingId} -> Transaction L{transactionStartDisplayId} to L{transactionEndDisplayId}, matched CDR: {(matchedCdrDisplayId == -1 ? "whole transaction" : $"L{matchedCdrDisplayId}")}");
        }
        
        /// <summary>
        /// Returns the shared list itself, not a copy, so callers see links added later and can
        /// change the list.
        /// </summary>
        public List<RecordingLink> GetRecordingLinks()
        {
            return _recordingLinks;
        }
    }
}
