/*
 * Reads and updates shared call parking. The slots are park extensions whose numbers start with
 * SP, and music on hold is one system parameter. Reading takes the slot count from the number of
 * SP extensions and the auto-pickup values from the first one. Patching validates the submitted
 * values and merges them onto the saved settings. In one batch it then creates, updates or deletes
 * SP extensions so that exactly SP0 through SP<max> exist with the same auto-pickup values. The
 * audit entry is written only after the commit succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using _BRIVOLIA.AuditLog;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;

namespace XAPI;

[Authorize(Policy = "X.Admin")]
[ElectronCorsPolicy]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class CallParkingSettingsController : ODataController
{
    IPhoneSystem _phoneSystem;
    IRequestAudit _audit;

    public CallParkingSettingsController(IPhoneSystem _phoneSystem, IRequestAudit _audit)
    {
        this._phoneSystem = _phoneSystem;
        this._audit = _audit;
    }

    [HttpGet]
    public IActionResult Get()
    {
        return Ok(GetSavedSettings());
    }

    [HttpPatch]
    public IActionResult Patch(
        [FromBody, Required] Delta<XCallParkingSettings> delta,
        [FromServices] ITenant tenant)
    {
        // GetInstance holds only the values the request set, so validation checks the patch itself
        // and not the merged result.
        var settings = delta.GetInstance();

        if (!TryValidateModel(settings))
            return BadRequest(ModelState);

        var newSettings = GetSavedSettings();

        // The diff is taken before Patch changes newSettings, so it compares the saved values with
        // the submitted ones.
        var auditLog = _audit.AuditChanges(newSettings, settings);
        delta.Patch(newSettings);

        using (IOMTransaction transaction = _phoneSystem.CreateBatch("SharedParkingUpdate"))
        using (var parkings = _phoneSystem.GetAll<ParkExtension>().GetDisposer(x => x.Number.StartsWith("SP", StringComparison.Ordinal)))
        {
            // Slots are numbered from zero, so a maximum of 3 requires SP0, SP1, SP2 and SP3.
            // GetSavedSettings always fills the maximum, so it is null only if the patch clears
            // it.
            var requiredParkingNumbers = new HashSet<string>(
                Enumerable.Range(0, newSettings.MaximumParkedCalls!.Value + 1).Select(x => $"SP{x}"));

            // The stored destination depends on the forward type: ShowPark stores a fixed code, an
            // extension or queue stores the bare number, voicemail stores V plus the number, and
            // an external number is stored as given. Any other type throws.
            var autoPickupDestination = newSettings.AutoPickupForwardType switch
            {
                TypeOfAutoPickupForward.ShowPark => "PO",
                TypeOfAutoPickupForward.Extension => newSettings.AutoPickupForwardDN,
                TypeOfAutoPickupForward.Queue => newSettings.AutoPickupForwardDN,
                TypeOfAutoPickupForward.Voicemail => "V" + newSettings.AutoPickupForwardDN,
                TypeOfAutoPickupForward.ExternalNumber => newSettings.AutoPickupForwardExternalNumber,
                _ => throw new NotImplementedException($"AutoPickupForwardType: {newSettings.AutoPickupForwardType}")
            };

            List<ParkExtension> parkingsToAddOrUpdate = new();
            List<ParkExtension> parkingsToDelete = new();
            parkings.ForEach(parking =>
            {
                // Removing a number from the required set marks that slot as present; whatever is
                // left afterwards must be created, and an existing SP extension outside the set is
                // deleted.
                if (!requiredParkingNumbers.Remove(parking.Number))
                {
                    parkingsToDelete.Add(parking);
                    return;
                }

                // Only slots whose stored values differ are queued, so the batch holds only real
                // changes.
                bool save = false;

                if (parking.GetPropertyWithoutDefault(DNExtension.DnSPAutoPickupEnabled) != newSettings.AutoPickupEnabled)
                {
                    parking.SetProperty(DNExtension.DnSPAutoPickupEnabled, newSettings.AutoPickupEnabled!.Value);
                    save = true;
                }

                if (parking.GetPropertyWithoutDefault(DNExtension.DnSPAutoPickupTimeout) != newSettings.AutoPickupTimeout)
                {
                    parking.SetProperty(DNExtension.DnSPAutoPickupTimeout, newSettings.AutoPickupTimeout!.Value);
                    save = true;
                }

                if (parking.GetPropertyWithoutDefault(DNExtension.DnSPAutoPickupDestination) != autoPickupDestination)
                {
                    parking.SetProperty(DNExtension.DnSPAutoPickupDestination, autoPickupDestination);
                    save = true;
                }

                if (save)
                {
                    parkingsToAddOrUpdate.Add(parking);
                }
            });

            requiredParkingNumbers.ForEach(number =>
            {
                // New slots get the same auto-pickup values as existing ones and are set to LAN
                // only.
                var newParkingExtension = tenant.CreateParkExtension(number);

                newParkingExtension.SetProperty(ExtensionExtension.ExtensionAllowLanOnly, true);
                newParkingExtension.SetProperty(DNExtension.DnSPAutoPickupEnabled, newSettings.AutoPickupEnabled!.Value);
                newParkingExtension.SetProperty(DNExtension.DnSPAutoPickupTimeout, newSettings.AutoPickupTimeout!.Value);
                newParkingExtension.SetProperty(DNExtension.DnSPAutoPickupDestination, autoPickupDestination);

                parkingsToAddOrUpdate.Add(newParkingExtension);
            });

            transaction.AppendUpdate(parkingsToAddOrUpdate.ToArray());
            transaction.AppendDelete(parkingsToDelete.ToArray());

            // Music on hold comes from the submitted instance, not the merged settings, so it is
            // written only when the request carries it.
            if (settings.MusicOnHold != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.CallParkingMusicOnHold, settings.MusicOnHold, transaction);
            }

            // A non-empty explanation from the commit is returned as a problem, and no audit entry
            // is written.
            using var result = transaction.Commit();
            if (result is not null && !string.IsNullOrEmpty(result.Explanation))
            {
                return Problem(result.Explanation);
            }

            _audit.Audit(AuditActionType.Update, CfgItemType.PhoneSystem, null, auditLog.Item2, auditLog.Item3);

            return NoContent();
        }
    }

    /// <summary>
    /// The slot count is the extension count minus one because numbering starts at SP0, so three
    /// extensions report 2 and none report 0. With no extension, auto-pickup uses the property
    /// defaults and the forward type stays ShowPark.
    /// </summary>
    private XCallParkingSettings GetSavedSettings()
    {
        using var parkings = _phoneSystem.GetAll<ParkExtension>()
            .GetDisposer(x => x.Number.StartsWith("SP", StringComparison.Ordinal));
        var park = parkings.FirstOrDefault();
        var type = TypeOfAutoPickupForward.ShowPark;
        // The destination decoder also returns the forward type through its out parameter, and
        // that type decides whether the value is shown as a DN or as an external number.
        var destination = park is not null ? CustomProperties.GetSPAutoPickupDestination(park, _phoneSystem, out type) : null;

        return new()
        {
            MaximumParkedCalls = parkings.Length > 0 ? (parkings.Length - 1) : 0,
            MusicOnHold = _phoneSystem
                .GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.CallParkingMusicOnHold)),

            AutoPickupEnabled = park != null
                ? park.GetProperty(DNExtension.DnSPAutoPickupEnabled)
                : DNExtension.DnSPAutoPickupEnabled.DefaultValue,
            AutoPickupTimeout = park != null
                ? park.GetProperty(DNExtension.DnSPAutoPickupTimeout)
                : DNExtension.DnSPAutoPickupTimeout.DefaultValue,

            AutoPickupForwardType = type,
            AutoPickupForwardDN =
                type is TypeOfAutoPickupForward.Extension or TypeOfAutoPickupForward.Voicemail or TypeOfAutoPickupForward.Queue
                    ? destination
                    : null,
            AutoPickupForwardExternalNumber =
                type is TypeOfAutoPickupForward.ExternalNumber
                    ? destination
                    : null
        };
    }
}
