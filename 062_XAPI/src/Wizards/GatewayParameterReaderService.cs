/*
 * Lists the gateway parameters known to the phone system as API models. Each parameter's inbound,
 * outbound and source-ID possible values are exposed by name only.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Wizards
{
    public class GatewayParameterReaderService : IReaderService<SOLLAVEX.Configuration.GatewayParameter, XGatewayParameter>
    {
        private readonly IModelConverter<SOLLAVEX.Configuration.GatewayParameter, XGatewayParameter> _conv;
        private readonly IPhoneSystem _phoneSystem;

        public GatewayParameterReaderService(IPhoneSystem phoneSystem, IModelConverter<SOLLAVEX.Configuration.GatewayParameter, XGatewayParameter> conv)
        {
            _conv = conv;
            _phoneSystem = phoneSystem;
        }

        public IEnumerable<XGatewayParameter> Get(ODataQueryOptions<XGatewayParameter> queryOptions)
        {
            // Every gateway parameter is returned; filtering and paging from the query options are
            // not applied here.
            return _phoneSystem.GetGatewayParameters().Select(param => ToXAPI(param, queryOptions.SelectExpand?.SelectExpandClause));
        }

        /// <summary>
        /// Each possible-value list is reduced to its Name strings, so an empty source list yields
        /// an empty array.
        /// </summary>
        public XGatewayParameter ToXAPI(SOLLAVEX.Configuration.GatewayParameter parameter, SelectExpandClause? selectExpand = null)
        {
            return new XGatewayParameter()
            {
                Description = parameter.Description,
                CanHaveDID = parameter.CanHaveDID,
                Id = parameter.ID,
                Name = parameter.Name,
                InboundPossibleValues = parameter.PossibleValuesAsInbound.Select(p => p.Name).ToArray(),
                OutboundPossibleValues = parameter.PossibleValuesAsOutbound.Select(p => p.Name).ToArray(),
                SourceIDPossibleValues = parameter.PossibleValuesAsSourceID.Select(p => p.Name).ToArray(),
            };
        }
    }
}
