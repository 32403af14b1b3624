/*
 * Builds the API view of ring groups from the tenant's configuration. Get maps every ring group
 * through ToXAPI. ToXAPI fills an XRingGroup from several sources: ring group properties for
 * click-to-call, multicast and greeting fields, RouteService for the four time-based routes, the
 * destination reader for the no-answer forward, and MembershipService for groups. It then passes
 * that object and the source ring group to the converter, whose result is returned. The class
 * holds only injected services and keeps no state between calls.
 */
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Services;

namespace XAPI.Wizards
{
    /// <summary>
    /// Read side of ring groups; RingGroupWriterService is its counterpart and uses the same
    /// converter, membership and route services.
    /// </summary>
    internal class RingGroupReaderService : IReaderService<RingGroup, XRingGroup>
    {
        private readonly ITenant _tenant;
        private readonly IReaderService<SOLLAVEX.Configuration.Destination, XDestination> _destinationReader;
        private readonly IModelConverter<RingGroup, XRingGroup> _conv;
        private readonly MembershipService _membershipService;
        private readonly IPhoneSystem _phoneSystem;
        private readonly RouteService routeService;

        public RingGroupReaderService(ITenant tenant,
            IReaderService<SOLLAVEX.Configuration.Destination, XDestination> destinationReader,
            IModelConverter<RingGroup, XRingGroup> conv,
            MembershipService membershipService, RouteService routeService, IPhoneSystem phoneSystem)
        {
            _tenant = tenant;
            _destinationReader = destinationReader;
            _conv = conv;
            _membershipService = membershipService;
            _phoneSystem = phoneSystem;
            this.routeService = routeService;
        }

        public IEnumerable<XRingGroup> Get(ODataQueryOptions<XRingGroup> queryOptions)
        {
            // Select is deferred, so each enumeration reads the tenant's ring groups again and
            // converts them one by one as they are consumed.
            return _tenant.GetAll<RingGroup>().Select(ringGroup => ToXAPI(ringGroup));
        }

        public XRingGroup ToXAPI(RingGroup ringGroup, Microsoft.OData.UriParser.SelectExpandClause selectExpand = null)
        {
            // The converter receives both the pre-filled model and the ring group. Members stays
            // null unless the Members navigation property is expanded in the query, so an
            // unexpanded group has no member list rather than an empty one. GreetingFile keeps
            // only the file name, so a stored "prompts/welcome.wav" is returned as "welcome.wav".
            return _conv.ToXAPI(new XRingGroup
            {
                IsRegistered = true,
                ClickToCallId = ringGroup.GetProperty(ConfigurationManagementModel.DNExtension.DnCallUsFriendlyName),
                ForwardNoAnswer = _destinationReader.ToXAPI(ringGroup.ForwardNoAnswer),
                OfficeRoute = routeService.OfficeHoursToXAPI(ringGroup),
                OutOfOfficeRoute = routeService.OutOfOfficeHoursToXAPI(ringGroup),
                BreakRoute = routeService.BreakTimeToXAPI(ringGroup),
                HolidaysRoute = routeService.HolidaysToXAPI(ringGroup),
                Members = selectExpand.IsNavigationPropExpanded(nameof(XAPI.Models.XRingGroup.Members)) ? ringGroup.Members.Select(ToXAPI).ToArray() : null,
                Groups = _membershipService.ToXAPI(ringGroup),
                CallUsRequirement = ringGroup.GetLiveChatAuthenthication(),
                CallUsEnablePhone = ringGroup.GetProperty(ConfigurationManagementModel.DNExtension.DnCallUsEnablePhone),
                CallUsEnableChat = ringGroup.GetProperty(ConfigurationManagementModel.DNExtension.DnCallUsEnableChat),
                CallUsEnableVideo = ringGroup.GetProperty(ConfigurationManagementModel.DNExtension.DnCallUsEnableVideo),
                MulticastAddress = ringGroup.GetPropertyWithoutDefault(RingGroupExtension.RgMulticastAddress),
                MulticastPort = ringGroup.GetPropertyWithoutDefault(RingGroupExtension.RgMulticastPort),
                MulticastCodec = GetMulticastCodec(ringGroup),
                MulticastPacketTime = ringGroup.GetPropertyWithoutDefault(RingGroupExtension.RgMulticastPacketTime),
                TranscriptionMode = (XTranscriptionType)ringGroup.GetTranscriptionMode(),
                GreetingFile = Path.GetFileName(ringGroup.GetProperty(ParameterDefinitions.QueueGreeting))
            }, ringGroup);
        }

        /// <summary>
        /// Returns the stored codec name only when it exactly matches the RFCName of a codec in the
        /// phone system's allowed list, using ordinal, case-sensitive string equality; a stored
        /// name that is missing from that list yields null.
        /// </summary>
        private string GetMulticastCodec(RingGroup ringGroup)
        {
            string codecRFCName = RingGroupExtension.GetMulticastCodecRFCName(ringGroup);
            Codec codec = _phoneSystem.GetRingGroupAllowedCodecs()
               .Where(allowedCodec => allowedCodec.RFCName == codecRFCName)
               .FirstOrDefault();
            return codec?.RFCName;
        }

        /// <summary>
        /// Maps a member DN to its ID, the name from ToName and its number; the Members projection
        /// uses this overload as a method group.
        /// </summary>
        private XRingGroupMember ToXAPI(DN agent)
        {
            return new XRingGroupMember
            {
                Id = agent.ID,
                Name = agent.ToName(),
                Number = agent.Number
            };
        }
    }
}
