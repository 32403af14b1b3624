/*
 * Exposes system parameters to the API in both directions and leaves all field mapping to the
 * parameter converter. Get converts every parameter of the tenant, ToXAPI converts one, and
 * ToPhoneSystem copies an API model onto the stored parameter.
 */
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SOLLAVEX.Configuration;
using System;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Wizards
{
    internal class ParameterService : IReaderService<Parameter, XParameter>, IWriterService<Parameter,XParameter>
    {
        private readonly IModelConverter<Parameter, XParameter> _conv;
        private readonly ITenant tenant;

        public ParameterService(IModelConverter<Parameter, XParameter> conv, ITenant tenant)
        {
            _conv = conv;
            this.tenant = tenant;
        }
        
        public IEnumerable<XParameter> Get(ODataQueryOptions<XParameter> queryOptions)
        {
            return tenant.GetAll<Parameter>().Select(param => ToXAPI(param));
        }

        /// <summary>
        /// No validation errors are recorded here and no follow-up action is returned, so the
        /// result is always null.
        /// </summary>
        public Action? ToPhoneSystem(ModelStack stack, Parameter group, XParameter model)
        {
            _conv.ToPhoneSystem(group, model);
            
            return null;
        }

        public XParameter ToXAPI(Parameter contact, SelectExpandClause? selectExpand = null)
        {
            return _conv.ToXAPI(contact);
        }
    }
}
