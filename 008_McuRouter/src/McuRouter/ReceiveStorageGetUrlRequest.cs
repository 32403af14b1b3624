/*
 * Answers a storage server's request for where an uploaded file can be fetched. The session must
 * belong to a running meeting, and an upload record must exist for that session and hash. The
 * download location is then built from the portal, meeting and session base URL plus the hash and
 * the stored file's extension. Failures, including a blocked extension, go back as a reply
 * carrying the exception message.
 */
using DataLayer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace McuRouter
{
    public class ReceiveStorageGetUrlRequest
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public static async Task CreateAsync(JObject jo, Storage storage)
        {
            try
            {
                var sessionId = (string)jo["details"]["sessionid"];
                var hash = (string)jo["details"]["hash"];
                var filename = (string)jo["details"]["filename"];

                var MD = await SM.Meetings.Get(sessionId);
                if (MD != null)
                {
                    var dataLayer = DataLayerFactory.Create(SM.TokenSource.Token);
                    var details = await dataLayer.UploadsGet(sessionId, hash);
                    if (details.Count > 0)
                    {
                        var uploadDir = CMUtils.GenerateUploadBaseUrl(Portal.PbxFqdn, Config.PortalSaltString, MD.Meeting.MeetingId, Config.MeetingIdSaltString, sessionId, Config.SessionIdSaltString);
                        // The extension is taken from the stored filename, stripped of its dot and
                        // lowercased, so Report.PDF gives pdf, and it is checked against
                        // Config.BlockedExtensions in that form.
                        var ext = Path.GetExtension((string)details["filename"])?.Replace(".", "").ToLowerInvariant();
                        if (Config.BlockedExtensions.IndexOf(ext) >= 0)
                        {
                            MyLog.Info("Denied upload for file extension " + ext);
                            throw new Exception("File extension type not allowed: "+ext);
                        }
                        // The stored object is named by hash, not by its original name: hash ab12
                        // with extension pdf gives base/ab12.pdf, while the original name is
                        // returned separately as filename.
                        uploadDir = uploadDir + "/" + hash + "." + ext;
                        // Get URL for GET operation
                        var data = new JObject {
                            { "destination", uploadDir },
                            { "filename", details["filename"] },
                            { "meetingid", MD.Meeting.MeetingId }
                        };
                        await storage.TrySendAsync(RemoteServiceReply.CreateResponse(jo, "", data));
                    }
                    else
                        throw new Exception("File not found");
                }
                else
                    throw new Exception("Meeting Not Found");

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
