/*
 * Keeps the server's registry of connected clients, together with the settings, background
 * services and per-extension state they share. The static constructor connects the object model,
 * reads system parameters into static properties, starts the chat services and registers a metric
 * for the client count. Start and Stop then attach and detach the call-ended handler and shut the
 * services down. AddClient and RemoveClient keep two indexes in step: clients by session ID, and
 * clientsHashes by DN ID, whose lock also guards the cached per-extension state. When a call ends,
 * the session recorded for its active connection gets a quality report built from the call report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LoggerNet;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using GenericUtilsNet;
using ProtoBuf;
using _BRIVOLIA.QualityMonitor;
using MyPhoneServer.Bridges;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common
{
    static partial class ClientManager
    {
        static readonly Microsoft.Extensions.Logging.ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ClientManager");

        /// <summary>
        /// Used by MaxLoginAttempts when the parameter is missing or is not an integer.
        /// </summary>
        const int DefaultMaxLoginAttempts = 3;
        internal static readonly IMessageSerializer serializer;
        static readonly ScheduleOverrideUpdate overrideSchedule = new ScheduleOverrideUpdate();
        /// <summary>
        /// Connected clients keyed by session ID. Every read and write takes lock(clients), and
        /// AddClient overwrites an existing entry for the same session ID.
        /// </summary>
        static readonly Dictionary<string, IClient> clients = new Dictionary<string, IClient>();
        /// <summary>
        /// Connected clients grouped by DN ID. lock(clientsHashes) guards this map and also
        /// extensionStates, so both are changed under one lock.
        /// </summary>
        internal static readonly Dictionary<int, List<IClient>> clientsHashes = new Dictionary<int, List<IClient>>();
        static IOMLookup<string, DN> c2cLookup;
        /// <summary>
        /// Per-extension state cached by extension ID. GetMyExtensionInfo and the update methods
        /// below build it lazily, and it is only touched under lock(clientsHashes).
        /// </summary>
        static readonly Dictionary<int, MyExtensionInfo> extensionStates = new Dictionary<int, MyExtensionInfo>();
        static readonly Dictionary<int, OMCallCollector.CallStateSnapshot> lastCallsUpdate = new Dictionary<int, OMCallCollector.CallStateSnapshot>();
        static readonly QueuesUpdater allQueues = new QueuesUpdater();
        internal static readonly ConferenceUpdater allConferences = new ConferenceUpdater();
        internal static readonly Groups groupsUpdater = new Groups();
        internal static HashSet<int> globalGroups = new HashSet<int>();
        internal static HashSet<int> globalGroupsInvisible = new HashSet<int>();
        static readonly Dictionary<string, VoiceMails> voiceMailBoxes = new Dictionary<string, VoiceMails>();
        /// <summary>
        /// Maps an active connection ID to the session ID that should receive its quality report.
        /// CallMonitor_CallEnded removes each entry as it uses it.
        /// </summary>
        static readonly ConcurrentDictionary<int, string> ActiveConnection2Session = new ConcurrentDictionary<int, string>();
        internal static readonly ContactCollection LookupCollection = new ContactCollection();
        internal static AbstractClient _gatewayService;
        static readonly IPhoneSystem phonesystem;
        static readonly string PbxVersion;
        internal static DnType HideDnByType { get; set; } = DnType.None;
        internal static bool ChatIsEnabled { get; set; } = true;
        internal static bool PhonebookLastFirst { get; set; } = true;
        internal static bool AllowChangePasswords { get; set; } = true;
        static readonly int ReceptionistIndex = ExtensionUtils.GroupHelper.RoleIndex("receptionists");
        static readonly Dictionary<string, int> loginAttempts = new Dictionary<string, int>();
        static readonly DateTime _startedAt = DateTime.Now;
        static bool _freshInstance = true;
        const int MinimalClientVersionMajor = 1;
        const int MinimalClientVersionMinor = 5;
        static readonly object _mappingSyncRoot = new object();
        internal static Dictionary<string, ProviderInfo> _providers = new Dictionary<string, ProviderInfo>();
        internal static Dictionary<string, HashSet<string>> _dnToProviders = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Stop clears this flag and then sets _dnMappingEvent, so anything waiting on the event
        /// wakes up and can see the cleared flag.
        /// </summary>
        static bool _dnMappingRun = true;
        static Task _dnMappingBuilder;
        static readonly AsyncAutoResetEvent _dnMappingEvent = new AsyncAutoResetEvent(false);
        static readonly Dictionary<int, int> _meetingStates = new Dictionary<int, int>();

        internal static QueuesUpdater AllQueues => allQueues;
        
        static (bool CrmConfigured, bool CrmAddContactAllowed) IsCrmConfigured(string val = null)
        {
            try
            {
                // A caller may pass the integration XML directly; otherwise the CRMINT_DEFAULT
                // parameter is read.
                var integration = val ?? phonesystem.GetParameterValue("CRMINT_DEFAULT");
                if (!string.IsNullOrEmpty(integration))
                {
                    var vars = GenericUtilsNet.SafeXDocument.Parse(integration).Root?.Element("Variables");

                    // CreateContactEnabled
                    var crmCac = vars?.Elements().FirstOrDefault(x => x.Attribute("Name")?.Value == "CreateContactEnabled");
                    // Any non-empty integration that parses counts as configured. Adding contacts
                    // is allowed only when a Variables child named CreateContactEnabled has Value
                    // "True", in any letter case, so a missing variable gives (true, false).
                    return (true, "True".Equals(crmCac?.Attribute("Value")?.Value, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch(Exception ex)
            {
                Log.LogException(ex);
            }
            // Null, empty or unparseable integration XML all end here with (false, false).
            return (false, false);
        }
        /// <summary>
        /// Runs once, on first use of ClientManager. The subscriber is registered before the object
        /// model connects to the phone system. All settings are read before AfterConnect and before
        /// the chat services start.
        /// </summary>
        static ClientManager()
        {
            ObjectModel.Initialize(new ClientManagerSubscriber());

            phonesystem = InjectionVariables.PhoneSystem;
            ObjectModel.Connect(phonesystem);

            ConfigurationServerConnected = true;

            Log.LogInformation("ClientManager is started");

            // serializer is readonly and is assigned only here.
            serializer = new ServerMessageFactory(new ClientManager.ServerMessageProcessor(new UserImageService()), InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ServerMessageFactory"));
            // A license load failure is logged and does not stop startup.
            try
            {
                License.Load(phonesystem);
            }
            catch
            {
                Log.LogError("License Initialization failed");
            }

            // Numeric parameters fall back to a default when missing or not an integer:
            // MaxSimRequests becomes 100 and AddpTimeout becomes 10000. The out variable n is
            // reused by each TryParse.
            ServerMessageFactory.MaxSimRequests = int.TryParse(phonesystem.GetParameterValue("MYPHONE_MAX_SYM_REQUESTS"), out var n) ? n : 100;
            AddpTimeout = int.TryParse(phonesystem.GetParameterValue("MYPHONE_ADDP_TIMEOUT"), out n) ? n : 10000;
            // Chat counts as enabled when CHAT_IS_ENABLED is absent. ChatAllowed also requires
            // ChatIsValid, which is true only when CHAT_VERSION is exactly "4".
            ChatIsEnabled = (phonesystem.GetParameterValue("CHAT_IS_ENABLED") ?? "1") == "1";
            ChatIsValid = (phonesystem.GetParameterValue("CHAT_VERSION") ?? "0") == "4";
            ChatFilesManager.InitConfig(phonesystem);
            AllowWebrtcEndpoint = phonesystem.GetParameterValue("ALLOW_MYPHONE_WEBRTC_ENDPOINT") == "1";
            IsSingleGroupMode = phonesystem.IsMultiCompanyMode();
            HideCrmContacts = phonesystem.GetParameterValue("HIDE_CRM_CONTACTS") == "1";
            PhonebookMinMatch = int.TryParse(phonesystem.GetParameterValue("PHONEBOOK_MIN_MATCH") ?? "0", out n) ? n : 0;
            PhonebookLastFirst = (phonesystem.GetParameterValue("PHONEBOOK_LAST_FIRST") ?? "0") == "1";
            // The parsed integer is cast straight to DnType, so a missing or non-numeric value
            // gives (DnType)0.
            HideDnByType = (DnType)(int.TryParse(phonesystem.GetParameterValue("HIDE_DN_BY_TYPE") ?? "0", out n) ? n : 0);
            VapidPublicKey = _BRIVOLIA.Push.PushExtensions.GetVapidPublicKey(phonesystem);
            SystemLanguage = _BRIVOLIA.Mail.MailTemplateFuncs.GetMyCulture2Letters(phonesystem);
            AllowChangePasswords = phonesystem.GetParameterValue("ALLOW_CHANGE_PASSWORDS") == "1";

            // Tuple deconstruction sets both CRM flags from one parse of the integration XML.
            try
            {
                (CrmConfigured, CrmAddContactAllowed) = IsCrmConfigured();
            }
            catch(Exception ex)
            {
                Log.LogException(ex);
            }


            Office365Configured = !string.IsNullOrEmpty(phonesystem.GetParameterValue("OFFICE365_CONFIG"));
            PrependNameCID = phonesystem.GetParameterValue("PREPENDNAMETOCID") == "1";
            HideInteractionHistory = phonesystem.GetParameterValue("HIDE_INTERACTION_HISTORY") == "1";
            HideQueueCalls = phonesystem.GetParameterValue("HIDE_QUEUE_CALLS") == "1";

            PbxVersion = phonesystem.GetParameterValue("VERSION") ?? "";

            AvatarStyle = phonesystem.GetParameterValue("AVATAR_STYLE");

            // Without branding permission, the three brand properties stay null. BrandUrl is kept
            // only when it passes the absolute HTTP URL check; otherwise it is null.
            if (License.BrandingAllowed)
            {
                BrandLogoImage = phonesystem.GetParameterValue("BRAND_LOGO_IMAGE");
                BrandMainImage = phonesystem.GetParameterValue("BRAND_MAIN_IMAGE");
                var url = phonesystem.GetParameterValue("BRAND_URL");
                BrandUrl = GenericValidators.IsAbsoulteHTTPUrl(url) ? url : null;
            }

            CheckSystemOwner(false);

            // Called after every setting above has been read and before the chat services start.
            ObjectModel.AfterConnect();

            // The started tasks are not kept. Stop ends these services through
            // ExternalChatService.Stop and the ChatManager stop calls.
            Task.Factory.StartNew(async () => await ExternalChatService.RunAsync(phonesystem),
                TaskCreationOptions.LongRunning);

            ChatManager.ChatCreateProcessor.Start();
            Task.Factory.StartNew(async () => await ChatManager.StartRemoveExtAsync(CancellationToken.None), TaskCreationOptions.LongRunning);

            Log.LogDebug("IsSingleGroupMode={Value}", IsSingleGroupMode);

            // Performance counters
            { 
                // The callback runs whenever metrics are collected, and reads the count under the
                // same lock that AddClient and RemoveClient use.
                InjectionVariables.Metrics.Meter.CreateObservableUpDownCounter("myphone.clients",
                    () => { lock (clients) return clients.Count; }, description: "MyPhone currently connected clients");
            }
        }

        /// <summary>
        /// Returns "" both for a null extension and for one whose DONT_SHOW_EXT_IN_PHBK property is
        /// "1". It never returns null.
        /// </summary>
        internal static string GetExtName(Extension ext)
        {
            if(ext == null || ext.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") == "1")
                return "";
            return ext.GetName() ?? "";
        }

        /// <summary>
        /// Example: dn "101" with name "Sales" gives "101 Sales"; a null or empty name gives "101".
        /// </summary>
        private static string CombineName(string dn, string name)
        {
            return !string.IsNullOrEmpty(name) ? $"{dn} {name}" : dn;
        }

        /// <summary>
        /// Copies the call report field by field into the client-facing QualityReport, with one
        /// LegReport per party. Duration becomes whole seconds: a missing duration gives 0, and
        /// 12.9 s gives 12. Addresses become strings, or null when absent.
        /// </summary>
        internal static QualityReport CreateQualityReport(CallReport e)
        {
            var qualityReport = new QualityReport
            {
                CallID = e.CallID,
                Summary = (Quality)e.Summary,
                Transcoding = e.Transcoding,
                MOS = e.MOS,
                Party1 = new QualityReport.LegReport
                {
                    Number = CombineName(e.Party1.Number, e.Party1.Name),
                    UserAgent = e.Party1.UserAgent,
                    Address = e.Party1.LocalAddress?.ToString(),
                    TunnelAddress = e.Party1.GlobalAddress?.ToString(),        // tunnel IP address
                    Codec = e.Party1.Codec,
                    Duration = (int)(e.Party1.Duration.GetValueOrDefault().TotalSeconds),
                    MOSFromPBX = e.Party1.MOSFromPBX,
                    RTT = e.Party1.RTT,
                    RxJitter = e.Party1.RxJitter,
                    RxLost = e.Party1.RxLost,
                    RxPackets = e.Party1.RxPackets,
                    MOSToPBX = e.Party1.MOSToPBX,
                    TxJitter = e.Party1.TxJitter,
                    TxLost = e.Party1.TxLost,
                    TxPackets = e.Party1.TxPackets,
                    TxBursts = e.Party1.TxBursts,
                    TxBurstLen = (int?)e.Party1.Burst,
                },
                Party2 = new QualityReport.LegReport
                {
                    Number = CombineName(e.Party2.Number, e.Party2.Name),
                    UserAgent = e.Party2.UserAgent,
                    Address = e.Party2.LocalAddress?.ToString(),
                    TunnelAddress = e.Party2.GlobalAddress?.ToString(),        // tunnel IP address
                    Codec = e.Party2.Codec,
                    Duration = (int)(e.Party2.Duration.GetValueOrDefault().TotalSeconds),
                    MOSFromPBX = e.Party2.MOSFromPBX,
                    RTT = e.Party2.RTT,
                    RxJitter = e.Party2.RxJitter,
                    RxLost = e.Party2.RxLost,
                    RxPackets = e.Party2.RxPackets,
                    MOSToPBX = e.Party2.MOSToPBX,
                    TxJitter = e.Party2.TxJitter,
                    TxLost = e.Party2.TxLost,
                    TxPackets = e.Party2.TxPackets,
                    TxBursts = e.Party2.TxBursts,
                    TxBurstLen = (int?)e.Party2.Burst,
                },
            };

            return qualityReport;
        }

        /// <summary>
        /// Handler for the call monitor's CallEnded event, attached by Start. Removing the mapping
        /// first means each connection is reported at most once, and calls with no recorded session
        /// are ignored.
        /// </summary>
        static void CallMonitor_CallEnded(object sender, CallReport e)
        {
            if (!ActiveConnection2Session.Remove(e.ActiveConnectionID, out string session))
                return;

            // The session may have disconnected since the mapping was stored; in that case no
            // report is sent.
            var client = GetClient(session);
            if (client == null)
                return;

            try
            {
                var qualityReport = CreateQualityReport(e);
                NotifyClient(client, qualityReport);
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings, so they do not propagate back to the code that
                // raised the event.
                Log.LogWarning("Notify client: {Message}", ex.Message);
            }
        }

        internal static void Start()
        {
            // Must run before any quality report can be delivered, because the handler is attached
            // only here.
            InjectionVariables.CallMonitor.CallEnded += new EventHandler<CallReport>(CallMonitor_CallEnded);
        }

        internal static void Stop()
        {
            // A new delegate for the same static method equals the one added in Start, so this
            // line detaches it.
            InjectionVariables.CallMonitor.CallEnded -= new EventHandler<CallReport>(CallMonitor_CallEnded);
            ChatManager.ChatCreateProcessor.Stop();
            ChatManager.StopRemoveExtAsync();
            ExternalChatService.Stop();
            WmBridge.Stop();

            ObjectModel.Deinitialize();

            try
            {
                Log.LogInformation("Stop WebRTC factory");
                WebRTC.WebRTCFactory.Instance()?.OMDisconnected();
                Log.LogInformation("WebRTC factory stopped");

            }
            catch(Exception e)
            {
                Log.LogException(e);
            }

            // Disconnect all devices
            BridgeManager.DisconnectAll();

            // The flag is cleared before the event is set, so whatever wakes on _dnMappingEvent
            // sees the stop flag.
            _dnMappingRun = false;
            _dnMappingEvent.Set();        
        }

        internal static bool ChatIsValid { get; set; }
        /// <summary>
        /// Chat is offered only when it is both enabled and at the expected version.
        /// </summary>
        internal static bool ChatAllowed => ChatIsEnabled && ChatIsValid;
        internal static bool IsSingleGroupMode { get; set; }
        internal static bool HideCrmContacts { get; set; }
        internal static int PhonebookMinMatch { get; set; }
        internal static bool PrependNameCID { get; set; }
        internal static bool HideInteractionHistory { get; set; }
        internal static bool HideQueueCalls { get; set; }
        internal static bool AllowWebrtcEndpoint { get; set; }
        internal static int OverrideOfficeTime { get; set; }
        internal static string VapidPublicKey { get; set; }
        internal static string SystemLanguage { get; set; }
        internal static bool CrmConfigured { get; set; }
        internal static bool CrmAddContactAllowed { get; set; }
        internal static bool Office365Configured { get; set; }
        internal static bool HasSystemOwner { get; set; }
        internal static string AvatarStyle { get; set; }
        internal static string BrandLogoImage { get; set; }
        internal static string BrandMainImage { get; set; }
        internal static string BrandUrl { get; set; }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while clients connect
        /// or disconnect.
        /// </summary>
        internal static List<IClient> AllClients
        {
            get
            {
                lock (clients)
                    return clients.Values.ToList();
            }
        }

        /// <summary>
        /// The filter runs while lock(clients) is held, so a slow filter delays AddClient,
        /// RemoveClient and GetClient. The result is a copy.
        /// </summary>
        internal static List<IClient> FindClients(Func<IClient, bool> filter)
        {
            lock (clients)
                return clients.Values.Where(x => filter(x)).ToList();
        }

        /// <summary>
        /// Read from the phone system on every access, so a changed MAX_LOGIN_ATTEMPTS_MYPHONE
        /// takes effect without a restart. A missing or non-numeric value gives 3.
        /// </summary>
        static int MaxLoginAttempts
        {
            get
            {
                var optionValue = phonesystem.GetParameterValue("MAX_LOGIN_ATTEMPTS_MYPHONE");
                if (optionValue != null && int.TryParse(optionValue, out int val))
                    return val;
                return DefaultMaxLoginAttempts;
            }
        }

        /// <summary>
        /// Set only in the static constructor, from MYPHONE_ADDP_TIMEOUT.
        /// </summary>
        internal static int AddpTimeout { get; }

        /// <summary>
        /// A client without a session, session ID or user ID is only logged. A session ID that is
        /// not in clients returns early, so removing the same client a second time does nothing.
        /// </summary>
        internal static void RemoveClient(IClient client)
        {
            IMyPhoneSession session = client.Session;
            var sessionID = session?.SessionID;

            if (session is null || sessionID is null || client.UserID is null)
            {
                Log.LogError("RemoveClient() got client with deleted Session");
                return;
            }

            var clientType = session.ClientType;

            var count = 0;
            lock (clients)
            {
                if (!clients.Remove(sessionID))
                    return;
                count = clients.Count;
            }

            // This cleanup and the ones after it run outside lock(clients).
            PushStorage.DeleteFakeSubscription(client.UserID, sessionID);

            WebRTC.WebRTCFactory.Instance()?.EndSession(sessionID);

            Log.LogTrace("Client {UserId}({Address}) with SessionId {SessionId} has been removed", client.UserID, session.UserHostAddress, session.SessionID4Log);
            Log.LogTrace("{Count} clients are currently connected", count);

            // Only extension and phone clients are taken out of clientsHashes here; bridge
            // clients are handed to WmBridge.
            switch (clientType)
            {
                case ClientTypes.Extension:
                case ClientTypes.Phone:
                    ObjectModel.InvokeOnDNType<DN>(client.UserID, ext =>
                    {
                        if (ext != null)
                        {
                            lock (clientsHashes)
                            {
                                if (clientsHashes.TryGetValue(ext.ID, out List<IClient> list))
                                {
                                    list.Remove(client);
                                    // The DN entry is dropped once its last client leaves, and
                                    // group distribution is checked again. This mirrors AddClient,
                                    // which checks it when a DN's first client arrives.
                                    if (list.Count == 0)
                                    {
                                        clientsHashes.Remove(ext.ID);
                                        groupsUpdater.VerifyDistribution(client.DNHash);
                                    }
                                }
                            }
                        }
                    });
                    break;
                case ClientTypes.WmBridge:
                    WmBridge.RemoveClient(client);
                    break;
                default:
                    break;
            }            
        }

        /// <summary>
        /// A client without a session or user ID is ignored. A second client with the same session
        /// ID replaces the first in clients.
        /// </summary>
        internal static void AddClient(IClient client)
        {
            IMyPhoneSession session = client.Session;
            if (session is null || client.UserID is null)
                return;

            var count = 0;
            lock (clients)
            {
                clients[session.SessionID] = client;
                count = clients.Count; 
            }

            Log.LogInformation("Client {UserId}({Address}) with SessionId {SessionId} has been added", client.UserID, session.UserHostAddress, session.SessionID4Log);
            Log.LogInformation("{Count} clients are currently connected", count);

            // Add the client to the list that keeps track of agents and visitors, but only if this is already a registered extension or bridge
            switch (session.ClientType)
            {
                case ClientTypes.Extension:
                case ClientTypes.Phone:
                case ClientTypes.WmBridge:
                    // InvokeOnDNType resolves the user ID to a DN. An unknown ID gives null, and
                    // the client then stays only in clients.
                    ObjectModel.InvokeOnDNType<DN>(client.UserID, dn =>
                    {
                        if(dn != null)
                        {
                            lock (clientsHashes)
                            {
                                // Creating the list for a DN's first client triggers
                                // VerifyDistribution. The Contains check keeps a client from being
                                // listed twice.
                                if (!clientsHashes.TryGetValue(dn.ID, out List<IClient> list))
                                {
                                    list = new List<IClient>();
                                    clientsHashes[dn.ID] = list;
                                    groupsUpdater.VerifyDistribution(client.DNHash);
                                }
                                if (!list.Contains(client))
                                    list.Add(client);
                            }
                            // A DN that is an ExternalLine is a bridge connection and is also
                            // handed to BridgeManager, outside lock(clientsHashes).
                            if(dn is ExternalLine)
                            {
                                Log.LogInformation("Bridge client connected, session={SessionId}", session.SessionID4Log);
                                BridgeManager.ClientConnected(client);
                            }
                        }
                    });
                    break;
            }
        }


        /// <summary>
        /// A null or empty session ID gives null without taking the lock.
        /// </summary>
        internal static IClient GetClient(string sessionID)
        {
            if (string.IsNullOrEmpty(sessionID))
                return null;
            lock (clients)
                return clients.TryGetValue(sessionID, out IClient ret) ? ret : null;
        }

        /// <summary>
        /// Disconnects every client whose UserID equals token. ToArray copies the matches before
        /// any Disconnect call runs, and Disconnect is called while lock(clients) is still held.
        /// </summary>
        internal static void DisconnectClientsByToken(string token)
        {
            lock (clients)
            {
                foreach (var item in clients.Values.Where(x => x.UserID == token).ToArray())
                    item.Disconnect();
            }
        }

        /// <summary>
        /// Finds anonymous clients with this token whose session stores IdConversation as a boxed
        /// int equal to idCnv. A null idCnv or an empty token gives an empty list, and a value
        /// stored as any other type never matches.
        /// </summary>
        internal static List<IClient> GetClientsByToken(string token, int? idCnv)
        {
            if (idCnv == null || string.IsNullOrEmpty(token))
                return new List<IClient>();

            lock (clients)
            {
                var _clients = new List<IClient>(clients.Count);
                foreach (var client in clients)
                {
                    var sess = client.Value.Session;
                    if (sess != null && sess.ClientType == ClientTypes.Anonymous && client.Value.UserID == token)
                    {
                        object value = sess["IdConversation"];
                        if (value is int v && v == idCnv)
                        {
                            _clients.Add(client.Value);
                        }
                    }
                }

                return _clients;
            }
        }

        /// <summary>
        /// Siblings are the anonymous clients of the same conversation, or every client logged in
        /// to the same extension. That set includes the given client when it is listed in
        /// clientsHashes. Other client types have no siblings.
        /// </summary>
        internal static IEnumerable<IClient> FindSiblingClients(IClient client)
        {
            switch (client.Session?.ClientType)
            {
                case ClientTypes.Anonymous:
                    return GetClientsByToken(client.UserID, (int?)client.Session?["IdConversation"]);
                case ClientTypes.Extension:
                    return FindLoggedInClient(client.UserID);
                default:
                    return Array.Empty<IClient>();
            }
        }

        internal static IClient[] FindLoggedInClient(string extNumber)
        {
            if(extNumber == null)
                return Array.Empty<IClient>();
            return FindLoggedInClientsOf(new[] { extNumber });
        }

        /// <summary>
        /// Each number is resolved to a DN and mapped to its client list; unknown numbers and DNs
        /// with no clients add nothing, and a repeated number repeats its clients. ToArray runs
        /// inside the lock, so the result is a copy, not the live lists.
        /// </summary>
        internal static IClient[] FindLoggedInClientsOf(IEnumerable<string> extNumbers)
        {
            lock (clientsHashes)
            {
                return extNumbers.SelectMany(x => ObjectModel.InvokeOnDNType<IEnumerable<IClient>, DN>(x,
                    (DN dn) =>
                    {
                        if (dn == null) 
                            return Array.Empty<IClient>();
                        return clientsHashes.TryGetValue(dn.ID, out var l) ? l : Array.Empty<IClient>();
                    }) ?? Array.Empty<IClient>()).ToArray();
            }
        }

        /// <summary>
        /// Returns the cached state for the extension. On first request it builds and stores that
        /// state from the registrar contacts, local connections, groups and DID rules. The whole
        /// lookup and build happen under lock(clientsHashes), so two callers cannot cache two
        /// states for one extension.
        /// </summary>
        private static MyExtensionInfo GetMyExtensionInfo(Extension ext)
        {
            lock (clientsHashes)
            {
                if (!extensionStates.TryGetValue(ext.ID, out MyExtensionInfo state))
                {
                    var registar = ext.GetRegistrarContactsEx();

                    var conns = GetLocalConnections(ext);

                    state = new MyExtensionInfo(ext)
                    {
                        Connections = new LocalConnections(conns),
                        ActiveDevices = new Registrations(registar),
                        MyGroups = new MyPhone.Notifications.GroupIds(ext),
                        ActiveDids = new DIDRuleInfos(ext),
                    };
                    extensionStates[ext.ID] = state;
                }
                return state;
            }
        }

        /// <summary>
        /// Lookup only: returns null when no state has been built for this ID.
        /// </summary>
        private static MyExtensionInfo GetMyExtensionInfo(int hashCode)
        {
            lock (clientsHashes)
            {
                return extensionStates.TryGetValue(hashCode, out MyExtensionInfo state) ? state : null;
            }
        }

        /// <summary>
        /// Returns what the caller must send: the full new state when none was cached, a delta when
        /// something changed, or null when nothing did. CompareAndUpdate gives the delta for the
        /// main fields. DID rules are compared separately and attached to that delta; when only the
        /// DIDs changed, they go into a new Updated record that carries just the ID and the DIDs.
        /// </summary>
        private static MyExtensionInfo UpdateMyExtensionInfo(Extension ext)
        {
            lock (clientsHashes)
            {
                if (!extensionStates.TryGetValue(ext.ID, out MyExtensionInfo state))
                {
                    var registar = ext.GetRegistrarContactsEx();
                    var conns = GetLocalConnections(ext);

                    state = new MyExtensionInfo(ext)
                    {
                        Connections = new LocalConnections(conns),
                        ActiveDevices = new Registrations(registar),
                        MyGroups = new MyPhone.Notifications.GroupIds(ext),
                        ActiveDids = new DIDRuleInfos(ext),
                    };
                    extensionStates[ext.ID] = state;
                    return state;
                }

                var changed = new MyExtensionInfo(ext).CompareAndUpdate(state);
                if (changed != null)
                {
                    changed.ActiveDids = state.ActiveDids.Update(ext);
                }
                else
                {
                    var newDidsState = state.ActiveDids.Update(ext);
                    if (newDidsState != null)
                    {
                        changed = new MyExtensionInfo
                        {
                            Id = ext.ID,
                            Action = ActionType.Updated,
                            ActiveDids = newDidsState
                        };
                    }
                }
                return changed;
            }
        }

        /// <summary>
        /// Same contract as UpdateMyExtensionInfo, for a single registrar change. The first use
        /// returns the full state, and later calls return whatever UpdateRegistration gives for the
        /// operation.
        /// </summary>
        private static MyExtensionInfo UpdateRegistrations(Extension ext, Operation op, RegistrarRecord rd)
        {
            lock (clientsHashes)
            {
                if (!extensionStates.TryGetValue(ext.ID, out MyExtensionInfo state))
                {
                    var registar = ext.GetRegistrarContactsEx();
                    var conns = GetLocalConnections(ext);

                    state = new MyExtensionInfo(ext)
                    {
                        Connections = new LocalConnections(conns),
                        ActiveDevices = new Registrations(registar),
                        MyGroups = new MyPhone.Notifications.GroupIds(ext),
                        ActiveDids = new DIDRuleInfos(ext),
                    };
                    extensionStates[ext.ID] = state;
                    return state;
                }
                return state.UpdateRegistration(op, rd);
            }
        }
    }
}
