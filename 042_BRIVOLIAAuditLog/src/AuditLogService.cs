/*
 * Reads and manages the stored audit trail. The switches live in phone system parameters:
 * AUDITLOG_ENABLE (on unless "0", as the writer reads it), AUDITLOG_BACKLOG (months kept, 12 when
 * unset) and AUDITLOG_SHOW_PASSWORDS ("1" shows them). Queries run on the audit_log table, newest
 * first, with every filter optional. The static helpers serialize before/after values to the JSON
 * text stored in prev_data/new_data, with password values masked as "****".
 */
using System.Data.Common;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Npgsql;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.AuditLog;

/// <summary>
/// Reads, filters, counts, exports and prunes the audit_log rows, and turns before/after values
/// into masked JSON. Every read goes through Query, which builds one WHERE clause and its named
/// parameters from the optional filters, so GetAsync, GetRecordsAsync and ExportAsync select the
/// same rows for the same arguments and only append their own ordering and paging. ReadEntry maps
/// each row by column position, so it must stay in step with Columns. The switches are only read
/// and written as phone system text parameters, and the JSON helpers are static and use no instance
/// state.
/// </summary>
public class AuditRecordsResponse
{
    public List<AuditEntry> Records { get; set; }
    /// <summary>Rows that match the filters, over all pages.</summary>
    public int Total { get; set; }
}

/// <summary>Object type codes for callers that pass a plain number; codes below 1000 are ExtensionUtils.CfgItemType values.</summary>
public static class AuditCategory
{
    public const int User = 7; // CfgItemType.Extension
}

public class AuditLogService : IAuditLogService
{
    const string EnableParameter = "AUDITLOG_ENABLE";
    const string BacklogParameter = "AUDITLOG_BACKLOG";
    const string ShowPasswordsParameter = "AUDITLOG_SHOW_PASSWORDS";
    /// <summary>
    /// ReadEntry reads these by position 0 to 8, so reordering or inserting a column breaks it;
    /// host(ip) gives the inet address as text without a netmask.
    /// </summary>
    const string Columns = "id, time_stamp, user_name, host(ip), action, object_type, object_name, prev_data, new_data";

    /// <summary>
    /// UnsafeRelaxedJsonEscaping leaves non-ASCII and HTML characters unescaped, and IncludeFields
    /// serializes public fields as well as properties.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, IncludeFields = true };

    /// <summary>
    /// Unanchored and case-insensitive, so names such as "SipPassword", "passwd" or "WEB_PWD" all
    /// match anywhere in the name.
    /// </summary>
    public static readonly Regex PasswordPropertyNameRegex = new("pass(word|wd)|pwd", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IPhoneSystem phoneSystem;
    private readonly NpgsqlDataSource dataSource;

    public AuditLogService(IPhoneSystem phoneSystem, NpgsqlDataSource dataSource)
    {
        this.phoneSystem = phoneSystem;
        this.dataSource = dataSource;
    }

    /// <summary>
    /// An unset parameter counts as enabled, since only the exact text "0" turns it off.
    /// </summary>
    public bool IsEnabled() => phoneSystem.GetParameterValue(EnableParameter) != "0";

    /// <summary>
    /// A missing or non-numeric value falls back to 12; any parsed number, including zero or a
    /// negative one, is returned as is.
    /// </summary>
    public int GetBacklog() => int.TryParse(phoneSystem.GetParameterValue(BacklogParameter), out var months) ? months : 12;

    public void SetEnable(bool enable) => phoneSystem.SetParameter(EnableParameter, enable ? "1" : "0");

    public void SetBacklog(int months) => phoneSystem.SetParameter(BacklogParameter, months.ToString());

    public bool ShowPasswords() => phoneSystem.GetParameterValue(ShowPasswordsParameter) == "1";

    public async Task<List<AuditEntry>> GetAsync(int count, int from = 0, int? filterType = null, string filterName = null,
        DateTime? filterFrom = null, DateTime? filterTill = null, int? action = null, string userName = null,
        string search = null, string userOnly = null, CancellationToken cancellationToken = default)
    {
        // Query adds only filter parameters, so the paging parameters are added afterwards under
        // names no filter uses; for example count 50 and from 100 return rows 101 to 150.
        await using var cmd = Query($"SELECT {Columns} FROM audit_log", " ORDER BY id DESC LIMIT @count OFFSET @from",
            filterType, filterName, filterFrom, filterTill, action, userName, search, userOnly);
        cmd.Parameters.AddWithValue("count", count);
        cmd.Parameters.AddWithValue("from", from);
        var result = new List<AuditEntry>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            result.Add(ReadEntry(reader));
        return result;
    }

    public async Task<AuditRecordsResponse> GetRecordsAsync(int count, int from, int? filterType, string filterName,
        DateTime? filterFrom, DateTime? filterTill, int? action, string userName, string search, string userOnly,
        CancellationToken cancellationToken = default)
    {
        // The empty tail leaves out ordering and paging, so the count covers every row the same
        // filters match.
        await using var cmd = Query("SELECT count(*) FROM audit_log", "", filterType, filterName, filterFrom, filterTill, action, userName, search, userOnly);
        // PostgreSQL returns count(*) as a 64-bit integer, hence the conversion.
        var total = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
        var records = await GetAsync(count, from, filterType, filterName, filterFrom, filterTill, action, userName, search, userOnly, cancellationToken);
        return new AuditRecordsResponse { Records = records, Total = total };
    }

    public async Task Delete(DateTime before)
    {
        // The comparison is strict, so rows stamped exactly at before are kept.
        await using var cmd = dataSource.CreateCommand("DELETE FROM audit_log WHERE time_stamp < @before");
        cmd.Parameters.AddWithValue("before", before);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Writes every matching row as CSV, newest first, and leaves the stream open.
    /// </summary>
    public async Task ExportAsync(Stream outputStream, Func<int, string> itemTypeTranslator, CancellationToken cancellationToken,
        int? filterType = null, string filterName = null, DateTime? filterFrom = null, DateTime? filterTill = null,
        int? action = null, string userName = null, string search = null, string userOnly = null)
    {
        // UTF8Encoding(false) writes no byte order mark, and leaveOpen keeps the caller's stream
        // usable after the writer is disposed.
        await using var writer = new StreamWriter(outputStream, new UTF8Encoding(false), leaveOpen: true);
        await writer.WriteLineAsync("Date/Time,Performed By,IP Address,Section,Item Changed,Type of Change,Prev Data,Next Data");
        await using var cmd = Query($"SELECT {Columns} FROM audit_log", " ORDER BY id DESC",
            filterType, filterName, filterFrom, filterTill, action, userName, search, userOnly);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var e = ReadEntry(reader);
            // The field order follows the header line; the timestamp is written as stored, in
            // 24-hour form, without time zone conversion.
            var fields = new[] { e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), e.User, e.Ip, itemTypeTranslator(e.ObjectType),
                e.ObjectName, e.Action.ToString(), e.PrevData, e.NewData };
            await writer.WriteLineAsync(string.Join(",", fields.Select(CsvField)));
        }
        await writer.FlushAsync(cancellationToken);
    }

    private NpgsqlCommand Query(string select, string tail, int? filterType, string filterName, DateTime? filterFrom,
        DateTime? filterTill, int? action, string userName, string search, string userOnly)
    {
        var cmd = dataSource.CreateCommand();
        var conditions = new List<string>();
        // Pairs each condition with its parameter so the SQL text and the parameter list never
        // drift apart.
        void Add(string condition, string name, object value)
        {
            conditions.Add(condition);
            cmd.Parameters.AddWithValue(name, value);
        }
        if (filterType != null) Add("object_type = @type", "type", filterType.Value);
        // Empty strings are treated like null, so they add no filter.
        if (!string.IsNullOrEmpty(filterName)) Add("object_name = @name", "name", filterName);
        if (filterFrom != null) Add("time_stamp >= @since", "since", filterFrom.Value);
        // With filterFrom this forms a half-open range that includes the start and excludes the
        // end.
        if (filterTill != null) Add("time_stamp < @till", "till", filterTill.Value);
        if (action != null) Add("action = @action", "action", action.Value);
        if (!string.IsNullOrEmpty(userName)) Add("user_name = @user", "user", userName);
        // The value is wrapped in percent signs for a case-insensitive contains match; a '%' or
        // '_' inside search still acts as a wildcard.
        if (!string.IsNullOrEmpty(search)) Add("(object_name ILIKE @search OR user_name ILIKE @search OR host(ip) ILIKE @search)", "search", "%" + search + "%");
        // Matches user names that begin with userOnly.
        if (!string.IsNullOrEmpty(userOnly)) Add("starts_with(user_name, @self)", "self", userOnly);
        // With filterType 7 and userName "100" the text becomes "... FROM audit_log WHERE
        // object_type = @type AND user_name = @user" plus the tail; with no filters the WHERE is
        // omitted.
        cmd.CommandText = select + (conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions)) + tail;
        return cmd;
    }

    /// <summary>
    /// The action number is cast without a check, so a value outside the enum gives an unnamed
    /// AuditActionType; id, time_stamp, action and object_type are read without a null check.
    /// </summary>
    private static AuditEntry ReadEntry(DbDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Timestamp = r.GetDateTime(1),
        User = r.IsDBNull(2) ? null : r.GetString(2),
        Ip = r.IsDBNull(3) ? null : r.GetString(3),
        Action = (AuditActionType)r.GetInt32(4),
        ObjectType = r.GetInt32(5),
        ObjectName = r.IsDBNull(6) ? null : r.GetString(6),
        PrevData = r.IsDBNull(7) ? null : r.GetString(7),
        NewData = r.IsDBNull(8) ? null : r.GetString(8),
    };

    private static string CsvField(string value)
    {
        if (value == null) return "";
        // A field is quoted only when it holds a comma, a quote, CR or LF, and inner quotes are
        // doubled, so He said "hi" becomes "He said ""hi""".
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    // Null stays null, so the side of a change that does not apply stores nothing. With a property
    // name the value is wrapped as {"name": value}.
    public static string BoolToJson(bool? value, string propertyName) => value == null ? null : ValueToJson(value.Value, propertyName);

    public static string IntToJson(int? value, string propertyName) => value == null ? null : ValueToJson(value.Value, propertyName);

    public static string StringToJson(string value, string propertyName) => value == null ? null : ValueToJson(value, propertyName);

    /// <summary>
    /// Without a property name the bare value is serialized, so IntToJson(5, null) gives 5 while
    /// IntToJson(5, "Port") gives {"Port":5}.
    /// </summary>
    private static string ValueToJson(object value, string propertyName) =>
        StructToJson(propertyName == null ? value : new Dictionary<string, object> { [propertyName] = value });

    /// <summary>
    /// Serializes any value to JSON; values of properties whose name looks like a password become "****".
    /// </summary>
    public static string StructToJson(object value)
    {
        if (value == null) return null;
        // Serializing by the runtime type includes members of derived types that the static type
        // would hide.
        var node = JsonSerializer.SerializeToNode(value, value.GetType(), JsonOptions);
        MaskPasswords(node);
        // The fallback yields the text "null" if serialization produced no node.
        return node?.ToJsonString(JsonOptions) ?? "null";
    }

    private static void MaskPasswords(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // Iterates over a copy because replacing obj[name] while enumerating the object itself
            // would change it during enumeration.
            foreach (var (name, child) in obj.ToList())
            {
                // Only scalar values are masked; a password-named property that holds an object or
                // array is searched instead, and a JSON null is not a JsonValue, so it stays null.
                if (child is JsonValue && PasswordPropertyNameRegex.IsMatch(name))
                    obj[name] = "****";
                else
                    MaskPasswords(child);
            }
        }
        else if (node is JsonArray array)
        {
            // Array items have no names, so scalars directly inside an array are never masked,
            // though objects inside it are searched.
            foreach (var child in array)
                MaskPasswords(child);
        }
    }
}
