/*
 * Serves the event log to the admin web client as an OData-queryable list, a CSV download and a
 * full purge. The list and the download both start from GetQueryable. It joins each log row to its
 * message template and its department. For callers outside the Admin role, it keeps only rows
 * whose department number belongs to a group of the current tenant. On the way out, the
 * placeholder department name __DEFAULT__ is replaced with the phone system's default group name.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Reports.Enums;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;
using System.Runtime.CompilerServices;
using SOLLAVEX.Configuration;
using XAPI.Filters;
using XAPI.Services;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.EventLogs")]
public class EventLogsController : ODataController
{
	private IDbOperationAsync _db;
	private ITenant _tenant;
	private AppDbContext _dbContext;
	private IRequestAudit _auditLog;

	/// <summary>
	/// Resolved once per request in the constructor. The CSV form is escaped in advance so every
	/// exported row can reuse it.
	/// </summary>
	private readonly string DefaultGroupName;
	private readonly string DefaultGroupNameCsv;

	public EventLogsController(IDbOperationAsync _db, ITenant Tenant, AppDbContext DbContext, IPhoneSystem phoneSystem, IRequestAudit _auditLog)
	{
		this._db = _db;
		_tenant = Tenant;
		_dbContext = DbContext;
		this._auditLog = _auditLog;

        DefaultGroupName = phoneSystem.GetDefaultGroupName();
        DefaultGroupNameCsv = DefaultGroupName.EscapeForCSV();
	}

	private IQueryable<XEventLog> GetQueryable()
	{
		// Query the EventLog with joined EventMessage data
		var query = FormattableStringFactory.Create(@"
	            SELECT
		            l.timegenerated,
		            l.entrytype,
		            l.eventid,
		            l.source,
		            l.group_dn,
                    grp.name as group_name,
		            m.message,
		            l.params,
		            l.ideventlog
	            FROM eventlog AS l
	            INNER JOIN eventmessage AS m ON m.eventid = l.eventid
                LEFT JOIN dn ON dn.value = l.group_dn
		        LEFT JOIN grp ON grp.fkiddn = dn.iddn"
		);

		var queryable = _dbContext.EventLog
			.FromSqlInterpolated(query);

		// Non-admins see only rows whose group_dn matches one of the tenant's group numbers. Rows
		// for any other department are dropped.
		if (!User.IsInRole("Admin"))
		{
			// filter out logging if user is not admin
			string[] allowedGroups;
			// The group numbers are copied into an array before the disposer releases the groups,
			// so the query can still use them afterwards.
			using (IArrayDisposer<Group> groups = _tenant.GetAll<Group>().GetDisposer())
				allowedGroups = groups.Select(x => x.Number).ToArray();

			queryable = queryable.Where(log => allowedGroups.Contains(log.Group));
		}

		return queryable;
	}

	[EnableQuery]
	public IActionResult Get()
	{
		// This projection comes before the OData options applied by EnableQuery, so filtering and
		// sorting on GroupName see the substituted default name.
		IQueryable<XEventLog> queryable = GetQueryable()
			.Select(i => new XEventLog
			{
				EventId = i.EventId,
				Id = i.Id,
				Group = i.Group,
				Message = i.Message,
				Params = i.Params,
				GroupName = (i.GroupName == "__DEFAULT__") ? DefaultGroupName : i.GroupName,
				Source = i.Source,
				TimeGenerated = i.TimeGenerated,
				Type = i.Type
			});

		return Ok(queryable);
	}

	[EnableQuery(EnsureStableOrdering = false)]
	[HttpGet]
	[AllowTokenInQuery("access_token", false)]
	public IActionResult DownloadEventLogs(CancellationToken cancellationToken)
	{
		return new Extensions.FileCallbackResult(async (Stream outputStream, ActionContext _) =>
		{
			// leaveOpen leaves the response stream to the file result. Disposing the writer in the
			// finally block still flushes the buffered lines into that stream.
			StreamWriter writer = new StreamWriter(outputStream, leaveOpen: true);

			try
			{
				await writer.WriteLineAsync("Level,Event ID,Date & Time,Details,Source,Department");

				// All rows are loaded, newest first, before anything is written. The cancellation
				// token stops the load if the request is aborted.
				List<XEventLog> entries = await GetQueryable()
                    .OrderByDescending(x => x.TimeGenerated)
					.ToListAsync(cancellationToken);

				foreach (XEventLog entry in entries)
				{
					// parse the params and replace them in the message
					string message = FormatParams(entry.Message ?? string.Empty, entry.Params ?? Array.Empty<string>()).EscapeForCSV();
					// The column order must match the header line above. The time is written as
					// yyyy-MM-ddTHH:mm:ss with no zone, and null values become empty columns.
					string line = string.Join(',',
						entry.Type?.ToString(),
						entry.EventId?.ToString(),
						entry.TimeGenerated?.ToString("yyyy-MM-ddTHH:mm:ss"),
						message,
						entry.Source,
						entry.GroupName == "__DEFAULT__"
							? DefaultGroupNameCsv
							: entry.GroupName?.EscapeForCSV());

					await writer.WriteLineAsync(line);
				}

				// The export is audited only after every row has been written, so a failed or
				// cancelled download leaves no audit entry.
				_auditLog.AuditAction(AuditActionType.Export, AuditGenericType.EventLogs);
			}
			finally
			{
				if (writer != null)
					await writer.DisposeAsync();
			}
		}, new MediaTypeHeaderValue("text/csv"), "event_logs.csv");
	}

	[Authorize(Policy = "X.Admin")]
	[HttpPost("purgeEventLog")]
	public async Task<IActionResult> PurgeEventLog()
	{
		try
		{
			// Only the eventlog table is emptied; the eventmessage templates it joins to are kept.
			// The audit entry is written only if truncation succeeds, and any failure returns a
			// problem response carrying the exception message.
			await _db.TruncateTablesAsync(new string[] { "eventlog" });
			_auditLog.AuditAction(AuditActionType.Clean, AuditGenericType.EventLogs);

			return NoContent();
		}
		catch (Exception ex)
		{
			return Problem(ex.Message);
		}
	}

	/// <summary>
	/// Replaces %1 with args[0], %2 with args[1] and so on, in one pass, so that %1 does not
	/// rewrite the start of %10 and inserted text is not substituted again. For example, "Trunk %1
	/// is %2" with ["7", "down"] gives "Trunk 7 is down". A placeholder with no matching argument
	/// stays as written.
	/// </summary>
	private static string FormatParams(string msg, params string[] args)
	{
		return System.Text.RegularExpressions.Regex.Replace(msg, @"%(\d+)", m =>
			int.TryParse(m.Groups[1].Value, out int n) && n >= 1 && n <= args.Length ? args[n - 1] ?? string.Empty : m.Value);
	}
}
