/*
 * Gives readers an Entity Framework set of view models and a queryable request to build queries
 * on; the interface name is IDbReaderServce.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.OData.UriParser;
using System.Linq;
using XAPI.Validators;

namespace XAPI.Wizards
{
	public interface IDbReaderServce<TViewModel> where TViewModel : class
	{
		DbSet<TViewModel> Context { get; }
		IQueryable<TViewModel> Request();
	}
}
