/*
 * Receives SMS provider webhooks on sms/{provider}/{hookSalt}. A GET echoes the hub.challenge
 * value. JSON and form-encoded POSTs are each turned into a JToken and sent through
 * ProcessincomingPostData. That method resolves the provider service and the trunk whose messaging
 * settings match the route, records the caller's IP as a login success or failure, and passes the
 * message objects to the provider. The provider's string reply is mapped to the HTTP status
 * returned.
 */
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.GatewayService.Server;
using ManagementConsoleJS.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Controllers;

/// <summary>
/// Calls carry no user identity; the route's hookSalt is what ties a request to a trunk.
/// </summary>
[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("sms/{provider}/{hookSalt}")]
public class SmsController : Controller
{
    private IFailedLoginService _failedLoginService;
    public SmsController(IFailedLoginService authManager)
    {
        _failedLoginService = authManager;
    }

    [Microsoft.AspNetCore.Mvc.HttpGet]
    public object GetMethod(string provider, string hookSalt,
        [FromQuery(Name = "hub.verify_token")] string header, [FromQuery(
        Name = "hub.challenge")] int challenge)
    {
        // Replies with the hub.challenge integer as the body; a non-numeric challenge fails
        // binding and 0 is returned.
        HttpContext.Response.StatusCode = StatusCodes.Status200OK;
        return challenge;
    }

    [Microsoft.AspNetCore.Mvc.HttpPost]
    [Consumes("application/json")]
    public Task PostMethod(string provider, string hookSalt,
        [FromBody] object data, [FromServices] ISmsProviderFactory smsFactory,
        [FromServices] IPhoneSystem ps)
    {
        // An absent or unbindable body arrives as null and is answered with 400 before any trunk
        // lookup.
        if (data == null)
        {
            HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
            return Task.FromResult<Task>(Task.CompletedTask);
        }
        return ProcessincomingPostData(provider, hookSalt, getData: delegate 
        {
            // Parsing sits in a delegate so the body becomes a JToken only once a trunk has
            // matched.
            return JToken.Parse(data.ToString()!);
        }, smsFactory, ps);
    }

    [Microsoft.AspNetCore.Mvc.HttpPost]
    [Consumes("application/x-www-form-urlencoded")]
    public Task PostMethod2(string provider, string hookSalt, [FromForm] Dictionary<string, string
        > data, [FromServices] ISmsProviderFactory smsFactory, [FromServices] IPhoneSystem ps)
    {
        if (data == null)
        {
            HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
            return Task.FromResult<Task>(Task.CompletedTask);
        }
        return ProcessincomingPostData(provider, hookSalt, getData: delegate 
        {
            // Form fields are round-tripped through JSON, so the provider sees a flat object of
            // strings; for example, a=1&b=2 becomes {"a":"1","b":"2"}.
            string value = JsonConvert.SerializeObject(data);
            return JToken.Parse(value);
        }, smsFactory, ps);
    }

    private async Task ProcessincomingPostData(string provider,
        string hookSalt, Func<JToken> getData, ISmsProviderFactory smsFactory,
        IPhoneSystem ps)
    {
        // An unknown provider gets 404 without touching the failed-login record; only a known
        // provider with no matching trunk counts as a failure.
        ISmsProviderService service = smsFactory.GetService(provider);
        if (service != null)
        {
            using ExternalLine? el = GetTrunkByWebhook(ps, provider, hookSalt);
            if (el != null)
            {
                // Records the caller's IP as a successful login.
                _failedLoginService.LoginSuccessfull(HttpContext.GetRemoteIp());
                JToken data = getData();
                await IncomingDataFromProvider(service, el, data);
                return;
            }
            // A hookSalt that matches no trunk for a known provider is recorded as a failed
            // authentication for this caller, then falls through to 404.
            _failedLoginService.LoginFailure(HttpContext, ExtensionUtils.SOLLAVEXEventSource.AuthCustom);
        }
        HttpContext.Response.StatusCode = StatusCodes.Status404NotFound;
    }

    private async Task IncomingDataFromProvider(ISmsProviderService 
        service, ExternalLine el, JToken data)
    {
        JObject? jobj = data as JObject;
        if (jobj != null)
        {
            string result;
            // A "deleted" reply triggers exactly one retry with the same object, and the second
            // result decides the status.
            result = await service.OnMessageFromProvider(el, jobj);
            if (result == "deleted") { result = await service.OnMessageFromProvider(el, jobj); }
            // Null or empty means handled (204). "deleted" after the retry gives 500, "too early"
            // 425, "too fast" 429, and any other text 404.
            if (string.IsNullOrEmpty(result))
            {
                HttpContext.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }
            if (result == "deleted")
            {
                HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                return;
            }
            if (result == "too early")
            {
                HttpContext.Response.StatusCode = 425;
                return;
            }
            if (result == "too fast")
            {
                HttpContext.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                return;
            }
            HttpContext.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        // Every batch element must be an object or the cast throws. Each element gets the same
        // single retry, results are not checked, and the batch always answers 204. A token that is
        // neither object nor array leaves the status at its default.
        if (data is JArray jarr)
        {
            foreach (JToken item in jarr)
            {
                JObject jo = (JObject)item;
                string result = await service.OnMessageFromProvider(el, jo);
                if (result == "deleted")
                {
                    result = await service.OnMessageFromProvider(el, jo);
                }
            }
            HttpContext.Response.StatusCode = StatusCodes.Status204NoContent;
        }
    }
    private ExternalLine? GetTrunkByWebhook(IPhoneSystem ps, 
        string type, string hookSalt)
    {
        // Keeps lines with messaging enabled, a webhook value equal to hookSalt exactly, and a
        // provider type equal to the route's provider ignoring case.
        using var lines = ps.GetExternalLines().GetDisposer(x => 
            x.GetPropertyValue("MESSAGING_ENABLED") == "1" && 
            x.GetPropertyValue("MESSAGING_WEBHOOK") == hookSalt 
            && string.Equals(x.GetPropertyValue("MESSAGING_PROVIDER_TYPE"),
            type, StringComparison.OrdinalIgnoreCase));
        ExternalLine? socket = lines.FirstOrDefault();
        // The first match is kept out of the collection's disposal so it outlives this using
        // block, and the caller takes ownership of it.
        if (socket != null) { lines.ExcludeFromDispose(socket); }
        return socket;
    }
}
