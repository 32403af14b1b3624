/*
 * Maps call parking slots to API models and writes their group membership back. Reading takes the
 * ID and Number straight from the slot and asks MembershipService for its groups. Writing goes
 * through the same service, so both directions share how membership is read and stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Pipes;
using System.Linq;
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.OData.UriParser;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using XAPI.Services;

namespace XAPI.Wizards;

internal class ParkingService : IReaderService<ParkExtension,XParking>, IWriterService<ParkExtension,XParking>
{
    private readonly ITenant _tenant;
    private readonly MembershipService _membershipService;

    public ParkingService(ITenant tenant, MembershipService membershipService)
    {
        _tenant = tenant;
        _membershipService = membershipService;
    }
    
    public IEnumerable<XParking> Get(ODataQueryOptions<XParking> queryOptions)
    {
        return _tenant.GetAll<ParkExtension>().Select(park=> ToXAPI(park));
    }

    public Action? ToPhoneSystem(ModelStack state, ParkExtension group, XParking model)
    {
        // Only group membership is written back, and only when Groups was sent; any errors land
        // under the Groups path of the stack.
        if (model.Groups is { } groups)
        {
            _membershipService.ToPhoneSystem(state.Next(nameof(XParking.Groups)), group, groups);
        }

        return null;
    }

    public XParking ToXAPI(ParkExtension parking, SelectExpandClause? selectExpand = null)
    {
        return new XParking
        {
            Id = parking.ID,
            Groups = _membershipService.ToXAPI(parking),
            Number = parking.Number
        };
    }
}
