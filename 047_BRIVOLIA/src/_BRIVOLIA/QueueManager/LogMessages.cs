/*
 * Defines the service's log events as ILogger extension methods, each declared partial with a
 * LoggerMessage attribute so the Microsoft.Extensions.Logging source generator writes the body. A
 * caller writes logger.CallStarted(guid); the generated code checks that the attribute's level is
 * enabled, then logs the fixed event id, name and template, binding each placeholder to the
 * parameter of the same name without regard to case. The methods share no state and can be called
 * in any order. Object arguments such as QCall, QAgent, CallsQ and Record are kept as structured
 * values, and their string form appears in the rendered text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager
{
    public static partial class LogMessages
    {
        /// <summary>
        /// This event takes no arguments, so the text is logged exactly as written. PluginStop and
        /// CfgServerRestored differ only in their id and text.
        /// </summary>
        [LoggerMessage(
            EventId = 100001,
            EventName = "PluginStop",
            Level = LogLevel.Information,
            Message = "** Queue Manager: got Plugin Stop command **")]
        public static partial void PluginStop(this ILogger logger);

        [LoggerMessage(
            EventId = 100002,
            EventName = "CfgServerRestored",
            Level = LogLevel.Information,
            Message = "** Queue Manager: connection to configuration service is restored **")]
        public static partial void CfgServerRestored(this ILogger logger);

        /// <summary>
        /// The strategy is an enum, so the default formatter prints its member name, not its
        /// number. Priority and number print exactly as the caller gives them.
        /// </summary>
        [LoggerMessage(
            EventId = 100003,
            EventName = "CreatingQueue",
            Level = LogLevel.Information,
            Message = ">> Creating ({Priority}) queue {Number}: poll strategy - {Strategy}")]
        public static partial void CreatingQueue(this ILogger logger, string priority, string number, SOLLAVEX.Configuration.PollingStrategyType strategy);

        /// <summary>
        /// Events about calls, polls and transfers all name this property Guid. Structured sinks
        /// can group them on that one key when callers pass the same string.
        /// </summary>
        [LoggerMessage(
            EventId = 100005,
            EventName = "NewQCallIn",
            Level = LogLevel.Information,
             Message = "New incoming call to Q:{Number} from {CallerNum}; qcid={Guid}")]
        public static partial void NewQCallIn(this ILogger logger, string number, string callerNum, string guid);

        [LoggerMessage(
            EventId = 100007,
            EventName = "CallStarted",
            Level = LogLevel.Information,
            Message = "Call({Guid}) has been started")]
        public static partial void CallStarted(this ILogger logger, string guid);

        [LoggerMessage(
            EventId = 100008,
            EventName = "CallTerminated",
            Level = LogLevel.Information,
            Message = "Call({Guid}) has been terminated (reason: {State})")]
        public static partial void CallTerminated(this ILogger logger, string guid, string state);

        /// <summary>
        /// PollStarted takes the QCall object, not a guid string. The QCID text is whatever QCall's
        /// string form yields, and the structured Call property holds the object itself.
        /// </summary>
        [LoggerMessage(
            EventId = 100010,
            EventName = "PollStarted",
            Level = LogLevel.Information,
            Message = "Poll is started for QCID={Call}")]
        public static partial void PollStarted(this ILogger logger, QCall call);

        /// <summary>
        /// The caller builds agents as one finished string, so the format of the list is not fixed
        /// here.
        /// </summary>
        [LoggerMessage(
            EventId = 100011,
            EventName = "PollingAgents",
            Level = LogLevel.Information,
            Message = "Polling: QCID={Guid}, agents={Agents}")]
        public static partial void PollingAgents(this ILogger logger, string guid, string agents);

        [LoggerMessage(
            EventId = 100012,
            EventName = "PollRoundStarted",
            Level = LogLevel.Information,
            Message = "Poll round is started for QCID={Call}")]
        public static partial void PollRoundStarted(this ILogger logger, QCall call);

        [LoggerMessage(
            EventId = 100013,
            EventName = "PollStopped",
            Level = LogLevel.Information,
            Message = "Poll is terminated, reason: {Reason}, QCID={Guid}")]
        public static partial void PollStopped(this ILogger logger, string reason, string guid);

        [LoggerMessage(
            EventId = 100014,
            EventName = "AgentAnswered",
            Level = LogLevel.Information,
            Message = "Agent {Name} has answered polling call {Id} for QCall({Guid})")]
        public static partial void AgentAnswered(this ILogger logger, string name, string id, string guid);

        /// <summary>
        /// The caller passes the QAgent object, and {Agent} shows its string form.
        /// </summary>
        [LoggerMessage(
            EventId = 100015,
            EventName = "AgentIsServicing",
            Level = LogLevel.Information,
            Message = "Agent {Agent} is servicing call {Guid}")]
        public static partial void AgentIsServicing(this ILogger logger, QAgent agent, string guid);

        [LoggerMessage(
            EventId = 100016,
            EventName = "AgentDoneServicing",
            Level = LogLevel.Information,
            Message = "Agent {Agent} has finished servicing call {Guid}")]
        public static partial void AgentDoneServicing(this ILogger logger, QAgent agent, string guid);

        [LoggerMessage(
            EventId = 100017,
            EventName = "AgentDroppedBeforeService",
            Level = LogLevel.Information,
            Message = "Agent {Agent} has dropped call {Guid} before servicing started")]
        public static partial void AgentDroppedBeforeService(this ILogger logger, QAgent agent, string guid);

        [LoggerMessage(
            EventId = 100018,
            EventName = "WaitTimeExpired",
            Level = LogLevel.Information,
            Message = "WaitInQueue time for Queue {Queue} is expired for call {Guid}")]
        public static partial void WaitTimeExpired(this ILogger logger, string queue, string guid);

        [LoggerMessage(
            EventId = 100019,
            EventName = "UserRequestedNoAnswer",
            Level = LogLevel.Information,
            Message = "Caller ({CallerNum}) has forced 'Froward to No-Answer destination' action in call {Guid}")]
        public static partial void UserRequestedNoAnswer(this ILogger logger, string callerNum, string guid);

        /// <summary>
        /// The \n escapes make the rendered message span three lines. {Profile} comes before
        /// {Queues} in the text even though profile is the last parameter; this works because
        /// binding is by name. With enabled=true and registered=false the text reads "Enabled?
        /// True; Registered? False", and {Other} starts its own line unchanged.
        /// </summary>
        [LoggerMessage(
            EventId = 100021,
            EventName = "AgExtnInfo",
            Level = LogLevel.Information,
            Message = "Agent {Number} - Extension configuration:\n  Enabled? {Enabled}; Registered? {Registered}; LoggedIn? {LoggedIn}; UserStatus: {UserStatus}; Current profile: {Profile}\n  Serving Qs: {Queues}\n{Other}")]
        public static partial void AgExtnInfo(this ILogger logger, string number, bool enabled, bool registered, bool loggedIn, SOLLAVEX.Configuration.UserStatusType userStatus, string queues, string other, string profile);

        [LoggerMessage(
            EventId = 100022,
            EventName = "CDRCallTerminated",
            Level = LogLevel.Information,
            Message = "QCall({Guid}) has finished")]
        public static partial void CDRCallTerminated(this ILogger logger, string guid);

        /// <summary>
        /// This is the only Critical event in the class. It carries no arguments and no exception
        /// object, so the cause is not attached to this entry.
        /// </summary>
        [LoggerMessage(
            EventId = 100024,
            EventName = "FailedToInit",
            Level = LogLevel.Critical,
            Message = "** Failed to initialize Queue Manager **")]
        public static partial void FailedToInit(this ILogger logger);

        [LoggerMessage(
            EventId = 100025,
            EventName = "FailedToConnectOM",
            Level = LogLevel.Error,
            Message = "Attempt to connect to Configuration Manager has failed: {Message}")]
        public static partial void FailedToConnectOM(this ILogger logger, string message);

        /// <summary>
        /// This uses the same enum type as CreatingQueue and prints the member name. A value with
        /// no named member prints as its number.
        /// </summary>
        [LoggerMessage(
            EventId = 100026,
            EventName = "UnknownPollingStrategy",
            Level = LogLevel.Error,
            Message = "Unknown polling strategy: {StrategyType}")]
        public static partial void UnknownPollingStrategy(this ILogger logger, SOLLAVEX.Configuration.PollingStrategyType strategyType);

        /// <summary>
        /// The generator sees the System.Exception parameter and passes it as the entry's
        /// exception, not as a placeholder, which is why the template names only {Source}. How the
        /// exception details appear after the trailing newline and tab depends on the logging
        /// provider.
        /// </summary>
        [LoggerMessage(
            EventId = 100027,
            EventName = "Exception",
            Level = LogLevel.Error,
            Message = "Catched exception in '{Source}':\n\t")]
        public static partial void Exception(this ILogger logger, string source, System.Exception exception);

        /// <summary>
        /// The template order is Guid, code, text, but the parameters come as code, text, guid. The
        /// lowercase {code} and {text} still bind because matching ignores case. TransferFailed(7,
        /// "abc", "g1") renders "Transfer g1 has failed, reason: 7 abc".
        /// </summary>
        [LoggerMessage(
            EventId = 100029,
            EventName = "TransferFailed",
            Level = LogLevel.Error,
            Message = "Transfer {Guid} has failed, reason: {code} {text}")]
        public static partial void TransferFailed(this ILogger logger, int code, string text, string guid);

        /// <summary>
        /// {Queue} is filled from the string form of the CallsQ object.
        /// </summary>
        [LoggerMessage(
            EventId = 100030,
            EventName = "NoAgentsLoggedIn",
            Level = LogLevel.Error,
            Message = "There's NO logged in agents for the Queue {Queue}")]
        public static partial void NoAgentsLoggedIn(this ILogger logger, CallsQ queue);

        /// <summary>
        /// ThreadStarts and ThreadStops log at Trace, the lowest level, so they appear only when
        /// Trace is enabled for the logger's category.
        /// </summary>
        [LoggerMessage(
            EventId = 100032,
            EventName = "ThreadStarts",
            Level = LogLevel.Trace,
            Message = "** {Name} thread starts **")]
        public static partial void ThreadStarts(this ILogger logger, string name);

        [LoggerMessage(
            EventId = 100033,
            EventName = "ThreadStops",
            Level = LogLevel.Trace,
            Message = "** {Name} thread stops **")]
        public static partial void ThreadStops(this ILogger logger, string name);

        /// <summary>
        /// The state string is the caller's own and is printed inside parentheses after the cid.
        /// </summary>
        [LoggerMessage(
            EventId = 100034,
            EventName = "PollMakeCall",
            Level = LogLevel.Trace,
            Message = "Poll: make call from ({From}) to ({Agent}); cid: {Guid}; ({State})")]
        public static partial void PollMakeCall(this ILogger logger, string from, QAgent agent, string guid, string state);

        /// <summary>
        /// Queue and dialing number are plain strings here, while PollMakeCall takes a QAgent. The
        /// code and text print together, as in TransferFailed.
        /// </summary>
        [LoggerMessage(
            EventId = 100036,
            EventName = "PollDropCall",
            Level = LogLevel.Trace,
            Message = "Poll: drop call from ({Queue}) to ({DialingNumber}); cid: {Guid}; ({Code} {Text})")]
        public static partial void PollDropCall(this ILogger logger, string queue, string dialingNumber, string guid, int code, string text);

        /// <summary>
        /// Position is an int printed in decimal; this method enforces no range on it.
        /// </summary>
        [LoggerMessage(
            EventId = 100038,
            EventName = "AgentPlaced",
            Level = LogLevel.Trace,
            Message = "Agent {Agent} is placed in Queue {Queue} at position {Position}")]
        public static partial void AgentPlaced(this ILogger logger, QAgent agent, CallsQ queue, int position);

        [LoggerMessage(
            EventId = 100039,
            EventName = "AgentRemoved",
            Level = LogLevel.Trace,
            Message = "Agent {Agent} is removed from Queue {Queue}")]
        public static partial void AgentRemoved(this ILogger logger, QAgent agent, CallsQ queue);

        [LoggerMessage(
            EventId = 100040,
            EventName = "AgentPhoneStatus",
            Level = LogLevel.Trace,
            Message = "Agent's {Number} phone is {Status}")]
        public static partial void AgentPhoneStatus(this ILogger logger, string number, string status);

        /// <summary>
        /// AudioPromptAdded, AudioPlaying and AudioPlayed all carry pid, which ties the three Debug
        /// events for one prompt together. They are logged only when Debug or Trace is enabled.
        /// </summary>
        [LoggerMessage(
            EventId = 100044,
            EventName = "AudioPromptAdded",
            Level = LogLevel.Debug,
            Message = "Audio (id={Pid}) prompt(s) {Prefix} {Postfix} for call {Call}")]
        public static partial void AudioPromptAdded(this ILogger logger, int pid, QCall call, string prefix, string postfix);

        [LoggerMessage(
            EventId = 100045,
            EventName = "AudioPlaying",
            Level = LogLevel.Debug,
            Message = "Audio (id={Pid}) prompt(s) {Message} are playing for call {Call}")]
        public static partial void AudioPlaying(this ILogger logger, int pid, QCall call, string message);

        [LoggerMessage(
            EventId = 100046,
            EventName = "AudioPlayed",
            Level = LogLevel.Debug,
            Message = "Audio (id={Pid}) has been played for call {Call}")]
        public static partial void AudioPlayed(this ILogger logger, int pid, QCall call);

        /// <summary>
        /// The Record_Action enum prints by member name. The double spaces in the template are kept
        /// in the output.
        /// </summary>
        [LoggerMessage(
            EventId = 100048,
            EventName = "DNCfgChanged",
            Level = LogLevel.Trace,
            Message = "DNCfg: RecID = {Id}  [{Action}]  DN = {Number}")]
        public static partial void DNCfgChanged(this ILogger logger, int id, Misc.Record_Action action, string number);

        /// <summary>
        /// The two bools render as True or False. With dn=true and ps=false the text reads "DN
        /// changed: True, poll strategycahnged: False".
        /// </summary>
        [LoggerMessage(
            EventId = 100049,
            EventName = "QCfgChanged",
            Level = LogLevel.Trace,
            Message = "Queue {Queue} Cfg changed: DN changed: {Dn}, poll strategycahnged: {Ps}")]
        public static partial void QCfgChanged(this ILogger logger, CallsQ queue, bool dn, bool ps);

        /// <summary>
        /// The generated level check means the StringBuilder is turned into text only when
        /// Information is enabled, but the caller has already filled it either way. A newline comes
        /// first, so a multi-line report starts on its own line.
        /// </summary>
        [LoggerMessage(
            EventId = 100051,
            EventName = "Statistics",
            Level = LogLevel.Information,
            Message = "Statistics:\n{Value}")]
        public static partial void Statistics(this ILogger logger, StringBuilder value);

        /// <summary>
        /// This works like Statistics: the builder's contents are placed after the header line as
        /// given.
        /// </summary>
        [LoggerMessage(
            EventId = 100052,
            EventName = "QCfgPrint",
            Level = LogLevel.Information,
            Message = "--- Queue configuration:\n{Value}")]
        public static partial void QCfgPrint(this ILogger logger, StringBuilder value);

        /// <summary>
        /// The QTrack events write bare comma-separated fields with no other text. A value that
        /// contains a comma will not split back into the same fields.
        /// </summary>
        [LoggerMessage(
            EventId = 100053,
            EventName = "QTrackMsg",
            Level = LogLevel.Information,
            Message = "{Param1},{Param2}")]
        public static partial void QTrackMsg(this ILogger logger, string param1, string param2);

        /// <summary>
        /// Event ids are set explicitly, so this event can use 100057 while sitting between 100053
        /// and 100054 in the file. {Record} is the string form of the Record object.
        /// </summary>
        [LoggerMessage(
            EventId = 100057,
            EventName = "QTrackRecord",
            Level = LogLevel.Information,
            Message = "{Param1},{Record}")]
        public static partial void QTrackRecord(this ILogger logger, string param1, Record record);

        /// <summary>
        /// QTrackMsg1("a", "b", "c") renders "a,b,c", with nothing added around the values.
        /// </summary>
        [LoggerMessage(
            EventId = 100054,
            EventName = "QTrackMsg1",
            Level = LogLevel.Information,
            Message = "{Param1},{Param2},{Param3}")]
        public static partial void QTrackMsg1(this ILogger logger, string param1, string param2, string param3);

        [LoggerMessage(
            EventId = 100055,
            EventName = "QTrackMsg2",
            Level = LogLevel.Information,
            Message = "{Param1},{Param2},{Param3},{Param4}")]
        public static partial void QTrackMsg2(this ILogger logger, string param1, string param2, string param3, string param4);

        /// <summary>
        /// This is the widest form, with five fields. Empty strings still add their commas, so the
        /// field count stays fixed.
        /// </summary>
        [LoggerMessage(
            EventId = 100056,
            EventName = "QTrackMsg3",
            Level = LogLevel.Information,
            Message = "{Param1},{Param2},{Param3},{Param4},{Param5}")]
        public static partial void QTrackMsg3(this ILogger logger, string param1, string param2, string param3, string param4, string param5);
    }
}
