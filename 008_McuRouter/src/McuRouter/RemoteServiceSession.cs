/*
 * Runs one connection attempt of a remote service over a secure websocket and keeps it open until
 * it ends. RunAsync builds the wss URL from the service's Host and Port and the manager's path,
 * sends challenge-based auth headers, connects, and then runs ReadLoopAsync and, if configured,
 * KeepAliveLoopAsync until either returns. The connection and both loops share the service's
 * ItemTokenSource, which RunAsync cancels to stop them before closing or aborting the transport.
 * RunAsync finishes with the OnDisconnected callback and an optional reconnect delay, while
 * TrySendAsync lets other code send through the current transport.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace McuRouter
{
    /// <summary>
    /// Transport is null until RunAsync first builds it and again after Dispose; TrySendAsync
    /// reports that state as an error.
    /// </summary>
    public class RemoteServiceSession : IDisposable
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Low level transport 
        /// </summary>
        private WsTransportNative Transport = null;

        /// <summary>
        /// The WebSocket API client class
        /// </summary>
        public IRemoteService RemoteService;

        /// <summary>
        /// TrySendAsync(null) clears this flag and nothing here sets it back, so every later
        /// RunAsync on this session skips the reconnect delay.
        /// </summary>
        private bool WaitBeforeReconnect = true;

        public RemoteServiceSession()
        { }

        /// <summary>
        /// The finalizer only logs and releases nothing, so Dispose must be called to free the
        /// transport.
        /// </summary>
        ~RemoteServiceSession()
        {
            MyLog.Debug("Destroy RemoteServiceSession={0}", GetHashCode());
        }

        public void Init(IRemoteService remoteService)
        {
            RemoteService = remoteService;
        }

        public async Task RunAsync()
        {
            //
            // 2.1 Initial Service Request
            //
            var path = RemoteService.RemoteServiceManager.GetUrl(RemoteService);

            try
            {
                // The DNS lookup only feeds the log line. A failure, or an empty result where
                // FirstOrDefault gives null and ToString throws, is logged as a warning and the
                // connect still goes ahead.
                var addr = Dns.GetHostAddresses(RemoteService.Host);

                MyLog.Debug("{0} resolves to {1}", RemoteService.Host, addr.FirstOrDefault().ToString());
            }
            catch (Exception e)
            {
                MyLog.Warn(RemoteService.Host + " " + e.Message);
            }

            var url = "wss://" + RemoteService.Host + ":" + RemoteService.Port + path;

            // A new 32-character challenge is made for each attempt. The MCU-Auth header is
            // computed by CMUtils.GenerateServiceAuth from the same path, this challenge and the
            // service Secret.
            var challenge = CMUtils.RandomString(32);

            var headers = new List<KeyValuePair<string, string>>
            {  
                new KeyValuePair<string, string>("MCU-MeetingServer", Portal.PbxFqdn),
                new KeyValuePair<string, string>("MCU-Challenge", challenge),
                new KeyValuePair<string, string>("MCU-Auth", CMUtils.GenerateServiceAuth(path, challenge, RemoteService.Secret))
            };

            // The transport is tied to ItemTokenSource, the same source that the loops watch and
            // that is cancelled below.
            Transport = new WsTransportNative(url, RemoteService.ItemTokenSource, headers);

            try
            {
                //
                // Set status to connecting
                //
                await RemoteService.OnConnecting();
                // Status becomes Connecting only after OnConnecting completes.
                RemoteService.Status = RemoteServiceStatus.Connecting;

                //
                // Connect
                //
                await Transport.ConnectAsync();

                //
                // Connection Succesful when Accepted
                //
                RemoteService.Status = RemoteServiceStatus.Connected;

                //
                // Call OnConnected, will execute a status check on server
                // StatusUpdateAsync() will also execute a PushSendAsync with
                // updated configuration like mosaic etc
                //
                await RemoteService.OnConnected();
            

                //
                // 2.8
                // Loop / Keep Websocket connection and receive messages
                //
                List<Task> tasks = new()
                {
                    ReadLoopAsync(Transport)
                };


                //
                // Keep websocket alive
                //
                if (Config.WebSocketKeepAlive > 0)
                {
                    // Without a positive WebSocketKeepAlive only the read loop runs, and the
                    // session ends only when that loop does.
                    tasks.Add(KeepAliveLoopAsync(Transport));
                }

                //
                // Wait for all tasks which are loops and will run as long as 
                // the session is alive
                //
                try
                {
                    //
                    // WaitAny will return RanToCompletion if the Keep Alive task exit,
                    // because the keep alive interval, then a WaitAll is needed
                    // to gracefully exit the read-loop task
                    //
                    var ret = await Task.WhenAny(tasks);

                    // WhenAny returns the finished task without throwing, so a failure is rethrown
                    // here as its AggregateException to take the abort path instead of the
                    // graceful close.
                    if (ret.IsFaulted)
                    {
                        throw ret.Exception;
                    }

                    //
                    // Stop all tasks
                    //
                    RemoteService.ItemTokenSource.Cancel();

                    try
                    {
                        // Waits for the other loop to notice cancellation. Each loop catches its
                        // own OperationCanceledException, so this catch only sees one that escapes
                        // them.
                        await Task.WhenAll(tasks);
                    }
                    catch (OperationCanceledException oe)
                    {
                        MyLog.Info(RemoteService.Host + " all tasks canceled");
                    }

                    //
                    // Session terminated gracefully, force close
                    //
                    await Transport.CloseAsync();

                }
                catch (Exception e)
                {
                    MyLog.Error(RemoteService.Host + " " + e.Message);
                    //
                    // Stop all tasks
                    //
                    RemoteService.ItemTokenSource.Cancel();

                    // On error the transport is aborted rather than closed.
                    await Transport.Abort();
                }

            }
            catch (Exception e)
            {
                // Only failures in OnConnecting, ConnectAsync or OnConnected, or inside the inner
                // catch itself, reach here and mark the service Disconnected.
                RemoteService.Status = RemoteServiceStatus.Disconnected;
                
                MyLog.Error(RemoteService.Host + " " + e.Message);
                
                await Transport.Abort();
            }

            //
            // Invoke the custom OnDisconnected Callback
            //
            if (! await RemoteService.OnDisconnected(Transport.CloseStatusMessage))
            {
                // When OnDisconnected reports false, the method returns at once and skips the
                // delay.
                return;
            }

            //
            // Delay before retry Websocket connection
            //
            if (!SM.TokenSource.IsCancellationRequested && WaitBeforeReconnect)
            {
                // If SM.TokenSource is cancelled during the wait, Task.Delay throws
                // TaskCanceledException out of RunAsync.
                await Task.Delay(Config.WebSocketReconnectDelay, SM.TokenSource.Token);
            }
        }

        /// <summary>
        /// Copies Transport to a local so a concurrent Dispose that nulls the field cannot turn it
        /// into null between the check and the send. A null jo marks that the remote side will
        /// disconnect and disables the reconnect delay; it is still passed on to SendAsync.
        /// </summary>
        public async Task TrySendAsync(JObject jo)
        {
            var transport = Transport;
            if (transport != null)
            {
                //
                // Remote service will disconnect
                //
                if (jo == null)
                {
                    WaitBeforeReconnect = false;
                }

                await transport.SendAsync(jo);
            }
            else
            {
                throw new Exception("TrySend failed: service not assigned");
            }
        }

        private static async Task<JObject> CreateKeepAliveRequestAsync()
        {
            var jo = new JObject();
            jo.Add("notification", "keepalive");
            jo.Add("action", "indication");
            jo.Add("tick", DateTime.UtcNow.Ticks);
            // Each keep-alive takes the next value from MsgIdCounter.GetNextId.
            jo.Add("id", await MsgIdCounter.GetNextId());
            return jo;
        }

        /// <summary>
        /// Sends a keep-alive every Config.WebSocketKeepAlive while Status is Connected. When
        /// Status changes, it returns normally, which ends the WhenAny in RunAsync and leads to a
        /// graceful close. Cancellation during the delay is caught below, while a failed send
        /// escapes and sends RunAsync down the abort path.
        /// </summary>
        private async Task KeepAliveLoopAsync(WsTransportNative wt)
        {
            try
            {
                {
                    while (RemoteService.Status == RemoteServiceStatus.Connected)
                    {
                        await Task.Delay(Config.WebSocketKeepAlive, RemoteService.ItemTokenSource.Token);

                        //
                        // Check for cancellation
                        //
                        if (RemoteService.ItemTokenSource.Token.IsCancellationRequested)
                        {
                            return;
                        }

                        // Send keep-alive
                        var test = await CreateKeepAliveRequestAsync();
                        await wt.SendAsync(test);
                    }

                    MyLog.Debug(RemoteService.Host + " KeepAliveLoopAsync ended");
                }
            }
            catch (OperationCanceledException e)
            {
                MyLog.Debug(RemoteService.Host + " KeepAliveLoopAsync is finished");
            }
        }

        /// <summary>
        /// Reads while the transport reports Connected. A null message is logged and skipped
        /// without ending the loop, and exceptions from OnReceivedCommand are logged as warnings so
        /// one bad command does not end the session. A message that arrives after cancellation is
        /// dropped, and other exceptions from ReceiveAsync end the task and send RunAsync down the
        /// abort path.
        /// </summary>
        private async Task ReadLoopAsync(WsTransportNative wt)
        {
            try
            {
                while (wt.State == WsTransportState.Connected)
                {
                    var jor = await wt.ReceiveAsync();

                    //
                    // Check for cancellation
                    //
                    if (RemoteService.ItemTokenSource.Token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (jor == null)
                    {
                        //
                        // Something bad happen, for example the message is too big
                        // and the protocol cannot be completed.
                        //
                        MyLog.Error(RemoteService.Host + " Read message error");
                        
                        continue;
                    }

                    //
                    // Process received command
                    //
                    try
                    {
                        await RemoteService.OnReceivedCommand(jor);
                    }
                    catch (Exception e)
                    {
                        MyLog.Warn(e);
                    }
                }
            }
            catch (OperationCanceledException e)
            {
                MyLog.Debug(RemoteService.Host + " ReadLoopAsync is finished");
            }
        }
        /// <summary>
        /// Transport is set to null after disposal, so TrySendAsync throws instead of using it.
        /// </summary>
        public void Dispose()
        {
            MyLog.Debug("RemoteServiceSession Dispose");
            Transport?.Dispose();
            Transport = null;
        }
    }
}
