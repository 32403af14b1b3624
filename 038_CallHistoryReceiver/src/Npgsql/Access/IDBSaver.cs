/*
 * Declares an async-disposable saver that writes call history records: CDRs, calls, participants,
 * segments, recordings and phone history records. Each save returns a Task of int. Begin and
 * commit calls bracket the saves in a transaction.
 */
using System;
using System.Threading.Tasks;
using CallHistoryReceiver.Metadata;

namespace Npgsql.Access
{
    public interface IDBSaver : IAsyncDisposable
    {
        Task BeginTransaction();

        Task CommitTransaction();

        Task<int> SaveCDR(CDR cdr);
        
        Task<int> SaveCall(Call call);
        
        Task<int> SaveParticipantInfo(ParticipantInfo participantInfo);
                
        Task<int> SaveParticipant(Participant participant);

        /// <summary>
        /// A segment is saved together with the call it belongs to.
        /// </summary>
        Task<int> SaveSegment(Call call, Segment segment);

        Task<int> SaveRecording(Recording rec);
        
        Task<int> SaveRecordingParticipant(RecordingParticipant recordingParticipant);
        
        Task<int> SaveMyPhoneCallHistoryRecord(MyPhoneCallHistoryRecord myPhoneRec);
    }
}
