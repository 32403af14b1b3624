/*
 * Bridges the phone system's team chat with external messaging providers, keeping a cache of open
 * conversations that both the phone-system notifications and the chat client keep current. At
 * start it maps each messaging trunk to its "DID.type" bridge strings, subscribes to configuration
 * changes and connects the chat client. Inbound texts call GetContext, which finds or creates the
 * conversation and picks the extension, queue or group by routing rules and office hours. Agent
 * messages, files, typing, read and edit events arrive in Client_OnMessageFromPbx; the suffix of
 * each external recipient's bridge number selects the provider, and delivery statuses are posted
 * back. Trunk, queue or group changes close the affected conversations.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using GenericUtilsNet;
using _BRIVOLIA.GatewayService.Server.MyPhoneClient;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.GatewayService.Server
{
    /// <summary>
    /// Hosted service that also serves as the gateway API; the host calls StartAsync and StopAsync,
    /// which attach and detach all event handlers.
    /// </summary>
    class MainService : IGatewayService, IHostedService
    {
        /// <summary>
        /// Chat client that carries every request and notification to and from the phone system;
        /// Start, Stop and RequestAsync all go through it.
        /// </summary>
        private readonly GatewayClient _client;
        /// <summary>
        /// Raised after the conversation cache is emptied because the CHAT_TRUNCATED parameter
        /// changed.
        /// </summary>
        public event EventHandler OnChatTruncated;
        /// <summary>
        /// Raised with the trunk number whenever a trunk DN is updated or deleted, before any
        /// conversations are closed.
        /// </summary>
        public event EventHandler<string> OnProviderUpdated;
        private readonly ILogger<MainService> logger;
        private readonly IPhoneSystem _phoneSystem;
        private readonly ISmsProviderFactory smsProviderFactory;
        /// <summary>
        /// The program's settings: GatewayService:MyPhoneUri names the client service to log in to
        /// (the hosting program's own MyPhone endpoint).
        /// </summary>
        private readonly IConfiguration configuration;

        /// <summary>
        /// Base external address used to build the download links for files sent to providers; read
        /// again in StartAsync so the value current at start is used.
        /// </summary>
        private string ExternalLink { get; set; }
        public string ChannelUri => _client.ChannelUri;
        public string SessionId => _client.SessionId;
        public bool IsConnected => _client.IsConnected;

        /// <summary>
        /// Cache of conversations keyed by conversation id; every path reads and writes it under a
        /// lock on the dictionary itself.
        /// </summary>
        readonly Dictionary<int, ChatPartyInfo> _conversations = new Dictionary<int, ChatPartyInfo>();
        /// <summary>
        /// File messages whose file is not yet available, keyed by message id; they wait here until
        /// a NotificationChatFileProgress reports the file as Available.
        /// </summary>
        readonly Dictionary<int, ChatMessage> _files = new Dictionary<int, ChatMessage>();
        /// <summary>
        /// Trunk ID to the set of bridge strings "DID.providertype" (type lower-cased) that
        /// conversations carry as BridgeNumber; used to find conversations when a trunk's DIDs
        /// change or the trunk is deleted.
        /// </summary>
        readonly Dictionary<int, HashSet<string>> _trunkToDids = new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// Stores the dependencies; GetRequiredParameterValue is called here, so the external link
        /// parameter is read during construction, before StartAsync runs.
        /// </summary>
        public MainService(ILogger<MainService> logger, IPhoneSystem phoneSystem, ISmsProviderFactory smsProviderFactory, GatewayClient gatewayClient, IConfiguration configuration)
        {
            this.configuration = configuration;
            _client = gatewayClient;
            this.logger = logger;
            _phoneSystem = phoneSystem;
            this.smsProviderFactory = smsProviderFactory;
            ExternalLink = _phoneSystem.GetRequiredParameterValue("MYPHONE_LINK_EXT_SEC");
        }

        /// <summary>
        /// Exceptions are logged as critical and swallowed, so the returned task always completes
        /// successfully even when the client never starts.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                using (var trunks = _phoneSystem.GetExternalLines().GetDisposer())
                {
                    foreach (var trunk in trunks)
                    {
                        // Only trunks with a messaging provider type are mapped; the type is
                        // lower-cased so bridge strings compare consistently with the ones built
                        // on update.
                        var providerType = trunk.GetPropertyValue("MESSAGING_PROVIDER_TYPE")?.ToLowerInvariant();
                        // For DIDNumbers "5550001,5550002" and type "SMS" the set becomes
                        // {"5550001.sms", "5550002.sms"}; empty entries from stray commas are
                        // dropped. Add throws on a repeated trunk ID, which ends start-up in the
                        // catch below.
                        if (providerType != null)
                            _trunkToDids.Add(trunk.ID, new HashSet<string>(trunk.DIDNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => $"{x}.{providerType}")));
                    }
                    // Handlers are attached only after the initial map is built, so update and
                    // delete notifications always find the starting DID sets.
                    _phoneSystem.Updated += Root_Updated;
                    _phoneSystem.Deleted += Root_Deleted;
                    // A new random password (length 10 to 16, at least one digit) is created on
                    // every start and stored as a parameter before Start is called with the same
                    // value.
                    var password = PasswordGenerator.GenerateRandomPassword(10, 16, PasswordGenerationOptions.DigitRequired);
                    _phoneSystem.SetParameter("GATEWAY_SERVICE_PASSWORD", password);
                    _client.OnMessageFromPbx += Client_OnMessageFromPbx;
                    ExternalLink = _phoneSystem.GetRequiredParameterValue("MYPHONE_LINK_EXT_SEC");
                    var uriBuilder = new UriBuilder(configuration["GatewayService:MyPhoneUri"] ?? "http://127.0.0.1:5004/MyPhone/MPWebService.asmx") { Host = "127.0.0.1" };
                    _client.Start(uriBuilder.Uri.ToString(), "GatewayService", password);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the service keeps running, but without a started
                // client no messages are relayed.
                logger.LogCritical(ex, "Error in start");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles configuration updates: a CHAT_TRUNCATED parameter change empties the cache, and
        /// a trunk DN change closes conversations on DIDs the trunk no longer has.
        /// </summary>
        private void Root_Updated(object sender, NotificationEventArgs e)
        {
            try
            {
                // Any change to this parameter clears the whole cache; conversations are fetched
                // again on demand through GetConversation or GetContext.
                if ((e.ConfObject as Parameter)?.Name == "CHAT_TRUNCATED")
                {
                    lock (_conversations)
                        _conversations.Clear();
                    OnChatTruncated?.Invoke(this, EventArgs.Empty);
                }
                if (e.ConfObject is ExternalLine trunk)
                {
                    // Only trunk notifications for the DN entity are handled; other entity kinds
                    // of the same trunk return early.
                    if (e.EntityName != "DN")
                        return;
                    OnProviderUpdated?.Invoke(this, trunk.Number);
                    var type = trunk.GetPropertyValue("MESSAGING_PROVIDER_TYPE")?.ToLowerInvariant();
                    if (type != null)
                    {
                        // Rebuilt the same way as in StartAsync. When the trunk has no provider
                        // type any more, the stored set is left as it is.
                        var newDids = new HashSet<string>(trunk.DIDNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => $"{x}.{type}"));
                        if (_trunkToDids.TryGetValue(trunk.ID, out var oldDids))
                        {
                            // ExceptWith mutates the stored set in place, leaving only removed
                            // DIDs; e.g. old {"111.sms","222.sms"} and new {"222.sms"} leaves
                            // {"111.sms"}. The mutated set is replaced below, so this is harmless
                            // to the map.
                            oldDids.ExceptWith(newDids);
                            var toClear = new List<(ChatPartyInfo, ChatRecipient)>();
                            lock (_conversations)
                            foreach (var cnv in _conversations)
                            {
                                var rcp = cnv.Value.Recipients.FirstOrDefault(x => oldDids.Contains(x.Recipient.BridgeNumber))?.Recipient;
                                if (rcp != null)
                                    toClear.Add((cnv.Value, rcp));
                            }
                            // Closing runs on the thread pool so the notification handler does not
                            // wait on chat requests; each conversation gets a closing event
                            // message and a close request.
                            if (toClear.Count > 0)
                                Task.Run(async () => await ClearConversations(toClear, true));
                        }
                        // Stores the new set, or adds one for a trunk that gained a provider type
                        // after start.
                        _trunkToDids[trunk.ID] = newDids;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message text is logged; the stack trace is dropped.
                logger.LogError("Error processing OM notification: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Handles deleted DN entities: a trunk closes every conversation on its DIDs, and a queue
        /// or ring group closes its conversations no agent has taken yet.
        /// </summary>
        private void Root_Deleted(object sender, NotificationEventArgs e)
        {
            try
            {
                // Every branch below concerns DN entities, so anything else is ignored.
                if (e.EntityName != "DN")
                    return;
                var toDelete = new List<(ChatPartyInfo, ChatRecipient)>();
                switch (e.ConfObject)
                {
                    case ExternalLine trunk:
                        OnProviderUpdated?.Invoke(this, trunk.Number);
                        // A trunk that never had a provider type has no entry, so no conversations
                        // are closed, but the event is still raised.
                        if (_trunkToDids.TryGetValue(trunk.ID, out var targets))
                        {
                            lock (_conversations)
                            foreach (var cnv in _conversations)
                            {
                                var rcp = cnv.Value.Recipients.FirstOrDefault(x => targets.Contains(x.Recipient.BridgeNumber))?.Recipient;
                                if (rcp != null)
                                    toDelete.Add((cnv.Value, rcp));
                            }
                        }
                        // The mapping is removed whether or not it existed; Remove does not throw
                        // on a missing key.
                        _trunkToDids.Remove(trunk.ID);
                        break;
                    // Conversations with TakenBy set are left open; they stay with the agent who
                    // took them.
                    case Queue queue:
                        lock (_conversations)
                        foreach (var cnv in _conversations.Where(x => x.Value.QueueNo == queue.Number && x.Value.TakenBy == null))
                        {
                            var rcp = cnv.Value.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External)?.Recipient;
                            if (rcp != null)
                                toDelete.Add((cnv.Value, rcp));
                        }
                        break;
                    // Same rule as for queues: QueueNo is compared with the ring group's number.
                    case RingGroup rg:
                        lock (_conversations)
                        foreach (var cnv in _conversations.Where(x => x.Value.QueueNo == rg.Number && x.Value.TakenBy == null))
                        {
                            var rcp = cnv.Value.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External)?.Recipient;
                            if (rcp != null)
                                toDelete.Add((cnv.Value, rcp));
                        }
                        break;
                }
                // Closed on the thread pool, each with a system message and a close request with
                // sendCloseToPbx set.
                if (toDelete.Count != 0)
                    Task.Run(async () => await ClearConversations(toDelete, true));
            }
            catch (Exception ex)
            {
                logger.LogError("Error processing OM notification: {Message}", ex.Message);
            }
        }
        /// <summary>
        /// Returns the first trunk with messaging enabled, the given provider type
        /// (case-insensitive) and a DID matching number by suffix, or null with an error logged.
        /// </summary>
        public ExternalLine GetTrunkByTypeAndNumber(string type, string number)
        {
            // A missing MESSAGING_ENABLED value counts as "0", so only trunks with the value
            // exactly "1" are searched.
            using (var trunks = _phoneSystem.GetExternalLines().GetDisposer(x =>
                (x.GetPropertyValue("MESSAGING_ENABLED") ?? "0") == "1"
                && String.Equals(x.GetPropertyValue("MESSAGING_PROVIDER_TYPE"), type, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var trunk in trunks)
                {
                    if (PhoneContainedIn(trunk.DIDNumbers, number))
                    {
                        // The returned trunk is passed to ExcludeFromDispose before the using
                        // block ends, because it leaves the method while the rest of the filtered
                        // set is disposed.
                        trunks.ExcludeFromDispose(trunk);
                        return trunk;
                    }
                }
                logger.LogError("{Type}: Cannot find provider for number: {Number}", type, number);
            }
            return null;
        }

        /// <summary>
        /// Strips '+', '-', parentheses and spaces, then leading '*'; e.g. "+1 (555) 123-4567"
        /// becomes "15551234567". Null becomes "".
        /// </summary>
        static string CleanNumber(string n) => n?.Replace("+", "").Replace("-", "").Replace("(", "").Replace(")", "").Replace(" ", "").TrimStart('*') ?? "";

        /// <summary>
        /// Cleans both numbers, then compares them by their common trailing digits.
        /// </summary>
        internal static bool PhoneEquals(string a, string b)
        {
            var a1 = CleanNumber(a);
            var b1 = CleanNumber(b);
            return PhoneCleanedEquals(a1, b1);
        }

        /// <summary>
        /// Compares the last min(len a, len b) characters; "15551234567" and "5551234567" share the
        /// last 10 and match. Inputs must already be cleaned.
        /// </summary>
        internal static bool PhoneCleanedEquals(string a, string b)
        {
            var len = Math.Min(a.Length, b.Length);
            // Fewer than 6 comparable characters never match, so short codes, empty strings and a
            // missing number (cleaned to "") are rejected.
            if (len < 6)
                return false;
            // Both sides are cut to the same length from the end, so a country-code prefix on one
            // side does not prevent a match.
            var a1 = a[^len..];
            var b1 = b[^len..];
            return a1 == b1;
        }

        /// <summary>
        /// True when any comma-separated DID, cleaned, matches phone by the suffix rule; a
        /// duplicate DID collapses in the set.
        /// </summary>
        internal static bool PhoneContainedIn(string DIDNumbers, string phone)
        {
            var dids = new HashSet<string>(DIDNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(CleanNumber));
            var p = CleanNumber(phone);
            return dids.Any(x => PhoneCleanedEquals(x, p));
        }

        /// <summary>
        /// Picks the routing rule for dest and resolves it by holiday and office hours into an
        /// internal DN, or null when nothing applies or the chosen destination type is None.
        /// </summary>
        internal DN GetCurrentDestination(ExternalLine provider, string dest)
        {
            DN result = null;
            ExternalLineRule selectedRule = null;
            foreach (var rule in provider.RoutingRules)
            {
                // && binds tighter than ||: a rule with empty Data matches when dest equals the
                // provider's external number, any other rule when its Data matches dest. The first
                // matching rule in order wins.
                if (string.IsNullOrEmpty(rule.Data) && PhoneEquals(provider.ExternalNumber, dest) || PhoneEquals(rule.Data, dest))
                {
                    selectedRule = rule;
                    break;
                }
            }

            // If no rule names dest but dest is one of the trunk's DIDs, the last rule is used;
            // for a provider with no rules this stays null.
            if (selectedRule == null && PhoneContainedIn(provider.DIDNumbers, dest))
                selectedRule = provider.RoutingRules.LastOrDefault();

            if (selectedRule != null)
            {
                // With a primary group, time comes from the provider's local clock and hours from
                // the group and its tenant; without one, the system tenant and server time are
                // used.
                var group = provider.GetPrimaryGroup();
                if (group != null)
                {
                    var localTime = provider.GetLocalTime();

                    var groupTenant = group.GetTenant();
                    // The group's own holiday list is used only when it overrides holidays;
                    // otherwise the tenant's list decides.
                    var isHolidays = (group.OverridesHolidays ? group.GetOfficeHolidayFor(localTime) : groupTenant.GetOfficeHolidayFor(localTime)) != null;
                    var scheduleType = selectedRule.Hours.HoursType.Type;
                    DestinationStruct dest1;
                    // Holidays apply only to rules with real schedules: AlwaysOpen and AlwaysClose
                    // rules skip to the hours check. On a holiday the holiday destination is used
                    // if the rule alters it for holidays, otherwise the out-of-office one.
                    if (isHolidays && scheduleType != RuleHoursType.AlwaysOpen && scheduleType != RuleHoursType.Never)
                    {
                        dest1 = selectedRule.ForwardDestinations.AlterDestinationDuringHolidays ?
                            selectedRule.ForwardDestinations.HolidaysDestination :
                            selectedRule.ForwardDestinations.OutOfOfficeHoursDestination;
                    }
                    else if (!selectedRule.Hours.IsActiveTime(localTime, [group.Hours, groupTenant.Hours]) && selectedRule.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours)
                    {
                        // Chosen when the rule is outside its active hours, checked against group
                        // then tenant hours, and the rule alters its destination out of office;
                        // otherwise the office-hours destination applies.
                        dest1 = selectedRule.ForwardDestinations.OutOfOfficeHoursDestination;
                    }
                    else
                    {
                        dest1 = selectedRule.ForwardDestinations.OfficeHoursDestination;
                    }
                    // A destination of type None leaves result null, which GetContext reports as
                    // no valid routing.
                    if (dest1.To != DestinationType.None)
                        result = dest1.Internal;
                }
                else
                {
                    // Fallback with no primary group: same decision order, but against the system
                    // tenant.
                    var tenant = _phoneSystem.GetTenant();
                    // DateTime.Now is the server's local time, not the provider's, so results can
                    // differ from the group branch across time zones.
                    bool isHolidays = tenant.GetOfficeHolidayFor(System.DateTime.Now) != null;
                    var scheduleType = selectedRule.Hours.HoursType.Type;
                    DestinationStruct dest1;
                    if (isHolidays && scheduleType != RuleHoursType.AlwaysOpen && scheduleType != RuleHoursType.Never)
                    {
                        dest1 = selectedRule.ForwardDestinations.AlterDestinationDuringHolidays ?
                            selectedRule.ForwardDestinations.HolidaysDestination :
                            selectedRule.ForwardDestinations.OutOfOfficeHoursDestination;
                    }
                    else if (!selectedRule.Hours.IsActiveTime(System.DateTime.Now, [tenant.Hours]) && selectedRule.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours)
                    {
                        dest1 = selectedRule.ForwardDestinations.OutOfOfficeHoursDestination;
                    }
                    else
                    {
                        dest1 = selectedRule.ForwardDestinations.OfficeHoursDestination;
                    }
                    if (dest1.To != DestinationType.None)
                        result = dest1.Internal;
                }
            }
            logger.LogDebug("{ProviderNumber}({GatewayName}): GetCurrentDestination() selected {Dn} as current destination", provider.Number, provider.Gateway.Name, result?.Number);
            return result;
        }

        private async Task<ChatPartyInfo> SearchConversation(string type, string extNumber)
        {
            var party = $"SEARCHONLY:{extNumber}";
            var msg = new RequestCreateConversation() { Party = party };
            logger.LogDebug("{Type}: Requesting conversation for {Party}", type, party);
            if (await RequestAsync(msg) is ResponseConversationInfo info)
            {
                if (info.Conversation.IdConversation.HasValue)
                {
                    logger.LogDebug("{Type}: Result: IdCnv: {IdCnv}, IsNew: {IsNew}", type, info.Conversation.IdConversation.Value, info.IsNew);
                    return info.Conversation;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds or creates the conversation and its external recipient for a message from src to
        /// the trunk DID dest. Order: open cached conversation, then phone-system search, then
        /// creation routed by GetCurrentDestination. Returns (null, null) when dontCreate is set or
        /// routing fails.
        /// </summary>
        public async Task<(ChatPartyInfo, ChatRecipientEx)> GetContext(ExternalLine provider, string type, string src, string dest, Func<Task<string>> userData, bool dontCreate)
        {
            var numberLen = provider.GetPropertyValue("NUMBERLEN");
            var number = src;
            // NUMBERLEN keeps only the last digits: with "10", "+15551234567" becomes
            // "5551234567". A missing or non-numeric value leaves the number whole.
            if (int.TryParse(numberLen, out var keptDigits) && number.Length > keptDigits)
                number = number[^keptDigits..];
            // A leading '+' left after trimming is removed; src must not be empty, as the first
            // character is read.
            if (number[0] == '+')
                number = number[1..];

            (var conv, var rcp) = FindByExternalParticipant(number, $"{dest}.{type}");
            // Cache hits need an open conversation whose external recipient number ends with
            // number on the same bridge string.
            if (conv != null)
            {
                logger.LogDebug("{Type}: Conversation is found in cache {Conversation}. Recepient: {Recp}", type, conv, rcp);
                return (conv, rcp);
            }

            // On a search hit the conversation is cached and the recipient chosen by the same
            // suffix and bridge rule; rcp can be null if none qualifies.
            conv = await SearchConversation(type, $"{number}@{dest}.{type}");
            if (conv != null)
            {
                lock (_conversations)
                    _conversations[conv.IdConversation.Value] = conv;
                // EndsWith lets the trimmed number match a stored number with a country code, e.g.
                // "5551234567" in "15551234567".
                rcp = conv.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External
                    && x.Recipient.ExtNumber.EndsWith(number, StringComparison.OrdinalIgnoreCase)
                    && x.Recipient.BridgeNumber == $"{dest}.{type}");
                logger.LogDebug("{Type}: Conversation is received from myphone {Conversation}. Recepient: {Recp}", type, conv, rcp);
                return (conv, rcp);
            }

            // Lookup-only callers stop here without creating anything.
            if (dontCreate)
                return (null, null);

            // Only internal destination kinds are accepted; any other DN (or null) may name a
            // replacement in its FORWARD_SMS_TO property.
            var currentDest = GetCurrentDestination(provider, dest);
            // When currentDest is null, forwardTo is null and currentDest stays null, ending in
            // the routing error below.
            if (currentDest is not (SOLLAVEX.Configuration.Extension or Queue or RingGroup or SOLLAVEX.Configuration.Group))
            {
                // External forward destination is not permitted, try using FORWARD_SMS_TO
                var forwardTo = currentDest?.GetPropertyValue("FORWARD_SMS_TO");
                if (forwardTo != null)
                    currentDest = _phoneSystem.GetDNByNumber(forwardTo);
            }

            // Checked again because the FORWARD_SMS_TO lookup can return a DN of any kind, or
            // null.
            if (currentDest is SOLLAVEX.Configuration.Extension or Queue or RingGroup or SOLLAVEX.Configuration.Group)
            {
                // The set removes a duplicate if both parts are equal. Here the untrimmed src is
                // used, while lookups use the trimmed number.
                var hsSipName = new HashSet<string>() { currentDest.Number, $"{src}@{dest}.{type}" };
                string sipName = String.Join(':', hsSipName.OrderBy(x => x));
                logger.LogDebug("{Type}: Requesting conversation for {Conversation}", type, sipName);
                var request = new RequestCreateConversation();
                request.Party = sipName;
                if (userData != null)
                    request.UserData = await userData();
                var response = await RequestAsync(request);
                // Only a conversation info with an id is cached; anything else is logged and
                // returned as (null, null) via the final return.
                if (response is ResponseConversationInfo resp && resp.Conversation.IdConversation is { } cnvid)
                {
                    conv = resp.Conversation;
                    lock (_conversations)
                        _conversations[cnvid] = conv;
                    rcp = conv.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External
                        && x.Recipient.ExtNumber.EndsWith(number, StringComparison.OrdinalIgnoreCase)
                        && x.Recipient.BridgeNumber == $"{dest}.{type}");
                }
                else
                {
                    logger.LogError("{Type}: Unexpected response: {Response}", type, response);
                }
            }
            else
            {
                logger.LogError("{Type}: Cannot find valid routing for incoming message from {From} to number: {To}", type, provider.Number, dest);
                return (null, null);
            }
            return (conv, rcp);
        }

        /// <summary>
        /// Returns the cached conversation, or, when canRequest is set, fetches it from the phone
        /// system and caches it.
        /// </summary>
        private async Task<ChatPartyInfo> GetConversation(int cnvid, bool canRequest)
        {
            lock (_conversations)
            {
                if (_conversations.TryGetValue(cnvid, out var conv))
                    return conv;
            }

            // Cache-only callers get null on a miss, with no request made.
            if (!canRequest)
                return null;

            return await ForceGetConversation(cnvid);
        }

        /// <summary>
        /// Always asks the phone system, bypassing the cache; used when a cached copy lacks a
        /// recipient that a message names.
        /// </summary>
        private async Task<ChatPartyInfo> ForceGetConversation(int cnvid)
        {
            var request = new RequestCreateConversation() { IdConversation = cnvid };
            var response = await RequestAsync(request);
            // An acknowledge with error End yields null without logging.
            if (response is ResponseAcknowledge { ErrorType: ErrorCodes.End })
                return null;

            // Any other reply without a conversation id is logged and returned as is, which can be
            // null or a conversation that was not cached.
            var conv = (response as ResponseConversationInfo)?.Conversation;
            if (conv?.IdConversation is { } cid)
            {
                lock (_conversations)
                    _conversations[cid] = conv;
                return conv;
            }
            logger.LogError("Cannot find conversation {Conversation}", cnvid);
            return conv;
        }

        /// <summary>
        /// Linear scan of the cache under its lock for an open conversation whose external
        /// recipient number ends with extParticipant and whose bridge string equals bridge.
        /// </summary>
        private (ChatPartyInfo, ChatRecipientEx) FindByExternalParticipant(string extParticipant, string bridge)
        {
            lock (_conversations)
            {
                foreach (var cnv in _conversations.Values)
                {
                    // Closed conversations (CloseReason set) are skipped, so a new message from
                    // the same number starts a new one.
                    if (cnv.CloseReason == null)
                    {
                        // The property pattern gets the number only for external parties; the
                        // suffix comparison ignores case.
                        var rcp = cnv.Recipients.FirstOrDefault(x => x is
                        {
                            Recipient.RecipientType: ChatRecipientType.CRT_External,
                            Recipient.ExtNumber: var ce
                        } && ce.EndsWith(extParticipant, StringComparison.OrdinalIgnoreCase) && x.Recipient.BridgeNumber == bridge);
                        if (rcp != null)
                            return (cnv, rcp);
                    }
                }
                return (null, null);
            }
        }

        /// <summary>
        /// Central handler for everything the chat client pushes, dispatched on the message type.
        /// It is async void, so the outer catch is the only place its errors are handled.
        /// </summary>
        private async void Client_OnMessageFromPbx(object senderCode, IExtensible e)
        {
            try
            {
                // Statuses are collected per recipient id across the whole batch: successes in the
                // first, failures in the second, and posted after all messages are processed.
                var statuses = new Dictionary<int, NotificationChatMessageStatus>();
                var statuses2 = new Dictionary<int, NotificationChatMessageStatus>();
                if (e is ResponseMyMessages resp)
                {
                    foreach (var msg in resp.Messages)
                    {
                        if (msg.File != null)
                        {
                            // A file not yet available is parked in _files by message id and sent
                            // later by the NotificationChatFileProgress branch.
                            if (msg.File.FileState != ChatFileState.CF_Available && msg.Id is { } mid)
                            {
                                lock (_files)
                                    _files[mid] = msg;
                                continue;
                            }
                            // Available files go out with their own per-recipient statuses from
                            // SendFileToProvider, not through the batch dictionaries.
                            await SendFileToProvider(msg);
                            continue;
                        }

                        // Messages of SMS or WhatsApp type are not relayed to providers.
                        if (msg.MessageType is ChatMessageType.Sms or ChatMessageType.WhatsApp)
                            continue;

                        if (msg.IdConversation is not { } cnvid)
                        {
                            logger.LogError("msg without IdConversation");
                            continue;
                        }
                        // Missing conversations are fetched from the phone system; if that fails
                        // too, the message is skipped.
                        var cnv = await GetConversation(cnvid, true);
                        if (cnv == null)
                        {
                            logger.LogWarning("Conversation with Id {ConversationId} is not found, skipping..", msg.IdConversation);
                            continue;
                        }

                        // A typing change is forwarded as a message to every external party's
                        // provider, with no sender check and no status.
                        if (msg.MessageType == ChatMessageType.ChangeTyping)
                        {
                            var rcps = cnv.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External);
                            if (rcps != null && rcps.Any())
                            {
                                foreach (var rcp in rcps)
                                {
                                    var numbers = rcp.Recipient.BridgeNumber.Split('.');
                                    var providerType = numbers[^1];
                                    var apiService = smsProviderFactory.GetService(providerType);
                                    if (apiService != null)
                                        await apiService.SendMessage(msg, cnv, rcp);
                                }
                            }
                            continue;
                        }

                        // The sender must have an id and be in the conversation; a cached copy
                        // without the sender is refreshed once before giving up.
                        var sender = msg.Recipients.FirstOrDefault(x => x.IsSender == true);
                        if (sender == null || sender.IdRecipient == null)
                        {
                            logger.LogError("Cannot find sender for message {SenderId}", msg.Id);
                            continue;
                        }
                        if (cnv.Recipients.FirstOrDefault(x => x.Recipient.IdRecipient == sender.IdRecipient.Value) == null)
                        {
                            cnv = await ForceGetConversation(msg.IdConversation.Value);
                            if (cnv == null || cnv.Recipients.FirstOrDefault(x => x.Recipient.IdRecipient == sender.IdRecipient.Value) == null)
                                continue;
                        }
                        logger.LogDebug("GS: {ChatMessage}", msg);

                        // Each non-sender recipient is resolved against the conversation; a miss
                        // refreshes it once, and a failed refresh ends the recipient loop for this
                        // message.
                        foreach (var rcpRef in msg.Recipients)
                        {
                            if (rcpRef.IsSender == true)
                                continue;
                            if (rcpRef.IdRecipient is not { } id)
                                continue;
                            var rcp = cnv.Recipients.FirstOrDefault(x => x.Recipient.IdRecipient == id);
                            if (rcp == null)
                            {
                                cnv = await ForceGetConversation(msg.IdConversation.Value);
                                if (cnv == null)
                                    break;
                                rcp = cnv.Recipients.FirstOrDefault(x => x.Recipient.IdRecipient == id);
                                if (rcp == null)
                                    continue;
                            }
                            logger.LogDebug("GS: {ChatRecipient}", rcp);
                            // Only external parties not removed from the conversation get the
                            // message; employees are skipped.
                            if (rcp is { Recipient.RecipientType: ChatRecipientType.CRT_External, IsRemoved: not true })
                            {
                                // BridgeNumber is "DID.type": the last segment selects the
                                // provider service and the first is the DID used for error
                                // reporting.
                                var numbers = rcp.Recipient.BridgeNumber.Split('.');
                                var providerType = numbers[^1];
                                var apiService = smsProviderFactory.GetService(providerType);
                                if (apiService != null)
                                {
                                    // The MsgGid is captured before sending; if the provider call
                                    // leaves a different MsgGid on msg, the status carries the new
                                    // one.
                                    var expectedMsgGuid = msg.MsgGid;
                                    logger.LogDebug("SendMessage: msg={Message}, IdMsg={MessageId}, cnv={ConversationId}, rcp={Recipient}", msg.Message, msg.Id, cnv.IdConversation, rcp.Recipient);
                                    var result = await apiService.SendMessage(msg, cnv, rcp);
                                    logger.LogDebug("SendMessage: result={Response}", result);
                                    // An empty result is success and reported as SendInProgress;
                                    // any other text is an error reason reported as Failed.
                                    if (result == "")
                                    {
                                        // The first successful message for a recipient in this
                                        // batch creates a status entry; later ones are added to it.
                                        if (!statuses.TryGetValue(rcp.Recipient.IdRecipient.Value, out var status))
                                        {
                                            status = new NotificationChatMessageStatus()
                                            {
                                                RecipientStatus = new ChatRecipientRef()
                                                {
                                                    Delivery = ChatDeliveryStatus.SendInProgress,
                                                    IsRead = false,
                                                    IsSender = false,
                                                    IdRecipient = rcp.Recipient.IdRecipient,
                                                    MemberGid = rcp.Recipient.MemberGid,
                                                },
                                                IdConversation = msg.IdConversation.Value,
                                            };
                                            if (msg.Id is { } mid)
                                                status.IdMessage.Add(mid);
                                            // MsgGid is added only when it changed during the
                                            // send, as captured above.
                                            if (expectedMsgGuid != msg.MsgGid)
                                                status.MsgGid.Add(msg.MsgGid!);
                                            statuses.Add(rcp.Recipient.IdRecipient.Value, status);
                                        }
                                        else
                                        {
                                            if (msg.Id is { } mid)
                                                status.IdMessage.Add(mid);
                                            if (expectedMsgGuid != msg.MsgGid)
                                                status.MsgGid.Add(msg.MsgGid!);
                                        }
                                    }
                                    else
                                    {
                                        // A failed send always builds a status keyed by the
                                        // recipient id.
                                        var status = new NotificationChatMessageStatus()
                                        {
                                            RecipientStatus = new ChatRecipientRef()
                                            {
                                                Delivery = ChatDeliveryStatus.CDS_Failed,
                                                IsRead = false,
                                                IsSender = false,
                                                IdRecipient = rcp.Recipient.IdRecipient,
                                                MemberGid = rcp.Recipient.MemberGid,
                                            },
                                            IdConversation = msg.IdConversation.Value,
                                        };
                                        if (msg.Id is { } mid)
                                            status.IdMessage.Add(mid);
                                        if (expectedMsgGuid != msg.MsgGid)
                                            status.MsgGid.Add(msg.MsgGid!);
                                        if (statuses2.TryGetValue(rcp.Recipient.IdRecipient.Value, out var failed))
                                        {
                                            foreach (var m in status.IdMessage)
                                                failed.IdMessage.Add(m);
                                            foreach (var g in status.MsgGid)
                                                failed.MsgGid.Add(g);
                                        }
                                        else
                                            statuses2.Add(rcp.Recipient.IdRecipient.Value, status);

                                        // The error is also written to the system log under the
                                        // trunk's primary group: provider name, DID, external
                                        // number and the provider's error text.
                                        var trunk = GetTrunkByTypeAndNumber(apiService.Name, numbers[0]);
                                        _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 30030,
                                            trunk?.GetPrimaryGroup()?.Number, new[] { apiService.Name, numbers[0], rcp.Recipient.ExtNumber, result }, true);
                                    }
                                }
                            }
                        }
                    }

                    // Successes are posted before failures, one request per recipient.
                    foreach (var status in statuses)
                        await _client.RequestAsync(status.Value);
                    foreach (var status in statuses2)
                        await _client.RequestAsync(status.Value);
                }
                else if (e is NotificationChatMessageStatus st)
                {
                    // Read receipts are forwarded only for external parties whose MemberGid equals
                    // the status's SenderGid.
                    if (st.IdConversation == null)
                        return;

                    var cnv = await GetConversation((int)st.IdConversation, true);
                    if (cnv == null)
                        return;
                    var rcp = cnv.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External && x.Recipient.MemberGid == st.SenderGid);
                    if (rcp != null)
                    {
                        var numbers = rcp.Recipient.BridgeNumber.Split('.');
                        var providerType = numbers[^1];
                        var apiService = smsProviderFactory.GetService(providerType);
                        if (apiService != null)
                        {
                            // SendRead is called once for every message GUID in the notification.
                            foreach (var msgGuid in st.MsgGid)
                                await apiService.SendRead(cnv, msgGuid, rcp.Recipient);
                        }
                    }
                }
                else if (e is ChatTyping ct)
                {
                    if (ct.IdConversation == null)
                        return;

                    var cnv = await GetConversation((int)ct.IdConversation, true);
                    if (cnv == null)
                        return;
                    // Typing is forwarded to every external party except the one whose MemberGid
                    // is typing.
                    var rcps = cnv.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External && x.Recipient.MemberGid != ct.MemberGid);
                    if (rcps != null && rcps.Any())
                    {
                        foreach (var rcp in rcps)
                        {
                            var numbers = rcp.Recipient.BridgeNumber.Split('.');
                            var providerType = numbers[^1];
                            var apiService = smsProviderFactory.GetService(providerType);
                            if (apiService != null)
                                await apiService.OnChatTyping(cnv, rcp.Recipient);
                        }
                    }
                }
                else if (e is NotificationChatFileProgress fp)
                {
                    // Only the transition to Available triggers sending; a progress event for a
                    // message not parked in _files is logged and ignored.
                    if (fp.Id != null && fp.File.FileState == ChatFileState.CF_Available)
                    {
                        ChatMessage msg = null;
                        lock (_files)
                        {
                            if (!_files.TryGetValue((int)fp.Id, out msg))
                            {
                                logger.LogWarning("Cannot find message with id={MessageId}", fp.Id.Value);
                                return;
                            }
                        }
                        // The notification's file replaces the parked one so the link and state
                        // sent are current.
                        msg.File = fp.File;
                        await SendFileToProvider(msg);
                        // Removed only after sending; if SendFileToProvider throws, the entry
                        // stays parked.
                        lock (_files)
                            _files.Remove((int)fp.Id);
                    }
                }
                else if (e is AnonymousSessionClosed sc)
                {
                    // Reads the cache under the lock, then drops the conversation locally; no
                    // close is sent because the session already ended.
                    if (sc.IdConversation == null)
                        return;
                    ChatPartyInfo cnv;
                    lock (_conversations)
                    {
                        if (!_conversations.TryGetValue(sc.IdConversation!.Value, out cnv))
                            return;
                    }
                    var list = new List<(ChatPartyInfo, ChatRecipient)>();
                    var rcp = cnv.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External);
                    if (rcp != null)
                        list.Add((cnv, rcp.Recipient));
                    // With sendCloseToPbx false only CloseConversation runs, so the cache entry is
                    // removed even when the list is empty.
                    await ClearConversations(list, false);
                }
                else if (e is ResponseConversationInfo in1)
                {
                    // Conversation info is cached only once someone has taken the conversation.
                    if (in1.Conversation.TakenBy == null)
                        return;
                    PartyChanged(in1.Conversation);
                }
                else if (e is NotificationChatTransferred transferred)
                {
                    // The transferred conversation replaces the cached copy so later routing sees
                    // the new participants.
                    var destRecep = transferred.PartyInfo.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.IsRemoved == false);
                    PartyChanged(transferred.PartyInfo);
                }
                else if (e is NotificationChatMessageChanged chatMessageChanged)
                {
                    if (chatMessageChanged.IdConversation == null)
                        return;
                    var cnv = await GetConversation((int)chatMessageChanged.IdConversation, true);
                    if (cnv == null)
                        return;

                    // Message edits go to every external party, whatever their removed state.
                    var externalParties = cnv.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External);
                    foreach (var party in externalParties)
                    {
                        var numbers = party.Recipient.BridgeNumber.Split('.');
                        var providerType = numbers[^1];
                        var apiService = smsProviderFactory.GetService(providerType);
                        if (apiService == null)
                            continue;

                        await apiService.OnMessageUpdated(cnv, chatMessageChanged, party.Recipient);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Error processing message from PBX: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Overwrites the cached copy with the one received; conversations without an id are
        /// ignored.
        /// </summary>
        private void PartyChanged(ChatPartyInfo party)
        {
            if (party.IdConversation == null)
                return;
            lock (_conversations)
                _conversations[(int)party.IdConversation] = party;
        }

        /// <summary>
        /// Sends an available file to every external party except the sender, replacing its link
        /// with a public download URL and posting a delivery status per recipient.
        /// </summary>
        private async Task SendFileToProvider(ChatMessage origMsg)
        {
            if (origMsg.IdConversation == null)
                return;
            var cnv = await GetConversation((int)origMsg.IdConversation, true);
            if (cnv == null)
                return;

            var sender = origMsg.Recipients.FirstOrDefault(x => x.IsSender == true);
            if (sender == null || sender.IdRecipient == null)
                return;

            // Unlike text messages, the conversation is not refreshed when the sender is missing;
            // the file is dropped with a warning.
            if (cnv.Recipients.FirstOrDefault(x => x.Recipient.IdRecipient == sender.IdRecipient.Value) == null)
            {
                logger.LogWarning("Cannot find sender for message {MessageId}", origMsg.Id);
                return;
            }

            // Recipients are not filtered by removed state here, unlike the text message path.
            var rcps = cnv.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External && x.Recipient.IdRecipient != sender.IdRecipient);
            if ((rcps == null || !rcps.Any()))
                return;

            // UriBuilder keeps scheme, host and port of ExternalLink and replaces its path.
            var uribuilder = new UriBuilder(ExternalLink);
            var ext = Path.GetExtension(origMsg.File!.FileName);
            // The original file extension is appended so providers see a typed file, e.g. FileLink
            // "abc" with "photo.jpg" gives path "myphone/downloadchatfile/abc.jpg".
            uribuilder.Path = $"myphone/downloadchatfile/{origMsg.File.FileLink}{ext}";
            var uri = uribuilder.Uri;
            // The message is changed in place, so its original FileLink is lost after this call.
            origMsg.File.FileLink = uri.ToString();

            // Captured before any provider call so a MsgGid changed by a provider is reported in
            // that recipient's status.
            var expectedMsgGuid = origMsg.MsgGid;
            foreach (var rcp in rcps)
            {
                var numbers = rcp.Recipient.BridgeNumber.Split('.');
                var providerType = numbers[^1];
                var apiService = smsProviderFactory.GetService(providerType);
                if (apiService == null)
                {
                    logger.LogWarning("Cannot find provider for {Recipient}", rcp.Recipient);
                    continue;
                }
                logger.LogTrace("GS: download link {Uri} is provided to external provider `{ProviderName}`", uri, apiService.Name);
                var result = await apiService.SendMessage(origMsg, cnv, rcp);
                // A provider answering "ignored" gets no status at all.
                if (result == "ignored")
                    continue;
                NotificationChatMessageStatus msg;
                // Same rule as for text: empty result is SendInProgress, anything else Failed with
                // a system log entry.
                if (result == "")
                {
                    msg = new NotificationChatMessageStatus()
                    {
                        RecipientStatus = new ChatRecipientRef()
                        {
                            Delivery = ChatDeliveryStatus.SendInProgress,
                            IsRead = false,
                            IsSender = false,
                            IdRecipient = rcp.Recipient.IdRecipient,
                            MemberGid = rcp.Recipient.MemberGid,
                        },
                        IdConversation = origMsg.IdConversation,
                    };
                }
                else
                {
                    msg = new NotificationChatMessageStatus()
                    {
                        RecipientStatus = new ChatRecipientRef()
                        {
                            Delivery = ChatDeliveryStatus.CDS_Failed,
                            IsRead = false,
                            IsSender = false,
                            IdRecipient = rcp.Recipient.IdRecipient,
                            MemberGid = rcp.Recipient.MemberGid,
                        },
                        IdConversation = origMsg.IdConversation,
                    };
                    var trunk = GetTrunkByTypeAndNumber(apiService.Name, numbers[0]);
                    _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 30030,
                        trunk?.GetPrimaryGroup()?.Number, new[] { apiService.Name, numbers[0], rcp.Recipient.ExtNumber, result }, true);
                }

                // The message id is always added, even when null.
                msg.IdMessage.Add(origMsg.Id);
                if (expectedMsgGuid != origMsg.MsgGid)
                    msg.MsgGid.Add(origMsg.MsgGid);

                // Each recipient's status is posted at once rather than batched.
                await _client.RequestAsync(msg);
            }
        }

        /// <summary>
        /// Posts a new message into a conversation as if sent by idSender; every recipient starts
        /// as ServerReceived and unread.
        /// </summary>
        private async Task<IExtensible> SendMessageToPbx(ChatPartyInfo cnv, string message, ChatMessageType type, int idSender)
        {
            var req = new ResponseMyMessages();
            // A fresh 32-hex-digit GUID ("N" format) is used as MsgGid, with the current UTC time.
            var msg = new ChatMessage()
            {
                IdConversation = cnv.IdConversation,
                Message = message,
                IsNew = true,
                PartyNew = cnv.Party,
                Time = (MyPhone.Notifications.DateTime)System.DateTime.UtcNow,
                MessageType = type,
                MsgGid = Guid.NewGuid().ToString("N")
            };
            foreach (var rcp in cnv.Recipients)
            {
                var rcpRef = new ChatRecipientRef()
                {
                    IdRecipient = rcp.Recipient.IdRecipient,
                    IsSender = false,
                    IsRead = false,
                    Delivery = ChatDeliveryStatus.ServerReceived,
                    MemberGid = rcp.Recipient.MemberGid,
                };
                // The matching recipient becomes sender and its number, bridge number and name are
                // copied onto the message; if none matches, no sender is marked.
                if (rcp.Recipient.IdRecipient == idSender)
                {
                    rcpRef.IsSender = true;
                    msg.SenderNumber = rcp.Recipient.ExtNumber;
                    msg.SenderBridgeNumber = rcp.Recipient.BridgeNumber;
                    msg.SenderName = rcp.Recipient.Name;
                }
                msg.Recipients.Add(rcpRef);
            }
            req.Messages.Add(msg);
            // The message is sent wrapped in a ResponseMyMessages batch of one.
            return await _client.RequestAsync(req);
        }

        /// <summary>
        /// Removes the conversation from the cache only; the phone system is not told. Removing an
        /// unknown id is logged and otherwise ignored.
        /// </summary>
        public void CloseConversation(int cnvid)
        {
            bool removed;
            int count;
            lock (_conversations)
            {
                removed = _conversations.Remove(cnvid);
                count = _conversations.Count;
            }

            if (removed)
                logger.LogDebug("Conversation {Conversation} is removed. Number of conversations in cache: {Count}", cnvid, count);
            else
                logger.LogDebug("Conversation {Conversation} is not removed. Number of conversations in cache: {Count}", cnvid, count);
        }

        /// <summary>
        /// Closes each conversation: with sendCloseToPbx a system event and a close request go to
        /// the phone system first, then the cache entry is removed.
        /// </summary>
        private async Task ClearConversations(IEnumerable<(ChatPartyInfo, ChatRecipient)> cnvids, bool sendCloseToPbx)
        {
            foreach (var cnvid in cnvids)
            {
                if (sendCloseToPbx)
                {
                    var cnv = cnvid.Item1;
                    // The closing event is posted as sent by the external recipient; a null
                    // recipient id becomes 0.
                    await SendMessageToPbx(cnv, "Chat closed by system", ChatMessageType.CMT_Closed, cnvid.Item2.IdRecipient.GetValueOrDefault());
                    // Close reason 6 is sent unchanged with the conversation id.
                    await _client.RequestAsync(new RequestCloseConversation() { IdConversation = cnvid.Item1.IdConversation, CloseReason = 6 });
                }
                // A conversation without an id removes key 0, which normally matches nothing.
                CloseConversation(cnvid.Item1.IdConversation.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Detaches the same three handlers StartAsync attached, then stops the client; errors are
        /// logged and the task still completes.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Handlers are removed before Stop so no notification is handled while the client
                // shuts down.
                _phoneSystem.Updated -= Root_Updated;
                _phoneSystem.Deleted -= Root_Deleted;
                _client.OnMessageFromPbx -= Client_OnMessageFromPbx;
                _client.Stop();
            }
            catch (Exception ex)
            {
                logger.LogError("Error on Stop: {Message}", ex.Message);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Passes the request to the chat client and returns its reply task.
        /// </summary>
        public Task<IExtensible> RequestAsync(IExtensible request)
        {
            return _client.RequestAsync(request);
        }
    }
}
