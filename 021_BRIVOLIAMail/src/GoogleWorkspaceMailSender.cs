/*
 * Sends a mail message through the Gmail API as a given user. It first opens a resumable upload
 * session, then PUTs the raw RFC 822 message to the URI that comes back. A single GmailService is
 * cached under a lock and rebuilt whenever the requested user's credential differs, so calls that
 * alternate between users keep replacing it. Dispose releases the cached service and the
 * placeholder stream.
 */
using System.Net;
using Integration.Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Http;
using Google.Apis.Services;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Mail
{
    internal sealed class GoogleWorkspaceMailSender : IGoogleWorkspaceMailSender, IDisposable
    {
        private const int DefaultMaxRetry = 3;
        private readonly Stream nonSeekableFakeStream;
        private readonly IGoogleCredentialsManager _credentialsManager;
        private readonly Google.Apis.Http.IHttpClientFactory _httpClientFactory;
        private readonly ILogger<GoogleWorkspaceMailSender> _logger;
        private readonly object _sync;
        private GmailService? _gmailService;

        public GoogleWorkspaceMailSender(IGoogleCredentialsManager credentialsManager, Google.Apis.Http.IHttpClientFactory httpClientFactory,
            ILogger<GoogleWorkspaceMailSender> logger)
        {
            _credentialsManager = credentialsManager;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            nonSeekableFakeStream = new NonSeekableStream();
            _sync = new object();
        }

        /// <summary>
        /// Fetches the send-only credential for the user on every call and compares it with the
        /// cached service's initializer; the service is reused only when the two are equal.
        /// </summary>
        private GmailService GetServiceForUsername(string userName)
        {
            lock (_sync)
            {
                var credential = _credentialsManager.GetCredential(userName, new[] { "https://www.googleapis.com/auth/gmail.send" });
                if (_gmailService == null || !_gmailService.HttpClientInitializer.Equals(credential))
                {
                    _gmailService = new GmailService(new BaseClientService.Initializer
                    {
                        ApplicationName = StaticVersion.UserAgent,
                        HttpClientFactory = _httpClientFactory,
                        HttpClientInitializer = credential
                    });
                }

                return _gmailService;
            }
        }

        public async Task SendAsync(string userName, SollavexMessage message, CancellationToken cancellationToken)
        {
            var gmailService = GetServiceForUsername(userName);
            var messagesResource = gmailService.Users.Messages;
            // https://developers.google.com/gmail/api/guides/uploading#resumable
            // Initiate upload with empty message to then PUT raw content
            var  uploadRestartLeft = DefaultMaxRetry;
            try
            {
                while (true)
                {
                    // The request carries no metadata and a placeholder stream. It only starts the
                    // session, and its own upload is never run.
                    var sendRequest = messagesResource.Send(null, "me", nonSeekableFakeStream, "message/rfc822");
                    var uploadUri = await sendRequest.InitiateSessionAsync(cancellationToken);

                    // The content is rebuilt on each attempt, so each PUT converts the message
                    // afresh.
                    using var content = new GoogleWorkspaceUploadContent(userName, message);
                    var httpClient = gmailService.HttpClient;
                    using var messageResponse = await httpClient.PutAsync(uploadUri, content, cancellationToken);

                    var statusCode = messageResponse.StatusCode;
                    // NotFound or Gone starts over with a new session. With the counter at 3, the
                    // first two such replies continue the loop, and the third drops it to 0 and
                    // falls through, so at most three PUTs are made.
                    switch (statusCode)
                    {
                        case HttpStatusCode.NotFound:
                        case HttpStatusCode.Gone:
                        {
                            if (--uploadRestartLeft > 0)
                              continue;
                        }
                        break;
                    }

                    // Any other non-success status, including a third NotFound or Gone, throws
                    // here; a success returns.
                    messageResponse.EnsureSuccessStatusCode();

                    return;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "The exception during sending an email");
                throw;
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _gmailService?.Dispose();
            }

            nonSeekableFakeStream.Dispose();
        }
    }
}
