/*
 * Stores files uploaded during meeting sessions, grouped by session ID, with each file kept as a
 * JSON record keyed by its hash. AddFile writes under the base list's lock and saves afterwards.
 * Lookups and deletes go through the base Get and Remove.
 */
using NLog;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class SharedMemoryUploadedFile : StoredLockedList<UploadedFileData>
    {
        public SharedMemoryUploadedFile(string fileName) : base(fileName)
        {
        }

        public async Task DeleteBySessionId(string sessionId)
        {
            // Removes the whole session entry, so all of that session's files go at once.
            await Remove(sessionId);
        }

        public async Task<JObject> GetBySessionHash(string sessionId, string hash)
        {
            UploadedFileData fd = await Get(sessionId);
            // Returns an empty object, never null, when the session or the hash is unknown, so
            // callers must check for missing fields rather than for null.
            if (fd != null && fd.FileList.TryGetValue(hash, out JObject jo))
            {
                return jo;
            }
            else
            {
                return new JObject();
            }
        }

        public async Task AddFile(string meetingId, string sessionId, DateTime docDateTime, string filename, string hash, long length, string url, string method)
        {
            await semaphoreSlim.WaitAsync();

            try
            {
                // The first file of a session creates its entry. A later file with the same hash
                // replaces the earlier record instead of adding a second one.
                var fdObj = ItemList.TryGetValue(sessionId, out UploadedFileData fd);
                if (!fdObj)
                {
                    fd = new UploadedFileData();
                    ItemList[sessionId] = fd;
                }
                fd.FileList[hash] = new JObject
                {
                    { "meetingid", meetingId },
                    { "sessionid", sessionId },
                    { "docdatetime", CMUtils.DateTimeToMySql(docDateTime) },
                    { "filename", filename },
                    { "hash", hash },
                    { "size", length },
                    { "url", url },
                    { "method", method }
                };
            }
            catch (Exception e)
            {
                MyLog.Error("AddFile: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            // Saving happens after the lock is released, and it still runs when building the
            // record failed and was logged.
            SaveToFile();
        }
    }
}
