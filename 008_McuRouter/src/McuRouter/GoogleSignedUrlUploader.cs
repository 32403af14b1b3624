/*
 * Sends a local file in one HTTP PUT to the URL carried by a JRequestAiConversionReply, as a raw
 * octet stream. It uses a client from ApiRequestSender with Config.HTTP_TIMEOUT and can be
 * cancelled through the supplied token source. Only the status code is checked: a non-success code
 * throws, and the response body is never read.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using WMClasses;

namespace McuRouter
{
    class GoogleSignedUrlUploader
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        public JRequestAiConversionReply Reply { get; private set; }
        public string LocalFileName { get; private set; }
        public CancellationTokenSource TokenSource { get; private set; }

        public GoogleSignedUrlUploader(JRequestAiConversionReply reply, string localFileName, CancellationTokenSource tokenSource)
        {
            Reply = reply;
            LocalFileName = localFileName;
            TokenSource = tokenSource;
        }

        /// <summary>
        /// The FileStream is owned by StreamContent and closed when the request message is
        /// disposed, and a missing file throws before any request is sent.
        /// </summary>
        public async Task UploadAsync()
        {
            using HttpClient ht = ApiRequestSender.GetClient(Config.HTTP_TIMEOUT);
            using HttpRequestMessage hreq = new(HttpMethod.Put, Reply.Url);

            // serve un Stream non nullo
            hreq.Content = new StreamContent(new FileStream(LocalFileName, FileMode.Open, FileAccess.Read, FileShare.Read));
            hreq.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using HttpResponseMessage resp = await ht.SendAsync(hreq, HttpCompletionOption.ResponseHeadersRead, TokenSource.Token);
            // ResponseHeadersRead lets the call return as soon as the headers arrive, which is
            // enough because only the status is used.
            MyLog.Info("GoogleSignedUrlUploader returned {0}", resp.StatusCode);
            if (resp.IsSuccessStatusCode == false)
            {
                // ERRORE PUT
                throw new Exception("GoogleSignedUrlUploader upload request failed");
            }
        }
    }
}
