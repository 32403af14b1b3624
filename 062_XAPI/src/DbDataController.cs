/*
 * Generic OData base controller that returns paged rows of a view model from a database view
 * supplied by IDbReaderServce. Get applies the client's query options to the view, except $select,
 * and pages the result. The ConcurrencyRateLimiting filter runs around the query.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;
using Npgsql;
using XAPI.Filters;
using System.Threading;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Formatter;
using configModel = ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.OData.Query.Validator;

using ExtensionUtils.Tenants;

using XAPI.Validators;
using XAPI.Wizards;
using ExtensionUtils;
using XAPI.Models;
using System.Reflection;
using XAPI.Extensions;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using Npgsql.TypeMapping;
using Microsoft.Extensions.FileProviders;
using System.Diagnostics.Eventing.Reader;
using static System.Runtime.InteropServices.JavaScript.JSType;
using System.ComponentModel.Design;
using Microsoft.Extensions.FileProviders.Physical;

namespace XAPI
{
    public class DbDataController<TViewModel> : ODataController where TViewModel : class
    {
        /// <summary>
        /// Pattern with 24-hour time and no fractional seconds or offset.
        /// </summary>
        public string ReportDateTimeFormat => @"yyyy-MM-ddTHH:mm:ss";

        [TypeFilter(typeof(ConcurrencyRateLimiting))]
        [HttpGet]
        public virtual async Task<PageResult<TViewModel>> Get([FromServices] IDbReaderServce<TViewModel> service, ODataQueryOptions<TViewModel> queryOptions, CancellationToken cancelation)
        {
            var view = service.Request();
            // The second argument lists options to ignore, so $select is skipped and rows keep the
            // entity shape. Projected wrapper objects would otherwise be dropped by OfType below.
            var queryResult = queryOptions.ApplyTo(view, AllowedQueryOptions.Select) as IQueryable;
            // Only rows that are still TViewModel are paged, using the current request and
            // cancellation token.
            return await queryResult.OfType<TViewModel>().ToPageResultAsync(Request, cancelation);
        }
    }
}
