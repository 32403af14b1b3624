/*
 * Reads and updates the emergency-call notification settings: the prompt to play, the extension to
 * call, the chat recipients and the e-mail list. GetSavedSettings builds the current state from
 * stored properties and the tenant's peer directory. Patch writes the properties inside one named
 * batch, commits it, and audits the change against the state read before the batch. The injected
 * tenant turns extension numbers into peers both when saving and when reading.
 */
using _BRIVOLIA.AuditLog;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using System;
using System.ComponentModel.DataAnnotations;
using static ConfigurationManagementModel.CustomProperties;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class EmergencyNotificationsSettingsController : ODataController
    {
        private IPhoneSystem phoneSystem;
        private ITenant _tenant;

        public EmergencyNotificationsSettingsController(IPhoneSystem _phoneSystem, ITenant _tenant)
        {
            phoneSystem = _phoneSystem;
            this._tenant = _tenant;
        }

        [HttpGet]
        [EnableQuery]
        public ActionResult<XEmergencyNotificationsSettings> Get()
        {
            return GetSavedSettings();
        }

        public IActionResult Patch([FromBody][Required] Delta<XEmergencyNotificationsSettings> delta, [FromServices] IRequestAudit auditor)
        {
            // Omitted properties come back null here, and for the prompt, the extension and the
            // e-mail list null clears the stored value.
            XEmergencyNotificationsSettings origin = delta.GetInstance();

            if (!TryValidateModel(origin))
                return BadRequest(ModelState);

            // Read before the batch so the audit records the values as they were before this
            // update.
            XEmergencyNotificationsSettings settings = GetSavedSettings();

            // All writes below are grouped in this batch and take effect on Commit; the using
            // block disposes it on every return path.
            using (var batch = phoneSystem.CreateBatch("EmergencyNotificationSettingsUpdate"))
            {
                // A null prompt is stored as an empty string; otherwise the next block stores the
                // given text.
                if (origin.EmergencyPlayPrompt == null)
                {
                    CustomProperties.SetEmergencyPrompt(phoneSystem, "");
                }

                string emergencyPlayPromptString = origin.EmergencyPlayPrompt;
                if (emergencyPlayPromptString != null)
                {
                    CustomProperties.SetEmergencyPrompt(phoneSystem, emergencyPlayPromptString);
                }

                // Sets the value of Emergency_Do_Not_Call_Extension param to empty if the corresponding field did not pass in Patch. 
                if (origin.EmergencyDNPrompt == null)
                {
                    CustomProperties.SetEmergencyCallTo(phoneSystem, "");
                }

                XPeer emergencyDnPromptObj = origin.EmergencyDNPrompt;
                // If Number is null or matches no peer in the tenant, nothing is written. Because
                // the clearing step above ran only for a null object, the earlier stored extension
                // stays unchanged.
                if (emergencyDnPromptObj != null)
                {
                    string emergencyDnPromptString = emergencyDnPromptObj.Number;

                    if (emergencyDnPromptString != null)
                    {
                        DN emergencyDn = _tenant.GetPeerByNumber(emergencyDnPromptString);

                        if (emergencyDn != null)
                            CustomProperties.SetEmergencyCallTo(phoneSystem, emergencyDnPromptString);
                    }
                }

                // Unlike the other fields, chat recipients are written only when present; null
                // leaves the stored setting as it is.
                if (origin.ChatRecipients is { } chatRecipientsXValue)
                    PhoneSystemExtension.SetProperty(phoneSystem, ParameterDefinitions.EmergencyChatRecipients, chatRecipientsXValue);

                // A null list is stored as an empty string, which clears the e-mail recipients.
                if (origin.SpecifiedList == null)
                {
                    CustomProperties.SetEmergencyEmailAddresses(phoneSystem, "");
                }

                string sendListEmailsString = origin.SpecifiedList;
                if (sendListEmailsString != null)
                {
                    CustomProperties.SetEmergencyEmailAddresses(phoneSystem, sendListEmailsString);
                }

                using IOMTransactionResult result = batch.Commit();

                // A non-empty Explanation from the commit is returned as a problem response, and
                // no audit entry is written.
                if (!string.IsNullOrEmpty(result?.Explanation))
                    return Problem(result.Explanation);

                // The after-state is the client's request, not a re-read of the stored values.
                auditor.AuditUpdate(CfgItemType.EmergencyNotificationSettings, null, settings, origin);

                return NoContent();
            }
        }

        private XEmergencyNotificationsSettings GetSavedSettings()
        {
            string emergencyCallTo = phoneSystem.GetEmergencyCallTo();

            // By default Emergency_Do_Not_Call_Extension param remains unchanged when a DN is deleted in Users & groups.
            // A check for an DN existence should be made when trying to return the value.
            string emergencyPlayPrompt = phoneSystem.GetEmergencyPrompt();
            XPeer extensionPlayEmergencyPrompt = null;
            // The stored number may name an extension that no longer exists. If the lookup fails,
            // EmergencyDNPrompt is returned as null even though a value is stored.
            if (!string.IsNullOrEmpty(emergencyCallTo))
            {
                var peer = _tenant.GetPeerByNumber(emergencyCallTo);
                if (peer != null)
                {
                    extensionPlayEmergencyPrompt = new XPeer
                    {
                        Name = peer.ToName(),
                        Type = peer.TypeOfPeer(),
                        Number = peer.Number,
                        Id = ((IOMSnapshot)peer).ID
                    };
                }
            }
            return new XEmergencyNotificationsSettings
            {
                ChatRecipients = ToXAPI(CustomProperties.GetEmergencyChatRecipients(phoneSystem)),
                EmergencyDNPrompt = extensionPlayEmergencyPrompt,
                EmergencyPlayPrompt = emergencyPlayPrompt,
                SpecifiedList = CustomProperties.GetEmergencyEmailAddresses(phoneSystem)
            };
        }

        private static XChatRecipientsType ToXAPI(TypeOfChatRecipients typeOfChatRec)
        {
            // Maps the stored enum to the API enum one to one; any other value throws
            // NotSupportedException, which fails the GET.
            return typeOfChatRec switch
            {
                TypeOfChatRecipients.None => XChatRecipientsType.None,
                TypeOfChatRecipients.MyGroupManagers => XChatRecipientsType.MyGroupManagers,
                TypeOfChatRecipients.MyGroupAllMembers => XChatRecipientsType.MyGroupAllMembers,
                TypeOfChatRecipients.AllGroupsManagers => XChatRecipientsType.AllGroupsManagers,
                _ => throw new NotSupportedException($"Mail server type '{typeOfChatRec}' is not recognized."),
            };
        }
    }
}
