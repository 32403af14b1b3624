/*
 * Reads the session, names, size and timestamp from a storage server's upload notice.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter
{
    public class ReceiveStorageUploadFileRequest
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public static async Task CreateAsync(JObject jo, Storage storage)
        {
            // A missing details field or a value that fails to convert throws, and the catch
            // answers the storage server with a reply whose error is the exception message; a
            // cancelled operation exits without any reply.
            try
            {
                var sessionId = (string)jo["details"]["sessionid"];
                var filename = (string)jo["details"]["filename"];
                var hashname = (string)jo["details"]["hashname"];
                var size = (long)jo["details"]["size"];
                var dateTime = CMUtils.MySqlToDateTime((string)jo["details"]["datetime"]);

            }
            catch (OperationCanceledException)
            {
                // just leave
                return; //exit out of task         
            }
            catch (Exception exc)
            {
                MyLog.Error(exc.Message);
                await storage.TrySendAsync(RemoteServiceReply.CreateResponse(jo, exc.Message, null));
            }
        }
    }
}
