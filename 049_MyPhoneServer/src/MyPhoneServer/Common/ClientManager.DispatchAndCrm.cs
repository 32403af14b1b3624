/*
 * Relays configuration and statistics change events to connected clients and routes client
 * requests to handler methods. The subscriber reacts to group-member, tenant, voicemail and
 * recording events, updates shared state such as OverrideOfficeTime and pushes messages through
 * NotifyClients or NotifyAllExceptBridges. The message processor reflects over its public process*
 * methods when it is built and compiles one callback per GenericMessage request field, keyed by
 * that field's protobuf tag; other parameters are filled from the service provider. The CRM
 * handlers check the client type and validation first and then call the user's CRM processor.
 * Single-contact lookups share a memory cache of lookup tasks, guarded by a lock, which can also
 * be seeded from JSON.
 */
using _BRIVOLIA.QualityMonitor;
using ExtensionUtils;
using GenericUtilsNet;
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using LoggerNet;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Kiota.Abstractions.Serialization;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Group = SOLLAVEX.Configuration.Group;
using GroupMember = SOLLAVEX.Configuration.GroupMember;
using ContactType = MyPhone.Notifications.ContactType;
using Microsoft.Extensions.Logging;

#nullable enable

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {
        private partial class ClientManagerSubscriber
            : ISubscriber<DN, DNObject>, ISubscriber<PhoneBookEntry, PhoneBookEntryObject>, ISubscriber<Group, GroupObject>,
                ISubscriber<ActiveConnection, ActiveConnectionObject>, ISubscriber<PhoneSystem, ServerConnectionObject>,
                ISubscriber<DN, RegistrationObject>, ISubscriber<RegistrarRecord, RegistrarObject>,
                ISubscriber<Parameter, ParameterObject>, ISubscriber<Statistics, ConferenceStateObject>,
                ISubscriber<Statistics, StatisticsObject>, ISubscriber<Statistics, RecordingDataEntryObject>,
                ISubscriber<Statistics, MissedCallsObject>, ISubscriber<Statistics, ScheduledConfObject>,
                ISubscriber<GroupMember, GroupMemberObject>, ISubscriber<Tenant, TenantObject>,
                ISubscriber<Statistics, VoiceMailEntryObject>
        {
            static string _crmConfig = string.Empty;
            private readonly HashSet<int> knownRegistrar = new();

            /// <summary>
            /// Only updates with a non-null member are handled; other operations are ignored. The
            /// "[missing]" and -1 fallbacks feed only the log lines. Any exception is logged and
            /// swallowed, so one bad member does not stop the caller that delivers events.
            /// </summary>
            public void EventListener(Operation op, GroupMember? obj, GroupMemberObject name)
            {
                if (op == Operation.Updated && obj != null)
                {
                    try
                    {
                        var number = obj.DNRef?.Number ?? "[missing]";
                        var id = obj.DNRef?.ID ?? -1;
                        Log.LogTrace("Checking MyExtension.{Number}({Id}).GroupIds because GroupMember.{AnotherId} rights had been changed", number, id, obj.ID);
                        // UpdateGroupId returns an object with an Id only when the extension's
                        // groups changed. Only in that case are that extension's clients sent the
                        // new MyGroups.
                        var groupsExtension = UpdateGroupId(obj);
                        if (groupsExtension?.Id is { } updateDnId)
                        {
                            Log.LogTrace("Sending rights update to clients of Extension '{Number}'\n    {Data}", number, groupsExtension.MyGroups);
                            NotifyClientSync(updateDnId, groupsExtension);
                        }
                        else Log.LogTrace("No GroupIds updates for the Extension '{Number}'", number);
                        // This runs whether or not any extension's groups changed.
                        CheckSystemOwner(true);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("GroupMember {Data} was not processed properly", obj);
                        Log.LogException(ex);
                    }
                }
            }

            /// <summary>
            /// Neither op nor obj is used. Every tenant event re-reads the OVERRIDEOFFICETIME
            /// property from the current tenant, which the using declaration disposes at method
            /// exit.
            /// </summary>
            public void EventListener(Operation op, Tenant? obj, TenantObject name)
            {
                using var Tenant = phonesystem.GetTenant();
                // A missing or non-numeric value counts as 0. For example "abc" gives 0, while "2"
                // gives 2.
                var newOfficeOverride = int.TryParse(Tenant.GetPropertyValue("OVERRIDEOFFICETIME"), out var officeTime) ? officeTime : 0;

                // Clients are notified only when the value differs from the stored
                // OverrideOfficeTime, so repeated tenant events with the same value send nothing.
                if (newOfficeOverride != OverrideOfficeTime)
                {

                    Log.LogInformation("OVERRIDEOFFICETIME = {Value}", newOfficeOverride);
                    // The shared field is updated before the broadcast, so later events compare
                    // against the value just sent.
                    OverrideOfficeTime = newOfficeOverride;
                    NotifyAllExceptBridges(new ResponseSystemParameters() {CurrentInOutOfficeMode = newOfficeOverride});
                }
            }
         
            /// <summary>
            /// A Reloaded event rebuilds every voicemail box and ignores obj. Other operations
            /// update a single box, and only when an entry is supplied.
            /// </summary>
            public void EventListener(Operation op, Statistics? obj, VoiceMailEntryObject name)
            {
                if (op == Operation.Reloaded)
                {
                    ReloadVoiceMailBoxes();
                    return;
                }
                if (obj != null) UpdateVoiceMailBox(op, obj);
            }
            
            /// <summary>
            /// A Reloaded event reloads all recordings on the bridge. Added or updated entries are
            /// passed to UpdateRecordings, while Deleted events and null entries cause no call.
            /// </summary>
            public void EventListener(Operation op, Statistics? obj, RecordingDataEntryObject name)
            {
                if (op == Operation.Reloaded)
                {
                    WmBridge.ReloadRecordings();
                    return;
                }
                if (obj != null && op != Operation.Deleted) WmBridge.UpdateRecordings(obj);
            }
        }

        /// <summary>
        /// Pairs a call state snapshot with its active connection, which may be null.
        /// </summary>
        public record CallConnectionPair(ActiveConnection? TheActiveConnection, OMCallCollector.CallStateSnapshot TheCall);

        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
            private readonly IUserImageService _contactImageService;

            public ServerMessageProcessor(IUserImageService contactImageService)
            {
                _contactImageService = contactImageService;

                /* automatically register every process* method which accepts known serializable objects as parameters */

                var serviceProviderType = typeof(ServiceProviderServiceExtensions);
                // The name refers to the static generic GetRequiredService<T>(IServiceProvider)
                // extension. Each handler parameter that is neither CallbackArgs nor a request
                // type is resolved through it on every call, and a missing registration throws at
                // that time.
                const string serviceProviderMethodName = nameof(ServiceProviderServiceExtensions.GetRequiredService);
                var nullConstantExpression = Expression.Constant(null);
                // One completed task is shared by all compiled callbacks. It is returned whenever
                // the message field a handler is bound to is null.
                var noSuchRequestConstantExpression = Expression.Constant(Task.FromResult<IExtensible?>(Acknowledges.NoSuchRequest));
                // ToDictionary throws on duplicate keys, so each request type may be the type of
                // at most one GenericMessage property.
                var genericPropsByType = typeof(GenericMessage).GetProperties().ToDictionary(x => x.PropertyType);

                // GetMethods returns public instance and static methods, including inherited ones.
                // Private helpers such as GetContactByNumber are never registered, even though the
                // ordinal prefix check is case-sensitive.
                var methodInfos = GetType().GetMethods(); // only public methods
                foreach (var methodInfo in methodInfos)
                {
                    if (!methodInfo.Name.StartsWith("process", StringComparison.Ordinal))
                        continue;

                    var paramInfos = methodInfo.GetParameters();

                    var serviceProvider = Expression.Parameter(typeof(IServiceProvider), "serviceProvider");
                    var genericMessage = Expression.Parameter(typeof(GenericMessage), "request");
                    var callbackArgs = Expression.Parameter(typeof(CallbackArgs), "callbackArgs");

                    ParameterInfo? requestParam = null;
                    Expression? propExpression = null;
                    int memberId = 0;

                    // Select is lazy. This lambda runs, and sets requestParam, propExpression and
                    // memberId, only when Expression.Call below enumerates paramExpressions, which
                    // is why the null checks come after that call.
                    var paramExpressions = paramInfos.Select<ParameterInfo, Expression>(param =>
                    {
                        if (param.ParameterType == typeof(CallbackArgs)) return callbackArgs;
                        if (genericPropsByType.TryGetValue(param.ParameterType, out var propInfo))
                        {
                            // A handler may bind exactly one GenericMessage field. A second
                            // parameter of a request type aborts construction.
                            if (requestParam != null) throw new Exception("More than one request parameter found");
                            var protoMemberAttribute = propInfo.GetCustomAttribute<ProtoMemberAttribute>() ?? throw new Exception("ProtoMember expected");
                            requestParam = param;
                            // The ProtoMember tag of the matched property becomes the callbacks
                            // key, so an incoming message is routed by which field it carries.
                            memberId = protoMemberAttribute.Tag;
                            var propertyExpression = Expression.Property(genericMessage, propInfo);
                            return propExpression = propertyExpression; // assign request property
                        }

                        return Expression.Call(serviceProviderType, serviceProviderMethodName, new[] { param.ParameterType }, serviceProvider);
                    });

                    var methodCallExpression = Expression.Call(Expression.Constant(this), methodInfo, paramExpressions);

                    if (propExpression == null) throw new Exception($"Property expression not found for {methodInfo.Name} (check method?)");
                    if (requestParam == null) throw new Exception($"Request parameter was not found for {methodInfo.Name} (check GenericMessage?)");

                    // The compiled delegate first tests the bound request property. If it is
                    // non-null the handler is invoked with CallbackArgs, the request and resolved
                    // services; otherwise NoSuchRequest is returned without calling the handler.
                    Expression<Func<IServiceProvider, GenericMessage, CallbackArgs, Task<IExtensible?>>> lambdaExpression =
                        Expression.Lambda<Func<IServiceProvider, GenericMessage, CallbackArgs, Task<IExtensible?>>>(
                Expression.Condition(Expression.NotEqual(propExpression, nullConstantExpression),
                    methodCallExpression,
                    noSuchRequestConstantExpression),
                serviceProvider, genericMessage, callbackArgs);

                    // The assignment overwrites, so two handlers bound to the same field leave
                    // only the one enumerated last.
                    callbacks[memberId] = lambdaExpression.Compile();
                }
            }

            #region functions

            public async Task<IExtensible?> processRequestCallQualityReport(RequestCallQualityReport message, CallbackArgs args)
            {
                var client = args.Client;

                // Only extension sessions may ask for quality reports. A missing session also
                // yields NoPermission.
                if (args.Client.Session?.ClientType != ClientTypes.Extension)
                    return Acknowledges.NoPermission();

                if (!IsRequestValid(args, message, out var acknowledge))
                    return acknowledge;

                var result = new ResponseCallQualityReport();

                // Without a call monitor or a CallId, the reply is an empty
                // ResponseCallQualityReport rather than an error.
                if (InjectionVariables.CallMonitor != null)
                {
                    if (message.CallId is not null)
                    {
                        // Reports are requested for the given call and the calling user's ID. A
                        // null result leaves the Quality list empty.
                        var value = await InjectionVariables.CallMonitor.GetReportAsync(message.CallId.Value, client.UserID);
                        if (value != null)
                        {
                            foreach (var report in value)
                            {
                                result.Quality.Add(CreateQualityReport(report));
                            }
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// The method is not async, so the acknowledgements are wrapped in completed tasks.
            /// Only a WmBridge session may deliver transcoding results, which are then handed on to
            /// WmBridge.
            /// </summary>
            public Task<IExtensible?> processResponseAudioTranscode(ResponseAudioTranscode message, CallbackArgs args)
            {
                if (args.Client.Session?.ClientType != ClientTypes.WmBridge) return Task.FromResult<IExtensible?>(Acknowledges.NoPermission());
                if (!IsRequestValid(args, message, out var acknowledge)) return Task.FromResult(acknowledge);
                return WmBridge.ProcessResponseAudioTranscode(message);
            }

            public async Task<IExtensible?> processRequestGetCrmContactsCallback(RequestGetCrmContacts message,
                CallbackArgs args, ICrmProcessorFactory crmProcessorFactory)
            {
                var client = args.Client;

                if (client.Session?.ClientType != ClientTypes.Extension)
                    return Acknowledges.NoPermission();

                if (!IsRequestValid(args, message, out var acknowledge))
                    return acknowledge;

                // The processor comes from the calling user's own CRM setup. Null means no CRM is
                // available for that user.
                var processor = CrmUtils.GetMyCrmProcessor(client.UserID, crmProcessorFactory)?.Processor;

                if (processor == null)
                    return Acknowledges.InvalidOperation("CRM is not configured");

                try
                {
                    // Missing paging values default to page 0 and size 100. For example, a request
                    // with only PageSize 20 asks for page 0 with 20 contacts.
                    var page = await processor.GetCrmContactsPage(message.PageNumber ?? 0, message.PageSize ?? 100,
                        args.CancellationToken);

                    // The page number and size are echoed from what the processor returned, not
                    // from the request.
                    var result = new ResponseCrmContacts
                    {
                        PageNumber = page.PageNumber,
                        PageSize = page.PageSize,
                    };

                    if (page.Contacts.Count != 0)
                        result.Entries.AddRange(page.Contacts.Select(ContactFromCrmSearchResult));

                    return result;
                }
                catch (Exception e)
                {
                    Log.LogException(e);
                    return Acknowledges.ExceptionOccured(e);
                }
            }

            /// <summary>
            /// The signature matches the memory cache's post-eviction delegate. Because the cache
            /// stores the ICacheEntry itself as the value, the callback unwraps the entry to reach
            /// the task it disposes.
            /// </summary>
            private static void RemovedCrmCallback(object key, object value, EvictionReason reason, object state)
            {
                if (value is not ICacheEntry { Value: Task<Contact> result }) return;
                Log.LogDebug("Cache entry {Key} is expired and will be removed", key);
                result.Dispose();
            }

            internal static void ClearCrmCache()
            {
                Log.LogDebug("CRM Cache has been deleted");
                // The lock is the same one taken by the lookup methods, so a clear cannot run in
                // the middle of a check-then-add.
                lock (_crmContactCache)
                    _crmContactCache.Clear();
            }

            private static async Task<Contact?> ExactMatchCrm(ICrmProcessor processor, string number)
            {
                // Asks for at most one result and takes the first. No cancellation token is
                // passed, so the shared cached task is not cancelled on behalf of any single
                // caller.
                var searchResult = (await processor.SearchContacts(number, 1)).FirstOrDefault();
                return searchResult != null
                    ? ContactFromCrmSearchResult(searchResult)
                    : null;
            }

            /// <summary>
            /// The cache holds the lookup task, not its result, so concurrent requests for the same
            /// number share one CRM search. The lock makes the check and the insert atomic.
            /// </summary>
            private static Task<Contact?> GetContactByNumber(ICrmProcessor processor, string number)
            {
                lock (_crmContactCache)
                {
                    if (_crmContactCache.TryGetValue(number, out var cacheCrmSearchResult)
                        && cacheCrmSearchResult is ICacheEntry { Value: Task<Contact> entryValue })
                    {
                        Log.LogTrace("Found in cache search for {Number}", number);
                        return entryValue;
                    }

                    Log.LogTrace("Adding to cache search result for {Number}", number);
                    // The stored value is the ICacheEntry wrapping the task, which is why reads
                    // pattern-match ICacheEntry with a Task value.
                    var cacheEntry = _crmContactCache.CreateEntry(number);
                    var value = ExactMatchCrm(processor, number);
                    cacheEntry.Value = value;
                    _crmContactCache.Set(number, cacheEntry, _crmContactCacheOptions);
                    _ = value.ContinueWith(t =>
                    {
                        lock (_crmContactCache)
                        {
                            if (_crmContactCache.TryGetValue(number, out var current)
                                && current is ICacheEntry { Value: var currentTask } && ReferenceEquals(currentTask, t))
                                _crmContactCache.Remove(number);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);

                    return value;
                }
            }

            /// <summary>
            /// Seeds the cache from a serialized CrmSearchResult. If an entry for the number
            /// already exists, it is returned and the JSON is not read.
            /// </summary>
            internal static Task<Contact?> GetOrAddToCache(string number, string json)
            {
                lock (_crmContactCache)
                {
                    if (_crmContactCache.TryGetValue(number, out var cacheCrmSearchResult)
                        && cacheCrmSearchResult is ICacheEntry { Value: Task<Contact> entryValue })
                    {
                        Log.LogTrace("Found in cache search for {Number}", number);
                        return entryValue;
                    }

                    var serializer = new DataContractJsonSerializer(typeof(CrmSearchResult));
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                    // Malformed JSON makes ReadObject throw, and the exception leaves this method.
                    // A payload that is not a CrmSearchResult returns a completed null task and
                    // adds nothing to the cache.
                    if (serializer.ReadObject(ms) is CrmSearchResult value)
                    {
                        Log.LogTrace("Adding to cache search result for {Number}", number);
                        var cacheEntry = _crmContactCache.CreateEntry(number);
                        // The seeded entry is an already completed task, so later lookups through
                        // GetContactByNumber return it without calling the CRM.
                        var task = Task.FromResult(ContactFromCrmSearchResult(value));
                        cacheEntry.Value = task;
                        _crmContactCache.Set(number, cacheEntry, _crmContactCacheOptions);
                        return task;

                    }

                    return Task.FromResult<Contact?>(null);
                }
            }

            public async Task<IExtensible?> processRequestSearchCrmContactsCallback(RequestSearchCrmContacts message, CallbackArgs args,
                ICrmProcessorFactory crmProcessorFactory)
            {
                var client = args.Client;

                if (client.Session?.ClientType != ClientTypes.Extension)
                    return Acknowledges.NoPermission();

                if (!IsRequestValid(args, message, out var acknowledge))
                    return acknowledge;

                var processor = CrmUtils.GetMyCrmProcessor(client.UserID, crmProcessorFactory)?.Processor;

                if (processor == null)
                    return Acknowledges.InvalidOperation("CRM is not configured");

                try
                {
                    var rez = new ResponseSearchCrmContacts();



                    // A count of exactly 1 takes the cached exact-match path. Any other value,
                    // including null, performs a full search with that limit passed to the
                    // processor.
                    if (message.MaxContactCount != 1)
                    {
                        var searchResults = await processor.SearchContacts(
                            message.InputString,
                            message.MaxContactCount, args.CancellationToken);

                        if (searchResults.Any())
                        {
                            // The result is trimmed when the processor returns more than asked.
                            // For example, a count of 5 with 8 results keeps the first 5, while a
                            // null count keeps all of them.
                            if (message.MaxContactCount is { } count && count < searchResults.Count())
                                rez.Entries.AddRange(searchResults.Take(count).Select(ContactFromCrmSearchResult));
                            else
                                rez.Entries.AddRange(searchResults.Select(ContactFromCrmSearchResult));
                        }
                            
                    }
                    else
                    {
                        // WithCancellation cancels only this request's wait. The cached lookup
                        // task keeps running for other callers.
                        var contactResult = await GetContactByNumber(processor,
                            message.InputString).WithCancellation(args.CancellationToken);
                        if (contactResult != null)
                        {
                            rez.Entries.Add(contactResult);
                        }

                    }
                    return rez;
                }
                catch (Exception e)
                {
                    Log.LogException(e);
                    return Acknowledges.ExceptionOccured(e);
                }
            }

            private const string CancelHeader = "BEGIN:VCALENDAR\r\nPRODID:-//vendor.example//Vendor ConferencePlace v.16//EN\r\nMETHOD:CANCEL\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\n";

            private static string? _pbxFqdn;
            private static string? _wmFqdn;
            const string QuickMeetingKeyName = "QUICKMEETING_KEY";

            /// <summary>
            /// Maps a Microsoft Graph contact into a read-only external contact. The mobile phone
            /// becomes Number, the first email address goes into AddressNumberOrData5, and the
            /// first two business phones go into AddressNumberOrData3 and AddressNumberOrData4. For
            /// example, business phones a, b and c give 3=a and 4=b, and c is dropped. Null
            /// collections leave their fields null, Id is 0, and the contact is marked neither
            /// editable nor available for transfer.
            /// </summary>
            private static Contact ContactFromO365SearchResult(Microsoft.Graph.Models.Contact cc)
            {
                var result = new Contact
                {
                    FirstName = cc.GivenName,
                    LastName = cc.Surname,
                    Company = cc.CompanyName,
                    Number = cc.MobilePhone,
                    AddressNumberOrData5 = cc.EmailAddresses?.FirstOrDefault()?.Address,
                    AddressNumberOrData1 = cc.HomePhones?.FirstOrDefault(),
                    AddressNumberOrData2 = cc.Title,
                    AddressNumberOrData3 = cc.BusinessPhones
                        ?.FirstOrDefault(),
                    AddressNumberOrData4 = cc.BusinessPhones
                        ?.Skip(1)
                        .FirstOrDefault(),
                    AddressNumberOrData8 = cc.Department,
                    AddedBy = ContactAddedByEnum.AB_Office365,
                    ContactType = ContactType.ExternalContact,
                    Action = ActionType.FullUpdate,
                    Id = 0,
                    DnType = DnType.None,
                    IsEditable = false,
                    AvailableForTransfer = false
                };
                return result;
            }
            #endregion
        }

    }
}
