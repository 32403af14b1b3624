/*
 * Describes one file shared in a meeting (time, name, content hash, size, URL, how it arrived) and
 * serialises it to JSON. The time comes in as a MySQL-format string and is parsed once in the
 * constructor. Only a document built from a Meeting object can add the whiteboard path, so the
 * choice of constructor decides whether url_whiteboard appears.
 */
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class Document : IJsonConvertible
    {
        public DateTime DocDateTime;
        public string Filename;
        public string Hash;
        public long Size;
        public string Url;
        public string Method;  //upload, download, poll
        public string MeetingId;
        private readonly Meeting Meeting;

        public Document(string meetingId, string docDateTime, string filename, string hash, long size, string url, string method)
        {
            Meeting = null;
            MeetingId = meetingId;
            DocDateTime = CMUtils.MySqlToDateTime(docDateTime);
            Filename = filename;
            Hash = hash;
            Size = size;
            Url = url;
            Method = method;
        }

        /// <summary>
        /// meeting must be non-null, because its MeetingId is read at once.
        /// </summary>
        public Document(Meeting meeting, string docDateTime, string filename, string hash, long size, string url, string method)
        {
            Meeting = meeting;
            MeetingId = Meeting.MeetingId;
            DocDateTime = CMUtils.MySqlToDateTime(docDateTime);
            Filename = filename;
            Hash = hash;
            Size = size;
            Url = url;
            Method = method;
        }

        public async Task FromJsonConvertibleAsync(JObject jo)
        {
            await Task.CompletedTask;
        }

        public JObject ToJson()
        {
            // hashname is the hash plus the original extension, e.g. hash abc for report.pdf gives
            // abc.pdf, and public is false only when Method is poll.
            JObject j = new()
            {
                {"datetime", CMUtils.DateTimeToMySql(DocDateTime) },
                {"filename", Filename },
                {"hashname", Hash + Path.GetExtension(Filename) },
                {"size", Size },
                {"method", Method },
                {"meetingid", MeetingId },
                {"public", Method != "poll" }
            };
            // The path is /docs/, then a directory that CMUtils.GenerateUploadDirectory derives
            // from the portal FQDN, meeting id and the two configured salts, then the hashed file
            // name.
            if (Meeting != null)
            {
                j["url_whiteboard"] = "/docs/" + CMUtils.GenerateUploadDirectory(Portal.PbxFqdn, Config.PortalSaltString, Meeting.MeetingId, Config.MeetingIdSaltString) + "/" + Hash + Path.GetExtension(Filename);
            }
            return j;
        }

        public Task<JObject> ToJsonConvertibleAsync()
        {
            return Task.FromResult(ToJson());
        }
    }
}
