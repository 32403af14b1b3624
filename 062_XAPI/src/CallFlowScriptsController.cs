/*
 * Serves call-flow script templates from the phone system's download server. Get reads the library
 * index, a JSON object keyed by script id, copies each key into its entry as Id, and keeps only
 * entries whose version list matches the running version. Download reads one template by name from
 * the same folder and returns its text. Both create a new client per request, with a base address
 * taken from the phone system. An upstream error status becomes a problem response, and the
 * upstream body is not passed on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ConfigurationManagementModel;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI;

[Authorize(Policy = "Apps.Read")]
[ElectronCorsPolicy]
[ApiExplorerSettings(IgnoreApi = true)]
public class CallFlowScriptsController : ODataController
{
    readonly IPhoneSystem phoneSystem;
    readonly IHttpClientFactory httpClientFactory;

    public CallFlowScriptsController(IPhoneSystem phoneSystem, IHttpClientFactory httpClientFactory)
    {
        this.phoneSystem = phoneSystem;
        this.httpClientFactory = httpClientFactory;
    }

    public async Task<ActionResult> Get(
        [FromServices] IVersionService versionService,
        CancellationToken cancellationToken)
    {
        using var httpClient = httpClientFactory.CreateClient();
        // The base address is set on each request because it comes from the phone system's
        // downloads URL, and the relative paths below resolve against it.
        httpClient.BaseAddress = new Uri(phoneSystem.DownloadsUrl());
        using var response = await httpClient.GetAsync("templates/callscripts/library.json", cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return Problem($"Upstream returned error {response.StatusCode}");
        }

        // A JSON null body becomes an empty library, so the endpoint answers with an empty list.
        var library = (await response.Content.ReadFromJsonAsync<Dictionary<string, XCallFlowScript>>(cancellationToken))
             ?? new Dictionary<string, XCallFlowScript>();

        // The key is copied into the record by a with-expression; a missing Versions list reaches
        // VersionMatch as null, and an unparsable version string throws from Version.Parse.
        var filtered = library
            .Select(pair => pair.Value with { Id = pair.Key })
            .Where(script =>
                VersionService.VersionMatch(
                    versionService.Version,
                    script.Versions?.Select(ver => Version.Parse(ver)).ToArray()));

        return Ok(filtered);
    }

    [HttpGet("xapi/v1/CallFlowScripts/{name}")]
    [ODataIgnored]
    public async Task<IActionResult> Download(
        [FromRoute, Required, ShortString, ValidFilename] string name,
        CancellationToken cancellationToken)
    {
        using var httpClient = httpClientFactory.CreateClient();
        httpClient.BaseAddress = new Uri(phoneSystem.DownloadsUrl());
        // name has already passed its validation attributes before it is put into the template
        // path.
        using var response = await httpClient.GetAsync($"templates/callscripts/{name}", cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return Problem($"Upstream returned error {response.StatusCode}");
        }

        var contents = await response.Content.ReadAsStringAsync(cancellationToken);

        // The template is returned as a string, not as a file stream.
        return Ok(contents);
    }
}
