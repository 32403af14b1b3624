/*
 * Exposes call flow applications, which are stored as route points, for creation, partial update,
 * import from a zip package and audio file management. Post, Patch and CreateFromFile all go
 * through TryValidateAndSave: it resolves or creates the route point, validates, then commits the
 * route point and any trunk re-linking in one batch and audits the change. Audio files live in a
 * per-application folder under the prompts path, which saving creates and deletion prunes. The
 * injected tenant reads existing objects, while phoneSystem opens batches and the per-save tenant
 * that creates route points.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace XAPI;

using System.IO.Compression;
using GenericUtilsNet;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using Extensions;
using Microsoft.OData.UriParser;
using SOLLAVEX.Configuration;
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Formatter;
using XAPI.Filters;
using XAPI.Wizards;
using Models;
using Validators;

using XAPI.Helpers;
using XAPI.Services;
using ModelStack = Validators.ModelStack;

/// <summary>
/// The class-level policy only grants reading; every action that changes state adds the
/// Apps.ReadWrite policy on top.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "Apps.Read")]
public class CallFlowAppsController : BaseEntityController<RoutePoint, XCallFlowApp>
{
    /// <summary>
    /// Opens write batches, looks up DNs and route points, and supplies the prompts root for audio
    /// folders.
    /// </summary>
    private readonly IPhoneSystem phoneSystem;

    private readonly IRequestAudit auditLog;

    private readonly MembershipService membershipService;

    /// <summary>
    /// The injected tenant serves read lookups; TryValidateAndSave declares a local tenant with the
    /// same name, so it uses this.tenant to reach this field.
    /// </summary>
    private readonly ITenant tenant;

    public CallFlowAppsController(
        IPhoneSystem phoneSystem,
        IRequestAudit auditLog,
        MembershipService membershipService,
        ITenant tenant)
    {
        this.phoneSystem = phoneSystem;
        this.auditLog = auditLog;
        this.membershipService = membershipService;
        this.tenant = tenant;
    }

    protected override Enum AuditType => CfgItemType.CallFlowApp;

    /// <summary>
    /// The route point number serves as the object name.
    /// </summary>
    protected override string ObjectName(RoutePoint om)
        => om.Number;

    [Authorize(Policy = "Apps.ReadWrite")]
    [HttpPost]
    public override IActionResult Patch([Required] int key, [FromBody][Required] Delta<XCallFlowApp> delta, [FromServices] ITenant tenant)
    {
        using RoutePoint? rp = GetByKey(key);
        // An unknown key returns 404 before any validation runs.
        if (rp is null)
            return NotFound();

        // Only the fields set in the delta are non-null on the instance, so TryValidateAndSave
        // leaves every other setting of the existing route point unchanged.
        using var savedRp = TryValidateAndSave(delta.GetInstance(), rp);
        if (!ModelState.IsValid)
            return BadRequest(ModelState);
        return NoContent();
    }

    [Authorize(Policy = "Apps.ReadWrite")]
    [HttpPost]
    public IActionResult Post([FromBody][Required] Delta<XCallFlowApp> delta)
    {
        // TryValidateAndSave signals failure by returning null and filling ModelState, so
        // ModelState is checked rather than the returned value.
        using var modifiedRp = TryValidateAndSave(delta.GetInstance());
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        return Ok(Reader.ToXAPI(modifiedRp));
    }

    private static RoutePoint? FindRoutePoint(
        IEnumerable<RoutePoint> routePoints,
        string appName,
        string extNumber,
        string? nameSuffix = null)
    {
        // Route points are keyed by number with the default ordinal string comparer.
        var dict = routePoints.ToDictionary(x => x.Number);
        // An extension number takes priority: when one is given and no route point has it, the
        // lookup returns null without falling back to the name.
        if (!string.IsNullOrEmpty(extNumber))
            return dict.TryGetValue(extNumber, out var rpByNumber)
                ? rpByNumber
                : null;

        if (string.IsNullOrEmpty(appName))
            return null;

        // Example: appName "Sales" with suffix "main" tries the number "Sales.main" first and then
        // "Sales".
        if (!string.IsNullOrEmpty(nameSuffix) && dict.TryGetValue(appName + "." + nameSuffix, out var rpWithSuffix))
            return rpWithSuffix;

        return dict.TryGetValue(appName, out var routePoint)
            ? routePoint
            : null;
    }

    private RoutePoint? FindRoutePoint(string appName, string extNumber, string? fileName = null)
    {
        var routePoints = tenant.GetAll<RoutePoint>();
        var routePoint = FindRoutePoint(routePoints, appName, extNumber, fileName);

        // Every loaded route point except the match is disposed here, so the caller owns and must
        // dispose only the one returned.
        routePoints.Where(rp => rp != routePoint)
            .ForEach(rp => rp.Dispose());

        return routePoint;
    }

    private RoutePoint? TryValidateAndSave(XCallFlowApp app, RoutePoint? updatedRp = null, string? nameSuffix = null)
    {
        // Create mode depends only on whether the caller passed a route point; an import whose
        // number or name matches an existing one still runs in create mode.
        var createMode = updatedRp is null;
        using var rp = updatedRp ?? FindRoutePoint(app.Name, app.Number, nameSuffix);

        // if callflow is deleted (not committed to config server current version, but still in the bucket) we should revert it
        if (rp is not null)
            PutInTheBucket(rp);

        // Attribute validation runs first, and custom validation only runs when it passes.
        if (!TryValidateModel(app))
            return null;
        if (!TryCustomValidateModel(app, createMode))
            return null;

        // The audit snapshot is taken before any change, and its presence later decides between an
        // ADD and a MODIFY audit entry.
        var oldAuditData = rp is null ? null : GetAuditData(rp);
        using var tenant = phoneSystem.GetTenant();
        using RoutePoint routePoint = rp ?? tenant.CreateRoutePoint(!string.IsNullOrWhiteSpace(app.Number) ? app.Number : app.Name, string.Empty);
        if (createMode)
        {
            // The application name is stored only when it differs from the number: Name "Sales"
            // with Number "8001" stores "Sales", while Name "Sales" with no number creates route
            // point "Sales" and stores an empty name.
            routePoint.SetProperty(RoutePointProperties.CF_APP_NAME, !string.IsNullOrWhiteSpace(app.Name) && app.Name != routePoint.Number ? app.Name : string.Empty);
            routePoint.SetProperty(ExtensionUtils.ExtensionExtensions.ExtensionAllowLanOnly, true);
        }

        // Routing type, script and groups are applied only when present in the request, which
        // gives Patch its partial-update behaviour.
        if (app.RoutingType is {} routingType)
            routePoint.SetProperty(RoutePointProperties.CF_APP_ROUTING_TYPE, routingType);

        if (app.ScriptCode is {} scriptCode)
            routePoint.ScriptCode = ApplyExtraSpaceIfNeeded(scriptCode, routePoint);

        if (app.Groups is {} groups)
        {
            var modelStack = new ModelStack(ModelState, nameof(XCallFlowApp.Groups));
            membershipService.ToPhoneSystem(modelStack, routePoint, groups);
        }

        // Trunk routing is read from the route point after the update above, so a stored routing
        // type counts when the request does not set one.
        var isTrunkRouting = routePoint.GetProperty(RoutePointProperties.CF_APP_ROUTING_TYPE) == CfaRoutingType.Trunk;
        var trunkId = !isTrunkRouting ? null : app.Trunk?.Id;
        // The trunks currently linked to this route point are needed both to check the requirement
        // below and to decide which links to remove.
        using var trunks = CallFlowAppsService.FindAssignedTrunks(routePoint, this.tenant);
        using var newTrunk = trunkId is null ? null
            : this.tenant.GetByID<ExternalLine>(trunkId.Value);

        if (trunkId is not null && newTrunk is null)
            ModelState.AddModelError(nameof(XCallFlowApp.Trunk), "WARNINGS.XAPI.INVALID");
        // A trunk-routed application needs a trunk, either a new one from the request or one
        // already linked; with routing type left unset and a trunk already linked, a request
        // without a trunk passes.
        if (isTrunkRouting && newTrunk is null && trunks.Length is 0)
            ModelState.AddModelError(nameof(XCallFlowApp.Trunk), "WARNINGS.XAPI.REQUIRED");

        // Only a requested trunk that is not yet linked here is re-linked; re-sending an already
        // linked trunk leaves prevTrunk null.
        var prevTrunk = newTrunk is not null && !trunks.Any(t => t.ID == newTrunk.ID) ? newTrunk : null;
        var prevRp = string.Empty;
        if (prevTrunk is not null)
        {
            // The trunk's run-script value holds the number of the route point it already runs, if
            // any.
            prevRp = prevTrunk.GetProperty(TrunkRunScriptProperty);
            if (!string.IsNullOrEmpty(prevRp))
            {
                using var prevTrunkRp = phoneSystem.GetDNByNumber(prevRp);
                // A trunk can only be taken over when its run-script value is empty or names a DN
                // that no longer exists.
                if (prevTrunkRp is not null)
                    ModelState.AddModelError(nameof(XCallFlowApp.Trunk), "WARNINGS.XAPI.ALREADY_IN_USE");
            }
        }

        if (!ModelState.IsValid)
            return null;

        // Example: linked trunks A and B with request trunk B under trunk routing unlinks only A;
        // trunk routing with no trunk in the request keeps A and B; any other routing type unlinks
        // both.
        var unassignableTrunks = isTrunkRouting
            ? newTrunk is null ? [] : trunks.Where(t => t.ID != newTrunk.ID).ToArray()
            : trunks.ToArray();

        using var batch = phoneSystem.CreateBatch("CFA Save");

        // reset all current asssignments
        routePoint.DeleteProperty("CF_APP_TRUNK");
        routePoint.DeleteProperty(RoutePointProperties.CF_APP_TRUNK_DN.Name);
        var unassignedTrunks = new List<string>();
        foreach (var t in unassignableTrunks)
        {
            // Clearing the run-script value is what detaches a trunk from the application.
            t.SetProperty(TrunkRunScriptProperty, string.Empty);
            unassignedTrunks.Add(t.ToName());
            batch.AppendUpdate(t);
        }

        if (prevTrunk is not null)
        {
            prevTrunk.SetProperty(TrunkRunScriptProperty, routePoint.Number);
            batch.AppendUpdate(prevTrunk);
            // The route point records the trunk's number and takes over the trunk's group
            // membership, so both follow the linked trunk.
            routePoint.SetProperty(RoutePointProperties.CF_APP_TRUNK_DN, prevTrunk.Number);
            membershipService.ToPhoneSystem(new ModelStack(ModelState, nameof(XCallFlowApp.Groups)), routePoint, membershipService.ToXAPI(prevTrunk));
        }

        // These values are read from the route point before the batch is committed, and the audit
        // calls and folder creation after the commit use them.
        var newAuditData = GetAuditData(routePoint);
        var prevTrunkName = prevTrunk is not null ? prevTrunk.ToName() : null;
        var rpNumber = routePoint.Number;
        var audioPath = GetCallFlowAudioPath(routePoint);

        batch.AppendUpdate(routePoint);
        using var result = batch.Commit();

        auditLog.AuditAction(
            oldAuditData is null ? AuditActionType.ADD : AuditActionType.MODIFY,
            AuditType, rpNumber, oldAuditData, newAuditData);

        if (unassignedTrunks.Count > 0)
            auditLog.AuditUpdate(CfgItemType.Trunk, string.Join(" ,", unassignedTrunks), rpNumber, string.Empty, TrunkRunScriptProperty.Name);
        if (prevTrunkName is not null)
            auditLog.AuditUpdate(CfgItemType.Trunk, prevTrunkName, prevRp, rpNumber, TrunkRunScriptProperty.Name);

        // prepare the callflow directory
        Directory.CreateDirectory(audioPath);

        // The route point is loaded again by number, so the caller gets the committed state and
        // must dispose it.
        return this.tenant.GetDNByNumber(rpNumber) as RoutePoint;
    }

    /// <summary>
    /// Builds the snapshot compared in the audit log; only the first group membership is recorded,
    /// or an empty string when there is none.
    /// </summary>
    private Dictionary<string, string> GetAuditData(RoutePoint rp) => new()
    {
        ["AppName"] = rp.GetProperty(RoutePointProperties.CF_APP_NAME),
        ["RoutingType"] = rp.GetProperty(RoutePointProperties.CF_APP_ROUTING_TYPE).ToString(),
        ["ScriptCode"] = rp.ScriptCode,
        ["Number"] = rp.Number,
        ["GroupId"] = membershipService.ToXAPI(rp).FirstOrDefault()?.GroupId?.ToString() ?? string.Empty,
        ["Trunk"] = rp.GetProperty(RoutePointProperties.CF_APP_TRUNK_DN),
    };

    private bool TryCustomValidateModel(XCallFlowApp app, bool createMode)
    {
        // An empty name is only an error when creating; on update it keeps the stored name.
        if (string.IsNullOrEmpty(app.Name))
        {
            if (createMode)
            {
                ModelState.AddModelError(nameof(XCallFlowApp.Name), "WARNINGS.XAPI.REQUIRED");
                return false;
            }
        }
        else
        {
            // The name is used as a folder name under the call flows path, so it must be a valid
            // file name.
            if (!app.Name.IsValidFilename())
            {
                ModelState.AddModelError(nameof(XCallFlowApp.Name), "WARNINGS.XAPI.INVALID");
                return false;
            }

            // check if the audio path exists already with new name
            if (Path.Exists(GetCallFlowAudioPath(app.Name)))
            {
                ModelState.AddModelError(nameof(XCallFlowApp.Name), "WARNINGS.XAPI.ALREADY_IN_USE");
                return false;
            }
        }

        // When the request explicitly sets trunk routing, it must also carry a trunk id.
        if (app.RoutingType is CfaRoutingType.Trunk && app.Trunk?.Id is not { } id)
        {
            ModelState.AddModelError(nameof(XCallFlowApp.Trunk), "WARNINGS.XAPI.REQUIRED");
            return false;
        }

        return true;
    }

    private string GetCallFlowsPath()
        => Path.Combine(CustomProperties.GetPromptsPath(phoneSystem), "Callflows");

    private string GetCallFlowAudioPath(string name)
        => Path.Combine(GetCallFlowsPath(), name);

    private string GetCallFlowAudioPath(RoutePoint rp)
        => GetCallFlowAudioPath(rp.CallFlowAppAudioDir());

    /// <summary>
    /// A missing folder yields an empty list rather than an error; only top-level file names are
    /// returned, without their paths.
    /// </summary>
    private static IEnumerable<string> GetFilenames(string cfdir)
        => !Directory.Exists(cfdir)
            ? Array.Empty<string>()
            : Directory.EnumerateFiles(cfdir)
                .Select(Path.GetFileName)
                .OfType<string>();

    /// <summary>
    /// Get all files used by the Call Flow Application
    /// </summary>
    /// <param name="key">CallFlow app identifier (id)</param>
    /// <response code="200">OK</response>
    /// <response code="404">CallFlow app is not found</response>
    [HttpGet]
    public IActionResult GetFiles([Required] int key)
    {
        using var rp = GetByKey(key);
        if (rp is null)
            return NotFound();

        // An application that has no audio folder yet returns an empty list.
        return Ok(GetFilenames(GetCallFlowAudioPath(rp)));
    }

    /// <summary>
    /// Delete the file that is used by the Call Flow Application
    /// </summary>
    /// <param name="key">CallFlow app identifier (id)</param>
    /// <param name="filename">Filename</param>
    /// <response code="204">Deleted</response>
    /// <response code="404">CallFlow app is not found</response>
    [Authorize(Policy = "Apps.ReadWrite")]
    [HttpPost]
    public IActionResult DeleteFile([Required] int key, [Required][FromODataBody][ValidFilename] string filename)
    {
        using var rp = GetByKey(key);
        if (rp is null)
            return NotFound();

        // No need to create folder if it doesn't exist
        var cfdir = GetCallFlowAudioPath(rp);
        // A missing folder or file both return 404, and a missing folder is not created here.
        if (!Directory.Exists(cfdir))
            return NotFound();

        var filePath = Path.Combine(cfdir, filename);
        if (!Path.Exists(filePath))
            return NotFound();

        System.IO.File.Delete(filePath);

        return NoContent();
    }

    /// <summary>
    /// Upload a file used by the Call Flow Application
    /// </summary>
    /// <param name="key">key: CFA</param>
    /// <response code="204">ok</response>
    /// <remarks>
    /// Sample file:
    ///
    ///     {
    ///        "files.fileInput": "greeting.wav"
    ///     }
    ///
    /// </remarks>
    [Authorize(Policy = "Apps.ReadWrite")]
    [HttpPost("xapi/v1/CallFlowApps({key})/UploadFile")]
    [RequestFormLimits(MultipartBodyLengthLimit = 10 * 1024 * 1024)]
    [ODataIgnored]
    public async Task<IActionResult> UploadFile([Required] int key, [Required] IFormFile fileInput)
    {
        using var rp = GetByKey(key);
        if (rp is null)
            return NotFound();

        var file = fileInput;

        // Checks run in order: valid file name, allowed extension, size of at most 10 MB
        // (10,485,760 bytes), name of at most 50 characters, no existing file with the same name,
        // then the wav header.
        if (!file.FileName.IsValidFilename())
            return BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");

        // only allow specific audio file
        if (!AllowedCfaFileExtensions.IsMatch(Path.GetExtension(file.FileName)))
            return BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");

        // Check the file size and return 400 if the file is greater than the limit
        if (file.Length > 10 * 1024 * 1024) // 10 MB
            return BadRequest("WARNINGS.XAPI.FILE_IS_TOO_LARGE");

        if (file.FileName.Length > 50)
            return BadRequest("WARNINGS.LENGTH_NOT_MORE_50_CHARS");

        // Get the path where it will be stored in the server
        var cfdir = GetCallFlowAudioPath(rp);
        var exiting = GetFilenames(cfdir);
        // Names are compared exactly, so an upload never replaces an existing file.
        if (exiting.Any(el => el == file.FileName))
            return BadRequest("WARNINGS.XAPI.DUPLICATE");

        // Check that a wav file has a supported format, otherwise return 400
        if (file.FileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            // The header is read from its own stream, which is disposed before the save below
            // reads the upload again.
            await using var stream = file.OpenReadStream();
            if (!(WavHeader.TryRead(stream)?.IsSupportedAudio() is true))
                return BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
        }

        // The folder is created only after every check passes, so a rejected upload leaves nothing
        // on disk.
        if (!Directory.Exists(cfdir))
            Directory.CreateDirectory(cfdir);

        // Save file to server
        var filePath = Path.Combine(cfdir, file.FileName);
        await using var saveTo = System.IO.File.Create(filePath);
        await file.CopyToAsync(saveTo);

        return NoContent();
    }

    private static XCallFlowApp? ReadManifest(ZipArchive zipArchive)
    {
        // A package without manifest.xml is not an application package.
        var e = zipArchive.GetEntry("manifest.xml");
        if (e is null)
            return null;

        using var es = e.Open();
        using var sr = new StreamReader(es);

        try
        {
            var manifest = SafeXDocument.Parse(sr.ReadToEnd());
            // The root must be cfd_app_package with child elements; the first extension and first
            // name elements supply the number and name.
            if (manifest.Element("cfd_app_package").HasElements)
            {
                var number = manifest.Descendants("extension").First().Value;
                // The name is cut at its first dot, so "Sales.v2" becomes "Sales".
                var appName = manifest.Descendants("name").First().Value.Split(".")[0];

                return new XCallFlowApp
                {
                    Name = appName,
                    Number = number,
                };
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Carries what an import needs: the application settings, the source file name without its
    /// extension, whether any audio entry would land outside the audio folder, and the audio
    /// entries themselves.
    /// </summary>
    private record struct ExtractedCfa(
        XCallFlowApp App,
        string SourceName,
        bool HasAudioFileOutsideDirectory,
        ZipArchiveEntry[] AudioSources);

    private ExtractedCfa? ExtractCfaFromArchieve(ZipArchive archive)
    {
        var xapi = ReadManifest(archive);
        if (xapi is null) return null;

        // Exactly one file must sit under "Sources/"; none returns null, while more than one makes
        // SingleOrDefault throw, which CreateFromFile turns into a problem response.
        var source = archive.Entries.SingleOrDefault(x => x.FullName.StartsWith("Sources/", StringComparison.Ordinal) && !string.IsNullOrEmpty(x.Name));
        if (source is null) return null;

        xapi.ScriptCode = ReadFullText(source);
        // An imported application always starts with dial-code routing.
        xapi.RoutingType = CfaRoutingType.DialCode;
        if (string.IsNullOrEmpty(xapi.Name) || !xapi.Name.IsValidFilename()) return null;

        var audioDirectoryFullPath = Path.GetFullPath(GetCallFlowAudioPath(xapi.Name));
        // The trailing separator keeps the prefix check below from accepting a sibling folder,
        // e.g. ".../Sales2/" does not start with ".../Sales/".
        if (!audioDirectoryFullPath.EndsWith(Path.DirectorySeparatorChar))
            audioDirectoryFullPath += Path.DirectorySeparatorChar;

        var audioSources = archive.Entries.Where(x => x.FullName.StartsWith("Audio/", StringComparison.Ordinal) && !string.IsNullOrEmpty(x.Name)).ToArray();
        var hasAudioFileOutsideDirectory = audioSources.Any(zipEntry =>
        {
            // Gets the full path to audio file to which the zip file would be extracted
            var destinationPath = Path.GetFullPath(Path.Combine(audioDirectoryFullPath, zipEntry.FullName));

            // Checks the full destination path contains the audio directory full path e.g. to make sure it is not placed in some parent directory with relative path '../../'
            return !destinationPath.StartsWith(audioDirectoryFullPath, StringComparison.OrdinalIgnoreCase);
        });

        return new(xapi, Path.GetFileNameWithoutExtension(source.Name),
            hasAudioFileOutsideDirectory, audioSources);
    }

    /// <summary>
    /// Create CFA from a zip archive, that contains a valid export exported from CallFlowDesigner tool.
    /// </summary>
    /// <param name="fileInput">zip archive with .zip extension</param>
    /// <response code="200">CFA created successfully, returns the application identifier(id) in the body</response>
    /// <response code="400">Bad request, invalid input</response>
    /// <remarks>
    /// Sample file:
    ///
    ///     {
    ///        "fileInput": my_callflow.zip
    ///     }
    ///
    /// </remarks>
    [Authorize(Policy = "Apps.ReadWrite")]
    [HttpPost("xapi/v1/CallFlowApps/CreateFromFile")]
    [ODataIgnored]
    public ActionResult<int> CreateFromFile([Required] IFormFile fileInput)
    {
        try
        {
            var formFile = fileInput;
            // Only the extension is checked here; the archive contents are validated by
            // ExtractCfaFromArchieve.
            if (!formFile.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return BadRequest("WARNINGS.INVALID_CALL_FLOW_FILE");

            using var archive = new ZipArchive(formFile.OpenReadStream(), ZipArchiveMode.Read);

            if (ExtractCfaFromArchieve(archive) is not {} extracted)
                return BadRequest("WARNINGS.INVALID_CALL_FLOW_FILE");

            if (extracted.HasAudioFileOutsideDirectory)
                return BadRequest("WARNINGS.EXTRACTING_OUTSIDE_THE_DESTINATION_DIRECTORY");

            // The source name becomes the name suffix, so the lookup tries "name.source" before
            // the plain name.
            var (newRp, sourceName, _, _) = extracted;

            // delete old audio directory if it exists
            var cfdir = GetCallFlowAudioPath(newRp.Name);
            // The old folder is removed before saving because TryCustomValidateModel rejects a
            // name whose audio folder already exists; this lets a package be imported again under
            // the same name.
            if (Path.Exists(cfdir))
                Directory.Delete(cfdir, recursive: true);

            using var rp = TryValidateAndSave(newRp, null, sourceName);
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // copy the audio files of the archive to the destination
            foreach (var zipEntry in extracted.AudioSources)
            {
                // extract audio file to the CFA folder
                zipEntry.ExtractToFile(Path.Combine(cfdir, zipEntry.Name), overwrite: true);
            }

            // A valid ModelState means TryValidateAndSave returned the reloaded route point.
            return Ok(rp!.ID);
        }
        catch (InvalidDataException)
        {
            // A corrupt or non-zip upload surfaces as InvalidDataException and is reported as an
            // invalid call flow file.
            return BadRequest("WARNINGS.INVALID_CALL_FLOW_FILE");
        }
        catch (Exception ex)
        {
            // Any other failure, including a second source file, returns a problem response with
            // the exception message.
            return Problem(ex.Message);
        }
    }

    private static string ReadFullText(ZipArchiveEntry entry)
    {
        using var es = entry.Open();
        using var sr = new StreamReader(es);

        return sr.ReadToEnd();
    }

    private static string ApplyExtraSpaceIfNeeded(string scriptCode, RoutePoint rp)
    {
        // applying scriptCode value that is already set on a route point.
        if (!string.IsNullOrEmpty(scriptCode) && rp.ScriptCode == scriptCode)
        {
            // if the last compilation failed, we need to toggle a trailing 'space' in the script to notify the server
            // that scriptcode has been modified.
            if (!rp.GetProperty(RoutePointProperties.COMPILATION_SUCCEEDED))
                scriptCode = scriptCode.EndsWith(' ') ? scriptCode[..^1] : scriptCode + " ";
            else
                // if compilation succeeds, we need to update CF_APP_COMPILATION_LAST_SUCCESS property since we cannot update startVersion,
                // which is readonly property upon RoutePoint creation
                rp.SetProperty(RoutePointProperties.COMPILATION_LAST_SUCCESS, DateTimeOffset.Now);
        }

        return scriptCode;
    }

    /// <summary>
    /// Runs before the route point is deleted and also removes audio folders and trunk links that
    /// belonged to it.
    /// </summary>
    protected override void OnBeforeDelete(IOMTransaction batch, RoutePoint model)
    {
        base.OnBeforeDelete(batch, model);

        // delete the audio directories that no longer belong to a route point
        HashSet<string> rpNumbers = [];

        using (var routePoints = phoneSystem.GetRoutePoints().GetDisposer())
        {
            foreach (var el in routePoints)
            {
                if (el.ID == model.ID)
                    continue;

                // Only the audio folders of the remaining route points are kept.
                rpNumbers.Add(el.CallFlowAppAudioDir());
            }
        }

        var callflows = GetCallFlowsPath();
        if (Directory.Exists(callflows))
        {
            foreach (var dir in Directory.EnumerateDirectories(callflows))
            {
                if (rpNumbers.Contains(Path.GetFileName(dir))) continue;
                // Every folder not owned by a remaining route point is removed, including
                // leftovers from earlier deletions, not only this application's folder.
                Directory.Delete(dir, true);
            }
        }

        using var trunks = CallFlowAppsService.FindAssignedTrunks(model, tenant);
        if (trunks.Length > 0)
        {
            // Trunk unlinking commits in its own batch, separate from the delete batch passed in.
            using var trunksBatch = phoneSystem.CreateBatch("CFA Unlink trunks");

            var unassignedTrunks = new List<string>();
            foreach (var t in trunks)
            {
                t.SetProperty(TrunkRunScriptProperty, string.Empty);
                unassignedTrunks.Add(t.ToName());
                trunksBatch.AppendUpdate(t);
            }

            using var result = trunksBatch.Commit();

            // All unlinked trunks are audited in one entry as going from the deleted route point's
            // number to empty.
            auditLog.AuditUpdate(CfgItemType.Trunk, string.Join(" ,", unassignedTrunks), model.Number, string.Empty, TrunkRunScriptProperty.Name);
        }
    }

    /// <summary>
    /// The trunk property that names the route point a trunk runs; setting it links the trunk and
    /// clearing it unlinks it.
    /// </summary>
    private static readonly StringParameterObj TrunkRunScriptProperty = CallFlowAppsService.TrunkRunScriptProperty;
    /// <summary>
    /// Allows only .wav, .txt, .json and .csv, in any letter case, matched against the whole
    /// extension including its dot.
    /// </summary>
    static readonly Regex AllowedCfaFileExtensions = new(@"^\.(wav|txt|json|csv)$", RegexOptions.IgnoreCase);
}
