/*
 * Exposes the phone system's active calls to admin clients: Get maps one snapshot from the
 * listener service into XActiveCall rows, and DropCall disconnects every participant of a call
 * through the phone system. Both actions are hidden from API exploration and need the X.Admin
 * policy.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Models;
using XAPI.Services.PhoneSystemListener;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public class ActiveCallsController : ODataController
{
    private readonly IPhoneSystem _phoneSystem;
    private readonly ILogger<ActiveCallsController> _logger;

    private readonly PhoneSystemListenerService _phoneSystemListener;

    public ActiveCallsController(IPhoneSystem phoneSystem
                               , ILogger<ActiveCallsController> logger
                               , PhoneSystemListenerService phoneSystemListener)
    {
        _phoneSystem = phoneSystem;
        _logger = logger;
        _phoneSystemListener = phoneSystemListener;
    }

    /// <summary>
    /// EnableQuery applies the client's OData query options to the built list in memory.
    /// </summary>
    [EnableQuery]
    public IActionResult Get()
    {
        // One snapshot supplies both the call list and its Now value, so every row's ServerNow
        // holds the same instant.
        var activeCallList = _phoneSystemListener.GetCalls();

        return Ok(activeCallList.list.Select(callInfo => new XActiveCall
        {
            Id = callInfo.Id,
            Caller = callInfo.Caller,
            Callee = callInfo.Callee,
            Status = callInfo.Status,
            LastChangeStatus = callInfo.LastChangeStatus,
            EstablishedAt = callInfo.EstablishedAt,
            ServerNow = activeCallList.Now
        }).ToList());
    }

    [HttpPost("DropCall")]
    public IActionResult DropCall([Required] int key)
    {
        var participants = _phoneSystem.GetCallParticipants(key);
        // A failure on one connection is logged and the loop goes on to the rest, so the action
        // returns 204 even if some drops threw.
        foreach (var connection in participants)
        {
            try
            {
                connection.Drop(PhoneSystem.DropRingingAction.DropCause);
            }
            catch (Exception e)
            {
                _logger.LogError("Error on Drop Call from Active Calls:\n{Message}", e.Message);
            }
        }

        return NoContent();
    }
}
