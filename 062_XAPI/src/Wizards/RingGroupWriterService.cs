/*
 * Applies an incoming XRingGroup to a RingGroup in a fixed order: converter, routes, multicast
 * paging, the paging check, no-answer forward, members, groups, click-to-call, transcription and
 * greeting. Most sections are written only when the model carries them, so a null section leaves
 * the stored value unchanged. Validation problems are recorded on the ModelStack under paths built
 * with Next, and writing carries on after an error instead of stopping. ToPhoneSystem always
 * returns null.
 */
using ConfigurationManagementModel;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using XAPI.Services;
using ExtensionUtils;

namespace XAPI.Wizards
{
    /// <summary>
    /// Write side of ring groups, sharing the converter, MembershipService and RouteService with
    /// RingGroupReaderService.
    /// </summary>
    internal class RingGroupWriterService : IWriterService<RingGroup, XRingGroup>
    {
        private readonly ITenant _tenant;
        private readonly IDestinationWriter _destWriter;
        private readonly IModelConverter<RingGroup, XRingGroup> _conv;
        private readonly MembershipService _membershipService;
        private readonly IPhoneSystem _phoneSystem;
        private readonly RouteService routeService;

        public RingGroupWriterService(ITenant tenant, IDestinationWriter destWriter,
            IModelConverter<RingGroup, XRingGroup> conv, MembershipService membershipService, RouteService routeService, IPhoneSystem phoneSystem)
        {
            _tenant = tenant;
            _destWriter = destWriter;
            _conv = conv;
            _membershipService = membershipService;
            _phoneSystem = phoneSystem;
            this.routeService = routeService;
        }

        public Action ToPhoneSystem(ModelStack state, RingGroup ringGroup, XRingGroup model)
        {
            // The converter runs first. If it writes a property that is also set further down, the
            // later value is the one kept.
            _conv.ToPhoneSystem(ringGroup, model);
            routeService.ToPhoneSystem(state, ringGroup, model);
            // Paging settings are stored only for the Intercom strategy with a non-empty address.
            // Each missing port, codec or packet time adds its own REQUIRED error, and the fields
            // that are present are still written. For example, an Intercom request with a port but
            // no codec stores the address and the port and flags MulticastCodec.
            if (model.RingStrategy == SOLLAVEX.Configuration.StrategyType.Intercom && !string.IsNullOrEmpty(model.MulticastAddress))
            {
                if (model.MulticastAddress != null)
                    ringGroup.SetMulticastAddress(model.MulticastAddress);

                if (model.MulticastPort != null)
                {
                    // MulticastPort was checked non-null just above, so GetValueOrDefault never
                    // falls back to zero here.
                    int multicastPort = model.MulticastPort.GetValueOrDefault();
                    ringGroup.SetMulticastPort(multicastPort);
                }
                else
                {
                    state.AddModelError("MulticastPort", "WARNINGS.XAPI.REQUIRED");
                }
                if (model.MulticastCodec != null)
                {
                    // The codec is checked against the allowed list under the error path
                    // MulticastCodec.
                    SetMulticastCodec(state.Next(nameof(model.MulticastCodec)), ringGroup, model.MulticastCodec);
                }
                else
                {
                    state.AddModelError("MulticastCodec", "WARNINGS.XAPI.REQUIRED");
                }

                if (model.MulticastPacketTime != null)
                {
                    int multicastPacketTime = model.MulticastPacketTime.GetValueOrDefault();
                    ringGroup.SetMulticastPacketTime(multicastPacketTime);
                }
                else
                {
                    state.AddModelError("MulticastPacketTime", "WARNINGS.XAPI.REQUIRED");
                }

            }
            else
            {
                // Any other strategy, or an Intercom request with an empty address, removes all
                // four multicast properties, so paging settings from earlier saves do not remain.
                ringGroup.DeleteProperty(RingGroupExtension.RgMulticastAddress.Name);
                ringGroup.DeleteProperty(RingGroupExtension.RgMulticastPort.Name);
                ringGroup.DeleteProperty(RingGroupExtension.RgMulticastCodec.Name);
                ringGroup.DeleteProperty(RingGroupExtension.RgMulticastPacketTime.Name);
            }
            // An Intercom group without its own multicast address needs the phone system's
            // INTERCOM parameter to be non-empty; otherwise an error is recorded against
            // RingStrategy.
            if (model.RingStrategy == SOLLAVEX.Configuration.StrategyType.Intercom && string.IsNullOrEmpty(model.MulticastAddress)
                && string.IsNullOrEmpty(_phoneSystem.GetParameterValue("INTERCOM")))
            {
                state.AddModelError(nameof(model.RingStrategy), "WARNINGS.RING_GROUP_ENABLE_PAGING");
            }

            if (model.ForwardNoAnswer is { } forwardNoAnswer)
            {
                _destWriter.ToPhoneSystem(
                    state.Next(nameof(model.ForwardNoAnswer)),
                    ringGroup,
                    ringGroup.ForwardNoAnswer,
                    forwardNoAnswer);
            }

            if (model.Members is { } members)
            {
                ApplyAgents(state.Next(nameof(model.Members)), ringGroup, members);
            }
            if (model.Groups is { } groups)
            {
                _membershipService.ToPhoneSystem(
                    state.Next(nameof(model.Groups)),
                    ringGroup, groups);
            }

            // Click-to-call properties are applied on every call, unlike the null-guarded sections
            // around it.
            model.SetCallUsProperties(ringGroup);
            if (model.TranscriptionMode is { } transcriptionMode)
                ringGroup.SetTranscriptionMode((GenericUtilsNet.TranscribeLevel)transcriptionMode);
            if (model.GreetingFile is { } greetingFile)
            {
                // The greeting is stored in the form returned by RelPromptPath; the reader later
                // returns only its file name.
                ringGroup.SetProperty(
                  ParameterDefinitions.QueueGreeting.Name,
              _tenant.RelPromptPath(_phoneSystem, greetingFile));
            }

            return null;
        }
        /// <summary>
        /// An unknown codec name records INVALID and leaves the current codec unchanged. Only an
        /// exact RFCName match is stored.
        /// </summary>
        private void SetMulticastCodec(ModelStack state, RingGroup ringGroup, string? multicastCodec)
        {

            if (!_phoneSystem.GetRingGroupAllowedCodecs().Any(allowedCodec => allowedCodec.RFCName == multicastCodec))
            {
                state.AddModelError("WARNINGS.XAPI.INVALID");
                return;
            }
            ringGroup.SetMulticastCodecRFCName(multicastCodec);
        }

        /// <summary>
        /// Rejects the whole list, leaving the current members untouched, when two entries share a
        /// Number; two entries with empty or null numbers count as duplicates too. Otherwise each
        /// entry is checked under its index. Only numbers that resolve to an Extension are kept,
        /// and the membership is still replaced by those entries. For example, numbers 101 and 999,
        /// where 999 is unknown, give members [101] and a NOT_FOUND error at index 1.
        /// </summary>
        private void ApplyAgents(ModelStack stack, RingGroup queue, XRingGroupMember[] agents)
        {
            if (agents.GroupBy(a => a.Number).Any(g => g.Count() > 1))
            {
                stack.AddModelError("WARNINGS.XAPI.DUPLICATE");
                return;
            }

            List<DN> members = new List<DN>(agents.Length);
            var idx = 0;
            foreach (var a in agents)
            {
                var s = stack.Next(idx++);
                if (string.IsNullOrEmpty(a.Number))
                {
                    s.AddModelError("Number", "WARNINGS.XAPI.REQUIRED");
                }
                else if (_tenant.GetPeerByNumber(a.Number) is Extension peer)
                {
                    members.Add(peer);
                }
                else
                {
                    s.AddModelError("Number", "WARNINGS.XAPI.NOT_FOUND");
                }
            }

            // Replaces the entire membership in input order. An empty array clears all members.
            queue.Members = members.ToArray();
        }
    }
}
