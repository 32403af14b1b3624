/*
 * Reads and writes the phone system's PostgreSQL tables through Npgsql, and every query carries
 * its values as named parameters. GetInteractions runs five queries on one connection for a
 * contact and merges the newest 100 results. The call history and queue call methods build their
 * SQL from small filter builders that add SQL text and parameters together, so each builder's text
 * must stay with the list it filled. After reading, the results are enriched by resolving numbers
 * to contacts through a cache that lasts for one call. All database access goes through
 * ExecuteActionAsync, which opens a connection from the shared data source and disposes it when
 * the supplied action ends.
 */
using System.Text;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using Npgsql;
using SOLLAVEX.Configuration;
using DateTime = MyPhone.Notifications.DateTime;

namespace MyPhoneServer.Common;

/// <summary>
/// Holds no per-call state in fields. Every method builds its own parameter list and command, and
/// opens a connection through ExecuteActionAsync unless the caller passes one in.
/// </summary>
internal static class DBUtils
{
    /// <summary>
    /// Logger category used by the MyPhoneWatcher scopes, by the per-row error log in
    /// GetCallHistory and by ParseContact.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.DBUtils");

    /// <summary>
    /// Resolves a number to the name of a queue, ring group or IVR. Any other kind of DN, or no DN,
    /// gives null.
    /// </summary>
    private static string GetQName(IPhoneSystem ps, string num)
    {
        // The DN object returned by GetDNByNumber is disposed on leaving, so only its name string
        // escapes this method.
        using var dn = ps.GetDNByNumber(num);
        switch (dn)
        {
            case Queue queue:
                return queue.Name;
            case RingGroup ringGroup:
                return ringGroup.Name;
            case IVR ivr:
                return ivr.Name;
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds the newest interactions a contact had with the system: chats, call history rows,
    /// missed queue calls, unanswered ring group calls and IVR calls. Each query is capped at 100
    /// rows, newest first. The merged list is sorted again by LastActivity and cut to 100, so one
    /// busy source can fill the whole answer. The contact passed in is changed in place, because
    /// its numbers and email are trimmed.
    /// </summary>
    internal static async Task<ResponsePreviousInteractions> GetInteractions(IPhoneSystem ps, int iddn, Contact ctc, CancellationToken cancellationToken)
    {
        // Trimming before binding matters because every phone comparison below uses exact
        // equality, and a value with a trailing space would never match. Null values stay null.
        ctc.AddressNumberOrData5 = ctc.AddressNumberOrData5?.Trim();
        ctc.Number = ctc.Number?.Trim();
        ctc.AddressNumberOrData0 = ctc.AddressNumberOrData0?.Trim();
        ctc.AddressNumberOrData1 = ctc.AddressNumberOrData1?.Trim();
        ctc.AddressNumberOrData3 = ctc.AddressNumberOrData3?.Trim();
        ctc.AddressNumberOrData4 = ctc.AddressNumberOrData4?.Trim();
        var interactions = new List<InteractionDetails>();

        // caches
        var contactCache = new Dictionary<string, Contact>();

        // All five queries run one after another on the single connection opened here. Each reader
        // is disposed inside ExecuteReaderAsync before the next command executes.
        await ExecuteActionAsync(async (connDB, token) =>
        {
            var mcmFilter = "";
            // In single group mode, results are limited to members of the groups the user's DN
            // belongs to, leaving out values that start with FGRP. The filter text references
            // :iddn, so that parameter is bound only when the filter is used.
            if (ClientManager.IsSingleGroupMode)
                mcmFilter = "and participant_no in (select distinct dn.value from dn inner join dngrp on (iddn=fkiddn) where fkidgrp in (select fkidgrp from dngrp inner join dn on dn.iddn=fkidgrp where dngrp.fkiddn=:iddn and value not like 'FGRP%'))";
            // Collects up to 100 conversations in which the contact's email, or any of five
            // numbers, appears as a participant, ordered by latest message. For each conversation
            // it takes the lowest participant_no among members of type 0 that are not removed, the
            // conversation's queue, and whether someone took it. dtLast is null for a conversation
            // without messages.
            await using var dbCommand = new NpgsqlCommand($@"with cnvid as (select fkid_conversation from chat_conversation_member where participant_email=:email or participant_phone=:phone or participant_phone=:phone0 or participant_phone=:phone1 or participant_phone=:phone3 or participant_phone=:phone4)
select cnvid.fkid_conversation, min(participant_no) as participant_no, 
(select max(time_sent) from chat_message where fkid_chat_conversation=cnvid.fkid_conversation) as dtLast,
(select queue_no from chat_conversation where Id=cnvid.fkid_conversation) as queue,
(select taken_by_member_id from chat_conversation where Id=cnvid.fkid_conversation) is not null as is_taken
from cnvid
left join chat_conversation_member on cnvid.fkid_conversation=chat_conversation_member.fkid_conversation
where type=0 and is_removed=false 
{mcmFilter}
group by cnvid.fkid_conversation
order by dtLast desc limit 100;", connDB);
            // The chat query compares the email exactly, so unlike the later queries it binds the
            // value without % wrapping, and binds it even when it is null or empty.
            dbCommand.Parameters.Add(new NpgsqlParameter<string>("email", ctc.AddressNumberOrData5));
            dbCommand.Parameters.Add(new NpgsqlParameter<string>("phone", ctc.Number));
            dbCommand.Parameters.Add(new NpgsqlParameter<string>("phone0", ctc.AddressNumberOrData0));
            dbCommand.Parameters.Add(new NpgsqlParameter<string>("phone1", ctc.AddressNumberOrData1));
            dbCommand.Parameters.Add(new NpgsqlParameter<string>("phone3", ctc.AddressNumberOrData3));
            dbCommand.Parameters.Add(new NpgsqlParameter<string>("phone4", ctc.AddressNumberOrData4));
            if (mcmFilter != "")
                dbCommand.Parameters.Add(new NpgsqlParameter<int>("iddn", iddn));
            await ExecuteReaderAsync(dbCommand, async (dr, t) =>
            {
                while (await dr.ReadAsync(t))
                {
                    var rec = new InteractionDetails
                    {
                        IdConversation = (int)dr["fkid_conversation"],
                        IsChat = true,
                        QueueNumber = dr["queue"] as string,
                    };
                    // Queue name and taken state are filled only for chats that came through a
                    // queue. Direct chats keep IsTaken at its default.
                    if (!string.IsNullOrEmpty(rec.QueueNumber))
                    {
                        rec.QueueName = GetQName(ps, rec.QueueNumber);
                        rec.IsTaken = (bool)dr["is_taken"];
                    }

                    // A chat without messages has no dtLast and leaves LastActivity unset.
                    if (dr["dtLast"] != DBNull.Value)
                        rec.LastActivity = (DateTime)(System.DateTime)dr["dtLast"];
                    // Each extension number is looked up once per call of this method. The cache
                    // is shared with the call history block below, which looks up dnowner values
                    // the same way.
                    var participantNo = (string)dr["participant_no"];
                    if (!contactCache.TryGetValue(participantNo, out var ex))
                    {
                        ex = ClientManager.LookupCollection.ExactMatch(participantNo, iddn, false, false, false, DnType.Extension, null);
                        contactCache[participantNo] = ex;
                    }
                    rec.LocalExtension = ex;
                    interactions.Add(rec);
                }
            }, token);

            // filter starts empty and gains an ilike clause on a name column only when an email is
            // known. Each later query repeats this pattern with its own name column.
            var filter = "";
            if (!string.IsNullOrEmpty(ctc.AddressNumberOrData5))
                filter = " or party_name ilike :email";

            mcmFilter = "";
            if (ClientManager.IsSingleGroupMode)
                mcmFilter = "and dnowner in (select distinct dn.value from dn inner join dngrp on (iddn=fkiddn) where fkidgrp in (select fkidgrp from dngrp inner join dn on dn.iddn=fkidgrp where dngrp.fkiddn=:iddn and value not like 'FGRP%'))";
            // Reads up to 100 call history rows whose party has dn type 128 and whose caller id
            // equals one of the contact's numbers, or whose party name contains the email. dnowner
            // is the local extension that owns the row.
            await using var dbCommand1 = new NpgsqlCommand($@"select calltype, dnowner, party_name, party_callerid, via_role, via_dn, start_time, end_time from myphone_callhistory_v14 where party_dntype=128 
and (party_callerid=:phone or party_callerid=:phone0 or party_callerid=:phone1 or party_callerid=:phone3 or party_callerid=:phone4{filter})
{mcmFilter}
order by start_time desc limit 100;", connDB);
            if (!string.IsNullOrEmpty(ctc.AddressNumberOrData5))
                dbCommand1.Parameters.Add(new NpgsqlParameter<string>("email", "%" + ctc.AddressNumberOrData5 + "%"));
            dbCommand1.Parameters.Add(new NpgsqlParameter<string>("phone", ctc.Number));
            dbCommand1.Parameters.Add(new NpgsqlParameter<string>("phone0", ctc.AddressNumberOrData0));
            dbCommand1.Parameters.Add(new NpgsqlParameter<string>("phone1", ctc.AddressNumberOrData1));
            dbCommand1.Parameters.Add(new NpgsqlParameter<string>("phone3", ctc.AddressNumberOrData3));
            dbCommand1.Parameters.Add(new NpgsqlParameter<string>("phone4", ctc.AddressNumberOrData4));
            if (mcmFilter != "")
                dbCommand1.Parameters.Add(new NpgsqlParameter<int>("iddn", iddn));
            await ExecuteReaderAsync(dbCommand1, async (dr, t) =>
            {
                while (await dr.ReadAsync(t))
                {
                    var callType = (int)dr["calltype"];
                    var rec = new InteractionDetails
                    {
                        IsChat = false,
                        CallType = (CallHistoryType)callType
                    };
                    // Duration needs both ends. With start 10:00:00 and end 10:02:30 it is 150
                    // seconds. A missing end_time leaves Duration unset, and a missing start_time
                    // leaves both values unset.
                    if (dr["start_time"] != DBNull.Value)
                    {
                        var startTime = (System.DateTime)dr["start_time"];
                        rec.LastActivity = (DateTime)startTime;
                        if (dr["end_time"] != DBNull.Value)
                        {
                            var end_dt = (System.DateTime)dr["end_time"];
                            rec.Duration = (int)(end_dt - startTime).TotalSeconds;
                        }
                    }

                    // Reuses the extension contact cache filled by the chat block, keyed by the
                    // same number strings.
                    var number = (string)dr["dnowner"];
                    if (!contactCache.TryGetValue(number, out var con))
                    {
                        con = ClientManager.LookupCollection.ExactMatch(number, iddn, false, false, false, DnType.Extension, null);
                        contactCache[number] = con;
                    }
                    rec.LocalExtension = con;

                    // dialed inbound queue status
                    if (dr["via_role"] != DBNull.Value && (int)dr["via_role"] == 2)
                    {
                        // Only rows with via_role 2 get a queue number, taken from via_dn.
                        // GetQName then turns it into a name, or into null when that DN is not a
                        // queue, ring group or IVR.
                        rec.QueueNumber = (string)dr["via_dn"];
                        if (!string.IsNullOrEmpty(rec.QueueNumber)) rec.QueueName = GetQName(ps, rec.QueueNumber);
                    }
                    interactions.Add(rec);
                }
            }, token);

            // When no email is known, filter is not reassigned, but it is still empty because the
            // earlier block also left it empty.
            if (!string.IsNullOrEmpty(ctc.AddressNumberOrData5))
                filter = " or from_displayname ilike :email";
            mcmFilter = "";
            if (ClientManager.IsSingleGroupMode)
                mcmFilter = "and q_num in (select distinct dn.value from dn inner join dngrp on (iddn=fkiddn) where fkidgrp in (select fkidgrp from dngrp inner join dn on dn.iddn=fkidgrp where dngrp.fkiddn=:iddn and value not like 'FGRP%'))";
            // Reads up to 100 queue calls from this contact that ended with a no-answer or failure
            // code and are still visible. The -- marker in this SQL text ends at its line break,
            // so the mcmFilter before it and the caller condition on the next line both stay in
            // force.
            await using var dbCommand2 = new NpgsqlCommand($@"select q_num, time_start, from_userpart, from_displayname
from callcent_queuecalls 
where (reason_noanswercode <> 0 OR reason_failcode <> 0) and is_visible = true 
{mcmFilter} --and q_num in (select dn.value from dn inner join queue2dn on (iddn=fkidqueue) where fkiddn=:iddn) 
and (from_userpart=:phone or from_userpart=:phone0 or from_userpart=:phone1 or from_userpart=:phone3 or from_userpart=:phone4{filter})
order by time_start DESC limit 100;", connDB);
            if (!string.IsNullOrEmpty(ctc.AddressNumberOrData5))
                dbCommand2.Parameters.Add(new NpgsqlParameter<string>("email", "%" + ctc.AddressNumberOrData5 + "%"));
            // Only this query replaces a null Number with an empty string. The other queries bind
            // Number as given.
            dbCommand2.Parameters.Add(new NpgsqlParameter<string>("phone", ctc.Number ?? string.Empty));
            dbCommand2.Parameters.Add(new NpgsqlParameter<string>("phone0", ctc.AddressNumberOrData0));
            dbCommand2.Parameters.Add(new NpgsqlParameter<string>("phone1", ctc.AddressNumberOrData1));
            dbCommand2.Parameters.Add(new NpgsqlParameter<string>("phone3", ctc.AddressNumberOrData3));
            dbCommand2.Parameters.Add(new NpgsqlParameter<string>("phone4", ctc.AddressNumberOrData4));
            if (mcmFilter != "")
                dbCommand2.Parameters.Add(new NpgsqlParameter<int>("iddn", iddn));
            await ExecuteReaderAsync(dbCommand2, async (dr, t) =>
            {
                while (await dr.ReadAsync(t))
                {
                    // Every row here counts as Missed, because the query only returns calls with a
                    // no-answer or failure reason.
                    var rec = new InteractionDetails
                    {
                        IsChat = false,
                        CallType = CallHistoryType.Missed,
                    };
                    if (dr["time_start"] != DBNull.Value)
                    {
                        var startTime = (System.DateTime)dr["time_start"];
                        rec.LastActivity = (DateTime)startTime;
                    }

                    // Queue calls carry no local extension, so the queue number and name are the
                    // only target recorded.
                    rec.QueueNumber = (string)dr["q_num"];
                    if (!string.IsNullOrEmpty(rec.QueueNumber)) rec.QueueName = GetQName(ps, rec.QueueNumber);
                    interactions.Add(rec);
                }
            }, token);

            // Here the name match goes against the display name of the participant that is not the
            // ring group party.
            if (!string.IsNullOrEmpty(ctc.AddressNumberOrData5))
                filter = " or piin.display_name ilike :email";
            mcmFilter = "";
            if (ClientManager.IsSingleGroupMode)
                mcmFilter = "and pirg.dn in (select distinct dn.value from dn inner join dngrp on (iddn=fkiddn) where fkidgrp in (select fkidgrp from dngrp inner join dn on dn.iddn=fkidgrp where dngrp.fkiddn=:iddn and value not like 'FGRP%'))";
            // Finds up to 100 unanswered calls that passed a party with dn type 2 or 3 and also
            // had another party whose caller number is one of the contact's numbers. distinct
            // applies to the whole selected row, so a call appears once for each matching dn.
            await using var dbCommand3 = new NpgsqlCommand($@"select distinct(cl_calls.id), cl_calls.start_time, pirg.dn as ringgroup from cl_calls
inner join cl_participants parg on cl_calls.id=parg.call_id
inner join cl_party_info pirg on pirg.id=parg.info_id and (pirg.dn_type=2 or pirg.dn_type=3)
inner join cl_participants pain on cl_calls.id=pain.call_id
inner join cl_party_info piin on piin.id=pain.info_id and piin.dn_type<>2 and piin.dn_type<>3
where is_answered = false 
and (piin.caller_number=:phone or piin.caller_number=:phone0 or piin.caller_number=:phone1 or piin.caller_number=:phone3 or piin.caller_number=:phone4{filter})
{mcmFilter}
order by cl_calls.start_time DESC limit 100;", connDB);
            if (!string.IsNullOrEmpty(ctc.AddressNumberOrData5))
                dbCommand3.Parameters.Add(new NpgsqlParameter<string>("email", "%" + ctc.AddressNumberOrData5 + "%"));
            dbCommand3.Parameters.Add(new NpgsqlParameter<string>("phone", ctc.Number));
            dbCommand3.Parameters.Add(new NpgsqlParameter<string>("phone0", ctc.AddressNumberOrData0));
            dbCommand3.Parameters.Add(new NpgsqlParameter<string>("phone1", ctc.AddressNumberOrData1));
            dbCommand3.Parameters.Add(new NpgsqlParameter<string>("phone3", ctc.AddressNumberOrData3));
            dbCommand3.Parameters.Add(new NpgsqlParameter<string>("phone4", ctc.AddressNumberOrData4));
            if (mcmFilter != "")
                dbCommand3.Parameters.Add(new NpgsqlParameter<int>("iddn", iddn));
            await ExecuteReaderAsync(dbCommand3, async (dr, t) =>
            {
                while (await dr.ReadAsync(t))
                {
                    var rec = new InteractionDetails
                    {
                        IsChat = false,
                        CallType = CallHistoryType.Missed,
                    };
                    if (dr["start_time"] != DBNull.Value)
                    {
                        var startTime = (System.DateTime)dr["start_time"];
                        rec.LastActivity = (DateTime)startTime;
                    }

                    // The ring group number is stored in QueueNumber, and GetQName also resolves
                    // ring group names.
                    rec.QueueNumber = (string)dr["ringgroup"];
                    if (!string.IsNullOrEmpty(rec.QueueNumber)) rec.QueueName = GetQName(ps, rec.QueueNumber);
                    interactions.Add(rec);
                }
            }, token);

            // Finds up to 100 calls, answered or not, that passed a party with dn type 6 and had
            // another party with one of the contact's numbers. This query reuses the filter and
            // mcmFilter left by the ring group block. That text refers to the piin and pirg
            // aliases, which this query also defines, so that block must stay directly before this
            // one or this one must set the same text.
            await using var dbCommand4 = new NpgsqlCommand($@"select distinct(cl_calls.id), cl_calls.start_time, pirg.dn as ivr, talking_dur
from cl_calls
inner join cl_participants parg on cl_calls.id=parg.call_id
inner join cl_party_info pirg on pirg.id=parg.info_id and pirg.dn_type=6
inner join cl_participants pain on cl_calls.id=pain.call_id
inner join cl_party_info piin on piin.id=pain.info_id and piin.dn_type<>6
where (piin.caller_number=:phone or piin.caller_number=:phone0 or piin.caller_number=:phone1 or piin.caller_number=:phone3 or piin.caller_number=:phone4{filter})
{mcmFilter}
order by cl_calls.start_time DESC limit 100", connDB);
            if (!string.IsNullOrEmpty(ctc.AddressNumberOrData5))
                dbCommand4.Parameters.Add(new NpgsqlParameter<string>("email", "%" + ctc.AddressNumberOrData5 + "%"));
            dbCommand4.Parameters.Add(new NpgsqlParameter<string>("phone", ctc.Number));
            dbCommand4.Parameters.Add(new NpgsqlParameter<string>("phone0", ctc.AddressNumberOrData0));
            dbCommand4.Parameters.Add(new NpgsqlParameter<string>("phone1", ctc.AddressNumberOrData1));
            dbCommand4.Parameters.Add(new NpgsqlParameter<string>("phone3", ctc.AddressNumberOrData3));
            dbCommand4.Parameters.Add(new NpgsqlParameter<string>("phone4", ctc.AddressNumberOrData4));
            if (mcmFilter != "")
                dbCommand4.Parameters.Add(new NpgsqlParameter<int>("iddn", iddn));
            await ExecuteReaderAsync(dbCommand4, async (dr, t) =>
            {
                while (await dr.ReadAsync(t))
                {
                    // Each IVR row becomes a Received entry, with the talking duration when there
                    // is one.
                    var rec = new InteractionDetails
                    {
                        IsChat = false,
                        CallType = CallHistoryType.Received,
                    };
                    if (dr["start_time"] != DBNull.Value)
                    {
                        var startTime = (System.DateTime)dr["start_time"];
                        rec.LastActivity = (DateTime)startTime;
                    }

                    // talking_dur arrives as an interval and is read as a TimeSpan. A value of 1
                    // minute 5.7 seconds gives 65 after truncation.
                    if (dr["talking_dur"] != DBNull.Value) rec.Duration = (int)((TimeSpan)dr["talking_dur"]).TotalSeconds;
                    rec.QueueNumber = (string)dr["ivr"];
                    if (!string.IsNullOrEmpty(rec.QueueNumber)) rec.QueueName = GetQName(ps, rec.QueueNumber);
                    interactions.Add(rec);
                }
            }, token);
        }, cancellationToken);

        contactCache.Clear();

        var resp = new ResponsePreviousInteractions();
        // Take(100) keeps the overall newest 100 across all five sources, each of which already
        // supplied at most 100.
        resp.Interactions.AddRange(interactions
            .OrderByDescending(x => x.LastActivity)
            .Take(100)
        );

        return resp;
    }

    /// <summary>
    /// Builds the where clause for owner and call type and adds its parameters to prms. Owner 100
    /// with type Missed gives " where dnowner=:dnowner and calltype=:calltype", and an owner alone
    /// gives " where dnowner=:dnowner". No owner with type Any or null gives an empty string and
    /// adds nothing.
    /// </summary>
    private static string PrepareCallHistoryParams(List<NpgsqlParameter> prms, string dnOwner, CallHistoryType? type)
    {
        var query = "";
        // Any counts as no type filter, the same as null.
        var typeExists = type != null && type != CallHistoryType.AllCalls;
        if (!string.IsNullOrEmpty(dnOwner) || typeExists)
        {
            query += " where ";
            if (!string.IsNullOrEmpty(dnOwner))
            {
                prms.Add(new NpgsqlParameter<string>("dnowner", dnOwner));
                query += "dnowner=:dnowner";
                if (typeExists)
                    query += " and ";
            }

            if (typeExists)
            {
                prms.Add(new NpgsqlParameter<int>("calltype", (int)type));
                query += "calltype=:calltype";
            }
        }

        return query;
    }

    /// <summary>
    /// Adds search and time range conditions, each beginning with " and ", so the result belongs
    /// after a where clause such as the one from PrepareCallHistoryParams. Its parameters go into
    /// the same list as the rest of the query.
    /// </summary>
    private static string BuildChFilter(string searchString, DateTime from, DateTime to, List<NpgsqlParameter> prms)
    {
        var chfilter = "";
        // Surrounding % and spaces are stripped. For example, %ab'c%
        // becomes ab'c and is bound as %ab'c% for a contains match against party name and caller
        // id. Blank or null input adds no condition.
        var search = (searchString ?? "").Trim('%').Trim();
        if (search != "")
        {
            search = "%" + search + "%";
            prms.Add(new NpgsqlParameter<string>("search", search));
            chfilter = " and (party_name ilike :search or party_callerid ilike :search)";
        }
        // from filters on start_time and to filters on end_time, both strictly, after conversion
        // to UTC. A call from 09:00 to 10:00 is kept for from 08:59 and to 10:01, but dropped for
        // to 10:00.
        if (from != null)
        {
            chfilter += " and start_time > :from";
            prms.Add(new NpgsqlParameter<System.DateTime>("from", ((System.DateTime)from).ToUniversalTime()));
        }
        if (to != null)
        {
            chfilter += " and end_time < :to";
            prms.Add(new NpgsqlParameter<System.DateTime>("to", ((System.DateTime)to).ToUniversalTime()));
        }
        return chfilter;
    }

    /// <summary>
    /// Applies the same cleanup as BuildChFilter for the queue call queries, but returns the clause
    /// and its single parameter as a pair instead of filling a list. Blank input gives an empty
    /// clause and a null parameter, which callers skip.
    /// </summary>
    private static (string, NpgsqlParameter) BuildQcFilter(string searchString)
    {
        var search = (searchString ?? "").Trim('%').Trim();
        if (search == string.Empty) return (string.Empty, null);
        var filter = " and (q_num ilike :search or from_userpart ilike :search or from_displayname ilike :search)";
        return (filter, new NpgsqlParameter<string>("search", "%" + search + "%"));
    }

    /// <summary>
    /// Counts distinct call_id values, matching the per-call grouping of GetCallHistory for the
    /// same owner, type, search and range. PrepareCallHistoryParams runs before BuildChFilter
    /// inside the interpolation, so the where clause comes before the and conditions in both the
    /// text and the parameter list.
    /// </summary>
    internal static Task<object> GetCallHistoryCount(string dnOwner, RequestCallHistoryCount request, CancellationToken cancellationToken)
    {
        var type = request.CallType;
        var prms = new List<NpgsqlParameter>();
        var query = $"select count(distinct call_id) from myphone_callhistory_v14{PrepareCallHistoryParams(prms, dnOwner, type)}{BuildChFilter(request.Search, request.From, request.To, prms)}";
        // The watcher is disposed as soon as the unawaited task is returned, before the query
        // completes.
        using var __ = new MyPhoneWatcher(Log, $"{nameof(GetCallHistoryCount)}({{0}}, {{1}}, search={{2}})", dnOwner, type, request.Search);
        return ExecuteScalarWithParamsAsync(query, prms, cancellationToken);
    }

    /// <summary>
    /// Deletes the owner's call history rows: all of them, those starting at or after a time, or
    /// those matching a list of call ids or per-party row ids. An unknown type, or a missing
    /// StartFrom or IdList, returns a completed task without touching the database.
    /// </summary>
    internal static Task DeleteCallHistory(string dnOwner, RequestDeleteCallHistory deleteCallHistory, CancellationToken cancellationToken)
    {
        var prms = new List<NpgsqlParameter>
        {
            new NpgsqlParameter<string>("dnOwner", dnOwner),
        };
        var query = "delete from myphone_callhistory_v14 where dnowner=:dnOwner";
        switch (deleteCallHistory.Type)
        {
            case DeleteHistoryType.All:
                return ExecuteScalarWithParamsAsync(query, prms, cancellationToken);
            case DeleteHistoryType.StartingFrom when deleteCallHistory.StartFrom != null:
                var startDt = ((System.DateTime)deleteCallHistory.StartFrom).ToUniversalTime();
                query += " and start_time>=:start_time";
                prms.Add(new NpgsqlParameter<System.DateTime>("start_time", startDt));
                return ExecuteScalarWithParamsAsync(query, prms, cancellationToken);
            case DeleteHistoryType.IdList when deleteCallHistory.IdList != null:
                query += " and call_id = any(:ids)";
                // Null entries in IdList are dropped. An empty array makes any() match nothing, so
                // the command deletes no rows.
                prms.Add(new NpgsqlParameter("ids", deleteCallHistory.IdList.Where(x => x.HasValue).Select(x => x.Value).ToArray()));
                return ExecuteScalarWithParamsAsync(query, prms, cancellationToken);
            case DeleteHistoryType.ConnectionIdList when deleteCallHistory.IdList != null:
                // idmpch14 is the per-party row id that GetCallHistory puts in
                // CallHistoryParty.Id, so this removes single parties rather than whole calls.
                query += " and idmpch14 = any(:ids)";
                prms.Add(new NpgsqlParameter("ids", deleteCallHistory.IdList.Where(x => x.HasValue).Select(x => x.Value).ToArray()));
                return ExecuteScalarWithParamsAsync(query, prms, cancellationToken);
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Updates the deal status, the visibility or both for one queue call row, matched by id and
    /// queue number together. With neither value given it throws before touching the database.
    /// </summary>
    internal static Task SetQueueCallData(
        int id,
        string QueueNumber,
        QueueCallDealStatus? dealStatus,
        bool? isVisible,
        CancellationToken cancellationToken)
    {
        var query = "UPDATE callcent_queuecalls SET ";
        var prms = new List<NpgsqlParameter>()
        {
            new NpgsqlParameter<int>("id", id),
            new NpgsqlParameter<string>("queuenumber", QueueNumber)
        };
        // Each branch ends its SET text with a space so the WHERE clause can be appended directly.
        if (dealStatus.HasValue && isVisible.HasValue)
        {
            query += "deal_status = :ds, is_visible = :vis ";
            prms.Add(new NpgsqlParameter<int>("ds", (int)dealStatus.Value));
            prms.Add(new NpgsqlParameter<bool>("vis", isVisible.Value));
        }
        else if (dealStatus.HasValue)
        {
            query += "deal_status = :ds ";
            prms.Add(new NpgsqlParameter<int>("ds", (int)dealStatus.Value));
        }
        else if (isVisible.HasValue)
        {
            query += "is_visible = :vis ";
            prms.Add(new NpgsqlParameter<bool>("vis", isVisible.Value));
        }
        else
        {
            throw new Exception("Parameter is not set");
        }

        query += "WHERE idcallcent_queuecalls = :id and q_num = :queuenumber";

        return ExecuteScalarWithParamsAsync(query, prms, cancellationToken);
    }

    /// <summary>
    /// Bulk form. ids and queue numbers are matched independently with any(), so a row is updated
    /// when its id is in ids and its q_num is anywhere in queueNumbers, not only at the same index.
    /// For example, ids [1,2] with queues [800,801] update row 2 whether it belongs to 800 or 801.
    /// </summary>
    internal static Task SetQueueCallDataBulk(
        int[] ids,
        string[] queueNumbers,
        QueueCallDealStatus? dealStatus,
        bool? isVisible,
        CancellationToken cancellationToken)
    {
        var sb = new StringBuilder("UPDATE callcent_queuecalls SET ");
        var prms = new List<NpgsqlParameter>()
        {
            new NpgsqlParameter<int[]>("ids", ids),
            new NpgsqlParameter<string[]>("queuenumbers", queueNumbers)
        };
        if (!dealStatus.HasValue && !isVisible.HasValue)
            throw new Exception("Parameter is not set");
        if (dealStatus.HasValue)
        {
            sb.Append("deal_status = :ds ");
            prms.Add(new NpgsqlParameter<int>("ds", (int)dealStatus.Value));
        }

        if (isVisible.HasValue)
        {
            // The comma goes in only when both columns are set, which gives "deal_status = :ds ,
            // is_visible = :vis ".
            if (dealStatus.HasValue)
                sb.Append(", ");
            sb.Append("is_visible = :vis ");
            prms.Add(new NpgsqlParameter<bool>("vis", isVisible.Value));
        }

        sb.Append("WHERE idcallcent_queuecalls = any(:ids) and q_num = any(:queuenumbers)");

        return ExecuteScalarWithParamsAsync(sb.ToString(), prms, cancellationToken);
    }

    /// <summary>
    /// Counts visible queue calls that ended with a no-answer or failure code, started after
    /// fromDt, belong to one of the queues and match the search. An empty queue list returns 0 at
    /// once, boxed as int, while a database count comes back as long.
    /// </summary>
    internal static Task<object> GetQueueCallsCount(string[] queues, DateTime fromDt, string search, CancellationToken cancellationToken)
    {
        if (queues.Length == 0)
            return Task.FromResult<object>(0);
        var (filter, sprm) = BuildQcFilter(search);
        var query = "select count(*) from callcent_queuecalls where (reason_noanswercode <> 0 OR reason_failcode <> 0) and is_visible = true and time_start > :startTime and q_num = any ( :toVar )" + filter;
        var allPrms = new List<NpgsqlParameter>(2)
        {
            new NpgsqlParameter<System.DateTime>("startTime", (fromDt == null) ? System.DateTime.MinValue.ToUniversalTime() : ((System.DateTime)fromDt).ToUniversalTime()),
            new NpgsqlParameter<string[]>("toVar", queues),
        };
        if (sprm != null)
            allPrms.Add(sprm);
        using var __ = new MyPhoneWatcher(Log, $"{nameof(GetQueueCallsCount)}(.., {{0}}, {{1}})", fromDt, search);
        return ExecuteScalarWithParamsAsync(query, allPrms, cancellationToken);
    }

    /// <summary>
    /// Appends one page of missed queue calls to result, newest first, then resolves queue and
    /// caller contacts for every record in result. It uses the same conditions as
    /// GetQueueCallsCount, so the count and the pages describe the same set.
    /// </summary>
    internal static async Task GetQueueCalls(
        IClient client,
        int? offset,
        int? limit,
        string[] queues,
        DateTime fromDt,
        string search,
        List<QueueCallRecord> result,
        CancellationToken cancellationToken)
    {
        if (queues.Length == 0)
            return;

        var (filter, sprm) = BuildQcFilter(search);

        // 1 - load from DB
        var query = @"select idcallcent_queuecalls, q_num, time_start, ts_waiting, ts_polling, from_userpart, from_displayname, deal_status
                    from callcent_queuecalls 
                    where (reason_noanswercode <> 0 OR reason_failcode <> 0) and is_visible = true and time_start > :startTime and q_num = any ( :toVar ){0}
                    order by time_start DESC";
        var allPrms = new List<NpgsqlParameter>(2)
        {
            new NpgsqlParameter<System.DateTime>("startTime", (fromDt == null) ? System.DateTime.MinValue.ToUniversalTime() : ((System.DateTime)fromDt).ToUniversalTime()),
            new NpgsqlParameter<string[]>("toVar", queues),
        };
        if (sprm != null)
            allPrms.Add(sprm);
        // The filter clause is spliced in by string.Format at {0}. It holds only fixed text and a
        // parameter name, never the search text itself.
        query = string.Format(query, filter);
        // LIMIT is appended before OFFSET, and either may be absent. With limit 20 and offset 40,
        // the query returns rows 41 to 60 of the ordered list.
        if (limit != null)
        {
            query += " LIMIT :limit";
            allPrms.Add(new NpgsqlParameter<int>("limit", limit.Value));
        }

        if (offset != null)
        {
            query += " OFFSET :offset";
            allPrms.Add(new NpgsqlParameter<int>("offset", offset.Value));
        }

        using (new MyPhoneWatcher(Log, $"{nameof(GetQueueCalls)}({{0}}, {{1}}, .., {{2}}, {{3}})", offset, limit, fromDt, search))
        {
            // Opens its own connection through ExecuteReaderWithParamsAsync, and the reader
            // delegate adds records straight into the caller's list.
            await ExecuteReaderWithParamsAsync(query, allPrms.ToArray(), async (dr, token, records) =>
            {
                while (await dr.ReadAsync(token))
                {
                    // Waiting and Polling are stored as the text form of whatever the columns
                    // hold, and deal_status is cast directly to the enum.
                    records.Add(new QueueCallRecord
                    {
                        Id = (int)dr["idcallcent_queuecalls"],
                        QueueNumber = (string)dr["q_num"],
                        TimeStart = (DateTime)(System.DateTime)dr["time_start"],
                        Waiting = dr["ts_waiting"].ToString(),
                        Polling = dr["ts_polling"].ToString(),
                        FromUserPart = (string)dr["from_userpart"],
                        FromDisplayName = (string)dr["from_displayname"],
                        DealStatus = (QueueCallDealStatus)dr["deal_status"],
                    });
                }
            }, result, cancellationToken);
        }

        // 2 - fill queue and user names
        var contactCache = new Dictionary<string, Contact>();
        // One cache serves both queue and caller lookups and is keyed by number alone, so a number
        // already resolved as a queue is reused as the caller contact.
        foreach (var rec in result)
        {
            var number = rec.QueueNumber;
            if (!string.IsNullOrEmpty(number))
            {
                if (!contactCache.TryGetValue(number, out var contact))
                {
                    // Queue numbers are matched only against queues. Caller numbers below are
                    // matched against users, queues, calendars, mobiles and external contacts.
                    contact = ClientManager.LookupCollection.ExactMatch(number, client.DNHash, false, false, false, DnType.Queue, null);
                    contactCache.Add(number, contact);
                }

                rec.Queue = contact;
            }

            number = rec.FromUserPart;
            if (!string.IsNullOrEmpty(number))
            {
                if (!contactCache.TryGetValue(number, out var contact))
                {
                    contact = ClientManager.LookupCollection.ExactMatch(number, client.DNHash, true, true, true, DnType.Extension | DnType.Queue | DnType.ExternalLine, null);
                    contactCache.Add(number, contact);
                }

                rec.User = contact;
            }
        }
    }

    /// <summary>
    /// Loads one page of call history for the client's own user, grouped into one record per call
    /// with its parties, then resolves party and via contacts. Does nothing when the client has no
    /// UserID.
    /// </summary>
    internal static async Task GetCallHistory(RequestCallHistory request, IClient client, List<CallHistoryRecord> result, CancellationToken cancellationToken)
    {
        if (client.UserID == null) return;
        var type = request.CallType;
        var dnOwner = client.UserID;
        var prms = new List<NpgsqlParameter>();
        var offset = string.Empty;
        var limit = string.Empty;
        // Offset and limit are inserted into the CTE, so they page over calls rather than party
        // rows. A limit of 10 returns 10 calls, however many parties each has.
        if (request.RecordOffset != null)
        {
            prms.Add(new NpgsqlParameter<int>("offset", request.RecordOffset.Value));
            offset = " offset :offset";
        }

        if (request.RecordLimit != null)
        {
            prms.Add(new NpgsqlParameter<int>("limit", request.RecordLimit.Value));
            limit = " limit :limit";
        }

        // This runs before BuildChFilter, which is evaluated in the Format arguments below, so the
        // where clause parameters are added first. The returned text appears twice in Q, and each
        // named parameter is bound once but referenced in both places.
        var chFilter = PrepareCallHistoryParams(prms, dnOwner, type);
        // The CTE picks the call ids of the page, ordered by their earliest start. The outer query
        // joins back to fetch every row of those calls, filtered again by owner and type but not
        // by search or time. It orders the rows so that all rows of one call are adjacent.
        const string Q = @"with callids(call_id, start) as (select call_id, min(start_time) as start from myphone_callhistory_v14{0}{3} group by call_id order by start DESC, call_id DESC{1}{2}) 
                select * from callids join myphone_callhistory_v14 on callids.call_id = myphone_callhistory_v14.call_id{0} order by start DESC, callids.call_id DESC, start_time DESC";
        var query = string.Format(Q, chFilter, offset, limit, BuildChFilter(request.Search, request.From, request.To, prms));

        using (new MyPhoneWatcher(Log, $"{nameof(GetCallHistory)}({{0}}, {{1}}, {{2}}, {{3}}, search={{4}})", offset, limit, dnOwner, type, request.Search))
        {
            await ExecuteActionAsync(async (connDB, token) =>
            {
                await using var dbCommand = new NpgsqlCommand(query, connDB);
                dbCommand.Parameters.AddRange(prms.ToArray());
                await ExecuteReaderAsync(dbCommand, async (dr, records, o, t) =>
                {
                    // Rows arrive grouped by call. A new record starts whenever call_id differs
                    // from the previous row, and later rows of the same call add parties to it.
                    CallHistoryRecord record = null;
                    var lastCallId = -1;
                    while (await dr.ReadAsync(token))
                    {
                        // A row that fails to read is logged and skipped, so one row cannot end
                        // the page. Cancellation raised inside the block is rethrown.
                        try
                        {
                            var callId = dr.Get<int>("call_id");
                            if (record == null || callId != lastCallId)
                            {
                                record = new CallHistoryRecord
                                {
                                    DnOwner = dr.Get<string>("dnowner"),
                                    Id = dr.Get<int?>("call_id"),
                                    HasQualityRecords = dr.Get<bool?>("has_quality_report") ?? false,
                                    connections = new CallHistoryConnections()
                                };
                                records.Add(record);
                                lastCallId = callId;
                            }

                            var party = new CallHistoryParty
                            {
                                Id = dr.Get<int>("idmpch14"),
                                StartTime = (DateTime)dr.Get<System.DateTime>("start_time"),
                                EndedAt = (DateTime)dr.Get<System.DateTime>("end_time"),
                                ConnectedAt = dr.Get<System.DateTime?>("established_time") is System.DateTime connectedAt ? (DateTime)connectedAt : null,
                                PartyDN = dr.Get<string>("party_dn"),
                                PartyDNType = (DnType?)dr.Get<int?>("party_dntype"),
                                PartyDNName = dr.Get<string>("party_name"),
                                PartyCallerId = dr.Get<string>("party_callerid"),
                                ViaRole = (CallHistoryViaRole?)dr.Get<int?>("via_role"),
                                ViaDN = dr.Get<string>("via_dn"),
                                ViaDNType = (DnType?)dr.Get<int?>("via_dntype"),
                                ViaDNName = dr.Get<string>("via_dnname"),
                                ViaCallerId = dr.Get<string>("via_callerid"),
                                CallType = (CallHistoryType)dr.Get<int>("calltype"),
                            };
                            // A stored CRM contact takes precedence. When it parses, its display
                            // name replaces the stored party name, and the number lookup below is
                            // skipped for this party.
                            var crmContact = dr.Get<string>("party_crm_contact");
                            if (!string.IsNullOrEmpty(crmContact))
                            {
                                party.PartyContact = ParseContact(crmContact);
                                if (party.PartyContact != null)
                                    party.PartyDNName = party.PartyContact.GetDisplayName(ClientManager.PhonebookLastFirst);
                            }

                            // The connections object is created together with each record.
                            record.connections ??= new CallHistoryConnections();
                            record.connections.parties.Add(party);
                        }
                        catch (TaskCanceledException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            Log.LogError(e, "ReadRecord");
                        }
                    }
                }, result, new object(), token);
            }, cancellationToken);
        }

        // caches
        var contactCache = new Dictionary<string, Contact>();
        // Contacts are resolved after the connection is closed, with one cache per call so that
        // each number is looked up once.
        foreach (var party in result.SelectMany(x => x.connections.parties))
        {
            if (party.PartyContact == null)
            {
                var number = party.PartyDN;
                // For parties with no DN type or with an external line, the caller id is looked up
                // instead of the DN.
                if (party.PartyDNType is DnType.None or DnType.ExternalLine)
                    number = party.PartyCallerId;
                if (!string.IsNullOrEmpty(number))
                {
                    if (!contactCache.TryGetValue(number, out var contact))
                    {
                        contact = ClientManager.LookupCollection.ExactMatch(number, client.DNHash, true, true, true, DnType.Extension | DnType.Queue | DnType.ExternalLine, null);
                        contactCache.Add(number, contact);
                    }
                    party.PartyContact = contact;
                }
            }

            // Via contacts are always resolved, even when the party already has a CRM contact.
            var viaNumber = party.ViaDN;
            if (party.ViaDNType is DnType.None or DnType.ExternalLine)
                viaNumber = party.ViaCallerId;
            if (!string.IsNullOrEmpty(viaNumber))
            {
                if (!contactCache.TryGetValue(viaNumber, out var contact))
                {
                    contact = ClientManager.LookupCollection.ExactMatch(viaNumber, client.DNHash, true, true, true, DnType.Extension | DnType.Queue | DnType.ExternalLine, null);
                    contactCache.Add(viaNumber, contact);
                }
                party.ViaContact = contact;
            }
        }
    }

    /// <summary>
    /// Turns a CRM contact JSON object into a read-only external Contact with Id -1. Missing fields
    /// become empty strings. Number takes PhoneMobile, or PhoneBusiness when PhoneMobile is absent,
    /// and PhoneBusiness is also stored separately. Empty input gives null, and JSON that fails to
    /// parse is logged and also gives null.
    /// </summary>
    internal static Contact ParseContact(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            var d = JObject.Parse(json);
            var ctc = new Contact
            {
                Action = ActionType.FullUpdate,
                AddedBy = ContactAddedByEnum.AB_Crm,
                ContactType = ContactType.ExternalContact,
                IsEditable = false,
                Id = -1,
                FirstName = d["FirstName"]?.ToString() ?? "",
                LastName = d["LastName"]?.ToString() ?? "",
                AddressNumberOrData5 = d["Email"]?.ToString() ?? "",
                CrmContactData = d["ContactUrl"]?.ToString() ?? "",
                Number = d["PhoneMobile"]?.ToString() ?? d["PhoneBusiness"]?.ToString() ?? "",
                Company = d["CompanyName"]?.ToString() ?? "",
                ContactImage = d["PhotoUrl"]?.ToString() ?? "",
                AddressNumberOrData0 = d["PhoneMobile2"]?.ToString() ?? "",
                AddressNumberOrData1 = d["PhoneHome"]?.ToString() ?? "",
                AddressNumberOrData2 = d["Title"]?.ToString() ?? "",
                AddressNumberOrData3 = d["PhoneBusiness"]?.ToString() ?? "",
                AddressNumberOrData4 = d["PhoneBusiness2"]?.ToString() ?? "",
                AddressNumberOrData6 = d["PhoneOther"]?.ToString() ?? "",
                AddressNumberOrData7 = d["FaxBusiness"]?.ToString() ?? "",
                AddressNumberOrData8 = d["Department"]?.ToString() ?? "",
                AddressNumberOrData9 = d["Pager"]?.ToString() ?? "",
                DnType = DnType.None,
                ExtensionNumber = "",
            };
            return ctc;
        }
        catch (Exception e)
        {
            Log.LogException(e, "ParseContact");
        }
        return null;
    }

    /// <summary>
    /// Opens a connection, binds prms, prepares and runs the query, then hands the open reader and
    /// result to readFnc. The reader and connection are disposed after readFnc completes, so
    /// readFnc must finish reading before it returns.
    /// </summary>
    internal static Task ExecuteReaderWithParamsAsync<T>(string query, NpgsqlParameter[] prms, Func<System.Data.Common.DbDataReader, CancellationToken, T, Task> readFnc, T result, CancellationToken cancellationToken)
    {
        return ExecuteActionAsync(async (connDB, token) =>
        {
            await using var dbCommand = new NpgsqlCommand(query, connDB);
            dbCommand.Parameters.AddRange(prms);
            await dbCommand.PrepareAsync(token);
            await using var dr = await dbCommand.ExecuteReaderAsync(token);
            await readFnc(dr, token, result);
        }, cancellationToken);
    }

    /// <summary>
    /// Runs a command that the caller built on its own connection. parameters is passed through
    /// untouched for readFnc to use.
    /// </summary>
    internal static async Task ExecuteReaderAsync<T>(NpgsqlCommand dbCommand, Func<System.Data.Common.DbDataReader, T, object, CancellationToken, Task> readFnc, T result, object parameters, CancellationToken token)
    {
        await dbCommand.PrepareAsync(token);
        await using var dr = await dbCommand.ExecuteReaderAsync(token);
        await readFnc(dr, result, parameters, token);
    }

    /// <summary>
    /// Form used by GetInteractions. The caller keeps ownership of the command and its connection,
    /// and only the reader is disposed here.
    /// </summary>
    internal static async Task ExecuteReaderAsync(NpgsqlCommand dbCommand, Func<System.Data.Common.DbDataReader, CancellationToken, Task> readFnc, CancellationToken token)
    {
        await dbCommand.PrepareAsync(token);
        await using var dr = await dbCommand.ExecuteReaderAsync(token);
        await readFnc(dr, token);
    }

    /// <summary>
    /// Runs a query without parameters on a new connection and returns the first column of the
    /// first row as T. It returns default when that value is null, DBNull or another type. For
    /// example, count(*) returns a long, so asking for int yields 0.
    /// </summary>
    internal static async Task<T> ExecuteScalarAsync<T>(string query, CancellationToken cancellationToken = default)
    {
        var res = await ExecuteActionAsync<object>(async (connDB, token) =>
        {
            await using var dbCommand = new NpgsqlCommand(query, connDB);
            return await dbCommand.ExecuteScalarAsync(token);
        }, cancellationToken);
        return res is T tv ? tv : default;
    }

    /// <summary>
    /// Integer form. A long result is narrowed by a cast, an int is returned as is, and null,
    /// DBNull or any other type gives 0.
    /// </summary>
    internal static async Task<int> ExecuteScalarAsync(string query, CancellationToken cancellationToken)
    {
        var res = await ExecuteActionAsync<object>(async (connDB, token) =>
        {
            await using var dbCommand = new NpgsqlCommand(query, connDB);
            return await dbCommand.ExecuteScalarAsync(token);
        }, cancellationToken);
        if (res is long v1) return (int)v1;
        if (res is int i) return i;
        return 0;
    }

    /// <summary>
    /// Used for counts, updates and deletes alike. For commands without a result set the returned
    /// object is null, which callers that expose only Task cannot read.
    /// </summary>
    internal static Task<object> ExecuteScalarWithParamsAsync(string query, IEnumerable<NpgsqlParameter> prms, CancellationToken cancellationToken)
    {
        return ExecuteActionAsync(async (connDB, token) =>
        {
            await using var dbCommand = new NpgsqlCommand(query, connDB);
            dbCommand.Parameters.AddRange(prms.ToArray());
            await dbCommand.PrepareAsync(token);
            return await dbCommand.ExecuteScalarAsync(token);
        }, cancellationToken);
    }

    /// <summary>
    /// Applies the same conversion as the integer ExecuteScalarAsync, but to a command and
    /// connection the caller supplies, and without preparing the command.
    /// </summary>
    internal static async Task<int> ExecuteCommandAsync(this NpgsqlCommand dbCommand, CancellationToken token)
    {
        var res = await dbCommand.ExecuteScalarAsync(token);
        if (res is long v1) return (int)v1;
        if (res is int i) return i;
        return 0;
    }

    /// <summary>Adds the parameter to the command's parameters; disposing the result takes it out again.</summary>
    internal static IDisposable AddTo(this NpgsqlParameter parameter, NpgsqlParameterCollection parameters)
    {
        parameters.Add(parameter);
        return new ParameterScope(parameter, parameters);
    }

    private sealed record ParameterScope(NpgsqlParameter Parameter, NpgsqlParameterCollection Parameters) : IDisposable
    {
        public void Dispose() => Parameters.Remove(Parameter);
    }

    internal static int? GetOptionalInt(this NpgsqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal));

    internal static System.DateTime? GetOptionalDateTime(this NpgsqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);

    /// <summary>The extension number in the column: a DN id is read as that DN's number, text as it is.</summary>
    internal static string GetExtensionNumber(this NpgsqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : ExtensionNumberOf(reader.GetValue(ordinal));

    /// <summary>The extension numbers in an array column (DN ids or numbers).</summary>
    internal static string[] GetExtensionNumbers(this NpgsqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? [] : ((Array)reader.GetValue(ordinal)).Cast<object>().Select(ExtensionNumberOf).Where(n => n != null).ToArray();

    private static string ExtensionNumberOf(object value) => value switch
    {
        int id => PhoneSystem.Root.GetByID<DN>(id)?.Number,
        long id => PhoneSystem.Root.GetByID<DN>((int)id)?.Number,
        _ => value?.ToString(),
    };

    /// <summary>A statement without parameters, run on a new connection (the integer result as ExecuteCommandAsync gives it).</summary>
    internal static Task<int> ExecuteCommandAsync(string query, CancellationToken token = default) =>
        ExecuteActionAsync(async (connDB, t) =>
        {
            await using var dbCommand = new NpgsqlCommand(query, connDB);
            return await ExecuteCommandAsync(dbCommand, t);
        }, token);

    /// <summary>
    /// Synchronous counterpart of ExecuteCommandAsync, which blocks the calling thread for the
    /// round trip.
    /// </summary>
    internal static int ExecuteScalar(NpgsqlCommand dbCommand)
    {
        var res = dbCommand.ExecuteScalar();
        if (res is long v1) return (int)v1;
        if (res is int i) return i;
        return 0;
    }

    /// <summary>
    /// Opens a connection and runs the command through the overload below.
    /// </summary>
    internal static async Task ExecuteNonQueryAsync(string query, CancellationToken cancellationToken, params NpgsqlParameter[] prms)
    {
        await ExecuteActionAsync((connDB, token) => ExecuteNonQueryAsync(connDB, query, token, prms), cancellationToken);
    }

    /// <summary>
    /// Prepares and executes the command on the given connection and discards the affected row
    /// count.
    /// </summary>
    internal static async Task ExecuteNonQueryAsync(NpgsqlConnection connDB, string query, CancellationToken token, params NpgsqlParameter[] prms)
    {
        await using var dbCommand = new NpgsqlCommand(query, connDB);
        dbCommand.Parameters.AddRange(prms);
        await dbCommand.PrepareAsync(token);
        await dbCommand.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    ///     Execute an asynchronous action within the context of an asynchronously obtained database connection.
    /// </summary>
    /// <param name="action">The action to perform</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public static async Task ExecuteActionAsync(Func<NpgsqlConnection, CancellationToken, Task> action, CancellationToken cancellationToken = default)
    {
        // The connection is disposed when the action's task completes or throws, so the action
        // must not keep the connection, or readers from it, beyond that point.
        await using var connDB = await InjectionVariables.DataSource.OpenConnectionAsync(cancellationToken);
        await action(connDB, cancellationToken);
    }

    /// <summary>
    ///     Execute an asynchronous action within the context of an asynchronously obtained database connection and return a
    ///     result.
    /// </summary>
    public static async Task<T> ExecuteActionAsync<T>(Func<NpgsqlConnection, CancellationToken, Task<T>> action, CancellationToken cancellationToken = default)
    {
        // Works like the overload above, but returns the action's result, which is handed back
        // after the connection is disposed.
        await using var connDB = await InjectionVariables.DataSource.OpenConnectionAsync(cancellationToken);
        return await action(connDB, cancellationToken);
    }

    /// <summary>
    ///     An open connection from the injected data source; the caller disposes it.
    /// </summary>
    internal static NpgsqlConnection GetNewConnection() => InjectionVariables.DataSource.OpenConnection();
}
