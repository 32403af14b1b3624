/*
 * Lists a tenant's fax extensions as API models and applies edited models back onto them,
 * including group memberships handled by the membership service. The fax number that serves as the
 * fax-over-email gateway is flagged when reading, and an edit cannot give a fax that number.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using XAPI.Services;

namespace XAPI.Wizards
{
    internal class FaxService : IReaderService<FaxExtension, XFax>, IWriterService<FaxExtension, XFax>
    {
        private readonly ExtensionUtils.Tenants.ITenant _tenant;
        private readonly IPhoneSystem _phoneSystem;
        private readonly IModelConverter<FaxExtension, XFax> _faxConv;

        private readonly MembershipService _membershipService;

        public FaxService(ExtensionUtils.Tenants.ITenant tenant, MembershipService membershipService, IPhoneSystem phoneSystem, IModelConverter<FaxExtension, XFax> faxConv)
        {
            _tenant = tenant;
            _phoneSystem = phoneSystem;
            _faxConv = faxConv;
            _membershipService = membershipService;
        }

        public IEnumerable<XFax> Get(ODataQueryOptions<XFax> queryOptions)
        {
            // Query options are not applied here; every fax of the tenant is converted along with
            // its groups.
            return _tenant.GetAll<FaxExtension>()
                .Select(fax => ToXAPI(fax, null));
        }

        public Action? ToPhoneSystem(XAPI.Validators.ModelStack state, FaxExtension fax, XFax model)
        {
            // The model is copied onto the fax first, so the gateway check below tests the number
            // as it stands after the edit.
            _faxConv.ToPhoneSystem(fax, model);

            if (fax.Number == ConfigurationManagementModel.CustomProperties.GetFaxOverEmailGateway(_phoneSystem))
            {
                state.AddModelError(nameof(model.Number), "WARNINGS.XAPI.FORBIDDEN_CHANGE");
                return null;
            }

            // A null Groups leaves memberships as they are, while a supplied list is handed over
            // with its errors reported under Groups.
            if (model.Groups is not null)
            {
                _membershipService.ToPhoneSystem(state.Next(nameof(model.Groups)), fax, model.Groups);
            }

            // No follow-up action is ever returned; problems are reported only through state.
            return null;
        }

        public XFax ToXAPI(FaxExtension fax, SelectExpandClause selectExpand = null)
        {
            // FaxServer is true only when this fax's number equals the configured fax-over-email
            // gateway number.
            return new XFax()
            {
                Id = fax.ID,
                Groups = _membershipService.ToXAPI(fax, null),
                Number = fax.Number,
                AuthID = fax.AuthID,
                AuthPassword = fax.AuthPassword,
                OutboundCallerId = fax.OutboundCallerId,
                FaxServer = ConfigurationManagementModel.CustomProperties.GetFaxOverEmailGateway(_phoneSystem) == fax.Number
            };
        }
    }
}
