/*
 * Anonymous endpoints that receive Google Workspace push notifications. Directory changes go to
 * the notification processor, and calendar changes queue a sync for one user. Each call is first
 * checked against the stored channel secret. A failed check still answers 200 but does nothing.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Integration.Google.Workspace.CalendarEvents;
using Integration.Google.Workspace.DirectorySync;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Controllers;

[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("goowork")]
public class GoogleWorkspaceNotificationsController : Controller
{
    private readonly IPhoneSystem _phoneSystem;
    public GoogleWorkspaceNotificationsController(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
    }

    [HttpPost]
    [Route("directory")]
    [Consumes("application/json")]
    public IActionResult Notitifications(
        [FromServices] IGoogleNotificationProcessor subscriptionProcessor,
        [Required, FromHeader(Name = "X-Goog-Channel-Token")]
        string channelToken,
        [Required, MaxLength(50), FromHeader(Name = "X-Goog-Resource-State")]
        string state,
        [FromBody] NotificationBody body)
    {
        if (!NotificationSecretDirectory.IsValidToken(_phoneSystem, channelToken))
        {
            return Ok();
        }

        // Header values and body are wrapped in one Notification object, so the processor sees the
        // token and state alongside the payload.
        subscriptionProcessor.Handle(new Notification { ChannelToken = channelToken, ResourseState = state, Body = body });
        return Ok();
    }

    [HttpPost]
    [Route("calendar/{userId}")]
    [Consumes("application/json")]
    public IActionResult Calendars(
        [Required, MaxLength(50), FromRoute] string userId,
        [Required, FromHeader(Name = "X-Goog-Channel-Token")]
        string channelToken,
        [Required, MaxLength(50), FromHeader(Name = "X-Goog-Resource-State")]
        string state,
        [FromServices] IGoogleCalendarSyncRequestProducer syncRequestProducer)
    {
        if (!NotificationSecretCalendar.IsValidToken(_phoneSystem, userId, channelToken))
        {
            return Ok();
        }
        // Google sends a "sync" state once when a channel is opened, and it carries no change.
        // Only other states, such as "exists", request a sync for userId.
        if (state != "sync")
        {
            syncRequestProducer.Sync(userId);
        }

        return Ok();
    }
}
