/*
 * Exposes the hotel property management link as one resource: GET assembles the current settings
 * and PATCH validates a partial update and writes back only the fields that were sent. Reads go
 * through ToXAPI, which pulls phone system parameters and checks whether a settings file exists.
 * Writes go through ToPhoneSystem, which takes a snapshot before and after the changes and hands
 * both to the audit log. The enabled state is not a parameter: it is whether HotelModule.json
 * exists. No-answer forwarding is stored as one string, with an optional "v:" prefix for
 * voicemail, and hotel groups are stored as comma-joined internal names while the API works in
 * display names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Newtonsoft.Json;
using SOLLAVEX.Configuration;
using XAPI.Models;
using System.IO;
using _BRIVOLIA.AuditLog;
using XAPI.Validators;

namespace XAPI {
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy="X.HotelServices")]
    public class HotelServicesController : ODataController {
        private readonly IPhoneSystem _phoneSystem;
        private readonly IRequestAudit _auditLog;
        /// <summary>
        /// Per-instance folder and file whose existence alone is the enabled flag; the file's
        /// contents are never read here.
        /// </summary>
        private readonly string _configDirectory;
        private readonly string _configFile;

        public HotelServicesController(IPhoneSystem phoneSystem, IRequestAudit auditLog) {
            _phoneSystem = phoneSystem;
            _auditLog = auditLog;
            _configDirectory = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "HotelModule");
            _configFile = Path.Combine(_configDirectory, "HotelModule.json");
        }

        [HttpGet]
        public IActionResult Get() {
            return Ok(ToXAPI());
        }

        [Authorize(Policy = "Paid")]
        public IActionResult Patch([FromBody, Required] Delta<XHotelServices> delta) {
            // Properties absent from the request keep their default, so nullable fields stay null,
            // and ToPhoneSystem treats null as "leave unchanged".
            var model = delta.GetInstance();

            // Both validations are evaluated before the check so that errors from each land in
            // ModelState; combining them with a short-circuit would hide the custom errors
            // whenever attribute validation fails.
            var validModel = TryValidateModel(model);
            var validCustomModel = TryCustomValidateModel(new ModelStack(ModelState, ""), model);

            if (!validModel || !validCustomModel) {
                return BadRequest(ModelState);
            }

            ToPhoneSystem(model);

            return NoContent();
        }

        /// <summary>
        /// Serialized verbatim as the settings file when the module is turned on; because an
        /// existing file is never rewritten, changing these values only affects installations
        /// enabled afterwards.
        /// </summary>
        readonly object _hotelModuleConfigJson = new {
            log_filename = "BRIVOLIAHotelModule.log",
            log_level = "65535",
            log_size = "20480",
            db_swap = "false",
            minibarlog_size = "2048",
            AvProfile = "Available",
            DndProfile = "Out of office",
        };

        private XHotelServices ToXAPI() {
            return new XHotelServices {
                Enabled = IsPmsEnabled(),
                IpAddress = _phoneSystem.GetParameter<string>(CustomProperties.PsHotelServicesIpAddress),
                Port = _phoneSystem.GetParameter<int>(CustomProperties.PsHotelServicesPort),
                NoAnswerTimeout = _phoneSystem.GetParameter<int>(CustomProperties.PsHotelServicesNoAnswerTimeout),
                IntegrationType = GetIntegrationType(),
                NoAnswerDestination = ToXAPINoAnswerDestination(),
                HotelGroups = GetHotelGroups(),
            };
        }

        private void ToPhoneSystem(XHotelServices model) {
            // Snapshot taken before any write so the audit entry can compare old and new values;
            // if a write throws partway, the earlier writes stay and no audit entry is made.
            var oldModel = ToXAPI();

            if (model.IpAddress is string ipAddress) {
                _phoneSystem.SetParameter(CustomProperties.PsHotelServicesIpAddress, ipAddress);
            }

            if (model.Port is int port) {
                _phoneSystem.SetParameter(CustomProperties.PsHotelServicesPort, port);
            }

            if (model.NoAnswerTimeout is int noAnswerTimeout) {
                _phoneSystem.SetParameter(CustomProperties.PsHotelServicesNoAnswerTimeout, noAnswerTimeout);
            }

            if (model.IntegrationType is PmsIntegrationType integrationType) {
                SetIntegrationType(integrationType);
            }

            if (model.NoAnswerDestination is XDestination noAnswerDestination) {
                NoAnswerDestinationToPhoneSystem(noAnswerDestination);
            }

            if (model.HotelGroups is string[] hotelGroups) {
                SetHotelGroups(hotelGroups);
            }

            // Enabling or disabling only creates or deletes the file and leaves the stored
            // parameters untouched.
            if (model.Enabled.HasValue) {
                SetPmsEnabled(model.Enabled.Value);
            }

            var newModel = ToXAPI();

            _auditLog.AuditUpdate(ExtensionUtils.CfgItemType.PmsDevice, null, oldModel, newModel);
        }

        private bool IsPmsEnabled()
        {
            return System.IO.File.Exists(_configFile);
        }

        private void SetPmsEnabled(bool enabled) {
            if (enabled) {
                // An existing file is kept as it is, so enabling an already enabled module does
                // not reset any edited settings.
                if (!System.IO.File.Exists(_configFile)) {
                    if (!System.IO.Directory.Exists(_configDirectory))
                    {
                        System.IO.Directory.CreateDirectory(_configDirectory);
                    }
                    System.IO.File.WriteAllText(_configFile, JsonConvert.SerializeObject(_hotelModuleConfigJson));
                }
            } else {
                if (System.IO.File.Exists(_configFile))
                {
                    System.IO.File.Delete(_configFile);
                }
            }
        }

        private PmsIntegrationType GetIntegrationType() {
            // The parse result is ignored: a missing or unrecognised stored value yields
            // default(PmsIntegrationType), the enum's zero value.
            Enum.TryParse(
                _phoneSystem.GetParameterValue(CustomProperties.PsHotelServicesIntegrationType.Name),
                out PmsIntegrationType type);

            return type;
        }

        private void SetIntegrationType(PmsIntegrationType value) {
            // Stored as the enum member name, which Enum.TryParse in GetIntegrationType reads
            // back.
            _phoneSystem.SetParameter(CustomProperties.PsHotelServicesIntegrationType.Name, value.ToString());
        }

        private XDestination ToXAPINoAnswerDestination() {
            var rawNoAnswerForwarding = _phoneSystem.GetParameterValue(CustomProperties.PsHotelServicesNoAnswerForwarding.Name);

            var noAnswerDestination = new XDestination();

            if (string.IsNullOrEmpty(rawNoAnswerForwarding)) {
                noAnswerDestination.To = DestinationType.None;
                return noAnswerDestination;
            }

            // "v:101" gives prefix "v" and number "101"; "101" gives only number "101"; anything
            // after a second colon is ignored.
            string[] parts = rawNoAnswerForwarding.Split(':');

            string prefix = string.Empty;
            string number;

            if (parts.Length == 1) {
                number = parts[0];
            } else {
                prefix = parts[0];
                number = parts[1];
            }

            // A stored value that matches no DN, such as a raw external number, reads back as
            // External with the stored text; a "v" entry with no DN reads back as None.
            var noAnswerDN = _phoneSystem.GetDNByNumber(number);

            if (noAnswerDN == null) {
                noAnswerDestination.External = prefix == "v" ? string.Empty : rawNoAnswerForwarding;
                noAnswerDestination.To = prefix == "v" ? DestinationType.None : DestinationType.External;
                noAnswerDestination.Number = string.Empty;
                noAnswerDestination.Name = string.Empty;

                return noAnswerDestination;
            }

            noAnswerDestination.External = string.Empty;
            noAnswerDestination.Name = noAnswerDN.ToName();
            noAnswerDestination.Number = noAnswerDN.Number;
            // Extension is the fallback for any DN type not matched by the checks below.
            noAnswerDestination.To = DestinationType.Extension;

            if (noAnswerDN is Queue)
            {
                noAnswerDestination.To = DestinationType.Queue;
            }
            else if (noAnswerDN is IVR)
            {
                noAnswerDestination.To = DestinationType.Ivr;
            }
            else if (noAnswerDN is RingGroup)
            {
                noAnswerDestination.To = DestinationType.RingGroup;
            }
            else if (noAnswerDN is RoutePoint)
            {
                noAnswerDestination.To = DestinationType.RoutePoint;
            }

            // An entry with the "v" prefix is reported as Voicemail for the resolved number; any
            // other prefix is ignored.
            if (prefix == "v") {
                noAnswerDestination.To = DestinationType.Voicemail;
            }

            return noAnswerDestination;
        }

        private void NoAnswerDestinationToPhoneSystem(XDestination model) {
            // Encoding by type: Voicemail with Number "101" stores "v:101", External stores the
            // External text, None stores an empty string, and every other type stores Number as it
            // is.
            var sNoAnswerForwarding = model.Number ?? string.Empty;

            if (model.To == DestinationType.None) {
                sNoAnswerForwarding = string.Empty;
            }

            if (model.To == DestinationType.External) {
                sNoAnswerForwarding = model.External ?? string.Empty;
            }

            if (model.To == DestinationType.Voicemail) {
                // A null Number stores just "v:", because concatenating null yields an empty
                // string.
                sNoAnswerForwarding = "v:" + model.Number;
            }

            _phoneSystem?.SetParameter(CustomProperties.PsHotelServicesNoAnswerForwarding.Name, sNoAnswerForwarding);
        }

        private string[] GetHotelGroups()
        {
            var rawSelectedGroups = _phoneSystem.GetParameterValue(CustomProperties.PsHotelServicesGroups.Name);
            // A missing parameter yields a set holding only the empty string, so no named group
            // matches; "A,B" yields {A, B}.
            var selectedGroupNames = (rawSelectedGroups?.Split(',') ?? new[] { string.Empty })
                .ToImmutableHashSet();

            // Hidden groups are dropped even if stored, and stored names with no matching group
            // vanish; results are display names.
            return _phoneSystem
                .GetAll<Group>()
                .Where(group => !group.IsHidden() && selectedGroupNames.Contains(group.Name))
                .Select(group => group.GetDisplayName())
                .ToArray();
        }

        private void SetHotelGroups(string[] hotelGroups)
        {
            // Display names are mapped back to internal names; each group appears at most once
            // whatever the input repeats, and unknown names are dropped here, which is why
            // validation rejects them first.
            var groupNames = _phoneSystem
                .GetAll<Group>()
                .Where(group => !group.IsHidden()
                    && hotelGroups.Contains(group.GetDisplayName()))
                    .Select(group => group.Name)
                    .ToArray();

            _phoneSystem.SetParameter(
                CustomProperties.PsHotelServicesGroups.Name,
                string.Join(",", groupNames));
        }

        private bool TryCustomValidateModel(
            ModelStack stack, XHotelServices model)
        {
            var result = true;

            var noAnswerDestinationNumber = model.NoAnswerDestination?.Number;

            // An empty number is allowed through, so clearing the destination or choosing None
            // passes validation.
            if (noAnswerDestinationNumber != null
                && !string.IsNullOrEmpty(noAnswerDestinationNumber)
                && _phoneSystem.GetDNByNumber(noAnswerDestinationNumber) == null) {
                stack.Next(nameof(model.NoAnswerDestination))
                    .AddModelError(nameof(model.NoAnswerDestination.Number), "WARNINGS.XAPI.NOT_FOUND");
                result = false;
            }

            var hotelGroups = model.HotelGroups;

            if (hotelGroups != null && hotelGroups.Length != 0)
            {
                var hotelGroupsStack = stack.Next(nameof(model.HotelGroups));
                var visited = new HashSet<string>();
                // The visible groups are fetched once for the whole loop and released when the
                // method returns.
                using var disposer = _phoneSystem.GetAll<Group>().GetDisposer(group => !group.IsHidden());

                var index = 0;

                foreach (var hotelGroup in hotelGroups)
                {
                    // The index gives each element its own error entry, so errors point at the
                    // offending array position.
                    var hotelGroupStack = hotelGroupsStack.Next(index++);

                    if (!disposer.Any(group => group.GetDisplayName() == hotelGroup)) {
                        hotelGroupStack.AddModelError("WARNINGS.XAPI.NOT_FOUND");
                        result = false;
                    }

                    // For ["A","A"] the second element gets DUPLICATE; if "A" also matches no
                    // group, each element gets NOT_FOUND and the second gets both.
                    if (visited.Contains(hotelGroup))
                    {
                        hotelGroupStack.AddModelError("WARNINGS.XAPI.DUPLICATE");
                        result = false;
                    }

                    visited.Add(hotelGroup);
                }
            }

            return result;
        }
    }
}
