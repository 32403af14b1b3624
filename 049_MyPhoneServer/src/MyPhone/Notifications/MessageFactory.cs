/*
 * Wraps every protocol payload in one GenericMessage envelope whose MessageId holds the
 * ProtoMember tag of the property carrying it, and unwraps it by that tag, using delegates that
 * BaseMessageProcessor compiles once by reflection over GenericMessage. ServerMessageFactory and
 * ClientMessageFactory both encode through that envelope. The server side also dispatches each
 * decoded envelope to a handler looked up by MessageId. One static counter, activeRequests, is
 * shared by dispatch and both trusted login paths: each request raises it on entry and lowers it
 * in a finally block, and logins whose entry count exceeds MaxSimRequests are refused.
 */
namespace MyPhone.Notifications
{
    using global::MyPhoneServer;
    using global::MyPhoneServer.Common;
    using Microsoft.Extensions.Logging;
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using SOLLAVEX.Configuration;

    public class ServerMessageFactory : IMessageSerializer
    {
        ServerMessageProcessor<CallbackArgs> processor;
        Microsoft.Extensions.Logging.ILogger logger;

        /// <summary>
        /// Compared with the count a request sees right after its own increment. With 100, a
        /// request arriving while 100 are running sees 101 and, if it is a login, is refused. Being
        /// static, a change affects every instance at once.
        /// </summary>
        public static int MaxSimRequests { get; set; } = 100;

        /// <summary>
        /// Number of requests currently inside DeserializeAndCall or WithMetrics, process-wide. It
        /// changes only through Interlocked and is read by the gauge registered in the static
        /// constructor.
        /// </summary>
        static volatile int activeRequests = 0;
        public ServerMessageFactory(ServerMessageProcessor<CallbackArgs> processor, Microsoft.Extensions.Logging.ILogger Logger)
        {
            this.processor = processor;
            this.logger = Logger;
        }

        static ServerMessageFactory()
        {
            // The gauge calls the lambda at each collection, so it reports the live value of
            // activeRequests rather than a recorded total.
            MyPhoneServer.Common.InjectionVariables.Metrics.Meter.CreateObservableUpDownCounter<int>(
                name: "myphone.requests.active",
                observeValue: () => activeRequests,
                description: "MyPhone currently servicing requests");

            //Prepares ProtoContracts early so subsequence calls will be faster
            foreach (var t in typeof(GenericMessage).Assembly.DefinedTypes.Where(x => typeof(ProtoBuf.IExtensible).IsAssignableFrom(x)))
            {
                ProtoBuf.Serializer.NonGeneric.PrepareSerializer(t);
            }
        }

        public byte[] Serialize(ProtoBuf.IExtensible message)
        {
            using (MemoryStream memStream = new())
            {
                this.SerializeToStream(message, memStream);
                return memStream.ToArray();
            }
        }

        public void SerializeToStream(ProtoBuf.IExtensible message, Stream stream)
        {
            // A payload whose runtime type is not a GenericMessage property type yields an empty
            // envelope, which is still written.
            var generic_message = BaseMessageProcessor.ToGenericMessage(message);
            ProtoBuf.Serializer.Serialize(stream, generic_message);
        }

        public ProtoBuf.IExtensible Deserialize(Stream data)
        {
            // FromGenericMessage throws if the envelope has no MessageId and returns the envelope
            // itself if the id is unknown.
            var msg = ProtoBuf.Serializer.Deserialize<GenericMessage>(data);
            return BaseMessageProcessor.FromGenericMessage(msg);
        }

        /// <summary>
        /// Runs command with the active count seen just after this call's increment, so the command
        /// can refuse work. Commands rises and falls around the call, while TotalCommands only
        /// rises, both tagged id=tagValue. The decrements sit in finally, so a thrown
        /// ServerBusyException still restores both counts.
        /// </summary>
        private static T WithMetrics<T>(string tagValue, Func<int, T> command)
        {
            // It's an anti-pattern to use handy Commands.Measure extension, 
            // because of required separation of counter's Add and Subtract commands

            var tag = new KeyValuePair<string, object?>("id", tagValue);
            var myPhoneMetrics = MyPhoneServer.Common.InjectionVariables.Metrics;

            myPhoneMetrics.Commands.Add(1, tag);
            myPhoneMetrics.TotalCommands.Add(1, tag);

            var when_started = Interlocked.Increment(ref activeRequests);
            try
            {
                return command.Invoke(when_started);
            }
            finally
            {
                myPhoneMetrics.Commands.Add(-1, tag);
                Interlocked.Decrement(ref activeRequests);
            }
        }

        /// <summary>
        /// Shared instances returned to every caller, so receivers must not modify them.
        /// _serverError answers any handler exception, whatever kind of request failed.
        /// </summary>
        private static readonly IExtensible _wrongMessage = new
            ResponseAcknowledge() { Success = false, Message = "There is no such request (old server?)", ErrorCode = 1 };
        private static readonly IExtensible _serverError = new
            LoginInfo() { IsAuthenticated = false, ValidationMessage = "Server Internal Error or Server is busy" };

        public static bool TrustedLoginLiveChatUser(MyPhoneServer.Common.AbstractClient client, MyPhoneServer.Http.RequestContext transport, string clientInfo)
        {
            // Past the limit it disconnects the client, records the skip and throws
            // ServerBusyException instead of returning; WithMetrics still restores the counts.
            return WithMetrics(tagValue: "login-via-c2c", command: (when_started) =>
            {
                //Client must be closed, because this method should only reject super-incoming requests
                //that didn't proceed far in server API. Client will try reconnect afterwards.
                if (when_started > MaxSimRequests)
                {
                    client.Disconnect();
                    MonitorSkippedRequests();
                    throw new ServerBusyException();
                }
                return MyPhoneServer.Common.ClientManager.TrustedLoginLiveChatUser(client, transport, clientInfo);
            });
        }

        public static LoginData TrustedlLoginExtension(MyPhoneServer.Common.IMyPhoneSession myPhoneSession, string userName, LoginFingerprint fingerprint)
        {
            // The DN is disposed when this method returns, which is after WithMetrics has run the
            // lambda synchronously, so ext stays usable inside it.
            using var dn = PhoneSystem.Root.GetDNByNumber(userName);
            // Checked before WithMetrics, so a non-extension or disabled user throws without
            // touching the request counters.
            if (dn is not Extension ext)
            {
                throw new UnauthorizedAccessException("Extension expected");
            }
            // allow login only if extension functionality is enabled 
            if (dn.GetPropertyValue("TURNOFFMYPHONE") == "1")
            {
                throw new UnauthorizedAccessException("User is not allowed to log-in");
            }

            return WithMetrics(tagValue: "login-via-webclient", command: (when_started) =>
            {
                if (when_started > MaxSimRequests)
                {
                    // Unlike the chat path, nothing is disconnected here; the caller only gets
                    // ServerBusyException.
                    MonitorSkippedRequests();
                    throw new ServerBusyException();
                }
                return MyPhoneServer.Common.ClientManager.TrustedLoginExtension(ext, fingerprint, myPhoneSession);
            });
        }

        /// <summary>
        /// Refusal count and start of the current reporting window, shared by every refusal path.
        /// </summary>
        static int _skippedRequests;
        static DateTime _skippingStarted = System.DateTime.Now;
        /// <summary>
        /// Logs at most once per window: once more than a minute has passed and more than two
        /// refusals are counted, it reports the count and elapsed time, then opens a new window. A
        /// third refusal 90 seconds in reports 3 and about 1:30, then resets to zero.
        /// </summary>
        private static void MonitorSkippedRequests()
        {
            _skippedRequests++;
            var skipped_dur = System.DateTime.Now - _skippingStarted;
            if (skipped_dur > TimeSpan.FromMinutes(1.0) &&
                _skippedRequests > 2)
            {
                // The window resets only here, so after a long quiet spell its start can be hours
                // old; the third refusal then just resets without logging.
                if (skipped_dur < TimeSpan.FromHours(1.0))
                {
                    //Don't report data if DB failure took too much time
                    PhoneSystem.Root.ReportLogEvent(PhoneSystem.LogEventEntryType.Information,
                                                    "Web Manager",
                                                    30032,
                                                    new[] { _skippedRequests.ToString(),
                                                            (System.DateTime.Now - _skippingStarted).ToString("g") },
                                                    false);
                }

                _skippedRequests = 0;
                _skippingStarted = System.DateTime.Now;
            }
        }

        /// <summary>
        /// A missing session or missing MessageId returns before the active count is touched.
        /// Otherwise the request is counted, logins over the limit are refused, and the registered
        /// callback is awaited. Unknown ids and handler failures never throw to the caller; they
        /// return the shared error responses.
        /// </summary>
        public async Task<IExtensible> DeserializeAndCall(IServiceProvider serviceProvider, GenericMessage genericMessage, CallbackArgs args)
        {
            var client = args.Client;
            if (client.Session == null)
            {
                return Acknowledges.NoPermission(null, null);
            }

            if (genericMessage.MessageId is not int messageID)
            {
                return _wrongMessage;
            }

            var stopWatch = Stopwatch.StartNew();

            //To prevent disposal of this object
            var traceid = args.TraceId;
            var when_started = Interlocked.Increment(ref activeRequests);
            // Empty string for an id with no GenericMessage property; used as the metric tag and
            // in the final log line.
            var propType = BaseMessageProcessor.NameFromMessageId(messageID);
            try
            {
                logger.LogDebug("Incoming request: messageID={MessageID}. (traceid={Traceid}). Current requests: {WhenStarted}.",
                                messageID, traceid, when_started);

                //Client must be closed, because this method should only reject super-incoming requests
                //that didn't proceed far in server API. Client will try reconnect afterwards.
                if (when_started > MaxSimRequests && messageID == 100/*login*/)
                {
                    // Only the login id is refused; other messages are served even over the limit.
                    // Refused logins never reach the Commands metrics below.
                    logger.LogError("Skip login for {User}. Server is busy. (traceid={TraceId}). Current requests: {Value}.", genericMessage.LoginRequest?.User, traceid, when_started);

                    client.Disconnect();

                    MonitorSkippedRequests();

                    return Acknowledges.ServerIsBusy;
                }

                var tag = new KeyValuePair<string, object?>("id", propType);
                var metrics = MyPhoneServer.Common.InjectionVariables.Metrics;
                metrics.Commands.Add(1, tag);
                metrics.TotalCommands.Add(1, tag);
                try
                {
                    // The inner finally lowers Commands only after the awaited callback completes,
                    // whether it returned or threw.
                    if (processor.Callbacks.TryGetValue(messageID, out var callback))
                    {
                        try
                        {
                            return await callback(serviceProvider, genericMessage, args);
                        }
                        catch (Exception e)
                        {
                            // Counted under the request's id tag, so errors can be read against
                            // TotalCommands per message type.
                            metrics.TotalErrors.Add(1, tag);
                            logger.LogError(e, "Callback error");

                            return _serverError;
                        }
                    }
                }
                finally
                {
                    metrics.Commands.Add(-1, tag);
                }

                // Reached only when no callback is registered for messageID.
                return _wrongMessage;
            }
            finally
            {
                stopWatch.Stop();
                var requestsCountAfter = Interlocked.Decrement(ref activeRequests);

                var elapsedTotalSeconds = stopWatch.Elapsed.TotalSeconds;
                var logLevel = Microsoft.Extensions.Logging.LogLevel.Debug;
                // Level rises with duration: 15 seconds logs at Information, 75 seconds at Error,
                // and up to one second stays at Debug. IsEnabled skips formatting when that level
                // is off.
                if (elapsedTotalSeconds > 60) // > 1m
                    logLevel = Microsoft.Extensions.Logging.LogLevel.Error;
                else if (elapsedTotalSeconds > 20)
                    logLevel = Microsoft.Extensions.Logging.LogLevel.Warning;
                else if (elapsedTotalSeconds > 10)
                    logLevel = Microsoft.Extensions.Logging.LogLevel.Information;
                else if (elapsedTotalSeconds > 1)
                    logLevel = Microsoft.Extensions.Logging.LogLevel.Trace;
                if (logger.IsEnabled(logLevel))
                {
                    logger.Log(logLevel,
                               "({Msg}) - {Elapsed} - from {UserId}[{SessionId}]@{Ip}. Requests:{ReqStart} -> {ReqFin} (traceid={TraceId})",
                               $"[{messageID} {propType}]",
                               stopWatch.Elapsed,
                               client?.UserID ?? "<Undefine clientID>",
                               client?.Session?.SessionID4Log ?? "<undefined session ID>",
                               args.Transport?.Ip ?? "<undefined IP>",
                               when_started,
                               requestsCountAfter,
                               traceid);
                }
            }
        }
    }

    /// <summary>
    /// Handler table consulted by DeserializeAndCall, keyed by GenericMessage.MessageId; each
    /// handler gets the service provider, the whole envelope and the argument object and returns
    /// the response payload.
    /// </summary>
    public class ServerMessageProcessor<T>
    {
        public Dictionary<int, Func<IServiceProvider, GenericMessage, T, Task<IExtensible>>> Callbacks => callbacks;

        /// <summary>
        /// Callbacks returns this same instance, so handlers added through the property are the
        /// ones dispatch sees.
        /// </summary>
        protected readonly Dictionary<int, Func<IServiceProvider, GenericMessage, T, Task<IExtensible>>> callbacks = [];
    }

    /// <summary>
    /// Static counterpart of the server factory's envelope encoding, without dispatch or metrics.
    /// </summary>
    public class ClientMessageFactory
    {
        static ClientMessageFactory()
        {
            //Prepares ProtoContracts early so subsequence calls will be faster
            foreach (var t in typeof(GenericMessage).Assembly.DefinedTypes.Where(x => typeof(ProtoBuf.IExtensible).IsAssignableFrom(x)))
            {
                ProtoBuf.Serializer.NonGeneric.PrepareSerializer(t);
            }
        }

        public static byte[] Serialize(ProtoBuf.IExtensible message)
        {
            // Without this a null message would fail inside ToGenericMessage at GetType.
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            using MemoryStream memStream = new();
            SerializeToStream(message, memStream);
            return memStream.ToArray();
        }

        public static void SerializeToStream(ProtoBuf.IExtensible message, Stream stream)
        {
            var generic_message = BaseMessageProcessor.ToGenericMessage(message);
            ProtoBuf.Serializer.Serialize(stream, generic_message);
        }

        public static ProtoBuf.IExtensible Deserialize(byte[] data, int size)
        {
            // Reads only the first size bytes, from offset zero, so a larger reused buffer can be
            // passed.
            using var memStream = new MemoryStream(data, 0, size);

            return Deserialize(memStream);
        }

        public static ProtoBuf.IExtensible Deserialize(Stream data)
        {
            var msg = ProtoBuf.Serializer.Deserialize<GenericMessage>(data);
            return BaseMessageProcessor.FromGenericMessage(msg);
        }
    }

    /// <summary>
    /// Both tables are built once, on first use, from public GenericMessage properties whose type
    /// implements IExtensible; each must carry a ProtoMember attribute whose tag becomes that
    /// payload's MessageId.
    /// </summary>
    public static class BaseMessageProcessor
    {
        /// <summary>
        /// Maps a payload type to a compiled delegate equal to new GenericMessage { Prop = msg as
        /// PropType, MessageId = (int?)tag }. If the property holding ChatMessage were tagged 7, a
        /// ChatMessage would become an envelope with that property set and MessageId 7. Two
        /// properties sharing a type would make ToDictionary throw during initialization.
        /// </summary>
        private static readonly Dictionary<Type, Func<IExtensible, GenericMessage>> serializers =
            typeof(GenericMessage)
            .GetProperties()
            .Where(prop => prop.PropertyType.IsAssignableTo(typeof(IExtensible)))
            .ToDictionary(prop => prop.PropertyType, prop =>
            {
                var parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(IExtensible));
                var type = typeof(GenericMessage);
                var body = System.Linq.Expressions.Expression.MemberInit(
                        System.Linq.Expressions.Expression.New(type),
                        System.Linq.Expressions.Expression.Bind(prop,
                                           System.Linq.Expressions.Expression.TypeAs(parameterExpression, prop.PropertyType)),
                        System.Linq.Expressions.Expression.Bind(
                                    type.GetProperty("MessageId") ?? throw new Exception("MessageId prop expected"),
                                    System.Linq.Expressions.Expression.Convert(
                                        System.Linq.Expressions.Expression.Constant(
                                            prop.GetCustomAttribute<ProtoBuf.ProtoMemberAttribute>()?.Tag ?? throw new Exception("ProtoMemberAttribute expected")),
                                            typeof(int?))));

                return System.Linq.Expressions.Expression.Lambda<Func<IExtensible, GenericMessage>>(
                        body, new[] { parameterExpression }).Compile();
            });

        /// <summary>
        /// Maps each tag to the payload type name and a compiled getter for that property;
        /// duplicate tags would make ToDictionary throw.
        /// </summary>
        private static readonly Dictionary<int, (string Name, Func<GenericMessage, IExtensible> func)> intToMessages =
            typeof(GenericMessage).GetProperties()
            .Where(prop => prop.PropertyType.IsAssignableTo(typeof(IExtensible)))
            .ToDictionary(prop => prop.GetCustomAttribute<ProtoBuf.ProtoMemberAttribute>().Tag, prop =>
            {
                var parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(GenericMessage));
                var body = System.Linq.Expressions.Expression.Property(parameterExpression, prop);

                return (prop.PropertyType.Name, System.Linq.Expressions.Expression.Lambda<Func<GenericMessage, IExtensible>>(
                        body, new[] { parameterExpression }).Compile());
            });

        public static GenericMessage ToGenericMessage(IExtensible message)
        {
            // Lookup uses the exact runtime type, so a subclass of a payload type falls into the
            // empty-envelope branch.
            if (!serializers.TryGetValue(message.GetType(), out var serializer))
            {
                return new GenericMessage();
            }

            return serializer(message);
        }

        public static IExtensible FromGenericMessage(GenericMessage message)
        {
            if (message.MessageId is not int msgCode)
                throw new Exception("MessageId expected");

            if (!intToMessages.TryGetValue(msgCode, out var constructor))
            {
                // Don't crush - there are client's filters on this.
                return message;
            }
            // Returns whatever that property holds, which is null if the envelope names this tag
            // but carries no value in it.
            return constructor.func(message);
        }

        public static string NameFromMessageId(int messageId)
        {
            if (!intToMessages.TryGetValue(messageId, out var constructor))
                return string.Empty;

            return constructor.Name;
        }
    }
}
