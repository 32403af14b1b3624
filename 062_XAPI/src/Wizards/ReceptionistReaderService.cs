/*
 * Builds the API view of automated call menus. Get maps every menu of the tenant through ToXAPI.
 * ToXAPI fills a model with values read from the menu and from the route and membership services,
 * then passes it with the menu to the converter, whose result is returned. Key forwards are mapped
 * one by one, and the reported menu type is adjusted for the holiday menu.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using XAPI.Models;
using XAPI.Serialization;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using static ConfigurationManagementModel.DNExtension;
using static ConfigurationManagementModel.IVRExtension;
using static GenericUtilsNet.ParameterDefinitions;
using static XAPI.Extensions.DNExtensions;
using XAPI.Services;
namespace XAPI.Wizards
{
    class ReceptionistReaderService : IReaderService<IVR, XReceptionist>
    {
        private IPhoneSystem _phoneSystem;
        private ExtensionUtils.Tenants.ITenant _tenant;
        private IModelConverter<IVR, XReceptionist> _conv;
        private MembershipService _membershipService;
        private RouteService routeService;

        public ReceptionistReaderService(IPhoneSystem _phoneSystem, ExtensionUtils.Tenants.ITenant _tenant,
            IModelConverter<IVR, XReceptionist> _conv, MembershipService _membershipService, RouteService routeService)
        {
            this._phoneSystem = _phoneSystem;
            this._tenant = _tenant;
            this._conv = _conv;
            this._membershipService = _membershipService;
            this.routeService = routeService;
        }

        public IEnumerable<XReceptionist> Get(ODataQueryOptions<XReceptionist> queryOptions)
        {
            // Select is lazy, so each menu is converted only when the caller enumerates the
            // result.
            return _tenant.GetAll<IVR>().Select(ivr => ToXAPI(ivr));
        }


        public XReceptionist ToXAPI(IVR receptionist, SelectExpandClause selectExpand = null)
        {
            var receptionistModel = _conv.ToXAPI(new XReceptionist
            {
                IsRegistered = receptionist.IsRegistered,
                ForwardSmsTo = receptionist.GetPropertyValue("FORWARD_SMS_TO") ?? string.Empty,
                IVRType = GetIVRType(receptionist),
                Groups = _membershipService.ToXAPI(receptionist),
                InvalidKeyForwardDN = receptionist.GetInvalidKeyForwardDn(),
                OfficeRoute = routeService.OfficeHoursToXAPI(receptionist),
                OutOfOfficeRoute = routeService.OutOfOfficeHoursToXAPI(receptionist),
                BreakRoute = routeService.BreakTimeToXAPI(receptionist),
                HolidaysRoute = routeService.HolidaysToXAPI(receptionist),
                TimeoutForwardPeerType = receptionist.TimeoutForwardDN?.TypeOfPeer(),
                TimeoutForwardDN = receptionist.TimeoutForwardDN?.Number ?? string.Empty,
                PromptSet = receptionist.GetPromptSetFolder(),
                Forwards = receptionist.Forwards.Select(ToXAPI).ToArray(),
                PromptFilename = Path.GetFileName(receptionist.PromptFilename),
                TranscriptionMode = (XTranscriptionType)receptionist.GetTranscriptionMode()
            }, receptionist);
            return receptionistModel;
        }


        /// <summary>
        /// For custom forwards, CustomData holds a prompt path and only its file name is exposed;
        /// other types pass CustomData through unchanged. A forward with no DN gets a null peer
        /// type and an empty number.
        /// </summary>
        private XReceptionistForward ToXAPI(IVRForward forward)
        {
            return new XReceptionistForward
            {
                Id = forward.ID,
                CustomData = forward.ForwardType == IVRForwardType.ForwardType_IVR_Custom ? Path.GetFileName(forward.CustomData) : forward.CustomData,
                PeerType = forward.ForwardDN?.TypeOfPeer(),
                ForwardType = forward.ForwardType,
                Input = forward.Input,
                ForwardDN = forward.ForwardDN?.Number ?? string.Empty
            };
        }

        /// <summary>
        /// For the menu whose number equals HolIvrName, the two ungrouped types are reported as a
        /// plain Ivr. Every other menu and type is returned as GetIVRType gives it.
        /// </summary>
        private ConfigurationManagementModel.IVRType GetIVRType(IVR receptionist)
        {
            var ivrType = receptionist.GetIVRType(_phoneSystem);
            if (receptionist.Number == ConfigurationManagementModel.Constants.HolIvrName)
            {
                if (ivrType == ConfigurationManagementModel.IVRType.UngroupedStarter ||
                    ivrType == ConfigurationManagementModel.IVRType.UngroupedFinalDestination)
                    return ConfigurationManagementModel.IVRType.Ivr;
            }
            return ivrType;
        }
    }
}
