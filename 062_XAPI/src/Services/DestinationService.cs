/*
 * Converts call-forwarding destinations between the XDestination API model and the phone system's
 * Destination and DestinationStruct forms. One ToPhoneSystem overload edits an existing
 * Destination in place; the other builds a new DestinationStruct. Both resolve Number to a peer,
 * using the current DN when the numbers match and the tenant otherwise, and record a NOT_FOUND
 * error when no peer exists. ToXAPI maps back, exposing the internal peer's name, type, number and
 * tags.
 */
using ConfigurationManagementModel.Extensions;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Validators;
using XAPI.Wizards;

namespace XAPI.Services
{
    internal class DestinationService : IReaderService<Destination, XDestination>, IDestinationWriter
    {
        private readonly ITenant _tenant;

        public DestinationService(ITenant tenant)
        {
            _tenant = tenant;
        }

        public void ToPhoneSystem(ModelStack state, DN current, Destination dest, XDestination model)
        {
            // External
            if (model.External is { } external)
            {
                dest.External = external;
            }

            // Internal
            if (model.Number is { } number)
            {
                // An empty string clears the internal target, while a null Number leaves it
                // unchanged.
                if (!string.IsNullOrEmpty(number))
                {
                    // Matching the current DN first avoids a tenant lookup when a destination
                    // points at its own owner.
                    var internalPeer = current.Number == number ? current : _tenant.GetPeerByNumber(number);
                    if (internalPeer != null)
                    {
                        dest.Internal = internalPeer;
                    }
                    else
                    {
                        state.AddModelError(nameof(XDestination.Number), "WARNINGS.XAPI.NOT_FOUND");
                    }
                }
                else
                {
                    dest.Internal = null;
                }
            }

            // To 
            if (model.To is { } to)
            {
                dest.To = to;

                // To is applied last so that NoneType overrides any External or Internal set
                // earlier in the same call.
                if (to == DestinationType.NoneType)
                {
                    dest.External = string.Empty;
                    dest.Internal = null;
                }
            }
        }

        public DestinationStruct ToPhoneSystem(ModelStack state, DN current, XDestination model)
        {
            DN peer = null;
            if (model.Number is { } number)
            {
                // An empty number leaves no internal peer and adds no error, unlike an unknown
                // number.
                if (!string.IsNullOrEmpty(number))
                {
                    peer = current.Number == number ? current : _tenant.GetPeerByNumber(number);

                    if (peer == null)
                    {
                        state.AddModelError(nameof(XDestination.Number), "WARNINGS.XAPI.NOT_FOUND");
                    }
                }
            }

            // A missing To defaults to NoneType; External is passed through as given, even when
            // null.
            return new DestinationStruct(model.To ?? DestinationType.NoneType, peer, model.External);
        }

        /// <summary>
        /// Converts Contact to XAPI model
        /// </summary>
        /// <param name="contact">Contact</param>
        /// <summary>
        /// Destinations belong to the objects that route to them and form no set of their own.
        /// </summary>
        public IEnumerable<XDestination> Get(ODataQueryOptions<XDestination> queryOptions) => throw new NotSupportedException();

        public XDestination ToXAPI(Destination contact, SelectExpandClause? selectExpand = null)
        {
            // Fetch number if user
            var user = contact.Internal;

            var result = new XDestination
            {
                Name = user?.ToName(),
                Type = user?.TypeOfPeer() ?? null,
                Number = user?.Number ?? string.Empty,
                Tags = user != null && user.IsServicePrincipal() ? UserGroupReaderService.ServicePrincipalTags : [],
                External = contact.External,
                To = contact.To
            };

            return result;
        }
    }
}
