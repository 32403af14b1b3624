/*
 * Reads phone system objects as API models: converts one object with an optional OData select and
 * expand clause, or returns the models that match OData query options.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using static System.Net.Mime.MediaTypeNames;

namespace XAPI.Wizards
{
    public interface IReaderService<TOMType, TXAPIType>
    {
        TXAPIType ToXAPI( TOMType contact, SelectExpandClause selectExpand = null );
        IEnumerable<TXAPIType> Get(ODataQueryOptions<TXAPIType> queryOptions);
    }
}
