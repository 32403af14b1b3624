// Stand-in for the phone system's binary call-log reader (the core writes the log; neither can be
// had here). It reads the log files (*.blrec) of a folder, in a plain text form of its own: one
// record a line, "time<TAB>severity<TAB>dn<TAB>call id<TAB>message", time in ISO 8601. It lists the
// DNs and their calls, and filters the records by time, call, DN and severity.
using System.Globalization;

namespace SollavexBinLogWrapper;

public enum BLRError
{
    None,
    FolderNotFound,
    NoLogFiles,
}

public enum Severity
{
    none,
    info,
    warning,
    error,
}

/// <summary>One record of the log.</summary>
public sealed class BinLogRecord
{
    public DateTimeOffset TimeStamp { get; init; }

    public Severity Severity { get; init; }

    public string DN { get; init; }

    public string CallId { get; init; }

    public string Message { get; init; }
}

/// <summary>Records in order; reading past the last one gives null.</summary>
public sealed class BinLogRecordList(IReadOnlyList<BinLogRecord> records)
{
    public int Count => records.Count;

    public BinLogRecord this[int index] => index >= 0 && index < records.Count ? records[index] : null;
}

public sealed class MCBinLogHelper : IDisposable
{
    private List<BinLogRecord> records = new();

    /// <summary>All records of the opened folder, oldest first.</summary>
    public BinLogRecordList RawCache { get; private set; } = new([]);

    /// <summary>The records MakeFilteredList kept; null before it ran.</summary>
    public BinLogRecordList Filtered { get; private set; }

    public BLRError Open(string folder)
    {
        if (!Directory.Exists(folder))
            return BLRError.FolderNotFound;
        var files = Directory.GetFiles(folder, "*.blrec").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        if (files.Length == 0)
            return BLRError.NoLogFiles;
        records = files.SelectMany(File.ReadLines).Select(Parse).Where(r => r != null).OrderBy(r => r.TimeStamp).ToList();
        RawCache = new(records);
        Filtered = null;
        return BLRError.None;
    }

    private static BinLogRecord Parse(string line)
    {
        var fields = line.Split('\t', 5);
        if (fields.Length < 5 || !DateTimeOffset.TryParse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
            return null;
        return new BinLogRecord
        {
            TimeStamp = time,
            Severity = Enum.TryParse<Severity>(fields[1], true, out var severity) ? severity : Severity.none,
            DN = fields[2],
            CallId = fields[3],
            Message = fields[4],
        };
    }

    public string[] GetAllDNs() => records.Select(r => r.DN).Where(dn => !string.IsNullOrEmpty(dn)).Distinct().Order(StringComparer.Ordinal).ToArray();

    public string[] GetCallIdsByDN(string dn) => records.Where(r => r.DN == dn && !string.IsNullOrEmpty(r.CallId)).Select(r => r.CallId).Distinct().ToArray();

    /// <summary>Keeps the records in the time range, of the call and DN (empty: any), at or above the severity (none: any).</summary>
    public void MakeFilteredList(DateTimeOffset? start, DateTimeOffset? end, string callId, string dn, Severity severity) =>
        Filtered = new(records.Where(r =>
            (start == null || r.TimeStamp >= start) && (end == null || r.TimeStamp <= end)
            && (string.IsNullOrEmpty(callId) || r.CallId == callId)
            && (string.IsNullOrEmpty(dn) || r.DN == dn)
            && (severity == Severity.none || r.Severity >= severity)).ToList());

    public void Dispose() => records = new();
}
