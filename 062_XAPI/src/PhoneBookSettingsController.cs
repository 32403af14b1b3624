/*
 * Reads and changes the phonebook caller-name settings by mapping three stored phone-system
 * parameters onto one API model and back. ToXAPI builds the model from the parameters as currently
 * stored, and Get returns it. Patch writes only the fields the delta sets and calls ToXAPI both
 * before and after writing. The audit log and the response therefore show stored state on both
 * sides, not the request as sent.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Authorization;
using ConfigurationManagementModel;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.OData.ModelBuilder;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Models;
using Microsoft.AspNetCore.OData.Routing.Controllers;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class PhoneBookSettingsController : ODataController
    {
        private readonly IPhoneSystem _phoneSystem;

        public PhoneBookSettingsController(IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
        }

        /// <summary>
        /// Builds the API model from stored parameters. A missing minimum-match value counts as -1
        /// and maps to Disabled, 0 maps to Accurate, and any other value maps to PartialMatch; a
        /// stored 7 gives PartialMatch with ResolvingLength 7.
        /// </summary>
        private XPhoneBookSettings ToXAPI()
        {
            var resolvingLength = _phoneSystem.GetParameterWithoutDefault(ParameterDefinitions.PhonebookMinMatch) ?? -1;
            var usedLastFirst = _phoneSystem.GetParameter(ParameterDefinitions.PhonebookLastFirst);
            TypeOfPhoneBookResolving resolvingType = resolvingLength switch
            {
                -1 => TypeOfPhoneBookResolving.Disabled,
                0 => TypeOfPhoneBookResolving.Accurate,
                _ => TypeOfPhoneBookResolving.PartialMatch,
            };
            TypeOfPhoneBookAddQueueName addQueueName;
            // PrependApp true is reported as Append and false as Prepend. AppCIDQueue being false
            // then overrides either of these with Disabled, so PrependApp is ignored while
            // AppCIDQueue is off.
            if (PhoneSystemExtension.GetProperty<bool>(_phoneSystem, ParameterDefinitions.PrependApp))
                addQueueName = TypeOfPhoneBookAddQueueName.Append;
            else
                addQueueName = TypeOfPhoneBookAddQueueName.Prepend;

            if (!PhoneSystemExtension.GetProperty<bool>(_phoneSystem, ParameterDefinitions.AppCIDQueue))
                addQueueName = TypeOfPhoneBookAddQueueName.Disabled;

            return new XPhoneBookSettings
            {
                ResolvingType = resolvingType,
                ResolvingLength = resolvingType == TypeOfPhoneBookResolving.PartialMatch ? resolvingLength : null,
                PhoneBookDisplay = usedLastFirst ?  TypeOfPhoneBookDisplay.LastFirst : TypeOfPhoneBookDisplay.FirstLast,
                PhoneBookAddQueueName = addQueueName
            };
        }

        [HttpGet]
        public IActionResult Get()
        {
            return Ok(ToXAPI());
        }

        public IActionResult Patch([FromBody][Required] Delta<XPhoneBookSettings> delta,
            [FromServices] IRequestAudit auditLog)
        {
            // Properties the client left out stay null, so each HasValue check below skips the
            // settings that were not sent.
            var xphonebookSettingsUpdates = delta.GetInstance();
            if (!TryValidateModel(xphonebookSettingsUpdates))
                return BadRequest(ModelState);

            // Snapshot taken before any write, so it becomes the old value in the audit entry.
            var previousPhonebookSettings = ToXAPI();

            if (xphonebookSettingsUpdates.ResolvingType.HasValue)
            {
                switch (xphonebookSettingsUpdates.ResolvingType.Value)
                {
                    case TypeOfPhoneBookResolving.Accurate:
                        _phoneSystem.SetParameter(ParameterDefinitions.PhonebookMinMatch, 0);
                        break;
                    case TypeOfPhoneBookResolving.Disabled:
                        _phoneSystem.SetParameter(ParameterDefinitions.PhonebookMinMatch, -1);
                        break;
                    case TypeOfPhoneBookResolving.PartialMatch:
                        {
                            // PartialMatch sent without a length writes nothing. For example, if
                            // -1 is stored and only ResolvingType PartialMatch is sent, the reread
                            // below still reports Disabled.
                            if (xphonebookSettingsUpdates.ResolvingLength.HasValue)
                            {
                                _phoneSystem.SetParameter(ParameterDefinitions.PhonebookMinMatch, xphonebookSettingsUpdates.ResolvingLength.Value);
                            }
                        }
                        break;
                }
            }

            if (xphonebookSettingsUpdates.PhoneBookDisplay.HasValue)
            {
                var typeOfsearchResults = xphonebookSettingsUpdates.PhoneBookDisplay.Value;
                // Stored as a single boolean that is true only for LastFirst.
                PhoneSystemExtension.SetProperty(_phoneSystem, ParameterDefinitions.PhonebookLastFirst, typeOfsearchResults == TypeOfPhoneBookDisplay.LastFirst);
            }

            if (xphonebookSettingsUpdates.PhoneBookAddQueueName.HasValue)
            {
                var typeOfAddQueueName = xphonebookSettingsUpdates.PhoneBookAddQueueName.Value;

                switch (typeOfAddQueueName)
                {
                    // Disabled clears only AppCIDQueue and leaves PrependApp unchanged; ToXAPI
                    // reports Disabled in that state regardless of PrependApp.
                    case TypeOfPhoneBookAddQueueName.Disabled:
                        PhoneSystemExtension.SetProperty(_phoneSystem, ParameterDefinitions.AppCIDQueue, false);
                        break;
                    // Setting PrependApp true for Append matches how ToXAPI reads the flag back.
                    case TypeOfPhoneBookAddQueueName.Append:
                        PhoneSystemExtension.SetProperty(_phoneSystem, ParameterDefinitions.AppCIDQueue, true);
                        PhoneSystemExtension.SetProperty(_phoneSystem, ParameterDefinitions.PrependApp, true);
                        break;
                    case TypeOfPhoneBookAddQueueName.Prepend:
                        PhoneSystemExtension.SetProperty(_phoneSystem, ParameterDefinitions.AppCIDQueue, true);
                        PhoneSystemExtension.SetProperty(_phoneSystem, ParameterDefinitions.PrependApp, false);
                        break;
                }
            }

            // Reread after the writes, so a PartialMatch with no length comes back unchanged
            // rather than echoing the request.
            var currentPhonebookSettings = ToXAPI();
            auditLog.AuditUpdate(CfgItemType.PhonebookSettings, null, previousPhonebookSettings, currentPhonebookSettings);
            return Ok(currentPhonebookSettings);
        }
    }
}
