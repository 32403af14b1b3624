/*
 * Reads the inbound routing rules of all trunks as API models. Get walks every trunk of the
 * tenant, builds the trunk's peer once per trunk only when the query expands TrunkDN, and maps
 * each rule through the private ToXAPI. The public ToXAPI does the same for a single rule,
 * reaching its trunk through the rule's Line. Destinations are mapped by the injected destination
 * reader, and the model converter gets the last pass on each result.
 */
using System.Collections.Generic;
using System.Linq;
using ConfigurationManagementModel;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;

namespace XAPI.Wizards
{
    internal class InboundRuleReaderService : IReaderService<ExternalLineRule, XInboundRule>
    {
        private readonly IReaderService<Destination, XDestination> m_destinationService;
        private readonly IPhoneSystem m_phoneSystem;
        private readonly ITenant m_tenant;
        private readonly IModelConverter<ExternalLineRule, XInboundRule> m_conv;

        public InboundRuleReaderService(IReaderService<Destination, XDestination> destinationService, IPhoneSystem phoneSystem,
            ITenant tenant, IModelConverter<ExternalLineRule, XInboundRule> conv)
        {
            m_destinationService = destinationService;
            m_phoneSystem = phoneSystem;
            m_tenant = tenant;
            m_conv = conv;
        }

        public IEnumerable<XInboundRule> Get(ODataQueryOptions<XInboundRule> queryOptions)
        {
            // ToArray runs before the method returns, so every rule is mapped while the trunk
            // disposer is still in scope; returning the lazy query would enumerate trunks after
            // disposal.
            using var trunks = m_tenant.GetAll<ExternalLine>().GetDisposer();
            return trunks
                .SelectMany(trunk =>
                {
                    var trunkPeer = queryOptions.SelectExpand.IsNavigationPropExpanded(nameof(XInboundRule.TrunkDN))
                        ? trunk.DnToPeerFactory(m_phoneSystem, m_phoneSystem.GetHideSystemExtensions(), null)
                        : null;
                    return trunk.RoutingRules.Select(rule => ToXAPI(rule, trunkPeer));
                })
                .ToArray();
        }
        
        /// <summary>
        /// Maps a single rule; the trunk peer is built from the rule's own Line only when
        /// selectExpand expands TrunkDN.
        /// </summary>
        public XInboundRule ToXAPI(ExternalLineRule inboundRule, SelectExpandClause selectExpand = null)
        {
            var trunkPeer = selectExpand.IsNavigationPropExpanded(nameof(XInboundRule.TrunkDN))
                ? inboundRule.Line.DnToPeerFactory(m_phoneSystem, m_phoneSystem.GetHideSystemExtensions(), null)
                : null;
            return ToXAPI(inboundRule, trunkPeer);
        }

        /// <summary>
        /// Copies call type, condition, hours and the three forward destinations into a new
        /// XInboundRule, then lets the converter complete it from the source rule; TrunkDN stays
        /// null unless a peer was passed in.
        /// </summary>
        private XInboundRule ToXAPI(ExternalLineRule inboundRule, XPeer trunkPeer = null)
        {
            var ret = new XInboundRule
            {
                CallType = inboundRule.Conditions.CallType.Type,
                Condition = inboundRule.Conditions.Condition.Type,
                Hours = inboundRule.Hours.ToXAPI(),
                AlterDestinationDuringHolidays = inboundRule.ForwardDestinations.AlterDestinationDuringHolidays,
                AlterDestinationDuringOutOfOfficeHours = inboundRule.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours,
                HolidaysDestination = m_destinationService.ToXAPI(inboundRule.ForwardDestinations.HolidaysDestination),
                OfficeHoursDestination = m_destinationService.ToXAPI(inboundRule.ForwardDestinations.OfficeHoursDestination),
                OutOfOfficeHoursDestination = m_destinationService.ToXAPI(inboundRule.ForwardDestinations.OutOfOfficeHoursDestination),
                TrunkDN = trunkPeer
            };
            return m_conv.ToXAPI(ret, inboundRule);
        }
    }
}
