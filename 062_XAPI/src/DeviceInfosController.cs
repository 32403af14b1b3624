/*
 * Lets administrators list the phones the system has detected, view one of them, assign one to a
 * user, or remove it. Every action first fetches the detected devices from the phone system and
 * looks up the device by its numeric id. The converter pairs the raw detection record with the
 * richer network-device view from the provider, and uses the MAC uniqueness service to decide
 * whether the phone is already assigned. Every detection record that is looked up or listed is
 * disposed before the action returns.
 */
using Microsoft.AspNetCore.Authorization;
using XAPI.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.OData.Formatter;
using _BRIVOLIA.Authorization;
using ConfigurationManagementModel.Phones;
using XAPI.Wizards;

namespace XAPI
{
    /// <summary>
    /// Restricted to callers that meet the admin authorization policy.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class DeviceInfosController : ODataController
    {
        /// <summary>
        /// All three services come from dependency injection and are shared by every action of one
        /// request.
        /// </summary>
        readonly IPhoneSystem phoneSystem;
        readonly IMacAddressUniqueService macAddressUniqueService;
        readonly ICfgNetworkDevicesProvider cfgNetworkDevicesProvider;

        public DeviceInfosController(IPhoneSystem phoneSystem, IMacAddressUniqueService macAddressUniqueService, ICfgNetworkDevicesProvider cfgNetworkDevicesProvider)
        {
            this.phoneSystem = phoneSystem;
            this.macAddressUniqueService = macAddressUniqueService;
            this.cfgNetworkDevicesProvider = cfgNetworkDevicesProvider;
        }

        /// <summary>
        /// ToArray makes sure each device is converted and disposed while the action is still
        /// running, not later while the response is being written.
        /// </summary>
        [EnableQuery]
        public IActionResult Get() => Ok(phoneSystem.GetDetectedDevices().Select(dev =>
        {
            XDeviceInfo ret = this.ToXAPI(dev);
            // Disposal happens after conversion, because ToXAPI still reads ID, DetectedAt,
            // Parameters and other values from dev.
            dev.Dispose();
            return ret;
        }).ToArray());

        /// <summary>
        /// Uses the same lookup as Provision and Delete, and the using block disposes the matched
        /// record after conversion.
        /// </summary>
        [EnableQuery]
        public IActionResult Get([Required]int key)
        {
            using (DeviceInfo deviceInfo = phoneSystem.GetDetectedDevices().ExtractFirstOrDefault(dev =>
                dev.ID == key))
            {
                if (deviceInfo is null)
                    return NotFound();

                return Ok(ToXAPI(deviceInfo));
            }
        }

        /// <summary>
        /// Merges two sources: identity and detection details (Id, DetectedAt, NetworkAddress,
        /// Parameters, UserAgent) come from the raw record, and vendor, model, MAC and routing
        /// details come from the provider's device. TemplateName is null when the device has no
        /// template info.
        /// </summary>
        private XDeviceInfo ToXAPI(DeviceInfo dev)
        {
            var device = this.cfgNetworkDevicesProvider.GetDeviceForPNP(dev);
            // A MAC that is not unique is treated as already in use, so Assigned is its negation,
            // and the assigned user is looked up only in that case and is otherwise null.
            var isUnique = this.macAddressUniqueService.IsMACUnique(device.MacAddress);
            return new XDeviceInfo
            {
                Id = dev.ID,
                ViaSBC = device.ViaSBC,
                InterfaceLink = device.InterfaceLink,
                TemplateName = device.TemplateInfo?.ActualFileName,
                SbcName = device.SbcName,
                Vendor = device.Vendor,
                Model = device.Model,
                FirmwareVersion = device.FirmwareVersion,
                DetectedAt = dev.DetectedAt,
                MAC = device.MacAddress,
                NetworkAddress = dev.NetworkAddress,
                Assigned = !isUnique,
                AssignedUser = isUnique ? null : this.macAddressUniqueService.GetAssignedUser(device.MacAddress),
                NetworkPath = device.Ip,
                Parameters = dev.Parameters,
                UserAgent = dev.UserAgent,
            };
        }

        /// <summary>
        /// The device id comes from the key and the user id comes from the OData body. The result
        /// is 404 for an unknown device, 400 for an unknown user and 204 on success.
        /// </summary>
        [HttpPost]
        public IActionResult Provision([Required]int key, [FromODataBody, Required]int userId, [FromServices]IProvisionService provisionService)
        {
            using (DeviceInfo deviceInfo = phoneSystem.GetDetectedDevices().ExtractFirstOrDefault(dev =>
                dev.ID == key))
            {
                if (deviceInfo is null)
                    return NotFound();

                using (Extension extension = phoneSystem.GetByID<Extension>(userId))
                {
                    // No error is added to ModelState, so the 400 response carries only the state
                    // that model binding produced.
                    if (extension is null)
                        return BadRequest(ModelState);

                    // Provisioning uses the provider's network-device view, not the raw record,
                    // just as ToXAPI does.
                    var pnpDevice = this.cfgNetworkDevicesProvider.GetDeviceForPNP(deviceInfo);
                    provisionService.Provision(pnpDevice, extension);

                    return NoContent();
                }
            }
        }

        /// <summary>
        /// Removes the detected record through its own Delete call and returns 204; an unknown id
        /// gives 404.
        /// </summary>
        public IActionResult Delete([Required]int key)
        {
            using (DeviceInfo deviceInfo = phoneSystem.GetDetectedDevices().ExtractFirstOrDefault(dev =>
                dev.ID == key))
            {
                if (deviceInfo is null)
                    return NotFound();

                deviceInfo.Delete();
                return NoContent();
            }
        }
    }
}
