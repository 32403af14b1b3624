/*
 * Implements a client channel that talks to a server over HTTP: each request is serialized to a
 * binary body, POSTed to ServerUri through the shared wsChannel client, and the reply is
 * deserialized back. A semaphore lets only one request through at a time, and requests other than
 * Login and Logout are refused until IsAuthenticated is set. Logging in takes two Login round
 * trips. The first fetches a nonce. The second sends an MD5 hash of the password plus that nonce,
 * and on success a hash over the second nonce becomes the key for a long-lived notification
 * stream. A background task reads that stream, raises ServerEvent for each length-prefixed
 * message, and on any exit clears the session and raises Disconnected. LoginWithToken skips the
 * handshake and takes a session id and hash directly.
 */
using System;
using System.IO;
using System.Runtime;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MyPhone.Notifications;
using ProtoBuf;
using System.Text;
using System.Reflection;
using GenericUtilsNet;
using MyPhoneClientChannelNet.Interfaces;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace MyPhoneClientChannelNet.Implementation
{

    internal class ClientChannelImpl : IClientChannel, IDisposable
    {
        /// <param name="uris">uri of MyPhoneAppHandler</param>
        internal ClientChannelImpl(Uri uris, ILogger logger, string userAgent, bool checkRevocation = false)
        {
            Logger = logger;
            this.userAgent = userAgent;
            this.checkRevocation = checkRevocation;

            // This one handler is shared by every HttpClient built in CreateHttpClient, and its
            // cookies for Uri are expired before a fresh login; gzip and deflate replies are
            // decompressed transparently.
            _handler = new HttpClientHandler 
            {
                CheckCertificateRevocationList = checkRevocation,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            // Uri is the fixed login endpoint, while ServerUri is set only once a login step or
            // LoginWithToken picks it, and is where service requests actually go.
            Uri = uris;
            _messageFactory = new ClientMessageFactory();
        }

        #region Events
        /// <summary>
        /// Raised from the notification reader task, not from the thread that made a request.
        /// </summary>
        public event ServerEventHandler ServerEvent;
        public event ChannelErrorHandler Error;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<LoginInfoEventArgs> LoggedIn;
        #endregion

        #region IClientChannel
        public ILogger Logger { get; set; }

        public string ClientInfo { get; set; }
        public string ClientVersion { get; set; }
        public Version MinimalProtocolVersion { get; set; }
        public Version MinimalPbxVersion { get; set; }

        /// <summary>
        /// Set by a successful second login or by LoginWithToken; cleared by logout, CheckLoggedIn
        /// failures, Dispose and every exit of the notification reader.
        /// </summary>
        public bool IsAuthenticated { get; private set; }

        public string SessionId { get; private set; }

        /// <summary>
        /// These counters only grow and are reset to zero only in Dispose; notification bytes
        /// include two per header line for the stripped CRLF.
        /// </summary>
        public long NotificationBytesReceived { get; private set; }
        public long ServiceBytesReceived { get; private set; }
        public long ServiceBytesSent { get; private set; }
        /// <summary>
        /// Milliseconds; the notification reader waits twice this long for each header line, so the
        /// default gives 40 seconds, and a successful second login may overwrite it.
        /// </summary>
        public int AddpTimeout { get; set; } = 20000;

        /// <summary>
        /// Syncronises Request in streaming connection-based transport
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        /// <summary>
        /// Synchronizes Dispose()
        /// </summary>
        private readonly object syncDispose = new();

        /// <summary>
        /// Current server path
        /// </summary>
        protected Uri ServerUri { get; private set; }

        /// <summary>
        /// Timeout for reading an incomplete notification data block
        /// </summary>
        private static readonly TimeSpan DataBlockReadTimeout = TimeSpan.FromSeconds(40);  

        /// <summary>
        /// Uri of the server
        /// </summary>
        protected Uri Uri { get; }

        /// <summary>
        /// calculated hash of server's password 
        /// </summary>
        private string Md5pass { get; set; }

        /// <summary>
        /// Web channel for /service requests
        /// </summary>
        private System.Net.Http.HttpClient wsChannel;

        /// <summary>
        /// Our listening thread for notification (long lasting) requests
        /// </summary>
        private CancellationTokenSource thNotif;

        /// <summary>
        /// Factory to serialize / deserialize messages
        /// </summary>
        private readonly ClientMessageFactory _messageFactory;

        /// <summary>
        /// Kept after LoginAsync so DoLogin can redo the whole handshake on Reconnect; cleared only
        /// by Dispose.
        /// </summary>
        private string _user;
        private string _password;

        /// <summary>
        /// HttpClient messagehandler
        /// </summary>
        protected readonly HttpClientHandler _handler;
        private readonly string userAgent;
        private readonly bool checkRevocation;

        /// <summary>
        /// Request that will be sent on Disponse
        /// </summary>
        private static readonly Logout _logout = new Logout();
        #endregion

        #region events

        /// <summary>
        /// Raises the <see cref="Connected"/> event.
        /// </summary>
        protected virtual void OnConnected()
        {
            this.Connected.SafeInvoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the <see cref="Disconnected"/> event.
        /// </summary>
        protected virtual void OnDisconnected()
        {
            Disconnected.SafeInvoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the <see cref="ServerEvent"/> event.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void OnServerEvent(IExtensible message)
        {
            Logger.LogDebug("OnServerEvent({Message})", message);

            // Handlers run synchronously on the notification reader task, so a slow handler delays
            // reading the next message, and an exception thrown by a handler ends the reader,
            // which raises Error and then Disconnected.
            ServerEvent?.Invoke(this, message);
        }

        /// <summary>
        /// Raises the <see cref="Error"/> event.
        /// </summary>
        /// <param name="args">The <see cref="MyPhoneClientChannelNet.Interfaces.ChannelErrorArgs"/> instance containing the event data.</param>
        protected virtual void OnError(ChannelErrorArgs args)
        {
            Error?.Invoke(this, args);
        }

        protected virtual void OnLoggedIn(LoginInfoEventArgs args)
        {
            LoggedIn.SafeInvoke(this, args);
        }
        #endregion

        /// <summary>
        /// Taken from the second LoginInfo; 0 when the server sends no license type.
        /// </summary>
        public int LicenseType { get; private set; }

        #region Request on running channel
        /// <summary>
        /// Sends a request and receives a response over a established channel.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The IExtensible response over custom binary contract.</returns>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown when sending non-login request without active session</exception>
        public IExtensible Request(IExtensible request)
        {
            try
            {
                Logger.LogDebug("Request({Request})", request);
                // Blocks the caller on the async path, and running it through Task.Run keeps
                // DoRequestAsync's continuations off any synchronization context the caller holds.
                return Task.Run(() => DoRequestAsync(request)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Request failed");
                OnError(new ChannelErrorArgs("Cannot send request: " + request.GetType().Name, e, request));
                // Disconnected is raised here only when no notification task was ever started;
                // once one exists, its own exit raises Disconnected instead.
                if (thNotif == null)
                {
                    Logger.LogInformation("Request({Request}) triggering Disconnected", request);
                    OnDisconnected();
                }

                // The caller still receives the original exception after Error has been raised.
                throw;
            }
        }

        /// <summary>
        /// 1.throws exception if logout/login request doesn't get response
        /// in other ClientMessages response==null where server decided not to respond but it was recieved
        /// 2. throws exception if Logininfo returned instead of expected response. LI means that user wasn't signed in
        /// </summary>
        private void CheckLoggedIn(IExtensible request, IExtensible response)
        {
            // A null reply, or a LoginInfo answering anything but a Login, means the session is
            // gone. Cancelling the notification token makes the reader exit, and its finally block
            // raises Disconnected. For example, a non-login request answered by a LoginInfo with
            // IsAuthenticated=false throws with the server's validation message.
            if (response == null || (response is LoginInfo && !(request is Login)))
            {
                if (thNotif != null && !thNotif.IsCancellationRequested)
                {
                    IsAuthenticated = false;
                    thNotif.Cancel();                                                
                }
                if (response is LoginInfo li) throw new InvalidOperationException($"Response: {li.ValidationMessage}. IsAuthenticated={li.IsAuthenticated}");
                throw new InvalidOperationException("Request " + request.GetType().Name + " failed. Remote host does not respond.");
            }
        }

        /// <summary>
        /// Sends request to established connection over given channel
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<IExtensible> RequestAsync(IExtensible request)
        {
            try
            {
                Logger.LogDebug("Request({Request})", request);

                //response can be null if the notification channel signals that it has lost its authentication
                //or if the service web channel (sub optimal case) has lost its authentication
                //in rare cases, the server becomes unreachable while it's sending a long response so we check for null in CheckLoggedIn
                var response = await DoRequestAsync(request).ConfigureAwait(false);
                return response;
            }
            catch(Exception e)
            {
                Logger.LogError(e, "Request failed");
                OnError(new ChannelErrorArgs("Cannot send request: " + request.GetType().Name, e, request));
                // Same rule as in Request: Disconnected is raised here only while no notification
                // task exists.
                if (thNotif == null)
                {
                    Logger.LogInformation("RequestAsync({Request}) triggering Disconnected", request);
                    OnDisconnected();
                }

                throw;
            }  
        }

        /// <summary>
        /// WorkHorse of this ClientChannel - for writing on established channel with semaphore. Equivalent of RequestAsynsc
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private async Task<IExtensible> DoRequestAsync(IExtensible request)
        {
            // Only one request is in flight at a time and other callers wait here, including the
            // second Login step; the first Login step bypasses this path by calling SendRequest
            // directly.
            await _semaphore.WaitAsync();
            try
            {
                // Before authentication only Login and Logout pass, which is what lets the second
                // login step go through this method.
                if (!IsAuthenticated && !(request is Login || request is Logout _))
                {
                    throw new InvalidOperationException("Request " + request.GetType().Name + " cannot be sent without logging in");
                }

                // ServerUri is set by the first login step or by LoginWithToken, so a request made
                // before either one fails here.
                if (ServerUri == null || wsChannel == null)
                {
                    throw new InvalidOperationException("ServerUri or channel are null");
                }
                var res = await SendRequest(request, ServerUri, wsChannel).ConfigureAwait(false);
                
                Logger.LogDebug("Response = {Result}", res);
                CheckLoggedIn(request, res);
                return res;  
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Query server using HTTPClient on a given channel
        /// </summary>
        /// <param name="request"></param>
        /// <param name="uri"></param>
        /// <param name="client"></param>
        /// <returns></returns>
        private async Task<IExtensible> SendRequest(IExtensible request, Uri uri, HttpClient client)
        {
            // Byte counters are updated only after a success status, so failed requests leave them
            // unchanged.
            var toSend = ClientMessageFactory.Serialize(request);
            using var message = new ByteArrayContent(toSend);
            message.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            Logger.LogDebug("ClientChannelImpl.SendRequest({Request}) started", request);
            using var hreq = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = message,
                Version = new Version(2, 0)
            };
            using var response = await client.SendAsync(hreq);
            // Any non-2xx status becomes a plain Exception with no status detail, which callers
            // see through the error path of Request or RequestAsync.
            if (!response.IsSuccessStatusCode)
                throw new Exception("Cannot connect");
            var buffContentResponse = await response.Content.ReadAsByteArrayAsync();

            ServiceBytesSent += toSend.Length;
            if (buffContentResponse!=null) ServiceBytesReceived += buffContentResponse.Length;

            // A null body yields a null response, which CheckLoggedIn treats as an unresponsive
            // server.
            var res = buffContentResponse == null ? null : ClientMessageFactory.Deserialize(buffContentResponse, buffContentResponse.Length);
            Logger.LogDebug("ClientChannelImpl.SendRequest({Request}) finished", request);
            return res;
        }

        #endregion

        /// <param name="uri">usually /APPHANDLER?service.login</param>
        /// <param name="sessionId">CRM Session key</param>
        /// <param name="pass">CRM passr</param>
        public void LoginWithToken(Uri uri, string sessionId, string pass)
        {
            // No handshake happens here: pass is used as-is as the hash in the notification URL,
            // and the session id travels as a MyPhoneSession header on every service request.
            // IsAuthenticated is set before DoConnect because the reader stops at once when it
            // finds it false.
            SessionId = sessionId;
            Md5pass = pass;
            ServerUri = uri;
            IsAuthenticated = true;
            wsChannel = CreateHttpClient(sessionId);
            DoConnect();

        }

        public Task<LoginInfo> LoginAsync(string user, string password)
        {
            // A second login on an authenticated channel is refused, so logout comes first; the
            // credentials are stored for DoLogin and any later Reconnect.
            if (String.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }
            if (IsAuthenticated)
            {
                throw new InvalidOperationException("Channel is logged in already");
            }
            _user = user;
            _password = password;
            return DoLogin();
        }
        #region TestForDLLRefactoring
        private HttpClient CreateHttpClient(string sessionId = null)
        {
            // Every client built here wraps the shared _handler, so cookies and the revocation
            // setting are common to all of them.
            var httpClient = new HttpClient(_handler);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
            if (sessionId != null)
            {
                httpClient.DefaultRequestHeaders.Add("MyPhoneSession", sessionId);
            }
            return httpClient;
        }

        /// <summary>
        /// Sends the 1st login message to the server Uri
        /// </summary>
        /// <param name="loginMessage"></param>
        /// <returns></returns>
        private async Task<LoginInfo> SendStageOneLoginToServeralUriSimultaneously(Login loginMessage)
        {
            // Maps each pending login task to the endpoint and client it used, so the winner's
            // endpoint can become ServerUri and any losers can be logged out on their own client;
            // here it holds one entry, for Uri.
            var tasksDict = new Dictionary<Task<IExtensible>, Tuple<Uri, HttpClient>>();

            // A fresh client is created only on first use; an existing one has its pending
            // requests cancelled and its cookies for Uri expired, so the new login does not carry
            // an old session cookie.
            if (wsChannel == null) {
                wsChannel = CreateHttpClient();
            }
            else
            {
                //it is assumed that wsChannel is currently blocked/waiting for notifications
                wsChannel.CancelPendingRequests();

                //expire all cookies
                _handler.CookieContainer.GetCookies(Uri).Cast<Cookie>()
                    .ToList().ForEach(c => c.Expired = true);
            }

            var tsk = SendRequest(loginMessage, Uri, wsChannel);
            tasksDict[tsk] = Tuple.Create(Uri, wsChannel);
            
            var tasks = tasksDict.Keys.ToList();
            // A faulted task is dropped and the loop goes on, and once every task has faulted the
            // method returns null. With the single task here, a failed first login request
            // therefore yields null rather than an exception, and DoLogin reports that no endpoint
            // answered.
            while (tasks.Count > 0)
            {
                // Identify the first task that completes.
                var completedTask = await Task.WhenAny(tasks).ConfigureAwait(false);
                if (completedTask.IsFaulted)
                {
                    tasks.Remove(completedTask);
                    continue;
                }
                
                tasks.Remove(completedTask);
                //release all others tasks if any
                foreach (var tsk1 in tasks)
                {
                    var contextUri = tasksDict[tsk1].Item1;
                    var contextClient = tasksDict[tsk1].Item2;
                    tsk1.ContinueWith(async x =>
                    {
                        if (x.IsFaulted) return;
                        try
                        {
                            await SendRequest(new Logout(), contextUri, contextClient).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "Request failed");
                        }
                    }, TaskScheduler.Default);
                }

                //set salient URI and _wsChannel
                ServerUri = tasksDict[completedTask].Item1;
 
                // A reply that is not a LoginInfo becomes null here.
                return await completedTask as LoginInfo;
            }
            // no LI response in any way, pass null to disconnectEvent
            return null;
        }
        #endregion


        /// <summary>
        /// Worker thread performing actual login/authentication procedure
        /// upon response of the first LoginInfo (only in case if everything is correct)
        /// login procedure invokes OnLoggedIn event and starts notification thread
        /// </summary>
        /// <returns></returns>
        internal async Task<LoginInfo> DoLogin()
        {
            // Without stored credentials, as on a Reconnect before any LoginAsync or after
            // Dispose, nothing is sent and null is returned.
            if (string.IsNullOrEmpty(_user))
            {
                //shouldn't be stopped here bc OnError and OnDisconnect are not expected to work anyway 
                return null;
            }
            // The old hash and flag are cleared first so that, until the handshake succeeds, only
            // Login and Logout requests pass DoRequestAsync.
            Md5pass = null;
            IsAuthenticated = false;
            // The first Login carries no password, and the server answers with a nonce to hash
            // against; when ClientInfo is empty, this assembly's full name is sent instead.
            var firstLogin = new Login
            {
                User = _user,
                Password = null,
                ClientVersion = ClientVersion,
                //so far only version 3.1 support password hashing so it is hardcoded here
                ProtocolVersion = "3.1",
                ClientInfo = !string.IsNullOrEmpty(ClientInfo) ? ClientInfo : typeof(ClientChannelImpl).GetTypeInfo().Assembly.GetName().ToString()
            };

            Logger.LogInformation("1st login sending: User={User}", firstLogin.User);

            var firstLi = await SendStageOneLoginToServeralUriSimultaneously(firstLogin);
            if (firstLi == null)
            {
                Logger.LogError("Cannot login to any enpoint: [{UrisList}]", Uri); 
                return null;
            }

            // A first reply without a nonce means the handshake was refused, so Disconnected is
            // raised here; a null first reply returns null without raising it.
            if (string.IsNullOrEmpty(firstLi.Nonce))
            {
                Logger.LogError("Loginfo recieved:{Li} - triggering Disconnected", firstLi);
                OnDisconnected();
                return null;
            }
            return await Process1LoginResponse(firstLi).ConfigureAwait(false);
        }

        /// <summary>
        /// Validate and based on firstLi values produce and send second Login message to verify first login
        /// </summary>
        /// <param name="li1">Loginifno returned by server as a result of the 1st login message </param>
        /// <returns>LoginInfo returned by server as a result of the 2nd  login message</returns>
        /// <exception cref="InvalidOperationException"></exception>
        internal async Task<LoginInfo> Process1LoginResponse(LoginInfo li1)
        {
            Logger.LogInformation("1st login response: {Li1}", li1);

            // new Version throws on a missing or malformed server version, and the exception
            // reaches the caller. For example, a minimum of 3.1 against a server reporting 3.0
            // ends the login with null.
            if (MinimalProtocolVersion != null && MinimalProtocolVersion > new Version(li1.ServerVersion))
            {
                Logger.LogError("ProtocolVersion {ServerVersion} of remote Server is less than expected {MinimalServerVersion}. Connection is not possible",
                    li1.ServerVersion, MinimalProtocolVersion);
                return null;
            }

            if (MinimalPbxVersion != null && MinimalPbxVersion > new Version(li1.PbxVersion))
            {
                Logger.LogError("PbxVersion {ServerVersion} of remote Server is less than expected {MinimalServerVersion}. Connection is not possible",
                    li1.PbxVersion, MinimalPbxVersion);
                return null;
            }
            
            string res;

            var secondLogin = new Login();
            // The password itself is never sent: the hash covers the password followed by the
            // nonce, so password "p" and nonce "n" hash the string "pn".
            res = _password + li1.Nonce;
            secondLogin.User = _user;
            Md5pass = GenericUtilsNet.Utilities.CalcMD5Hash(res, true);
            secondLogin.Password = Md5pass;

            Logger.LogInformation("2nd login sending: User={User}", secondLogin.User);

            // Sent through RequestAsync, so it waits on the semaphore and passes CheckLoggedIn,
            // where a LoginInfo reply is accepted because the request is a Login.
            var secondLi = (await RequestAsync(secondLogin)) as LoginInfo;
            if (secondLi != null)
            {
                Logger.LogInformation("2nd login response: {Li}", secondLi);

                // Update and server version values are copied from the first reply so that
                // LoggedIn subscribers see them on the returned LoginInfo.
                secondLi.UpdateAvailable = li1.UpdateAvailable;
                secondLi.ServerVersion = li1.ServerVersion;
                IsAuthenticated = secondLi.IsAuthenticated != null && secondLi.IsAuthenticated.Value;

                if (IsAuthenticated)
                {
                    this.LicenseType = secondLi.LicenseType ?? default(int);

                    SessionId = secondLi.SessionId;
                    // The notification stream is keyed by a hash over the second nonce, not the
                    // one used to prove the password.
                    res = _password + secondLi.Nonce;
                    Md5pass = GenericUtilsNet.Utilities.CalcMD5Hash(res, true);

                    if (secondLi.AddpTimeout != null)
                    {
                        AddpTimeout = secondLi.AddpTimeout.Value;
                    }
                    // LoggedIn fires before the reader starts, so subscribers see it before
                    // Connected, which the reader raises only on the server's START line.
                    OnLoggedIn(new LoginInfoEventArgs(secondLi));
                    DoConnect();
                    return secondLi;
                }
            }
            
            // Null covers both a refused login and a reply that is not a LoginInfo; no
            // Disconnected is raised here.
            return null;
        }

        /// <summary>
        /// Launch notifications thread
        /// </summary>
        private void DoConnect()
        {
            // Each call replaces thNotif with a new token source, so later cancellation through
            // thNotif reaches only the newest reader.
            thNotif = new CancellationTokenSource();
            var token = thNotif.Token;
            // The reader's outcome never reaches DoConnect's caller and is reported only through
            // events and the log.
            Task.Run(async () =>
            {
                try
                {
                    await NotifReaderThread(token);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Notif channel failed");
                }
            });
        }

        #region Logout
        /// <summary>
        /// A failed logout request returns false and leaves the session fields as they were; with
        /// no ServerUri nothing is sent, but local state is still cleared. The reader is not
        /// cancelled here and stops at its next loop turn, once it sees IsAuthenticated false.
        /// </summary>
        public async Task<bool> LogoutAsync()
        {
            try
            {
                if(ServerUri != null)
                    await RequestAsync(_logout).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
            Md5pass = null;
            IsAuthenticated = false;
            SessionId = null;
            return true;
        }

        /// <summary>
        /// Same steps as LogoutAsync, but it blocks through Request.
        /// </summary>
        public bool Logout()
        {
            try
            {
                if(ServerUri != null)
                    Request(_logout);
            }
            catch
            {
                return false;
            }
            Md5pass = null;
            IsAuthenticated = false;
            SessionId = null;
            return true;
        }
        #endregion

        #region Notifs
        /// <summary>
        /// Reads one byte at a time so nothing past the line end is consumed, leaving the stream
        /// positioned on the binary block after a length header. Each byte maps directly to one
        /// char and carriage returns are dropped; null means end of stream. For example, the bytes
        /// '1','2','\r','\n' give "12".
        /// </summary>
        private static async Task<string> ReadLineAsync(Stream s, CancellationToken token)
        {
            var buf = new byte[1];
            var sb = new StringBuilder();
            for (; ; )
            {
                var res = await s.ReadAsync(buf.AsMemory(0, 1), token);
                if (res == 0)
                    return null;
                int b = buf[0];
                if (b == -1 || b == '\n')
                    return sb.ToString();
                if (b != '\r')
                    sb.Append((char)b);
            }
        }
        private async Task NotifReaderThread(CancellationToken token)
        {
            try
            {
                if (ServerUri == null)
                    return;
                // Drops the last path segment and the query of ServerUri, so the async handler is
                // addressed in the same directory; for a path /app/handler the base ends in /app/.
                var sslink1 = ServerUri.GetLeftPart(UriPartial.Path).Remove(ServerUri.GetLeftPart(UriPartial.Path).Length - Path.GetFileName(ServerUri.LocalPath).Length);

                // The session id and password hash go in the query string, so this request carries
                // no session header.
                sslink1 += "a.MyPhoneAsyncHandler?" +
                $"sessionId={SessionId}";
                
                sslink1 += $"&pass={Md5pass}";

                // A separate handler and client keep this long-lived stream apart from wsChannel,
                // and identity encoding keeps the stream uncompressed.
                var handler = new HttpClientHandler {CheckCertificateRevocationList = checkRevocation};
                using (handler)
                using (var client = new HttpClient(handler))
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
                    client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
                    using (var notificationStream = await client.GetStreamAsync(sslink1, token))
                    {
                        // A header line must arrive within twice the ADDP interval, so the default
                        // 20000 ms allows 40 seconds; missing that deadline cancels the read and
                        // throws out of the loop.
                        var timeout = TimeSpan.FromMilliseconds(2 * AddpTimeout);
                        Logger.LogTrace("ADDP timeout is set to: {Timeout}", timeout);

                        var pool = ArrayPool<byte>.Shared;
                        while (!token.IsCancellationRequested
                            && notificationStream != null
                            && notificationStream.CanRead)
                        {
                            // Stops once a logout or a CheckLoggedIn failure has cleared
                            // IsAuthenticated; this is checked only between messages.
                            if (!IsAuthenticated)
                            {
                                break;
                            }

                            var notifHeader = default(string);
                            using (var source = CancellationTokenSource.CreateLinkedTokenSource(token))
                            {
                                var notifHeaderTask = ReadLineAsync(notificationStream, source.Token);
                                source.CancelAfter(timeout);

                                notifHeader = await notifHeaderTask.ConfigureAwait(false);
                            }
                            if (notifHeader == null)
                                break;
                            NotificationBytesReceived += notifHeader.Length + 2; // CRLF
                            // ADDP is a keep-alive that only restarts the wait, START raises
                            // Connected, NOT AUTH ends the stream, and a line starting with ERROR
                            // is reported through Error and then ends it; any other non-numeric
                            // line is ignored.
                            if (notifHeader.Equals("ADDP"))
                                continue;
                            if (notifHeader.Equals("START"))
                            {
                                OnConnected();
                                continue;
                            }
                            if (notifHeader.Equals("NOT AUTH"))
                                break;
                            if (notifHeader.StartsWith("ERROR", StringComparison.Ordinal))
                            {
                                OnError(new ChannelErrorArgs(notifHeader, null, null));
                                break;
                            }
                            // Otherwise the line gives the byte length of the binary message that
                            // follows, so "57" means 57 message bytes come next.
                            if (!int.TryParse(notifHeader, out var lenFull))
                                continue;
                            // A length of 0 rents an empty buffer, skips the read loop and
                            // deserializes zero bytes.
                            if (lenFull < 0)
                                break; // something wrong with the data stream

                            // the buffer grows with the data actually received rather than with the announced length
                            var respBytes = pool.Rent(Math.Min(lenFull, 81920));
                            try
                            {
                                var offset = 0;
                                var len = lenFull;
                                while (len > 0)
                                {
                                    if (offset == respBytes.Length)
                                    {
                                        var larger = pool.Rent((int)Math.Min((long)respBytes.Length * 2, lenFull));
                                        Buffer.BlockCopy(respBytes, 0, larger, 0, offset);
                                        pool.Return(respBytes, clearArray: false);
                                        respBytes = larger;
                                    }
                                    using (var source = CancellationTokenSource.CreateLinkedTokenSource(token))
                                    {
                                        // timeout case for incomplete data block
                                        var t = notificationStream.ReadAsync(respBytes, offset, Math.Min(len, respBytes.Length - offset), source.Token);
                                        // Each chunk must arrive within the 40-second
                                        // DataBlockReadTimeout, separate from the ADDP wait for
                                        // headers.
                                        source.CancelAfter(DataBlockReadTimeout);

                                        var read = await t.ConfigureAwait(false);
                                        // End of stream in the middle of a block leaves len above
                                        // zero, which stops the reader just below.
                                        if (read == 0)
                                            break;
                                        offset += read;
                                        len -= read;
                                    }
                                }
                                if (len > 0)
                                    break; // something wrong with the data stream

                                NotificationBytesReceived += lenFull;
                                // Only the first lenFull bytes are used, because rented arrays can
                                // be longer than requested.
                                var message = ClientMessageFactory.Deserialize(respBytes, lenFull);
                                OnServerEvent(message);
                            }
                            finally
                            {
                                // Returns whichever buffer is current, including a grown one; each
                                // replaced buffer was already returned when it was swapped out.
                                pool.Return(respBytes, clearArray: false);
                            }
                        }
                    }
                }
                Logger.LogInformation("NotifReaderThread is finishing");
            }
            catch(TaskCanceledException tce)
            {
                //addp thread killed by timeout if we have awaited nonzero ServerUri
                if (IsAuthenticated)
                {
                    Logger.LogDebug("ADDP timeout detected");
                    OnError(new ChannelErrorArgs("ADDP timeout detected in Notification thread", tce, null));
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Exception in notif thread");
                OnError(new ChannelErrorArgs("Exception occured in Notification thread", e, null));
            }
            finally
            {
                // Every exit of the reader, normal or failed, ends the session locally and raises
                // Disconnected.
                IsAuthenticated = false;
                SessionId = null;
                Logger.LogInformation("NotifReaderThread triggering Disconnected");
                OnDisconnected();
            }
        }
        #endregion

        #region IDisposable
        public virtual void Dispose()
        {
            // Only the first call does any work; isDisposed is flipped under the lock so
            // concurrent calls cannot both proceed.
            lock (syncDispose)
            {
                if (isDisposed)
                {
                    return;
                }
                isDisposed = true;
            }
            // An authenticated channel is logged out synchronously first, before the notification
            // token is cancelled and the service client disposed.
            if (IsAuthenticated)
            {
                Task.Run(() => LogoutAsync()).Wait();
            }
            IsAuthenticated = false;
            thNotif?.Cancel();
            wsChannel?.Dispose();
            wsChannel = null;
            thNotif = null;
            SessionId = null;
            ServerUri = null;
            // With the credentials cleared, a later Reconnect sends nothing and returns false.
            _user = null;
            _password = null;
            Md5pass = null;
            NotificationBytesReceived = 0;
            ServiceBytesReceived = 0;
            ServiceBytesSent = 0;
        }

        private bool isDisposed;
        #endregion

        /// <summary>
        /// Reflects authentication only, not whether the notification stream is open.
        /// </summary>
        public bool IsConnected => this.IsAuthenticated;

        /// <summary>
        /// Redoes the whole handshake with the credentials saved by LoginAsync; on success
        /// DoConnect has already started a new reader.
        /// </summary>
        public bool Reconnect()
        {
            LoginInfo li = null;
            try
            {
                li = Task.Run(() => DoLogin()).Result;
            }
            catch
            {
            }
            // An exception is swallowed, and like a refused or failed login it is reported only as
            // Disconnected and false.
            if (li == null || li.IsAuthenticated == null || !li.IsAuthenticated.Value)
            {
                Logger.LogInformation("Reconnect() triggering Disconnected");
                OnDisconnected();
                return false;
            }
            return true;
        }
    }
}
