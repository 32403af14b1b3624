/*
 * Exposes call control to callers that meet the CallFlowApp policy, plus a websocket for live
 * sessions. Every action passes the authenticated user name (empty when absent) and the route
 * values to the external call-flow service. The service returns a status code and body pair, and
 * GenericResponse turns that pair into the HTTP response. Read operations call the service
 * synchronously, while write and stream operations await it. The play-prompt action never reaches
 * the service.
 */
using ManagementConsoleJS.Filters;
using ManagementConsoleJS.Models.CallControl;
using ManagementConsoleJS.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using XAPI.Filters;
using XAPI.Validators;
using static Microsoft.AspNetCore.Http.StatusCodes;

namespace ManagementConsoleJS.Controllers
{
    [Authorize(Policy = "CallFlowApp")]
    [ApiExplorerSettings(GroupName = "ccapi")]
    [Route("callcontrol")]
    public class CallControlController : Controller
    {
        /// <summary>
        /// The service that does all the call-control work; this controller only maps routes to its
        /// calls and relays the status codes it returns.
        /// </summary>
        private IExternalCallFlowService callFlowApps;

        public CallControlController(IExternalCallFlowService callFlowApps)
        {
            this.callFlowApps = callFlowApps;
        }

        [Route("ws")]
        [HttpGet]
        [AllowTokenInQuery("access_token", false)]
        public async Task Get()
        {
            // A plain GET to this route, without the websocket upgrade, gets 400 and nothing else.
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                // The socket is disposed when the service returns, and the request stays open for
                // as long as RunWebSocketAsync runs.
                using var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
                // CancellationToken.None leaves the session's lifetime to the service and the
                // socket, not to this request's abort token.
                await this.callFlowApps.RunWebSocketAsync(HttpContext.User?.Identity?.Name ?? "", webSocket, CancellationToken.None);
            }
            else
            {
                HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
            }
        }

        /// <summary>
        /// Item1 becomes the HTTP status and Item2 the body, so a service result of (403, info) is
        /// sent as a 403 with info serialised as the response body.
        /// </summary>
        private ObjectResult GenericResponse<T>(Func<(int, T)> action)
        {
            var x = action();
            return StatusCode(x.Item1, x.Item2);
        }

        /// <summary>
        /// Awaits the service before building the result; an exception from the service passes up
        /// to the pipeline instead of becoming a status code.
        /// </summary>
        private async Task<IActionResult> GenericResponse<T>(Func<Task<(int, T)>> action)
        {
            var x = await action();
            return StatusCode(x.Item1, x.Item2);
        }

        #region  read operations
        /// <summary>
        /// Answers at the bare callcontrol route and returns whatever status the service chose,
        /// including 403 with a list body.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(DNInfo[]), Status200OK)]
        [ProducesResponseType(typeof(DNInfo[]), Status403Forbidden)]
        public IActionResult GetFullInfo() => GenericResponse(() => callFlowApps.GetFullInfo(HttpContext.User?.Identity?.Name ?? ""));


        /// <summary>
        /// Route values pass through the ShortString and LongString validators before the service
        /// sees them.
        /// </summary>
        [HttpGet("{dnnumber}")]
        [ProducesResponseType(typeof(DNInfo), Status200OK)]
        [ProducesResponseType(Status403Forbidden)]
        public IActionResult GetDNInfo([Required][ShortString] string dnnumber) => GenericResponse(() => callFlowApps.GetDNInfo(HttpContext.User?.Identity?.Name ?? "", dnnumber));


        [HttpGet("{dnnumber}/devices")]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(typeof(DNDevice[]), Status200OK)]
        public IActionResult GetDNDevices([Required][ShortString] string dnnumber)=> GenericResponse(() => callFlowApps.GetDNDevices(HttpContext.User?.Identity?.Name ?? "", dnnumber));



        [HttpGet("{dnnumber}/devices/{deviceid}")]
        [ProducesResponseType(typeof(DNDevice), Status200OK)]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(Status404NotFound)]
        public IActionResult GetDNDevice([Required][ShortString] string dnnumber, [Required][LongString] string deviceid) => GenericResponse(() => callFlowApps.GetDNDevice(HttpContext.User?.Identity?.Name ?? "", dnnumber, deviceid));


        [HttpGet("{dnnumber}/participants")]
        [ProducesResponseType(typeof(DNCallParticipant[]), Status200OK)]
        [ProducesResponseType(Status403Forbidden)]
        public IActionResult GetDNParticipants([Required][ShortString] string dnnumber) => GenericResponse(() => callFlowApps.GetDNParticipants(HttpContext.User?.Identity?.Name ?? "", dnnumber));

        /// <summary>
        /// The int constraint means a non-numeric participant id matches no route here, so routing
        /// answers 404 before this action runs.
        /// </summary>
        [HttpGet("{dnnumber}/participants/{id:int}")]
        [ProducesResponseType(typeof(DNCallParticipant), Status200OK)]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(Status404NotFound)]
        public IActionResult GetDNParticipant([Required][ShortString] string dnnumber, int id) => GenericResponse(() => callFlowApps.GetDNParticipant(HttpContext.User?.Identity?.Name ?? "", dnnumber, id));

        #endregion


        #region write operations

        /// <summary>
        /// Starts a call on behalf of the whole DN; the JSON body is required and goes to the
        /// service unchanged.
        /// </summary>
        [HttpPost("{dnnumber}/makecall")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(DNCallControlResultResponse),Status200OK)]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status202Accepted)]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(Status422UnprocessableEntity)]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status424FailedDependency)]
        public async Task<IActionResult> MakeCallFromDN([Required][ShortString] string dnnumber, [Required][FromBody] CallControlRequest request) => await GenericResponse(() => callFlowApps.MakeCallFromDNAsync(HttpContext.User?.Identity?.Name ?? "", dnnumber,  request));


        /// <summary>
        /// Same as MakeCallFromDN, but the call is placed from the named device of that DN.
        /// </summary>
        [HttpPost("{dnnumber}/devices/{deviceid}/makecall")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status200OK)]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status202Accepted)]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(Status422UnprocessableEntity)]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status424FailedDependency)]
        public async Task<IActionResult> MakeCallFromDevice([Required][ShortString] string dnnumber, [Required][LongString] string deviceid, [Required][FromBody] CallControlRequest request) => await GenericResponse(() => callFlowApps.MakeCallFromDNDeviceAsync(HttpContext.User?.Identity?.Name ?? "", dnnumber, deviceid, request));


        /// <summary>
        /// The service's body object becomes the response content; the Produces attribute declares
        /// it as octet-stream.
        /// </summary>
        [HttpGet("{dnnumber}/participants/{id:int}/stream")]
        [Produces("application/octet-stream")]
        [ProducesResponseType(Status404NotFound)]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(Status424FailedDependency)]
        public async Task<IActionResult> GetRTstream([Required][ShortString] string dnnumber, int id) => await GenericResponse(() => callFlowApps.GetRTStreamAsync(HttpContext.User?.Identity?.Name ?? "", dnnumber, id));


        /// <summary>
        /// The raw request body stream goes to the service with no model binding. It is readable
        /// only while this request is in flight, so the reading must finish before the returned
        /// task completes.
        /// </summary>
        [HttpPost("{dnnumber}/participants/{id:int}/stream")]
        [Consumes("application/octet-stream")]
        [ProducesResponseType(Status200OK)]
        [ProducesResponseType(Status404NotFound)]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(Status424FailedDependency)]
        public async Task<IActionResult> PostRTstream([Required][ShortString] string dnnumber, int id) => await GenericResponse(() =>  callFlowApps.PostRTStreamAsync(HttpContext.User?.Identity?.Name ?? "", dnnumber, id, HttpContext.Request.Body));

        /// <summary>
        /// Always answers 501 with an empty result, whatever the route values or body.
        /// </summary>
        [HttpPost("{dnnumber}/participants/{id:int}/playprompt")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status200OK)]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status202Accepted)]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(Status404NotFound)]
        [ProducesResponseType(Status422UnprocessableEntity)]
        [ProducesResponseType(Status501NotImplemented)]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status424FailedDependency)]
        public async Task<IActionResult> DTMFDialogue([Required][ShortString] string dnnumber, int id, [Required][FromBody] DTMFDialogueRequest request) => await GenericResponse(() => Task.FromResult((Status501NotImplemented, new DNCallControlResultResponse {})));


        /// <summary>
        /// Attribute routing ranks literal segments above parameters, so POSTs to .../stream and
        /// .../playprompt reach their own actions and not this one. Any other final segment arrives
        /// here as callaction and is passed to the service unchanged.
        /// </summary>
        [HttpPost("{dnnumber}/participants/{id:int}/{callaction}")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(DNCallControlResultResponse),Status200OK)]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status202Accepted)]
        [ProducesResponseType(Status403Forbidden)]
        [ProducesResponseType(Status404NotFound)]
        [ProducesResponseType(Status422UnprocessableEntity)]
        [ProducesResponseType(typeof(DNCallControlResultResponse), Status424FailedDependency)]
        public async Task<IActionResult> ControlParticipant([Required][ShortString] string dnnumber, int id, [Required][ShortString] string callaction, [Required] [FromBody] CallControlRequest request) => await GenericResponse(() => callFlowApps.ControlParticipantAsync(HttpContext.User?.Identity?.Name ?? "", dnnumber, id, callaction,request));
        #endregion 
    }
}
