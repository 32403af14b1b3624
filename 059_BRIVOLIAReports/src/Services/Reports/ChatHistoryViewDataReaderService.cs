/*
 * Builds the chat log CSV from chat_history_view: the conversations' messages sent in the period,
 * optionally of one queue. A group tenant sees the conversations its group took part in.
 */
using System.Globalization;
using System.Runtime.Serialization;
using System.Text.Json;
using _BRIVOLIA.Reports.Exceptions;
using _BRIVOLIA.Reports.Extensions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils;
using ExtensionUtils.Tenants;

namespace _BRIVOLIA.Reports.Services.Reports;

/// <summary>
/// Used through GetCsvStream. The report writer then calls ApplyVisibilityFilter once for the rows
/// and GetCsvLine once per row, under the header below.
/// </summary>
public class ChatHistoryViewDataReaderService(ReportOptions Options, AppDbContext DbContext, ITenant Tenant)
    : IReportDataReaderService, IReport<XChatHistoryView, ChatHistoryViewDataReaderServiceParams>
{
    public string CsvFileName => "chat_log.csv";

    /// <summary>
    /// Seven columns, in the same order as the items GetCsvLine builds. A column added to one must
    /// be added to the other.
    /// </summary>
    public string CsvHeaderColumnNames => "Time,Conversation ID,Queue,From,Chat,Source,Message";

    public IQueryable<XChatHistoryView> ApplyVisibilityFilter(ChatHistoryViewDataReaderServiceParams p)
    {
        // Both bounds go to UTC before the query. The period is half-open, so a message sent
        // exactly at PeriodTo falls in the next period, not this one.
        var from = p.PeriodFrom.ToUniversalTime();
        var to = p.PeriodTo.ToUniversalTime();
        var query = DbContext.ChatHistoryView.Where(t => t.TimeSent >= from && t.TimeSent < to);
        // A null or empty queue number leaves every queue in.
        if (!string.IsNullOrEmpty(p.QueueNumber))
            query = query.Where(t => t.QueueNumber == p.QueueNumber);
        switch (Tenant)
        {
            case CommonTenant:
                break;
            // A group tenant is narrowed only when its group has a number. A group tenant without
            // one, and any tenant of another kind, falls to default and gets no rows, so the CSV
            // holds just the header.
            case GroupTenant when Tenant.MyGroup?.Number is { } group:
                // Conversations with a null participant group list are left out for a group
                // tenant.
                query = query.Where(t => t.ParticipantsGroupsArray != null && t.ParticipantsGroupsArray.Contains(group));
                break;
            default:
                return Enumerable.Empty<XChatHistoryView>().AsQueryable();
        }
        // Newest first, with ties ordered by conversation id. GetReport keeps this order, so when
        // the row limit is hit, the oldest messages are the ones cut.
        return query.OrderByDescending(t => t.TimeSent).ThenBy(t => t.ConversationId);
    }

    public Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(string serializedParams, DateTimeOffset referenceDate, TimeZoneInfo clientTimeZoneInfo, CancellationToken cancellationToken)
    {
        // A JSON null yields InvalidParamsException. A missing DateRangeType counts as Custom,
        // which keeps the bounds that were sent.
        var p = JsonSerializer.Deserialize<ChatHistoryViewDataReaderServiceParams>(serializedParams) ?? throw new InvalidParamsException();
        (p.PeriodFrom, p.PeriodTo) = ReportDataReaderServiceBase.GetPeriodFromTo(p.DateRangeType ?? XReportDateRangeType.Custom, p.PeriodFrom, p.PeriodTo, clientTimeZoneInfo, referenceDate);
        return this.GetReport(p, clientTimeZoneInfo, Options, cancellationToken);
    }

    public string GetCsvLine(XChatHistoryView row, TimeZoneInfo clientTimeZoneInfo)
    {
        // Example: FromNo null and FromName "Ann" give " Ann", trimmed to "Ann". An empty FromName
        // gives the number alone. Source falls back to ProviderName.
        string[] items =
        {
            row.TimeSent.UtcDateTime.ToClientTime(clientTimeZoneInfo).ToString(Options.ReportDateTimeFormat),
            row.ConversationId.ToString(CultureInfo.InvariantCulture),
            row.QueueNumber ?? "",
            string.IsNullOrEmpty(row.FromName) ? row.FromNo ?? "" : $"{row.FromNo} {row.FromName}".Trim(),
            row.ChatName ?? "",
            row.Source ?? row.ProviderName ?? "",
            row.Message ?? "",
        };
        return string.Join(",", items.Select(item => item.EscapeForCSV()));
    }
}

[DataContract(Name = "ChatHistoryViewDataReaderServiceParams")]
public class ChatHistoryViewDataReaderServiceParams
{
    [DataMember] public DateTimeOffset PeriodFrom { get; set; }
    [DataMember] public DateTimeOffset PeriodTo { get; set; }
    [DataMember] public XReportDateRangeType? DateRangeType { get; set; }
    [DataMember] public string? QueueNumber { get; set; }
    [DataMember] public string ClientTimeZone { get; set; } = "";
}
