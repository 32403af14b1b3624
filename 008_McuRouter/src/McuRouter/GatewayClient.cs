/*
 * Keeps one authenticated channel to the phone system and hands its server events to a single
 * consumer. Start stores the address and credentials, starts the command loop once and calls
 * Connect. ReconnectMethod then retries SyncConnect, waiting a delay that grows by ten seconds per
 * failed login. Events accepted by Channel_ServerEvent go into CommandQueue, and the loop awaits
 * OnMessageAsync for each in turn, so processing is strictly sequential. A disconnect disposes the
 * channel, raises OnDisconnected and reconnects while the client is alive. Stop cancels the token
 * source, ends the loop and logs out.
 */
using NLog;
using NLog.Extensions.Logging;
using MyPhoneClientChannelNet.Interfaces;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using ProtoBuf;
using WebMeetingBridge;

namespace McuRouter
{
    public class GatewayClient
    {
        private static readonly Logger MyLog = LogManager.GetLogger("MyPhoneClient");

        private MyPhoneClientChannelNet.Interfaces.IClientChannel _channel;
        private readonly object _reconnectSync = new object();

        /// <summary>
        /// Cleared only by Stop. The reconnect loop and the disconnect handler check it to decide
        /// whether to keep retrying.
        /// </summary>
        private bool _stillAlive = true;
        /// <summary>
        /// Seconds to wait before each connect attempt. It runs 0, 10, 20 … 90, because it is
        /// raised only while below 90, and a successful connect resets it to 0. SyncConnect and
        /// Channel_Error both raise it on a failed login, so one failed attempt may add 20.
        /// </summary>
        private int _reconnectDelay = 0;
        private const int MaxReconnectDelay = 90; //seconds
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked, so at most one ReconnectMethod loop runs
        /// at a time.
        /// </summary>
        private int _usingResource = 0;
        private Task? CommandLoop;

        private string ChannelUri = "";
        private string AuthId = "";
        private string AuthPwd = "";

        public Func<IExtensible?, Task>? OnMessageAsync { get; set; }

        /// <summary>
        /// Queue between the channel's event callbacks and the command loop. The loop skips null
        /// items.
        /// </summary>
        private BufferBlock<IExtensible?> CommandQueue = new BufferBlock<IExtensible?>();

        CancellationTokenSource CTS;
        readonly Microsoft.Extensions.Logging.ILogger _msLogger;
        readonly Microsoft.Extensions.Logging.ILoggerFactory factory;

        /// <summary>
        /// The token source belongs to the caller. Stop cancels it, which also cancels anything
        /// else that uses the same source.
        /// </summary>
        public GatewayClient(CancellationTokenSource tokenSource)
        {
            factory = LoggerFactory.Create(builder =>
                builder.AddNLog(LogManager.Configuration)
            );
            _msLogger = factory.CreateLogger<GatewayClient>();
            CTS = tokenSource;
        }

        public void Start(string uri, string authId, string authPwd)
        {
            ChannelUri = uri;
            AuthId = authId;
            AuthPwd = authPwd;
            _stillAlive = true;
            // The loop is created only by the first Start. Later Starts, such as those after a
            // disconnect, reuse it.
            if (CommandLoop == null)
            {
                CommandLoop = Task.Run(async () =>
                {
                    while (!CTS.IsCancellationRequested)
                    {
                        try
                        {
                            IExtensible? cmd = await CommandQueue.ReceiveAsync(CTS.Token);
                            if (CTS.IsCancellationRequested)
                                break;

                            if (cmd != null && OnMessageAsync != null)
                            {
                                MyLog.Info("Begin Message Processor {0}", cmd.ToString());
                                await OnMessageAsync(cmd);
                                MyLog.Info("End Message Processor {0}", cmd.ToString());
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            MyLog.Debug("CommandLoop Canceled");
                            break;
                        }
                        catch (Exception ex)
                        {
                            MyLog.Info(ex.Message);
                        }
                    }
                }, CTS.Token);
            }
            Connect();
        }

        public void Stop()
        {
            // _stillAlive is cleared first so the disconnect and reconnect paths stop retrying.
            // Then the loop is cancelled and given up to ten seconds to finish before the channel
            // is logged out.
            _stillAlive = false;
            CTS.Cancel();
            CommandQueue.Complete();
            if (CommandLoop != null)
                CommandLoop.Wait(10000);

            DisposeReceiver();
        }

        private void DisposeReceiver()
        {
            lock (_reconnectSync)
            {
                if (_channel != null)
                {
                    // Handlers are detached before LogoutAsync, so events raised by the logout do
                    // not reach this client. The lock keeps this from overlapping SyncConnect
                    // while it wires up a new channel.
                    _channel.Error -= Channel_Error;
                    _channel.Connected -= Channel_Connected;
                    _channel.Disconnected -= Channel_Disconnected;
                    _channel.ServerEvent -= Channel_ServerEvent;
                    _channel.LogoutAsync().Wait();
                    ((IDisposable)_channel).Dispose();
                    _channel = null;
                }
            }
        }
        private async Task<bool> SyncConnect()
        {
            lock (_reconnectSync)
            {
                // A new channel is built on every attempt, and its version string comes from this
                // assembly.
                DisposeReceiver();
                _channel = ClientChannelFactory.CreateChannel(_msLogger, new Uri(ChannelUri), WmController.DefaultUserAgent(), false);
                _channel.ClientVersion = typeof(GatewayClient).GetTypeInfo().Assembly.GetName().Version.ToString();
                _channel.ClientInfo = "GatewayClient ver." + _channel.ClientVersion;
                _channel.Connected += Channel_Connected;
                _channel.Disconnected += Channel_Disconnected;
                _channel.ServerEvent += Channel_ServerEvent;
                _channel.Error += Channel_Error;
            }

            IExtensible? exlogin = null;
            try
            {
                // A login that throws is only logged. Success is judged by IsAuthenticated below,
                // not by the reply.
                exlogin = await _channel?.LoginAsync(AuthId, AuthPwd);
            }
            catch (Exception exception)
            {
                MyLog.Warn($"[GS] GatewayClient cannot login: {exception}");
            }
            
            if (_channel?.IsAuthenticated != true)
            {
                // When a reply exists, it is read as LoginInfo so the server's validation message
                // can be logged.
                if (exlogin != null)
                {
                    MyPhone.Notifications.LoginInfo loginInfo = (MyPhone.Notifications.LoginInfo)exlogin;
                    MyLog.Error($"[GS] GatewayClient cannot login to " + ChannelUri + ". Error: " + loginInfo.ValidationMessage);
                }

                if (_reconnectDelay < MaxReconnectDelay) _reconnectDelay += 10;

                return false;
            }
            else
                return true;
        }
        private void Connect()
        {
            // Nothing is started while the current channel is already authenticated.
            if (_channel?.IsAuthenticated ?? false) return;
            Task.Run(ReconnectMethod);
        }

        private async Task ReconnectMethod()
        {
            MyLog.Trace("[GS] GatewayClient. ReconnectMethod started");
            // A second caller finds the flag already set and only logs. The finally block releases
            // the flag on every exit path.
            if (Interlocked.Exchange(ref _usingResource, 1) == 0)
            {
                try
                {
                    while (_stillAlive)
                    {
                        if (_reconnectDelay != 0)
                            MyLog.Trace($"[GS] GatewayClient will try to reconnect in {_reconnectDelay} seconds.");

                        // The first pass waits the current delay, which is zero after a successful
                        // connect.
                        await Task.Delay(_reconnectDelay * 1000);

                        if (!_stillAlive)
                        {
                            MyLog.Trace("[GS] GatewayClient. Dispose is called - stop reconnection thread");
                            return;
                        }

                        // Stops if another path produced an authenticated channel during the
                        // delay.
                        if (_channel?.IsAuthenticated ?? false)
                        {
                            MyLog.Trace("[GS] GatewayClient already connected - stop reconnection task");
                            return;
                        }

                        if (await SyncConnect())
                        {
                            MyLog.Trace("[GS] GatewayClient. Connected - stop reconnection thread");
                            return;
                        }
                    }
                }
                catch (Exception exception)
                {
                    MyLog.Error($"[GS] GatewayClient. ReconnectMethod thread got an exception: {exception}");
                }
                finally
                {
                    Interlocked.Exchange(ref _usingResource, 0);
                }
            }
            else
                MyLog.Debug("[GS] GatewayClient. Reconnection task is working already");
        }

        void Channel_Disconnected(object? sender, EventArgs e)
        {
            MyLog.Warn("[GS] GatewayClient has been disconnected");

            DisposeReceiver();
            MyLog.Debug($"[GS] GatewayClient: channel_Disconnected. stillAlive={_stillAlive}");

            // Listeners run before the local reconnect. MyPhoneConnector's handler calls Start, so
            // Connect can be reached twice, and the _usingResource guard keeps that to one
            // reconnect loop.
            OnDisconnected?.Invoke(this, EventArgs.Empty);

            if (_stillAlive)
            {
                Connect();
            }
        }

        void Channel_Connected(object? sender, EventArgs e)
        {
            MyLog.Info("[GS] GatewayClient has been connected");
            // A working connection resets the backoff so the next outage retries at once.
            _reconnectDelay = 0;

            OnConnected?.Invoke(this, EventArgs.Empty);
        }

        void Channel_Error(object? sender, ChannelErrorArgs args)
        {
            if (args.Request is MyPhone.Notifications.Login)
            {
                if (_reconnectDelay < MaxReconnectDelay) _reconnectDelay += 10;
                MyLog.Error($"[GS] GatewayClient: Cannot login to remote PBX due exception: {args.Message}: {args.Exception}");
            }
            else
                MyLog.Error($"[GS] GatewayClient: Error occured in channel with remote PBX: {args.Message}: {args.Exception}");
        }

        public event EventHandler? OnConnected;
        public event EventHandler? OnDisconnected;
        void Channel_ServerEvent(object? sender, ProtoBuf.IExtensible? message)
        {
            try
            {
                MyLog.Debug($"[GS] GatewayClient received message {message}");
                // Only these types enter CommandQueue; every other server event is logged and
                // dropped. The result of SendAsync is not awaited.
                if (message is MyPhone.Notifications.ResponseMyMessages
                    || message is MyPhone.Notifications.NotificationChatFileProgress
                    || message is MyPhone.Notifications.RequestSetChatReceived
                    || message is MyPhone.Notifications.ChatTyping
                    || message is MyPhone.Notifications.NotificationChatMessageStatus
                    || message is MyPhone.Notifications.AnonymousSessionClosed
                    || message is MyPhone.Notifications.WmBridgeParameters
                    || message is MyPhone.Notifications.Conferences
                    || message is MyPhone.Notifications.MeetingRows
                    || message is MyPhone.Notifications.WmPollings
                    || message is MyPhone.Notifications.MyWebRTCEndpoint
                    || message is MyPhone.Notifications.RequestCloseMeeting
                    || message is MyPhone.Notifications.RequestAudioTranscode
                    )
                    CommandQueue.SendAsync(message);
            }
            catch (Exception ex)
            {
                MyLog.Error(ex.Message);
            }
        }

        /// <summary>
        /// Throws directly when there is no authenticated channel, rather than returning a faulted
        /// task.
        /// </summary>
        public Task<ProtoBuf.IExtensible?> RequestAsync(IExtensible request)
        {
            if (_channel != null && _channel.IsAuthenticated)
                return _channel.RequestAsync(request);
            else
            {
                throw new Exception("MyPhone Channel Not Connected");
            }
        }
    }
}
