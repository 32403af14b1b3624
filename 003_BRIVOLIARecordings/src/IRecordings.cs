/*
 * Declares the call-type and schedule enums and the contract for reading recordings: single
 * lookups, a filtered and paged search, and a bulk count and fetch. Methods that take an
 * NpgsqlConnection let the caller run several calls on one connection it owns.
 */
using Npgsql;

namespace _BRIVOLIA.Recordings;

/// <summary>
/// Unlike RecordingCallType, this adds All and splits external calls by direction into separate
/// members.
/// </summary>
public enum RecordingCallTypeFilter
{
    All,
    Local,
    External,
    Inbound,
    Outbound,
    SystemRecording,
}

public enum RecordingCallType
{
    Local,
    InboundExternal,
    OutboundExternal,
}

/// <summary>
/// The explicit numbers keep each member's value fixed even if members are reordered, and Disabled
/// is the zero default.
/// </summary>
public enum ScheduleFrequency
{
    Disabled = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
    Immediate = 4
}

public interface IRecordings
{
    bool IsArchiveEnabled { get; }
    Task<RecordingData> GetRecordingById(int id, CancellationToken cancellationToken);
    Task<RecordingData> GetRecordingById(int id, NpgsqlConnection conn, CancellationToken cancellationToken);

    Task<RecordingData> GetRecordingByName(string name, CancellationToken cancellationToken);

    /// <summary>
    /// Every filter has a default, so callers pass only what they need as named arguments.
    /// </summary>
    Task<IList<RecordingData>> Lookup(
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
        CancellationToken cancellationToken = default);

    /// <summary>
    /// It takes the same archived and before filters as BulkFetchRecordings.
    /// </summary>
    Task<long> BulkCountRecordings(
        NpgsqlConnection conn,
        bool? archived,
        DateTimeOffset? before = null,
        CancellationToken cancellationToken = default);

    Task<IList<RecordingData>> BulkFetchRecordings(
        NpgsqlConnection conn,
        bool? archived,
        DateTimeOffset? before = null,
        int? limit = null,
        CancellationToken cancellationToken = default);
}
