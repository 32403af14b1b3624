/*
 * Represents one media server connection and drives its life through the RemoteService callbacks.
 * OnConnecting puts this instance into the shared SM.Mcus entry for the host and marks it not
 * connected. OnConnected marks it connected and sends the start request. OnReceivedCommand first
 * waits for the start reply, then routes every later message by notification and action to
 * handlers or the meeting event queue. OnDisconnected counts drops of cloud servers in the shared
 * McuData and removes an idle cloud server once it stopped gracefully or dropped too often. The
 * other members load, compare, copy and serialize the database fields, and SendToSession resolves
 * a meeting to its server to forward a message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;
using DataLayer;
using System.Collections.Generic;
using WmClasses;
using McuRouter.Receivers;

namespace McuRouter
{
    /// <summary>
    /// On reconnect a new instance replaces the one stored in the SM.Mcus entry for the same host,
    /// as done in OnConnecting.
    /// </summary>
    public class Mcu : RemoteService
    {
        /// <summary>
        /// Created in Init with the shared token source; used to build the system message sent to
        /// non-cloud servers after their start reply.
        /// </summary>
        private IDataLayer DB;
        /// <summary>
        /// Set to the current UTC time on connect and on every received command, and overwritten
        /// with the shared entry's Ts on disconnect.
        /// </summary>
        private DateTime LastOnline;
        /// <summary>
        /// Copied from the shared entry's RestartTime on disconnect.
        /// </summary>
        private DateTime LastRestartTime;

        // DB fields:
        public bool Active { get; set; }
        /// <summary>
        /// Like the other DB fields, this is read in Init, written in ToJson, compared in
        /// IsDifferent and copied in UpdatePropertiesFrom, so a new field must be added to all
        /// four.
        /// </summary>
        public int BandCap { get; set; }
        public int PartsCap { get; set; }
        public DateTime? TsCreated { get; set; }
        public DateTime? TsActivated { get; set; }
        public int ServerStatus { get; set; }
        public string Guid { get; set; }

        private static readonly Logger MyLog
            = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The row is read after the base class has read its own fields; missing keys fall back to
        /// active true, zero capacities and status, and null timestamps.
        /// </summary>
        public override void Init(JObject jo, IRemoteServiceManager remoteServiceManager, RemoteServiceSession remoteServiceSession = null)
        {
            base.Init(jo, remoteServiceManager);

            Active = CMUtils.JsonBool(jo, "active", true); // enabled = true
            BandCap = CMUtils.JsonInt(jo, "bandcap", 0);
            PartsCap = CMUtils.JsonInt(jo, "partscap", 0);
            TsCreated = CMUtils.JsonDateTime(jo, "ts_created", null);  // UTC!
            TsActivated = CMUtils.JsonDateTime(jo, "ts_activated", null); // UTC!
            ServerStatus = CMUtils.JsonInt(jo, "serverstatus", 0);
            Guid = CMUtils.JsonString(jo, "guid");

            MyLog.Info("New MCU created: {0}", Host);

            // cannot get data layer in destructor (app shutting down)
            // so we get it in the constructor where it is allowed (apparently)
            DB = DataLayerFactory.Create(SM.TokenSource.Token);
        }

        /// <summary>
        /// Chooses the channel path by where the server runs: the meeting channel for non-cloud
        /// servers and the PBX service channel for cloud servers.
        /// </summary>
        public static string GetMcuUrl(Mcu mcu)
        {
            if (!mcu.Cloud)
            {
                return "/meetingchannel/v2";
            }
            else
            {
                return "/pbxservicechannel/v2";
            }
        }

        /// <summary>
        /// If the host already has an entry in SM.Mcus, this new instance takes the old one's place
        /// and the entry is marked not connected until OnConnected runs; a host without an entry is
        /// left untouched here.
        /// </summary>
        public override async Task OnConnecting()
        {
            McuData M = await SM.Mcus.Get(Host);
            if (M != null)
            {
                MyLog.Debug("Old MCU=" + M.Mcu.GetHashCode() + " New MCU=" + GetHashCode());
                // Replacing current MCU instance in MCU-List with same host
                M.Mcu = this; // update the session
                MyLog.Info("MCU " + Host + ":" + Port + " connecting...");
                await SM.Mcus.SetConnected(Host, false); // not ready yet
            }
        }

        /// <summary>
        /// The start request is built from this instance, and its reply is the first command
        /// OnReceivedCommand accepts while WaitForFirstCommand is set.
        /// </summary>
        public override async Task OnConnected()
        {
            MyLog.Info("MCU " + Host + ":" + Port + " connected");
            LastOnline = DateTime.UtcNow;

            await SM.Mcus.SetConnected(Host, true);

            // start the session immediately
            JObject jsonStart = await RemoteServiceRequest.CreateMcuStart(this);
            await TrySendAsync(jsonStart);
        }

        /// <summary>
        /// Returns whether to wait before reconnecting: false only on the first drop of a cloud
        /// server (Attempts going from 0 to 1), true in every other case, including when the host
        /// has no entry.
        /// </summary>
        public override async Task<bool> OnDisconnected(string closeStatusMessage)
        {
            bool WaitBeforeReconnect = true;
            MyLog.Info("MCU {0}:{1} disconnected ({2})", Host, Port, closeStatusMessage);

            await SM.Mcus.SetConnected(Host, false);

            // Handle MCUs running in cloud
            McuData MD = await SM.Mcus.Get(Host);

            // When Mcu is null it has been disconnected by some other thread
            if (MD != null)
            {
                MyLog.Debug("MCU IsCloud={0}", MD.Mcu.Cloud);
                
                if (MD.Mcu.Cloud)
                {
                    // Attempts is only incremented here; it lives in the shared entry and reaches
                    // SM.Mcus through the Update call below.
                    MD.Attempts++;
                    MyLog.Debug("MCU Attempts={0}", MD.Attempts);
                    if (MD.Attempts == 1) // Always trigger delay before reallocating
                    {
                        WaitBeforeReconnect = false;
                    }

                    MyLog.Debug("MCU CloseGracefully={0}", closeStatusMessage == SERVICE_STOPPED_GRACEFULLY);
                    // The drop limit is the service timeout divided by the reconnect delay in
                    // integer division. For example, a 30000 ms timeout and a 4000 ms delay give
                    // 7, so the seventh drop reaches it. A graceful stop qualifies on any attempt.
                    MyLog.Debug("MCU MaxAttempts={0}", Config.WebSocketServiceTimeout / Config.WebSocketReconnectDelay);

                    // Remove cloud MCU if stopped gracefully or number of failed attempts reached the timout
                    if ((closeStatusMessage == SERVICE_STOPPED_GRACEFULLY)
                            || (MD.Attempts >= Config.WebSocketServiceTimeout / Config.WebSocketReconnectDelay))
                    {
                        // Removal needs both counts to be zero, so a server still counted by the
                        // meeting list or the router stays in the table even past the drop limit,
                        // and the check repeats on each later drop.
                        int mcount = await SM.Meetings.GetCountByMcu(MD.Mcu.Host);
                        int m = await SM.Router.GetCountByMcu(MD.Mcu.Host); 
                        
                        MyLog.Debug("MeetingCount={0} RouterCount={1}", mcount, m);

                        if (mcount == 0 && m == 0)
                        {
                            MyLog.Debug("No running meetings, removing MCU {0}", Host);
                            
                            await SM.McuTable.RemoveCloudAsync(MD.Mcu.Host);
                        }
                    }
                }

                // The entry's last status time and restart time are copied into this instance
                // before the entry, with its new Attempts value, is written back.
                LastOnline = MD.Ts;
                LastRestartTime = MD.RestartTime;

                // Runs whether or not RemoveCloudAsync was called above.
                await SM.Mcus.Update(Host, MD);

                MyLog.Debug("MCU {0} disconnected {1} time(s) in this session", MD.Mcu.Host, MD.Attempts);
            }

            return WaitBeforeReconnect;
        }

        /// <summary>
        /// Follows session id to meeting, the meeting's McuFqdn to the shared entry, then to that
        /// entry's current Mcu instance. Throws if either lookup finds nothing. The entry's
        /// Available flag is not checked here.
        /// </summary>
        public static async Task SendToSession(string sessionId, JObject jo)
        {
            MeetingData meetingData = await SM.Meetings.Get(sessionId);
            if (meetingData != null)
            {
                McuData mcuData = await SM.Mcus.Get(meetingData.McuFqdn);
                if (mcuData != null)
                {
                    await mcuData.Mcu.TrySendAsync(jo);
                }
                else
                {
                    throw new Exception(string.Format("MCU {0} not found", meetingData.McuFqdn));
                }
            }
            else
            {
                throw new Exception(string.Format("SessionId {0} not found", sessionId));
            }
        }


        /// <summary>
        /// Every message, keepalives included, refreshes LastOnline. Until WaitForFirstCommand is
        /// cleared, only the start reply is accepted; after that, messages are dispatched by
        /// notification and action.
        /// </summary>
        public override async Task OnReceivedCommand(JObject jo)
        {
            LastOnline = DateTime.UtcNow;

            if (WaitForFirstCommand)
            { // Expecting McuStart.reply here:
                try
                {
                    // Keepalives can arrive before the start reply and are skipped so they are not
                    // read as one.
                    if (RemoteServiceReply.IsKeepAlive(jo))
                    {
                        return;
                    }
                    await RemoteServiceReply.CreateStartReply(jo, this);
                    WaitForFirstCommand = false;
                    
                    // Only non-cloud servers receive the system message built from the database.
                    if (!Cloud)
                    {
                        SystemMessage systemMessage = new SystemMessage(DB);
                        JObject jsonSysMes = await RemoteServiceRequest.CreateSystemMessageIndication(systemMessage.AsJson());
                        await TrySendAsync(jsonSysMes);
                    }
                }
                catch (Exception)
                {
                    // Any failure in reading the start reply or sending the system message cancels
                    // this instance's token and rethrows, unlike the dispatch branch below, which
                    // catches and logs.
                    ItemTokenSource.Cancel(); // This will close the MCU
                    throw new Exception("Invalid start reply");
                }
            }
            else
            {
                // Handle incoming JSON commands from MCU:
                try
                {
                    // A message missing notification, action or a numeric id throws on these reads
                    // and is only logged by the catch below.
                    string notification = (string)jo["notification"];
                    string action = (string)jo["action"];
                    int id = (int)jo["id"];

                    // Both parts are lower-cased before matching, so notification "SessionBegin"
                    // with action "Indication" selects "sessionbegin.indication".
                    switch ((notification.ToLowerInvariant()) + "." + action.ToLowerInvariant())
                    {
                        case ("login.request"):
                            await ReceiveLoginRequest.Create(jo, this);
                            break;                        
                        
                        case ("join.indication"):
                            // Membership, session and call events go into the meeting event queue
                            // under a short event name rather than being handled inline.
                            await MeetingEventQueue.Add("join", jo, this);
                            break;
                        
                        case ("quit.indication"):
                            await MeetingEventQueue.Add("quit", jo, this);
                            break;
                        
                        case ("sessionbegin.indication"):
                            await MeetingEventQueue.Add("sessionbegin", jo, this);
                            break;
                        
                        case ("sessionend.indication"):
                            await MeetingEventQueue.Add("sessionend", jo, this);
                            break;

                        case ("status.indication"):
                            await ReceiveStatusIndication.Create(jo, this);
                            break;

                        case ("event.indication"):
                            await ReceiveEventIndication.Create(jo, this);
                            break;

                        case ("reset.indication"):
                            await ReceiveResetIndication.Create(jo, this);
                            break;

                        case ("rec.indication"):
                            ReceiveRecIndication.Create(jo, this);
                            break;

                        case ("polling.indication"):
                            await ReceivePollingIndication.Create(jo, this);
                            break;

                        case ("polling.request"):
                            ReceivePollingRequest.Create(jo, this);
                            break;

                        case ("document.indication"):
                            await ReceiveDocumentIndication.Create(jo, this);
                            break;


                        case ("muteaudioconf.indication"):
                            ReceiveMuteAudioConfIndication.Create(jo, this);
                            break;

                        case ("kickaudioconf.indication"):
                            ReceiveKickAudioConfIndication.Create(jo, this);
                            break;

                        case ("startcall.request"):
                            await MeetingEventQueue.Add("startcall", jo, this);
                            break;

                        case ("stopcall.indication"):
                            await MeetingEventQueue.Add("stopcall", jo, this);
                            break;

                        case ("keepalive.indication"):
                            // Keepalive and monitor indications are answered with an
                            // acknowledgement right away.
                            await TrySendAsync(RemoteServiceReply.CreateAck(jo));  // all ok
                            break;

                        case ("keepalive.ack"):
                            await ReceiveKeepaliveAck.Create(jo, this);
                            break;

                        case ("monitor.indication"):
                            await TrySendAsync(RemoteServiceReply.CreateAck(jo));
                            break;
                        default:
                            // Unlike the switch key, these checks compare action case-sensitively.
                            // An unknown request gets an error response and an unknown indication
                            // an error ack. Every unknown combination then throws, and the catch
                            // below logs it.
                            if (action == "request")
                            {
                                await TrySendAsync(RemoteServiceReply.CreateResponse(jo, "Unknown request: " + notification));
                            }
                            else if (action == "indication")
                            {
                                await TrySendAsync(RemoteServiceReply.CreateAck(jo, "Unknown indication: " + notification));
                            }
                            throw new Exception("McuTask.ParseJsonCommand (" + Host + "): Unknown action: " + action);
                        // acks:
                        case ("quitmeeting.ack"):
                        // Replies and acknowledgements to messages sent to the server need no
                        // handling and are consumed silently; placing them after default does not
                        // change matching.
                        case ("allocatemeeting.reply"):
                        case ("systemmessage.ack"):
                        case ("quitaudioconf.ack"):
                        case ("stopaudioconf.ack"):
                        case ("joinaudioconf.ack"):
                        case ("muteaudioconf.ack"):
                        case ("mcumanager.ack"):
                        case ("startaudioconf.ack"):
                        case ("close.ack"):
                        case ("closeall.ack"):
                        case ("stopcall.ack"):
                        case ("kick.ack"):
                        case ("monitor.ack"):
                            break;

                    }
                }
                catch (Exception e)
                {
                    // Dispatch errors are logged together with the whole message and swallowed, so
                    // one bad message does not end the connection.
                    MyLog.Error(e.Message);
                    MyLog.Error(jo.ToString(Formatting.None)); // echo command
                }

            }
        }

        /// <summary>
        /// Extends the base JSON with the same keys Init reads, plus manualgeo.
        /// </summary>
        public override JObject ToJson()
        {
            JObject jo = base.ToJson();
            jo["active"] = Active;
            jo["bandcap"] = BandCap;
            jo["partscap"] = PartsCap;
            jo["manualgeo"] = ManualGeo;
            jo["ts_created"] = TsCreated;
            jo["ts_activated"] = TsActivated;
            jo["serverstatus"] = ServerStatus;
            jo["guid"] = Guid;
            return jo;
        }
        /// <summary>
        /// Builds the record for a cloud server. Geo fields are blanked, the given secret is added,
        /// and id, enabled and manualgeo are removed from the base output; removing a key the base
        /// did not write has no effect.
        /// </summary>
        public JObject ToJsonCloud(string secret)
        {
            JObject jo = base.ToJson();
            jo["cityname"] = "";
            jo["longitude"] = null;
            jo["latitude"] = null;
            jo["secret"] = secret;
            // Remove unneccessary values
            jo.Remove("id");
            jo.Remove("enabled");
            jo.Remove("manualgeo");
            return jo;
        }

        /// <summary>
        /// Pairs this server's location with the configured status interval and version; it does
        /// not start from the base JSON.
        /// </summary>
        public JObject ToJsonMcuStart()
        {
            JObject jo = new JObject
            {
                ["ip"] = Ip,
                ["country"] = Country,
                ["countryname"] = CountryName,
                ["cityname"] = CityName,
                ["latitude"] = Latitude,
                ["longitude"] = Longitude,
                ["manualgeo"] = ManualGeo,
                ["cm_status"] = Config.McuStatusInterval, // status interval
                ["cm_version"] = Config.Version
            };
            return jo;
        }
        /// <summary>
        /// Casts the other service to Mcu, so passing another type throws InvalidCastException.
        /// Nullable timestamps compare equal when both are null.
        /// </summary>
        public override bool IsDifferent(IRemoteService mcu)
        {
            return
                          base.IsDifferent(mcu)
                    || this.Active != ((Mcu)mcu).Active
                    || this.BandCap != ((Mcu)mcu).BandCap
                    || this.PartsCap != ((Mcu)mcu).PartsCap
                    || this.TsCreated != ((Mcu)mcu).TsCreated
                    || this.TsActivated != ((Mcu)mcu).TsActivated
                    || this.ServerStatus != ((Mcu)mcu).ServerStatus
                    || this.Guid != ((Mcu)mcu).Guid;
        }

        /// <summary>
        /// Copies, after the base fields, the same fields IsDifferent compares; the item must be an
        /// Mcu.
        /// </summary>
        public override void UpdatePropertiesFrom(IRemoteService item)
        {
            base.UpdatePropertiesFrom(item);
            Mcu mcu = (Mcu)item;
            Active = mcu.Active;
            BandCap = mcu.BandCap;
            PartsCap = mcu.PartsCap;
            TsCreated = mcu.TsCreated;
            TsActivated = mcu.TsActivated;
            ServerStatus = mcu.ServerStatus;
            Guid = mcu.Guid;
        }
    }
}
