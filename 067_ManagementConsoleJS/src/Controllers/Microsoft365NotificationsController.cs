/*
 * Receives Microsoft Graph change notifications under the m365 route for users, contacts, shared
 * contacts, calendar events, presence and subscription lifecycle; the controller allows anonymous
 * access and is hidden from API docs. Most resource paths have a pair of POST actions. One echoes
 * the validationToken query value as text/plain, which Graph expects when a subscription is
 * created. The other, limited to application/json bodies, passes the notifications to
 * IMicrosoft365NotificationProcessor. Presence is handled in place instead: it validates the
 * tokens, filters by client state and applies decrypted presence to the matching extension. Every
 * action that takes a JSON body answers 202 Accepted, whatever it processed.
 */
using _BRIVOLIA.Integration.Presence;
using Graph.Access.Configuration;
using Integration.Microsoft365.Notifications;
using Integration.Microsoft365.Notifications.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using QuareZa;

namespace ManagementConsoleJS.Controllers
{
    [AllowAnonymous]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("m365")]
    public class Microsoft365NotificationsController : Controller
    {
        /// <summary>
        /// Test endpoint for Microsoft 365 notifications
        /// </summary>
        [HttpGet("notifications")]
        public IActionResult TestNotitifications()
        {
            // Returns a fixed plain-text body and does no processing.
            return new ContentResult
            {
                Content = "Just a test",
                ContentType = "text/plain",
            };
        }

        /// <summary>
        /// Receives Microsoft 365 notifications
        /// </summary>
        [HttpPost("notifications")]
        public IActionResult Notitifications([FromQuery] string validationToken)
        {
            // A validationToken in the query marks a subscription validation request, and the
            // token is echoed back unchanged. Any other post gets 202 and its body is never read.
            if (!string.IsNullOrEmpty(validationToken))
            {
                return new ContentResult
                {
                    Content = validationToken,
                    ContentType = "text/plain",
                };
            }

            return new StatusCodeResult(202);
        }

        [HttpPost("users")]
        public IActionResult UsersValidation([FromQuery] string validationToken)
        {
            // This action shares its route with Users. The Consumes attribute on Users sends
            // requests with a JSON content type there, so this action serves the other requests,
            // such as Graph's validation post.
            return new ContentResult
            {
                Content = validationToken,
                ContentType = "text/plain",
            };
        }

        [HttpPost("users")]
        [Consumes("application/json")]
        public IActionResult Users(
            [FromBody] NotificationRoot<PlainResourceData> notifications, 
            [FromServices] IMicrosoft365NotificationProcessor notificationProcessor)
        {
            // A body whose Value is null still gets 202, but nothing is processed.
            if(notifications.Value != null)
            {
                // The processor call is not awaited, so 202 goes back without waiting for the user
                // notifications to be handled.
                notificationProcessor.ProcessUsersNotificationAsync(notifications.Value);
            }

            return new StatusCodeResult(202);
        }

        [HttpPost("{id}/contacts")]
        public IActionResult ContactsValidation([FromQuery] string validationToken)
        {
            // Validation counterpart of Contacts on the same route template; requests without a
            // JSON content type land here.
            return new ContentResult
            {
                Content = validationToken,
                ContentType = "text/plain",
            };
        }

        [HttpPost("shared/{id}/contacts")]
        public IActionResult SharedContactsValidation([FromQuery] string validationToken)
        {
            // Validation counterpart of SharedContacts, chosen the same way by content type.
            return new ContentResult
            {
                Content = validationToken,
                ContentType = "text/plain",
            };
        }

        [HttpPost("{id}/contacts")]
        [Consumes("application/json")]
        public IActionResult Contacts(
            [FromRoute] string id,
            [FromBody, Required] NotificationRoot<PlainResourceData> notifications,
            [FromServices] IMicrosoft365NotificationProcessor notificationProcessor,
            [FromServices] ILicenseService _licenseService)
        {
            if (notifications.Value != null)
            {
                // The route id and the license's IsProfessional flag are passed through, and
                // contactFolder is false. SharedContacts makes the same call with true.
                notificationProcessor.ProcessContactNotificationAsync(id, notifications.Value, _licenseService.IsProfessional, contactFolder: false);
            }

            return new StatusCodeResult(202);
        }

        [HttpPost("shared/{id}/contacts")]
        [Consumes("application/json")]
        public IActionResult SharedContacts(
            [FromRoute] string id,
            [FromBody, Required] NotificationRoot<PlainResourceData> notifications,
            [FromServices] IMicrosoft365NotificationProcessor notificationProcessor,
            [FromServices] ILicenseService _licenseService)
        {
            if (notifications.Value != null)
            {
                // The only difference from Contacts is that contactFolder is true, for the shared
                // path.
                notificationProcessor.ProcessContactNotificationAsync(id, notifications.Value, _licenseService.IsProfessional, contactFolder: true);
            }

            return new StatusCodeResult(202);
        }

        [HttpPost("presence")]
        public IActionResult PresenceValidation([FromQuery] string validationToken)
        {
            return new ContentResult
            {
                Content = validationToken,
                ContentType = "text/plain",
            };
        }

        [HttpPost("presence")]
        [Consumes("application/json")]
        public async Task<IActionResult> Presence(
            [FromBody, Required] NotificationRoot<PlainResourceData> notifications,
            [FromServices] ILogger<Microsoft365NotificationsController> logger,
            [FromServices] ILicenseService licenseService,
            [FromServices] IPhoneSystem phoneSystem,
            [FromServices] IMemoryCache memoryCache,
            [FromServices] IRichNotificationsService richNotificationsService,
            [FromServices] IMicrosoft365ConfigurationRepository repository,
            [FromServices] IPresenceUsersLookup presenceUsersLookup,
            [FromServices] IMicrosoft365SubscriptionSecretManager secretManager,
            CancellationToken cancellationToken)
        {
            // The Microsoft 365 configuration is read once per request and supplies the tenant,
            // application id and AD user settings used below.
            var config = repository.ReadConfig();
            // Presence is processed only when the body carries at least one validation token,
            // PRESENCE_SYNC_PROFILE is non-empty and presence sync is enabled. Otherwise the whole
            // body is ignored and 202 is returned.
            if(notifications.ValidationTokens != null && 
                notifications.ValidationTokens.Length > 0 &&
                !string.IsNullOrEmpty(phoneSystem.GetParameterValue("PRESENCE_SYNC_PROFILE")) &&
                Microsoft365PresenceUtils.IsPresenceSyncEnabled(config, licenseService, phoneSystem))
                {
                    foreach (var token in notifications.ValidationTokens)
                    {
                        // Each token is checked against the configured tenant and the public
                        // application id. The first token that fails stops the batch with 202, so
                        // none of its notifications are applied.
                        var validated = await richNotificationsService.ValidateToken(token, config.TenantId,
                        [config.Public.ApplicationId],
                        cancellationToken);
                        if (!validated)
                        {
                            return new StatusCodeResult(202);
                        }
                    }

                if(notifications.Value != null)
                    {
                        // Notifications whose ClientState is not a valid secret for the presence
                        // subscription are skipped one by one; the rest of the batch continues.
                        foreach (var notification in notifications.Value.Where(notif =>
                            secretManager.IsValidSecret("presence@brivolia.com", notif.ClientState)))
                        {
                            var userId = notification.ResourceData?.Id;
                            if (userId != null)
                            {
                                // The using declaration disposes the looked-up extension at the
                                // end of each iteration, including when continue skips the rest.
                                using var extension = presenceUsersLookup.GetExtension(userId);
                                if (extension != null)
                                {
                                //is user upn sync enabled
                                    if (!config.Public.ADUsers.IsUserPrincipalNameEnabled(extension.GetPropertyValue("AZURE_UPN")))
                                    {
                                        continue;
                                    }

                                    if (notification.EncryptedContent !=  null)
                                    {
                                        // Presence is applied only from encrypted content that
                                        // decrypts into PresenceResourceData. Notifications
                                        // without encrypted content, or that fail to decrypt, are
                                        // dropped without logging.
                                        if (richNotificationsService.TryDecryptNotification<PresenceResourceData>(notification.EncryptedContent, out var notificationData))
                                        {
                                            Microsoft365PresenceUtils.SetPresenceFromTeams(config, memoryCache, extension, notificationData, logger);
                                        }
                                    }
                                }
                            }
                    }
                    }
                }

            return new StatusCodeResult(202);
        }

        [HttpPost("{id}/calendar/events")]
        public IActionResult CalendarsValidation([FromQuery] string validationToken)
        {
            return new ContentResult
            {
                Content = validationToken,
                ContentType = "text/plain",
            };
        }

        [HttpPost("{id}/calendar/events")]
        [Consumes("application/json")]
        public IActionResult Calendars(
            [FromRoute] string id,
            [FromBody, Required] NotificationRoot<PlainResourceData> notifications,
            [FromServices] IMicrosoft365NotificationProcessor notificationProcessor,
            [FromServices] ILicenseService _licenseService)
        {
            if (notifications.Value != null)
            {
                // The route id and IsProfessional are forwarded, and the call is not awaited
                // before the 202 reply.
                notificationProcessor.ProcessEventNotificationAsync(id, notifications.Value, _licenseService.IsProfessional);
            }

            return new StatusCodeResult(202);
        }

        [HttpPost("lifecycleNotifications")]
        [Consumes("application/json")]
        public async Task<IActionResult> LifecycleNotifications(
            [FromBody, Required] LifecycleNotificationRoot lifecycleNotificationRoot,
            [FromServices] IMicrosoft365NotificationProcessor notificationProcessor)
        {
            if (lifecycleNotificationRoot.Value != null)
            {
                // Unlike the other processor calls, this one is awaited. It uses
                // CancellationToken.None, so a client abort does not cancel the lifecycle
                // handling.
                await notificationProcessor.ProcessLifecycleNotificationsAsync(lifecycleNotificationRoot.Value, CancellationToken.None);
            }

            return new StatusCodeResult(202);
        }
    }
}
