/*
 * Lists the registered SIP devices as an OData collection and pushes a chosen firmware alternative
 * to one device. Get turns each registered device from the provider into an XSipDevice, looking up
 * its extension by ID and building its registrar view from the firmware repository. PushFirmware
 * first checks the multi-firmware parameter. It then looks up the device, the local firmware for
 * its user agent and the requested alternative in that order, and answers 404 at the first one
 * missing. Only then does it stage the update for the device's MAC address and ask the
 * provisioning service to reprovision.
 */
using _BRIVOLIA.Firmwares;
using _BRIVOLIA.Authorization;
using ConfigurationManagementModel.Phones;
using GenericUtilsNet;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Models;
using static XAPI.Extensions.DNExtensions;
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;
using Microsoft.AspNetCore.OData.Formatter;
using ConfigurationManagementModel;

namespace XAPI
{
    /// <summary>
    /// SIP network device management.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class SipDevicesController : ODataController
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly IFirmwareRepository _firmwares;
        private readonly ICfgNetworkDevicesProvider _networkDevicesProvider;

        public SipDevicesController(IPhoneSystem phoneSystem, IFirmwareRepository firmwares, ICfgNetworkDevicesProvider provider)
        {
            _phoneSystem = phoneSystem;
            _firmwares = firmwares;
            _networkDevicesProvider = provider;
        }

        /// <summary>
        /// EnableQuery applies the client's OData query options to the projected sequence. The
        /// Select is lazy, so each device is built only when that sequence is enumerated.
        /// </summary>
        [EnableQuery]
        public IActionResult Get()
        {
            return Ok(_networkDevicesProvider.RegisteredDevices.Select(dev =>
            {
                // Both settings are read inside the lambda, so they are fetched again for every
                // device rather than once per request.
                bool phoneAllowMultiFirmwares = _phoneSystem.GetParameter(CustomProperties.PhoneAllowMultiFirmwares);
                var hideSystemExtensions = CustomProperties.GetHideSystemExtensions(_phoneSystem);
                // The extension is disposed when the lambda returns, after the peer has been built
                // from it. A device whose extension lookup gives null is still listed, with a null
                // DN.
                using (DN ext = _phoneSystem.GetByID<DN>(dev.ExtensionId))
                {
                    return new XSipDevice
                    {
                        Id = dev.Id,
                        Registrar = new XPhoneRegistrar(dev, _firmwares, phoneAllowMultiFirmwares),
                        PhoneWebPassword = dev.PhoneWebPassword,
                        ProvLink = dev.ProvLink,
                        DN = ext != null ? ext.DnToPeerFactory(_phoneSystem, hideSystemExtensions) : null,
                    };
                }
            }));
        }

        /// <summary>
        /// Reads the same parameter that Get passes to each registrar. When it is off, PushFirmware
        /// answers 403 before touching any device.
        /// </summary>
        private bool IsPhoneAllowMultiFirmwares()
        {
            return _phoneSystem.GetParameter(CustomProperties.PhoneAllowMultiFirmwares);
        }

        /// <summary>
        /// Pushs the specified firmware.
        /// </summary>
        [HttpPost]
        public IActionResult PushFirmware(
            [Required] int key,
            [Required][FromODataBody][LongString] string firmwareId,
            [FromServices] IProvisionService provisionService)
        {
            if (!IsPhoneAllowMultiFirmwares())
                return Forbid();

            SIPDevice registrar = _networkDevicesProvider.GetRegistrarById(key);
            if (registrar == null)
                return NotFound();

            // The firmware is chosen by the device's user agent, not by firmwareId. firmwareId
            // only selects among that firmware's alternatives.
            var firmware = _firmwares.GetLocalFirmware(registrar.UserAgent);
            if (firmware == null)
                return NotFound();

            FirmwareAlternative firmwareAlternative;
            FirmwareAlternative? alternative = firmware.SelectById(firmwareId);
            if (alternative.HasValue)
            {
                firmwareAlternative = alternative.Value;
            }
            else
            {
                return NotFound();
            }

            // The update is staged before reprovisioning is requested. If Reprovision returns
            // false, nothing here undoes the staging, and the caller gets a problem response.
            _firmwares.PrepareUpdate(firmware, new[] { registrar.MacAddress }, firmwareAlternative);

            if (!provisionService.Reprovision(registrar, true))
                return Problem(detail: "The phone could not be upgraded");

            return NoContent();
        }
    }
}
