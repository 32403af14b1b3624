/*
 * Registers a file that a storage server is about to store for a meeting and tells it where to put
 * it. The filename is shortened if needed, the session must map to a running meeting, and the
 * extension must be present and not blocked. The relative destination path is then built from the
 * portal, meeting and session, an upload record with the full HTTPS URL is written, and the path
 * is returned. Any failure is answered with the exception message.
 */
using DataLayer;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace McuRouter
{
    /*
     * Java object structure:
     * filename (original filename)
     * sessionid
     * hash
     * size
     */

    public class ReceiveStoragePutFileRequest
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public static async Task CreateAsync(JObject jo, Storage storage)
        {
            try
            {
                var sessionId = (string)jo["details"]["sessionid"];
                var hash = (string)jo["details"]["hash"];
                var filename = (string)jo["details"]["filename"];
                var size = (long)jo["details"]["size"];
                // Names longer than 254 characters keep their extension and lose characters from
                // the base: for a .pdf file the base is cut to 249 characters, giving 253 in
                // total.
                if (filename.Length > 254)
                {
                    var noext = Path.GetFileNameWithoutExtension(filename);
                    var ext = Path.GetExtension(filename);
                    filename = noext[0..(254 - ext.Length - 1)] + ext;
                }

                var MD = await SM.Meetings.Get(sessionId);
                if (MD == null)
                {
                    throw new Exception("SessionId not found");
                }
                // Generate destination URL
                var ext2 = Path.GetExtension(filename)?.Replace(".", "").ToLowerInvariant();
                // A file with no extension is refused, just like one whose lowercased extension is
                // in Config.BlockedExtensions.
                if (String.IsNullOrEmpty(ext2) || Config.BlockedExtensions.IndexOf(ext2) >= 0)
                {
                    MyLog.Info("Denied upload for file extension {0}", ext2);
                    throw new Exception(String.Format("File extension type not allowed: {0}",ext2));
                }
                var uploadDir = CMUtils.GenerateUploadDirectory(Portal.PbxFqdn, Config.PortalSaltString, MD.Meeting.MeetingId, Config.MeetingIdSaltString, MD.SessionId, Config.SessionIdSaltString);
                uploadDir = uploadDir + "/" + hash + "." + ext2;
                var extUrl = CMUtils.ForceUrlWithHttps(Config.StorageServerUrl) + "/" + uploadDir;
                var reply = new JObject {
                        { "destination", uploadDir },
                        { "filename", filename },
                        { "meetingid", MD.Meeting.MeetingId }
                };

                var dataLayer = DataLayerFactory.Create(SM.TokenSource.Token);
                // The record is written before the reply, so if writing it fails the storage
                // server gets an error reply and no destination.
                await dataLayer.UploadsCreate(hash, filename, sessionId, MD.Meeting.MeetingId, size, extUrl);

                await storage.TrySendAsync(RemoteServiceReply.CreateResponse(jo, "", reply));
                return;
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
