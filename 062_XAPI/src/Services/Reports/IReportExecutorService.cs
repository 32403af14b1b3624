/*
 * Runs a report data service against OData query options, returning either one page of results or
 * a downloadable file. The report and its parameters are typed together, so TParams is inferred at
 * each call.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Models.Enums;
using XAPI.Models.Reports;
using Microsoft.AspNetCore.OData.Query;

namespace XAPI.Services.Reports
{
	public interface IReportExecutorService<TData>
	{
		Task<PageResult<TData>> Paged<TParams>( _BRIVOLIA.Reports.Services.Reports.IReport<TData, TParams> dataService, ODataQueryOptions<TData> queryOptions, TParams reportParams );
		/// <summary>
		/// Takes the client time zone as a string; the optional extras delegate, null by default,
		/// lets a caller compose extra query operators onto the report data.
		/// </summary>
		IActionResult File<TParams>( _BRIVOLIA.Reports.Services.Reports.IReport<TData, TParams> dataService, ODataQueryOptions<TData> queryOptions, TParams reportParams, string clientTimeZone, Func<IQueryable<TData>, IQueryable<TData>> extras = null );
		/// <summary>
		/// Same inputs, but with a resolved TimeZoneInfo, and it returns the concrete
		/// FileCallbackResult instead of IActionResult.
		/// </summary>
		FileCallbackResult File<TParams>( _BRIVOLIA.Reports.Services.Reports.IReport<TData, TParams> dataService, ODataQueryOptions<TData> queryOptions, TParams reportParams, TimeZoneInfo clientTimeZoneInfo, Func<IQueryable<TData>, IQueryable<TData>> extras = null );
	}
}
