/*
 * Keeps one authenticated channel to the phone system alive and relays traffic over it. Start
 * stores the address and credentials and starts a background loop that waits the current delay,
 * builds a channel, wires its events and logs in, retrying until it succeeds or Stop is called.
 * The channel's events drive the rest: Connected resets the delay, Disconnected tears the channel
 * down and restarts the loop, and server events are passed on through OnMessageFromPbx.
 * _reconnectSync guards every swap of _channel, and RequestAsync sends one request at a time over
 * whichever channel is current.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MyPhoneClientChannelNet.Interfaces;
using ProtoBuf;
using SOLLAVEX.Configuration;
using MyPhone.Notifications;
using ExtensionUtils;

namespace _BRIVOLIA.GatewayService.Server.MyPhoneClient
{
    internal class GatewayClient
    {
        /// <summary>
        /// Created with a count of one, so RequestAsync allows only one outstanding request at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private readonly ILogger<GatewayClient> logger;
        private readonly IPhoneSystem phoneSystem;
        /// <summary>
        /// Upper bound in seconds for _reconnectDelay; each failed login adds 10 while it is below
        /// this, so waits run 10, 20 and so on up to 90, then stay at 90.
        /// </summary>
        private const int MaxReconnectDelay = 90;

        private IClientChannel _channel;
        private readonly object _reconnectSync;
        /// <summary>
        /// Seconds the loop waits before each attempt: 0 at first, so the first attempt after Start
        /// is immediate, and 5 after a successful connection.
        /// </summary>
        private int _reconnectDelay;
        /// <summary>
        /// Set to 1 while a ReconnectMethod loop runs and 0 otherwise; it is swapped atomically so
        /// at most one loop exists.
        /// </summary>
        private int _usingResource;
        private bool _stillAlive;

        public GatewayClient(ILogger<GatewayClient> logger, IPhoneSystem phoneSystem)
        {
            this.logger = logger;
            this.phoneSystem = phoneSystem;
            _reconnectSync = new object();
            _stillAlive = true;

            ChannelUri = "";
            AuthId = "";
            AuthPwd = "";

            _semaphore = new SemaphoreSlim(1);
        }

        internal string ChannelUri { get; set; }
        internal string AuthId { get; set; }
        internal string AuthPwd { get; set; }
        /// <summary>
        /// Null before the first channel is built and after a disconnect disposes it.
        /// </summary>
        internal string SessionId
        {
            get
            {
                lock (_reconnectSync)
                {
                    return _channel?.SessionId;
                }
            }
        }

        public void Start(string uri, string authId, string authPwd)
        {
            ChannelUri = uri;
            AuthId = authId;
            AuthPwd = authPwd;
            _stillAlive = true;

            Connect();
        }

        /// <summary>
        /// _stillAlive is cleared before disposal so the loop exits after its current delay instead
        /// of reconnecting.
        /// </summary>
        public void Stop()
        {
            _stillAlive = false;
            DisposeReceiver();
        }

        /// <summary>
        /// Handlers are detached first, then the call blocks until logout completes before
        /// disposing and clearing _channel.
        /// </summary>
        private void DisposeReceiver()
        {
            lock (_reconnectSync)
            {
                // check if channel disposed 
                if (_channel != null)
                {
                    _channel.Error -= channel_Error;
                    _channel.Connected -= channel_Connected;
                    _channel.Disconnected -= channel_Disconnected;
                    _channel.ServerEvent -= channel_ServerEvent;
                    _channel.LogoutAsync().Wait();
                    (_channel as IDisposable)?.Dispose();
                    _channel = null;
                }
            }
        }

        /// <summary>
        /// Builds a fresh channel under the lock and logs in outside it. An exception from login is
        /// only logged, and success is judged by IsAuthenticated alone. On failure the delay grows
        /// by 10 up to the cap and false is returned so the loop retries.
        /// </summary>
        private async Task<bool> SyncConnect()
        {
            logger.LogInformation("[GS] GatewayClient trying to connect to {Uri}", ChannelUri);

            lock (_reconnectSync)
            {
                DisposeReceiver();
                _channel = ClientChannelFactory.CreateChannel(logger, new Uri(ChannelUri),
                    GenericUtilsNet.StaticVersion.UserAgent, phoneSystem.GetCertificateRevocationEnabled());
                _channel.ClientVersion = GenericUtilsNet.StaticVersion.FileVersion.ToString();
                _channel.ClientInfo = $"GatewayClient ver.{_channel.ClientVersion}";
                _channel.Connected += channel_Connected;
                _channel.Disconnected += channel_Disconnected;
                _channel.ServerEvent += channel_ServerEvent;
                _channel.Error += channel_Error;
            }

            IExtensible exlogin = null;
            try
            {
                exlogin = await _channel.LoginAsync(AuthId, AuthPwd);
            }
            catch(Exception e)
            {
                logger.LogWarning("[GS] GatewayClient cannot login: {ExceptionMessage}", e.Message);
            }

            if (!_channel.IsAuthenticated)
            {
                // A reply arrived but authentication failed, so it is read as LoginInfo to log its
                // validation message.
                if (exlogin != null)
                {
                    var login = (LoginInfo)exlogin;
                    logger.LogError("[GS] GatewayClient cannot login to {Uri}. Error: {Message}", ChannelUri, login.ValidationMessage);
                }

                if (_reconnectDelay < MaxReconnectDelay)
                    _reconnectDelay += 10;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns early when already authenticated; otherwise starts ReconnectMethod on the thread
        /// pool without awaiting it, so callers, including event handlers, return at once.
        /// </summary>
        private void Connect()
        {
            lock (_reconnectSync)
            {
                if (_channel?.IsAuthenticated == true)
                    return;
            }

            // Async connect thread
            Task.Run(async () => await ReconnectMethod());
        }

        private async Task ReconnectMethod()
        {
            logger.LogTrace("[GS] GatewayClient. ReconnectMethod started");

            // Exchange returns the previous value: 0 means this call now owns the loop, and 1
            // means a loop is already running, so this call only logs.
            if (Interlocked.Exchange(ref _usingResource, 1) == 0)
            {
                try
                {
                    while (_stillAlive)
                    {
                        if (_reconnectDelay != 0)
                        {
                            logger.LogTrace("[GS] GatewayClient will try to reconnect in {Delay} seconds.", _reconnectDelay);
                        }

                        await Task.Delay(_reconnectDelay * 1000);

                        if (!_stillAlive)
                        {
                            logger.LogTrace("[GS] GatewayClient. Dispose is called - stop reconnection thread");
                            return;
                        }

                        if (_channel?.IsAuthenticated == true)
                        {
                            logger.LogTrace("[GS] GatewayClient already connected - stop reconnection task");
                            return;
                        }

                        if (await SyncConnect())
                        {
                            logger.LogTrace("[GS] GatewayClient. Connected - stop reconnection thread");
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "[GS] GatewayClient. ReconnectMethod thread got an exception");
                }
                finally
                {
                    // Runs on every exit, including the returns above, so a later Connect can
                    // start a new loop.
                    Interlocked.Exchange(ref _usingResource, 0);
                }
            }
            else
            {
                logger.LogDebug("[GS] GatewayClient. Reconnection task is working already");
            }
        }
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Disposes the dropped channel, then restarts the loop unless Stop was called; the first
        /// retry waits the 5 seconds set on the last connect.
        /// </summary>
        private void channel_Disconnected(object sender, EventArgs e)
        {
            IsConnected = false;
            logger.LogWarning("[GS] GatewayClient has been disconnected");

            DisposeReceiver();

            logger.LogDebug("[GS] GatewayClient: channel_Disconnected. stillAlive={IsAlive}", _stillAlive);

            if (_stillAlive)
                Connect();
        }

        private void channel_Connected(object sender, EventArgs e)
        {
            logger.LogInformation("[GS] GatewayClient has been connected");
            _reconnectDelay = 5;
            IsConnected = true;
            OnConnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A failed Login request also raises the delay here, so one attempt may add 10 here and 10
        /// in SyncConnect; both checks keep it at or below 90, for example 80 becomes 90 here and
        /// then stays 90.
        /// </summary>
        private void channel_Error(object sender, ChannelErrorArgs args)
        {
            if (args.Request != null && args.Request is Login)
            {
                if (_reconnectDelay < MaxReconnectDelay)
                    _reconnectDelay += 10;
                logger.LogError(args.Exception, "[GS] GatewayClient: Cannot login to remote PBX due exception: {Message}", args.Message);
            }
            else
            {
                logger.LogError(args.Exception,
                    "[GS] GatewayClient: Error occured in channel with remote PBX: {Message}", args.Message);
            }
        }

        public event EventHandler<IExtensible> OnMessageFromPbx;
        public event EventHandler OnConnected;

        /// <summary>
        /// Exceptions thrown by OnMessageFromPbx subscribers are logged here and never reach the
        /// channel.
        /// </summary>
        private void channel_ServerEvent(object sender, IExtensible message)
        {
            try
            {
                logger.LogDebug("[GS] GatewayClient received message {Message}", message);
                OnMessageFromPbx?.Invoke(this, message);
            }
            catch (Exception e)
            {
                logger.LogError("Error processing message: {Message}", e.Message);
            }
        }

        /// <summary>
        /// Waits its turn on the semaphore and reads the current channel under the lock. It returns
        /// null when no channel exists, for example during reconnection. The semaphore is released
        /// in finally even when the channel throws.
        /// </summary>
        public async Task<IExtensible> RequestAsync(IExtensible request)
        {
            await _semaphore.WaitAsync();
            try
            {
                IClientChannel channel;
                lock (_reconnectSync)
                {
                    channel = _channel;
                }

                if (channel == null)
                    return null;

                return await channel.RequestAsync(request);
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
