/*
 * Keeps conversion schedule records in a file-backed list keyed by session id. Its bulk deletes
 * pick rows from a snapshot, then remove them and save once under the base class semaphore. Keys
 * that are already gone are skipped by Remove.
 */
using System.Runtime.Intrinsics.X86;

namespace McuRouter
{
    public class SharedMemoryConverterSchedule : StoredLockedList<ConverterScheduleData>
    {
        public SharedMemoryConverterSchedule(string fileName) : base(fileName)
        {
        }

        /// <summary>
        /// Removes entries that have Ended, have Reschedule 0 and finished before the cutoff. With
        /// a 10:00 cutoff, an ended entry that finished at 09:00 goes, but the same entry with
        /// Reschedule 1 stays.
        /// </summary>
        public async Task DeleteOlder(DateTime olderFinishTimeStamp)
        {
            List<ConverterScheduleData>? tempList = await SM.ConverterSchedule.GetAll();

            var rows = tempList.Where(
                x =>    x.Status == (int)ConvSchedStat.Ended
                     && x.Reschedule == 0 
                     && x.FinishTimeStamp < olderFinishTimeStamp
                    ).ToList();

            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (var item in rows)
                {
                    _ = ItemList.Remove(item.SessionId);
                }

                SaveToFile();
            }
            catch (Exception ex)
            {
                MyLog.Error("DeleteOlder: " + ex.Message);
            }
            finally
            {
                _ = semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Removes every entry for the meeting id, and the file is rewritten even when none
        /// matched.
        /// </summary>
        public async Task DeleteByMeetingId(string meetingId)
        {
            List<ConverterScheduleData>? tempList = await SM.ConverterSchedule.GetAll();

            var rows = tempList.Where(x => x.MeetingId == meetingId).ToList();

            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (var item in rows)
                {
                    _ = ItemList.Remove(item.SessionId);
                }

                SaveToFile();
            }
            catch (Exception ex)
            {
                MyLog.Error("DeleteByMeetingId: " + ex.Message);
            }
            finally
            {
                _ = semaphoreSlim.Release();
            }
        }
    }
}
