/*
 * Turns messages from the phone system into updates of the local mirror tables and into actions.
 * GatewayClient owns the connection and passes each accepted server message to OnMessageAsync one
 * at a time from its command loop. The handler therefore never overlaps itself, and the tables see
 * messages in the order they arrived. After every connect a RequestMyInfo is sent. Initialize
 * messages then load the tables, and Ready and OnReady are raised only once the pollings table is
 * loaded. Later messages update the tables, report changed parameters through OnParameterChanged,
 * close meetings on their MCU or queue recordings for transcoding.
 */
using GenericUtilsNet;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using ProtoBuf;
using WebMeetingBridge.ClusterManager;

namespace McuRouter
{
    public class MyPhoneConnector
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        Action OnReady_;
        public Action OnReady { get { return OnReady_; } set { OnReady_ = value; } }
        Func<Param, string, bool> OnParameterChanged_;
        public Func<Param, string, bool> OnParameterChanged { get { return OnParameterChanged_; } set { OnParameterChanged_ = value; } }

        private readonly GatewayClient gwc;
        /// <summary>
        /// True from each connect until the pollings Initialize message is handled. While it is
        /// set, a parameters message reloads the whole table instead of being compared for changes.
        /// </summary>
        private bool firstConnect = true;
        /// <summary>
        /// False from Start, from Stop and from every disconnect, until the post-connect
        /// initialization in OnMessageAsync completes.
        /// </summary>
        public bool Ready { get; private set; }

        public MyPhoneConnector()
        {
            Ready = false;
            gwc = new GatewayClient(SM.TokenSource);
            gwc.OnConnected += OnConnected;
            gwc.OnDisconnected += OnDisconnected;
            gwc.OnMessageAsync += OnMessageAsync;
        }

        /// <summary>
        /// Rereads the config file before starting again, so an edited URI, user or password
        /// applies to the next connection. Start reuses the existing command loop, and a reconnect
        /// already running in GatewayClient makes this extra one log and return.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            Ready = false;
            GatewayConfig.Init(Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAGatewayService.config.json"));
            gwc.Start(GatewayConfig.MyPhoneUri, GatewayConfig.User, GatewayConfig.Password);
            return;
        }

        public void Start()
        {
            Ready = false;
            MyLog.Info("MyPhoneConnector Started");
            GatewayConfig.Init(Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAGatewayService.config.json"));
            gwc.Start(GatewayConfig.MyPhoneUri, GatewayConfig.User, GatewayConfig.Password);
        }

        public void Stop()
        {
            // Handlers are removed before gwc.Stop so the disconnect it causes does not reach
            // OnDisconnected, which would start the client again.
            gwc.OnDisconnected -= OnDisconnected;
            gwc.OnConnected -= OnConnected;
            gwc.OnMessageAsync -= OnMessageAsync;

            Ready = false;
            MyLog.Info("Stopping");
            gwc.Stop();
            MyLog.Info("Stopped");
        }

        private void OnConnected(object? sender, EventArgs e)
        {
            MyLog.Info("MyPhoneConnector Connected");
            // Resets the flag so the next Initialize messages rebuild state and raise OnReady
            // again. The reply to RequestMyInfo is not used, and an error from Send stays inside
            // the pool task.
            firstConnect = true;

            _ = Task.Run(async () =>
            {
                await Send(new RequestMyInfo());
            });
        }

        private async Task OnMessageAsync(IExtensible? e)
        {
            MyLog.Debug("MyPhoneConnector RX: {0}", e);

            if (e is WmBridgeParameters)
            {
                if (firstConnect)
                {
                    PbxParametersTable.Init((e as WmBridgeParameters).Parameters);
                }
                else
                {
                    // changed and oldValue are parallel lists, so entry i of one matches entry i
                    // of the other. They stay empty when nothing listens to OnParameterChanged,
                    // and then no comparison is done.
                    List<Param> changed = new List<Param>();
                    List<string> oldValue = new List<string>();
                    if (OnParameterChanged != null)
                    {
                        foreach (var item in (e as WmBridgeParameters).Parameters)
                        {
                            // Get throws for a name not yet in the table, which ends this handler
                            // before the Update below runs; GatewayClient's command loop logs the
                            // message. Example: stored A=1 and incoming A=2 give changed=[A with
                            // value 2] and oldValue=["1"].
                            string val = PbxParametersTable.Get(item.Name);
                            if (item.Value != val)
                            {
                                changed.Add(item);
                                oldValue.Add(val);
                            }
                        }
                    }
                    // The table is updated before the callbacks run, so a callback reading
                    // PbxParametersTable already sees the new values.
                    PbxParametersTable.Update((e as WmBridgeParameters).Parameters);

                    if (changed.Count > 0)
                    {
                        for (int i = 0; i < changed.Count; i++)
                        {
                            // Each callback runs in its own try, so one failing handler does not
                            // stop the rest.
                            try
                            {
                                OnParameterChanged(changed[i], oldValue[i]);
                            }
                            catch (Exception ex)
                            {
                                MyLog.Error(ex.Message);
                            }
                        }
                    }
                }
            }
            else if (e is MeetingRows)
            {
                switch ((e as MeetingRows).Action)
                {
                    case ActionType.FullUpdate:
                        await MeetingRowsTable.Init((e as MeetingRows).Rows);
                        break;
                    case ActionType.Updated:
                        await MeetingRowsTable.Update((e as MeetingRows).Rows);
                        break;
                    default:
                        MyLog.Warn("Unhandled Action {0}", (e as MeetingRows).Action);
                        break;
                }
            }
            else if (e is Conferences)
            {
                switch ((e as Conferences).Action)
                {
                    case ActionType.FullUpdate:
                        await ConferenceTable.Init((e as Conferences).Items);
                        break;
                    case ActionType.Updated:
                        await ConferenceTable.Update((e as Conferences).Items);
                        break;
                    default:
                        MyLog.Warn("Unhandled Action {0}", (e as Conferences).Action);
                        break;
                }
            }
            else if (e is WmPollings)
            {
                switch ((e as WmPollings).Action)
                {
                    case ActionType.FullUpdate:
                        await PollingTable.Init((e as WmPollings).Pollings);
                        // Ready is set only here and only once per connection, whether or not the
                        // other tables have been initialized yet.
                        if (firstConnect)
                        {
                            firstConnect = false;
                            MyLog.Info("MyPhoneConnector Data Initialization Completed");
                            Ready = true;
                            OnReady?.Invoke();
                        }
                        break;
                    case ActionType.Updated:
                        await PollingTable.Update((e as WmPollings).Pollings);
                        break;
                    default:
                        MyLog.Warn("Unhandled Action {0}", (e as WmPollings).Action);
                        break;
                }
            }
            else if (e is MyWebRTCEndpoint)
            {
                switch ((e as MyWebRTCEndpoint).Action)
                {
                    case ActionType.FullUpdate:
                        await PhoneCallTable.Init(e as MyWebRTCEndpoint);
                        break;
                    case ActionType.Updated:
                        await PhoneCallTable.Update(e as MyWebRTCEndpoint);
                        break;
                    default:
                        MyLog.Warn("Unhandled Action {0}", (e as MyWebRTCEndpoint).Action);
                        break;
                }
            }
            else if (e is RequestCloseMeeting)
            {
                try
                {
                    RequestCloseMeeting cmd = (RequestCloseMeeting)e;
                    // Walks from the schedule id to the meeting row, from its meeting id to the
                    // live meeting, and from that meeting's FQDN to the connected MCU. A missing
                    // link is logged at Info and nothing is sent. A request without an Id is
                    // ignored without logging.
                    if (cmd.Id.HasValue)
                    {
                        MeetingFullRow? mrow = await MeetingRowsTable.GetByScheduleId(cmd.Id);
                        if (mrow != null)
                        {
                            MeetingData? meetingData = await SM.Meetings.SearchByMeetingId(mrow.Meeting.MeetingId);
                            if (meetingData != null)
                            {
                                McuData? mcu = await SM.Mcus.Get(meetingData.McuFqdn);
                                if (mcu != null)
                                {
                                    // The close indication is built from an array holding one
                                    // object, for example [{"meetingid": <id>, "reason": "Closed
                                    // By WebClient"}].
                                    JArray cm = new JArray();
                                    JObject c = new JObject();
                                    c.Add("meetingid", mrow.Meeting.MeetingId);
                                    c.Add("reason", "Closed By WebClient");
                                    cm.Add(c);

                                    await mcu.Mcu.TrySendAsync(await RemoteServiceRequest.CreateCloseIndicationAsync(cm));
                                }
                                else
                                    MyLog.Info("CloseMeeting: Mcu Not Connected {0}", meetingData.McuFqdn);
                            }
                            else
                                MyLog.Info("CloseMeeting: Meeting Not Found {0}", mrow.Meeting.MeetingId);
                        }
                        else
                            MyLog.Info("CloseMeeting: MeetingRow Not Found {0}", cmd.Id);
                    }
                }
                catch (Exception ex)
                {
                    MyLog.Error(ex);
                }
            }
            else if (e is RequestAudioTranscode)
            {
                try
                {
                    RequestAudioTranscode cmd = (RequestAudioTranscode)e;
                    if (!Directory.Exists(Config.TempAudioFilesDirectory))
                    {
                        Directory.CreateDirectory(Config.TempAudioFilesDirectory);
                    }
                    foreach (AudioInfo fi in cmd.AudioFiles)
                    {
                        // Each file has its own try, so a failing file is logged and the remaining
                        // ones are still queued. Only paths that exist at this moment are
                        // appended.
                        try
                        {
                            MyLog.Debug("RequestAudioTranscode {0} {1} {2} {3}", fi.Id, fi.File, fi.CallerNumber, fi.CalleeNumber);
                            if (File.Exists(fi.File))
                            {
                                await AudioTranscodeQueue.Append(fi);
                            }
                            else
                            {
                                MyLog.Error("File Not Found: {0}", fi.File);
                            }
                        }
                        catch (Exception ex)
                        {
                            MyLog.Error(ex);
                        }
                    }
                    MyLog.Debug(cmd);
                }
                catch (Exception ex)
                {
                    MyLog.Error(ex);
                }
            }
            else
            {
                // Reached for types that GatewayClient queues but this handler does not process,
                // such as the chat notifications.
                MyLog.Warn("Unknown message: " + e.ToString());
            }
        }

        /// <summary>
        /// Throws from gwc.RequestAsync when no channel is authenticated, so callers must expect
        /// failure before a connect and between connections.
        /// </summary>
        public async Task<IExtensible> Send(IExtensible request)
        {
            MyLog.Debug("MyPhoneConnector TX: {0}", request);
            return await gwc.RequestAsync(request);
        }
    }
}
