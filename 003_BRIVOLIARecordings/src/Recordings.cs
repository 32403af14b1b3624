/*
 * Runs PostgreSQL queries over recordings and their participant rows, and turns the joined rows
 * into RecordingData objects with participant lists. Lookup builds one parameterised query from
 * filter, participant, transcript, visibility and sort options. ExtendQuery and
 * ParticipantConditions add SQL fragments and parameters to shared lists, CombineAnd and CombineOr
 * join them, and the result runs through GetRecordingsByQuery and ReadData. The by-id and by-name
 * reads and the bulk count and fetch used for clean-up end in the same ReadData step. Methods that
 * take an NpgsqlConnection use the caller's connection, and the others open their own from the
 * configured data source and dispose it.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using _BRIVOLIA.CallHistory;
using _BRIVOLIA.Filesystem;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace _BRIVOLIA.Recordings;

/// <summary>
/// Holds only configuration and a logger factory, so an instance keeps no per-query state between
/// calls.
/// </summary>
internal sealed class Recordings : IRecordings
{
    private readonly ILoggerFactory loggerFactory;
    private readonly RecordingsConfig _config;
    
    public bool IsArchiveEnabled { get; }
    
    public Recordings(ILoggerFactory loggerFactory, RecordingsConfig config)
    {
        this.loggerFactory = loggerFactory;
        _config = config;
        // Set once at construction: true exactly when the config carries archive storage, and
        // never recomputed afterwards.
        IsArchiveEnabled = _config.ArchiveStorage != null;
    }
    
    /// <summary>
    /// Each joined row repeats its recording's columns, so rows are grouped by id_recording. The
    /// first row for an id builds the RecordingData, and when participants is true every row, that
    /// first one included, adds one RecParticipant. For example, three rows for recording 7 give
    /// one RecordingData with three participants. When participants is false the reader need not
    /// carry participant columns at all.
    /// </summary>
    private async Task<List<RecordingData>> ReadData(DbDataReader reader, bool participants, CancellationToken cancellationToken = default)
    {
        var recordingLogger = loggerFactory.CreateLogger<RecordingData>();
        var lst = new Dictionary<int, RecordingData>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var id = (int) reader["id_recording"];
            if (!lst.TryGetValue(id, out var rec))
            {
                rec = new RecordingData(recordingLogger, _config, reader);
                lst.Add(id, rec);
            }

            if (participants)
            {
                rec.Participants.Add(new RecParticipant(reader, true));
            }
        }

        return [..lst.Values];
    }

    private async Task<List<RecordingData>> GetRecordingsByQuery(NpgsqlConnection conn, string query, CancellationToken cancellationToken, params NpgsqlParameter[] prms)
    {
        await using var command = new NpgsqlCommand(query, conn);
        command.Parameters.AddRange(prms);
        command.CommandTimeout = 0; // wait indef
        await command.PrepareAsync(cancellationToken);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Always reads participants, so every query passed in must return the participant columns
        // for each row.
        return await ReadData(reader, true, cancellationToken);
    }

    /// <summary>
    /// Opens and disposes its own connection; the overload below lets a caller reuse one that is
    /// already open.
    /// </summary>
    public async Task<RecordingData?> GetRecordingById(int id, CancellationToken cancellationToken)
    {
        await using var conn = await _config.DataSource!.OpenConnectionAsync(cancellationToken);
        return await GetRecordingById(id, conn, cancellationToken);
    }
    
    public async Task<RecordingData?> GetRecordingById(int id, NpgsqlConnection conn, CancellationToken cancellationToken)
    {
        // The inner join drops recordings that have no participant rows, so such a recording
        // yields null just as a missing id does; ordering by id_participant lists participants in
        // ascending id order.
        await using var command = new NpgsqlCommand("select * from recordings "
            + "join recording_participant on fkid_recordings=recordings.id_recording "
            + "where id_recording=:id order by id_participant", conn);
        command.Parameters.AddWithValue("id", id);
        command.CommandTimeout = 0; // wait indef
        await command.PrepareAsync(cancellationToken);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var lst = await ReadData(reader, true, cancellationToken);
        return lst.FirstOrDefault();
    }
    
    public async Task<RecordingData?> GetRecordingByName(string name, CancellationToken cancellationToken)
    {
        await using var conn = await _config.DataSource!.OpenConnectionAsync(cancellationToken);
        // Same shape as the id lookup but matched on recording_url; if several recordings shared a
        // url, only one of them would be returned.
        await using var command = new NpgsqlCommand("select * from recordings "
            + "join recording_participant on fkid_recordings=recordings.id_recording "
            + "where recording_url=:name order by id_participant", conn);
        command.Parameters.AddWithValue("name", name);
        command.CommandTimeout = 0; // wait indef
        await command.PrepareAsync(cancellationToken);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var lst = await ReadData(reader, true, cancellationToken);
        return lst.FirstOrDefault();
    }
    
    /// <summary>
    /// Adds one condition for each filter that is set, and a named parameter where it needs a
    /// value; these names must never clash with the numbered Param names from AddLikeParam.
    /// RecordingCallTypeFilter.All, or any value without a case, adds nothing, and both times are
    /// converted to UTC before binding.
    /// </summary>
    private static void ExtendQuery(List<NpgsqlParameter> prms, List<string> conditions, 
        DateTimeOffset? after, DateTimeOffset? before, RecordingCallTypeFilter callTypeFilter, bool? archived, string? recordingUrl, int? id_recording)
    {
        // filter by call type
        switch (callTypeFilter)
        {
            case RecordingCallTypeFilter.Local:
                conditions.Add(" call_type=0");
                break;
            
            case RecordingCallTypeFilter.External:
                // External covers both codes that Inbound and Outbound use separately below.
                conditions.Add(" (call_type=1 OR call_type=2)");
                break;
            
            case RecordingCallTypeFilter.Inbound:
                conditions.Add(" call_type=1");
                break;
            
            case RecordingCallTypeFilter.Outbound:
                conditions.Add(" call_type=2");
                break;
        }
        
        if (id_recording.HasValue)
        {
            conditions.Add(" recordings.id_recording=:id_recording");
            prms.Add(new NpgsqlParameter("id_recording", id_recording.Value));
        }

        // The lower bound is inclusive and the upper bound exclusive, so back-to-back ranges such
        // as [Mon, Tue) and [Tue, Wed) never count a recording twice.
        if (after != null)
        {
            conditions.Add(" start_time>=:after");
            prms.Add(new NpgsqlParameter("after", after.Value.ToUniversalTime()));
        }
        
        if (before != null)
        {
            conditions.Add(" start_time<:before");
            prms.Add(new NpgsqlParameter("before", before.Value.ToUniversalTime()));
        }

        if (archived != null)
        {
            conditions.Add(" archived=:archived");
            prms.Add(new NpgsqlParameter("archived", archived.Value));
        }

        // An empty url is treated the same as no url filter.
        if (!string.IsNullOrEmpty(recordingUrl))
        {
            conditions.Add($"recording_url=:recording_url");
            prms.Add(new NpgsqlParameter("recording_url", recordingUrl));
        }        
    }

    /// <summary>
    /// The same separators the SQL regular expression uses to cut display_name into tokens (that
    /// expression also splits on any whitespace), so the input and the stored names are split
    /// alike.
    /// </summary>
    private static readonly char[] Splitters = [',', ' ', ':' ];

    /// <summary>
    /// Builds an OR of up to three tests on one participant alias: display name, DID number and
    /// caller number. Surrounding % signs and spaces are trimmed from each input first. Returns an
    /// empty string when no input is given, and CombineAnd and CombineOr then skip it.
    /// </summary>
    private static string ParticipantConditions(string tableName, ParticipantFilter? filter, List<NpgsqlParameter> prms)
    {
        var lst = new List<string>();

        // query by display name (fts)
        var name = filter?.DNName?.Trim('%')?.Replace("'", "''")?.Trim();
        if (!string.IsNullOrEmpty(name))
        {
            List<string> subQueries = new();
            string[] rawNames = name.Split(Splitters, StringSplitOptions.RemoveEmptyEntries);
            // With several tokens, each distinct token must match, as a case-insensitive
            // substring, at least as many display_name tokens as it appears in the input. For
            // example, "Smith, 100 Smith" gives Smith twice and 100 once, so two stored tokens
            // must match %Smith% and one must match %100%. A single token falls back to a plain
            // ilike on the whole display_name.
            if (rawNames.Length > 1) // in case a telephone number was given as part if the name by the user, we can give it a try...
            {
                var names = new HashSet<string>(rawNames).ToDictionary(x => x,
                                                                        x=>rawNames.Count(y=>y==x));

                var subQuery = "(select " + string.Join (" and ",names.Select(x => $"sum(cast((unnest ilike :{AddLikeParam(prms, x.Key)}) as int))>={x.Value}"))  + " from unnest(regexp_split_to_array("+tableName+".display_name, '[,\\s\\:]+')))";

                lst.Add(subQuery);
            }
            else if (rawNames.Length == 1 && !string.IsNullOrEmpty(rawNames[0]))
            {
                // name part is empty, when e.g. user.num was entered -> no condition for the name part
                lst.Add($"({tableName}.display_name ilike :{AddLikeParam(prms, name)})");
            }
        }

        // query by DID number
        var did = filter?.DidNumber?.Trim('%')?.Replace("'", "''")?.Trim();
        if (!string.IsNullOrEmpty(did))
        {
            lst.Add($"({tableName}.did_number ilike :{AddLikeParam(prms, did)})");
        }

        // query by CallerID number
        var callerID = filter?.CallerId?.Trim('%')?.Replace("'", "''")?.Trim();
        if (!string.IsNullOrEmpty(callerID))
        {
            lst.Add($"({tableName}.caller_number ilike :{AddLikeParam(prms, callerID)})");
        }

        return CombineOr([..lst]);
    }

    /// <summary>
    /// Wraps the value as %value% and reuses any parameter already holding that exact text, so the
    /// same input used for part_from, part_to and the transcript binds only one parameter. A new
    /// name is Param plus the current list count, e.g. Param3 when three parameters exist. The list
    /// only grows, so these names stay unique.
    /// </summary>
    private static string AddLikeParam(List<NpgsqlParameter> prms, string value)
    {
        var ps = prms.FirstOrDefault(x => x.Value?.ToString() == "%" + value + "%");
        if (ps != null)
        {
            return ps.ParameterName;
        }

        var namedParameter = new NpgsqlParameter("Param" + prms.Count, "%" + value + "%");
        prms.Add(namedParameter);
        return namedParameter.ParameterName;
    }

    /// <summary>
    /// Empty pieces are dropped, so optional conditions vanish; if every piece is empty the result
    /// is an empty string.
    /// </summary>
    private static string CombineAnd(params string[] conditions) => 
        string.Join(" and ", conditions.Where(cond => !string.IsNullOrEmpty(cond)));

    /// <summary>
    /// A non-empty result is wrapped in parentheses so its OR stays grouped when later ANDed; an
    /// empty result stays empty so callers can test for it.
    /// </summary>
    private static string CombineOr(params string[] conditions)
    {
        var tmp = string.Join(" or ", conditions.Where(cond => !string.IsNullOrEmpty(cond)));
        return string.IsNullOrEmpty(tmp) ? tmp : $"({tmp})";
    }

    /// <summary>
    /// Returns the recordings matching every given filter, each with all its participants. Offset
    /// and limit count recordings, not participant rows, because paging happens in the rec subquery
    /// before the participants are joined back. When rights are checked and missing, it returns an
    /// empty list without querying.
    /// </summary>
    public async Task<IList<RecordingData>> Lookup(
        RecordingCallTypeFilter callTypeFilter = RecordingCallTypeFilter.All,
        DateTimeOffset? after = null, 
        DateTimeOffset? before = null, 
        int? id_recording = null, 
        string? recordingUrl = null, 
        bool? archived = null,
        string? visibleToDn = null,
        bool? personalOnly = null,
        string? transcription = null,
        ParticipantFilter? fromParticipant = null,
        ParticipantFilter? toParticipant = null,
        ParticipantFilter? anyParticipant = null,
        string? sortPredicate = null,
        bool? sortReverse = null,
        int? offset = null,
        int? limit = null,
        bool? checkRights = null,
        CancellationToken cancellationToken = default)
    {
        // all conditions that we are using across the different queries
        var conditions = new List<string>();
        var prms = new List<NpgsqlParameter>();

        ExtendQuery(prms, conditions, after: after, before: before, callTypeFilter: callTypeFilter, archived: archived, recordingUrl: recordingUrl, id_recording: id_recording);
        
        // Each join needs at least one participant row on its side, so a recording with no is_from
        // row, or no other row, never appears even without participant filters. When filters are
        // given, some row on that side must satisfy them.
        var fromCondition = CombineAnd("part_from.is_from", "part_from.fkid_recordings=recordings.id_recording", ParticipantConditions("part_from", fromParticipant, prms));
        var toCondition = CombineAnd("not part_to.is_from", "part_to.fkid_recordings=recordings.id_recording", ParticipantConditions("part_to", toParticipant, prms));

        // anyParticipant is tested against both aliases and the two results are ORed, so a match
        // on either side is enough.
        var possiblyBothAnyCondition = CombineOr(
            ParticipantConditions("part_from", anyParticipant, prms), 
            ParticipantConditions("part_to", anyParticipant, prms));
        
        // Transcript search runs only for three or more characters; shorter text is silently
        // ignored. It is ORed with the any-participant condition, so either one matching is
        // enough.
        if (!string.IsNullOrEmpty(transcription) && transcription.Length > 2)
        {
            possiblyBothAnyCondition = string.IsNullOrEmpty(possiblyBothAnyCondition)
            ? $"recordings.transcription ILIKE :" + AddLikeParam(prms, transcription)
            : CombineOr(possiblyBothAnyCondition, "recordings.transcription ILIKE :"+ AddLikeParam(prms, transcription));
        }
        
        if (!string.IsNullOrEmpty(possiblyBothAnyCondition))
        {
            conditions.Add(possiblyBothAnyCondition);            
        }

        // query records visible to user, including recordings only visible because of group rights
        var idrecs = "";
        if (!String.IsNullOrEmpty(visibleToDn))
        {
            using var maindn = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(visibleToDn);
            {
                // When checkRights is null or true, the user needs either a group whose number
                // does not start with FGRP and grants canSeeGroupRecordings, or the SEERECORDING
                // property equal to "1". Otherwise, and also when the number is unknown, the
                // result is empty.
                if (checkRights is null || checkRights.Value)
                {
                    if (maindn == null ||
                        !maindn.GroupMembership
                              .Where(x => !((SOLLAVEX.Configuration.DN)x.Group).Number.StartsWith("FGRP", StringComparison.Ordinal))
                              .Where(x => x.CumulativeRights.canSeeGroupRecordings ?? false)
                              .Any())
                    {

                        if (maindn?.GetPropertyValue("SEERECORDING") != "1")
                        {
                            return [];
                        }
                    }
                }

                HashSet<int>? grps = null;
                if (maindn != null)
                {
                    // Group ids are collected only when personalOnly is not true, using the same
                    // group selection as the rights check.
                    if (personalOnly is null or false)
                        grps =
                            maindn.GroupMembership
                                  .Where(x => !((SOLLAVEX.Configuration.DN)x.Group).Number.StartsWith("FGRP", StringComparison.Ordinal))
                                  .Where(x => x.CumulativeRights.canSeeGroupRecordings ?? false)
                                  .Select(x => ((SOLLAVEX.Configuration.IOMSnapshot)x.Group).ID)
                                  .ToHashSet();
                }

                // With no groups, the CTE keeps recordings in which visibleToDn itself is a
                // participant. With groups, it keeps recordings having any participant whose dn
                // belongs to one of them, excluding dn_type 1. The trailing comma lets idrecs sit
                // before rec in the WITH list.
                if (grps == null || grps.Count == 0)
                {
                    idrecs = "idrecs as (select fkid_recordings as id_recording from recording_participant where dn=:maindn),";
                    prms.Add(new NpgsqlParameter("maindn", visibleToDn));
                }
                else
                {
                    prms.Add(new NpgsqlParameter("grps", grps.ToArray()));
                    idrecs = "idrecs as (select fkid_recordings as id_recording from recording_participant "
                           + "join dn on recording_participant.dn = dn.value "
                           + "join dngrp on iddn = fkiddn "
                           + "where dn_type <> 1 and dngrp.fkidgrp=any(:grps)),";
                }
            }
        }
        
        // default sorting
        var timeColumn = "start_time";
        // Unknown predicates keep the default of newest first. "startDate" sorts ascending unless
        // sortReverse is true, and "isArchived" sorts by archived first and then newest first.
        var orderBy = $"{timeColumn} DESC";
        if (!string.IsNullOrWhiteSpace(sortPredicate))
        {
            if (sortPredicate == "startDate")
            {
                orderBy = $"{timeColumn} {(sortReverse == true ? "DESC" : "ASC")}";
            }
            else if (sortPredicate == "isArchived")
            {
                orderBy = $"archived {(sortReverse == true ? "DESC" : "ASC")}, {timeColumn} DESC";
            }
        }
        
        // make final query
        var finalConditions = CombineAnd([..conditions]);
        if (!string.IsNullOrEmpty(finalConditions))
        {
            finalConditions = "where " + finalConditions;
        }
        
        var offsetClause = !offset.HasValue ? string.Empty : $"offset {offset.Value}";
        var limitClause = !limit.HasValue ? string.Empty : $"limit {limit.Value}";
        // rec picks the distinct filtered ids with their start_time and archived flag (DISTINCT
        // needs every ORDER BY column in its select list), then sorts and pages them.
        // The outer select joins back every participant row and repeats the ORDER BY plus
        // id_participant, so ReadData sees recordings in page order and participants in id order.
        // It must keep every column that ReadData and RecParticipant read.
        var query ="WITH " + idrecs +
                   " rec AS (select distinct recordings.id_recording, start_time, archived "
                   + (idrecs.Length == 0 
                       ?  "from recordings"
                       : "from idrecs join recordings on recordings.id_recording = idrecs.id_recording")
                   + " join recording_participant as part_from on "
                   + fromCondition
                   + " join recording_participant as part_to on "
                   + toCondition
                   + $" {finalConditions} ORDER BY {orderBy} {offsetClause} {limitClause} ) "
                   + "select recordings.id_recording, cl_participants_id, recording_url, recordings.start_time, end_time, transcription, recordings.archived, archived_url, id_participant, dn_type, dn, caller_number, display_name, did_number, is_from, crm_contact, call_type, summary, sentiment_score from rec join recordings on recordings.id_recording = rec.id_recording join recording_participant on fkid_recordings = rec.id_recording "
                   + "ORDER BY " + orderBy
                   + ", id_participant";

        await using var conn = await _config.DataSource!.OpenConnectionAsync(cancellationToken);
        return await GetRecordingsByQuery(conn, query, cancellationToken, prms.ToArray());
    }

    /// <summary>
    /// Writes one name=value line per parameter and shows int arrays in braces; for example, grps
    /// holding 4 and 9 gives "grps={ 4,9 }".
    /// </summary>
    private static string ParamsToString(List<NpgsqlParameter> prms)
    {
        StringBuilder sb = new StringBuilder();
        foreach (var param in prms)
        {
            sb.Append(param.ParameterName).Append('=');
            if (param.Value is int[] array)
            {
                sb.Append("{ ").Append(string.Join(",", array)).AppendLine(" }");
            }
            else
            {
                sb.AppendLine(param.Value?.ToString());
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The cast to long relies on count(*) returning a 64-bit value; the command runs on the
    /// caller's connection, which must already be open.
    /// </summary>
    public async Task<long> BulkCountRecordings(NpgsqlConnection conn, bool? archived, DateTimeOffset? before = null, CancellationToken cancellationToken = default)
    {
        using var cmd = QueryForDeletion(conn, archived, before, null, true);
        return (long)(await cmd.ExecuteScalarAsync(cancellationToken))!;
    }

    /// <summary>
    /// The rows come from recordings alone, so ReadData is told not to read participants and none
    /// are added to the results.
    /// </summary>
    public async Task<IList<RecordingData>> BulkFetchRecordings(NpgsqlConnection conn, bool? archived, DateTimeOffset? before = null, int? limit = null, CancellationToken cancellationToken = default)
    {
        using var cmd = QueryForDeletion(conn, archived, before, limit, false);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await ReadData(reader, false, cancellationToken);
    }

    /// <summary>
    /// Builds either a count or a select-all, with optional archived and before filters; the second
    /// filter is joined with AND when the first is present. For example, archived=true, a before
    /// date and limit 100 give SELECT * FROM recordings WHERE archived=:archived AND
    /// start_time&lt;:before LIMIT 100. Count passes no limit, and callers dispose the returned
    /// command.
    /// </summary>
    private static NpgsqlCommand QueryForDeletion(NpgsqlConnection conn, bool? archived, DateTimeOffset? before, int? limit, bool count)
    {
        var cmd = new NpgsqlCommand()
        {
            Connection = conn,
            CommandTimeout = 0
        };
        var sb = new StringBuilder(count ? "SELECT count(*) FROM recordings" : "SELECT * FROM recordings");
        if (archived != null)
        {
            sb.Append(" WHERE archived=:archived");
            cmd.Parameters.Add(new NpgsqlParameter("archived", archived.Value));
        }

        if (before != null)
        {
            sb.Append(archived != null ? " AND" : " WHERE");
            sb.Append(" start_time<:before");
            cmd.Parameters.Add(new NpgsqlParameter("before", before?.ToUniversalTime()));
        }

        if (limit != null)
        {
            sb.Append(CultureInfo.InvariantCulture, $" LIMIT {limit.Value}");
        }

        cmd.CommandText = sb.ToString();
        return cmd;
    }
}
