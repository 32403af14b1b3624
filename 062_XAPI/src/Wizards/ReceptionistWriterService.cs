/*
 * Applies an edited call menu model onto a stored menu. As with queues, the converter and route
 * service run first, and each further field is written only when the model sets it. Referenced
 * numbers are looked up in the tenant; a missing one adds a "not found" warning on that field
 * instead of being written. SetIVRType keeps the system-wide HotelIvr parameter and the menu's
 * phonebook and direct-dial flags in step with the chosen type. ForwardsToPhoneSystem replaces the
 * key forwards with the model's valid entries.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using static ConfigurationManagementModel.DNExtension;
using static ConfigurationManagementModel.IVRExtension;
using static ExtensionUtils.DNExtensions;
using static GenericUtilsNet.ParameterDefinitions;
using XAPI.Services;
namespace XAPI.Wizards
{
    class ReceptionistWriterService : IWriterService<IVR, XReceptionist>
    {
        private ITenant _tenant;
        private IModelConverter<IVR, XReceptionist> _conv;
        private IPhoneSystem _phoneSystem;
        private MembershipService _membershipService;
        private RouteService routeService;

        public ReceptionistWriterService(ITenant _tenant, IModelConverter<IVR, XReceptionist> _conv,
            IPhoneSystem _phoneSystem, MembershipService _membershipService, RouteService routeService)
        {
            this._tenant = _tenant;
            this._conv = _conv;
            this._phoneSystem = _phoneSystem;
            this._membershipService = _membershipService;
            this.routeService = routeService;
        }

        public Action ToPhoneSystem(ModelStack state, IVR ivr, XReceptionist model)
        {
            _conv.ToPhoneSystem(ivr, model);
            routeService.ToPhoneSystem(state, ivr, model);

            // An empty string clears the invalid-key destination. Any other value must name an
            // existing peer, and the number string, not the DN, is stored.
            if (model.InvalidKeyForwardDN is string invalidKeyForwards)
            {
                if (invalidKeyForwards == string.Empty)
                    ivr.SetInvalidKeyForwardDn(string.Empty);
                else if (_tenant.GetPeerByNumber(invalidKeyForwards) is DN invalidKeyForwardDN)
                    ivr.SetInvalidKeyForwardDn(invalidKeyForwards);
                else
                    state.AddModelError(nameof(model.InvalidKeyForwardDN), "WARNINGS.XAPI.NOT_FOUND");
            }


            // Same three cases as above, but the DN object itself is assigned, and an empty string
            // sets it to null.
            if (model.TimeoutForwardDN is string timeoutForwardDN)
            {
                if (timeoutForwardDN == string.Empty)
                    ivr.TimeoutForwardDN = null;
                else if (_tenant.GetPeerByNumber(timeoutForwardDN) is DN dn)
                    ivr.TimeoutForwardDN = dn;
                else
                    state.AddModelError(nameof(model.TimeoutForwardDN), "WARNINGS.XAPI.NOT_FOUND");
            }

            // Any string, including an empty one, is passed on here.
            if (model.PromptSet is string promptSet)
                ivr.SetPromptSet(promptSet);

            if (model.ForwardSmsTo is string forwardSmsTo)
            {
                // Null never reaches this point because of the pattern above, so here an empty
                // string means the property is removed.
                if (string.IsNullOrEmpty(forwardSmsTo))
                    ivr.DeleteProperty("FORWARD_SMS_TO");
                else
                {
                    // The looked-up peer serves only the existence check and is disposed when the
                    // block ends.
                    using (var dn = _tenant.GetPeerByNumber(forwardSmsTo))
                    {
                        if (dn != null)
                            ivr.SetProperty("FORWARD_SMS_TO", forwardSmsTo);
                        else
                            state.AddModelError(nameof(model.ForwardSmsTo), "WARNINGS.XAPI.NOT_FOUND");
                    }
                }
            }

            if (model.IVRType is IVRType ivrType)
                SetIVRType(state.Next(nameof(model.IVRType)), ivr, ivrType);

            if (model.PromptFilename is string promptFilename)
                ivr.PromptFilename = _tenant.RelPromptPath(_phoneSystem, promptFilename);

            if (model.Forwards is XReceptionistForward[] modelForwards)
                ForwardsToPhoneSystem(state.Next(nameof(model.Forwards)), ivr, modelForwards);

            if (model.Groups is XUserGroup[] groups)
                _membershipService.ToPhoneSystem(state.Next(nameof(model.Groups)), ivr, groups);

            if (model.TranscriptionMode is XTranscriptionType transcriptionMode)
                ivr.SetTranscriptionMode((GenericUtilsNet.TranscribeLevel)transcriptionMode);

            return null;
        }


        /// <summary>
        /// Only Ivr and UngroupedFinalDestination pass this check, and the latter only when the
        /// tenant allows ungrouped menus. Anything else adds an "invalid" warning and changes
        /// nothing.
        /// </summary>
        void SetIVRType(ModelStack state, IVR ivr, IVRType ivrType)
        {
            if ((ivrType != IVRType.Ivr && ivrType != IVRType.UngroupedFinalDestination)
                || (ivrType == IVRType.UngroupedFinalDestination && !_tenant.CanCreateUngrouped))
            {
                state.AddModelError("WARNINGS.XAPI.INVALID");
                return;
            }

            // The HotelIvr parameter holds the number of the one menu acting as the ungrouped
            // final destination.
            var getHotelIvrName = _phoneSystem.GetParameterValue(HotelIvr.Name);

            // Rejects a second final destination while a different existing menu already holds the
            // parameter. The menu that holds it may be saved again.
            if (!string.IsNullOrEmpty(getHotelIvrName)
                && (ivr.Number != getHotelIvrName)
                && _phoneSystem.GetDNByNumber(getHotelIvrName) is IVR
                && ivrType == IVRType.UngroupedFinalDestination)
                {
                    state.AddModelError("WARNINGS.WAKEUP_IVR_EXISTS");
                    return;
                }

            switch (ivrType)
            {
                case IVRType.Ivr:
                case IVRType.UngroupedFinalDestination:
                    // Both accepted types are stored as a plain Ivr. The final-destination role is
                    // carried only by the phonebook flag, the HotelIvr parameter and
                    // DnDirectFromIVR below.
                    ivr.SetIvrType((int)IVRType.Ivr);
                    break;
                case IVRType.NonDirectDN:
                    ivr.SetIvrType((int)IVRType.NonDirectDN);
                    break;
                case IVRType.UngroupedStarter:
                    ivr.SetIvrType((int)IVRType.UngroupedStarter);
                    break;
            }

            // Example: menu 800 set to UngroupedFinalDestination while the parameter is empty ends
            // up hidden, the parameter becomes "800" and DnDirectFromIVR is false. Saving it later
            // as Ivr unhides it, clears the parameter because it still names 800, and sets
            // DnDirectFromIVR to true.
            ivr.SetHideInPhonebook(ivrType == IVRType.UngroupedFinalDestination);
            if (ivrType == IVRType.UngroupedFinalDestination && _phoneSystem.GetParameterValue(HotelIvr.Name) != ivr.Number)
            {
                _phoneSystem.SetParameter(HotelIvr.Name, ivr.Number);
            }
            else if (ivrType != IVRType.UngroupedFinalDestination && _phoneSystem.GetParameterValue(HotelIvr.Name) == ivr.Number)
                _phoneSystem.SetParameter(HotelIvr.Name, string.Empty);

            ivr.SetProperty(DNExtension.DnDirectFromIVR, !(ivrType == IVRType.UngroupedFinalDestination));
        }

        /// <summary>
        /// Builds a fresh forward list in model order and assigns it at the end. Existing forwards
        /// absent from the model are removed, and any entry that fails a check is left out.
        /// </summary>
        void ForwardsToPhoneSystem(ModelStack state, IVR ivr, XReceptionistForward[] modelForwards)
        {
            var ivrForwards = new List<IVRForward>(modelForwards.Length);

            int idx = 0;
            foreach (var f in modelForwards)
            {
                var stateForward = state.Next(idx++);

                DN forwardDN = default;
                IVRForwardType forwardType;
                string forwardCustomData;

                // Without a forward type the entry cannot be created, so it is skipped.
                if (f.ForwardType is IVRForwardType it)
                    forwardType = it;
                else
                {
                    stateForward.AddModelError(nameof(f.ForwardType), "WARNINGS.XAPI.REQUIRED");
                    continue;
                }

                // These four types work without a destination number. A number sent with them adds
                // a warning and the whole entry is skipped.
                if (forwardType == IVRForwardType.ForwardType_IVR_Custom || forwardType == IVRForwardType.ForwardType_IVR_Fallback ||
                    forwardType == IVRForwardType.ForwardType_Disconnect || forwardType == IVRForwardType.ForwardType_Keep_Listening)
                {
                    if (!string.IsNullOrEmpty(f.ForwardDN))
                    {
                        stateForward.AddModelError("WARNINGS.XAPI.NUMBER_IGNORED");
                        continue;
                    }
                }
                else
                {
                    // All other types need a number that resolves to a peer in the tenant.
                    if (string.IsNullOrEmpty(f.ForwardDN))
                    {
                        stateForward.AddModelError(nameof(f.ForwardDN), "WARNINGS.XAPI.REQUIRED");
                        continue;
                    }
                    forwardDN = _tenant.GetPeerByNumber(f.ForwardDN);
                    if (forwardDN == null)
                    {
                        stateForward.AddModelError(nameof(f.ForwardDN), "WARNINGS.XAPI.NOT_FOUND");
                        continue;
                    }
                }

                forwardCustomData = f.CustomData;
                // For custom forwards, CustomData is a prompt path; a path that passes
                // IsValidSubPath is stored relative to the tenant's prompts.
                if (forwardType == IVRForwardType.ForwardType_IVR_Custom)
                {
                    if (f.CustomData is string promptPath)
                    {
                        if (!promptPath.IsValidSubPath())
                        {
                            stateForward.AddModelError(nameof(f.CustomData), "WARNINGS.XAPI.INVALID");
                            continue;
                        }
                        else
                            forwardCustomData = _tenant.RelPromptPath(_phoneSystem, promptPath);
                    }
                }

                // forwardDN stays null for the four types that take no number.
                var forward = ivr.CreateIVRForward(f.Input, forwardType, forwardDN, forwardCustomData);
                ivrForwards.Add(forward);
            }

            ivr.Forwards = ivrForwards.ToArray();
        }
    }
}
