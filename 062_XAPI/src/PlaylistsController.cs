/*
 * Exposes one tenant's hold-music playlists as an admin OData resource and keeps each playlist's
 * record in step with a folder of .wav files under the phone system's prompt path. Every action
 * first looks the playlist up by its Source, case-insensitively, and disposes it when the request
 * ends. Source is both the public name and the folder name, so a rename moves the folder, and a
 * delete removes the folder and then the record. File upload, download and removal resolve paths
 * through the same folder helper. The shared Retry helper gives folder moves and deletes several
 * attempts.
 */
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed partial class PlaylistsController : ODataController
    {
        private readonly IRequestAudit _auditLog;
        private readonly IPhoneSystem _phoneSystem;
        private readonly ITenant _tenant;

        /// <summary>
        /// Read once, when the controller is built; if the parameter is null, every playlist has no
        /// folder path and file actions answer PLAYLIST_NO_SOURCE.
        /// </summary>
        private readonly string _ivrPromptPath;
        /// <summary>
        /// Static and shared across requests; it matches only top-level .wav files in a folder and
        /// ignores case, so "A.WAV" is listed too.
        /// </summary>
        private static readonly Matcher WavFileMatcher = MatcherByPattern("*.wav");

        /// <summary>
        /// Names must be one or more ASCII letters or digits, so a name can never hold a separator
        /// or dot and always stays a single folder segment.
        /// </summary>
        [GeneratedRegex("^[a-zA-Z0-9]+$", RegexOptions.Compiled)]
        private static partial Regex FileNameRegex();

        public PlaylistsController(IRequestAudit auditLog, IPhoneSystem phoneSystem, ITenant tenant)
        {
            _auditLog = auditLog;
            _phoneSystem = phoneSystem;
            _tenant = tenant;
            _ivrPromptPath = _phoneSystem.GetParameterValue(ParameterDefinitions.IvrPromptPath.Name);
        }

        /// <summary>
        /// List Playlist Aliases. To manage the Playlist files, please refer to Files action.
        /// </summary>
        /// <response code="403">No permissions for User</response>
        [EnableQuery]
        public ActionResult<IEnumerable<XPlaylist>> Get()
        {
            using var playlists = GetPlaylists();
            // ToList runs the projection before the using block disposes the playlists.
            return Ok(playlists.Select(ToXAPI).ToList());
        }

        /// <summary>
        /// Get a specific Playlist Alias. To manage the Playlist files, please refer to Files group.
        /// </summary>
        /// <response code="404">Playlist is not found</response>
        public ActionResult<XPlaylist> Get([Required] string key)
        {
            // The key is matched against Source, ignoring case, so "Music1" finds a playlist
            // stored as "music1".
            using var playlist = GetPlaylistBySource(key);
            return playlist == null ? NotFound() : ToXAPI(playlist);
        }

        /// <summary>
        /// Create a Playlist Alias. To manage the Playlist files, please refer to Files group.
        /// </summary>
        /// <response code="201">Created</response>
        /// <response code="400">Request is invalid</response>
        public async Task<ActionResult> Post([FromBody][Required] Delta<XPlaylist> delta)
        {
            // The new playlist gets a unique internal Name here; its Source comes from the delta
            // in ValidateAndSave.
            using var playlist = CreatePlaylist();
            return await ValidateAndSave(playlist, delta, true);
        }

        /// <summary>
        /// Update partially a Playlist Alias. To manage the Playlist files, please refer to Files group.
        /// </summary>
        /// <response code="400">Request is invalid</response>
        /// <response code="404">Playlist is not found</response>
        public async Task<ActionResult> Patch([Required] string key, [FromBody][Required] Delta<XPlaylist> delta)
        {
            using var playlist = GetPlaylistBySource(key);
            if (playlist == null)
            {
                return NotFound();
            }
            return await ValidateAndSave(playlist, delta, false);
        }

        /// <summary>
        /// Delete a Playlist Alias.
        /// </summary>
        /// <response code="404">Playlist is not found</response>
        /// <response code="400">Playlist cannot be deleted because it is in use</response>
        public async Task<ActionResult> Delete([Required] string key)
        {
            using var playlist = GetPlaylistBySource(key);
            if (playlist == null)
            {
                return NotFound();
            }
            // A playlist counts as in use when its pipe-style prompt name appears among the used
            // prompts; the check runs before anything is deleted, so a refusal leaves the folder
            // and record untouched.
            if (_phoneSystem.GetUsedPrompts().Select(inUse => inUse.PromptName).Contains(GetPromptName(playlist)))
            {
                return BadRequest("WARNINGS.XAPI.PLAYLIST_IN_USE");
            }
            var fullSourcePath = GetFullSourcePath(playlist);
            if (Directory.Exists(fullSourcePath))
            {
                // The folder goes first, so if every Retry attempt fails the exception escapes and
                // the record is kept.
                await Retry(() => Directory.Delete(fullSourcePath, true));
            }
            playlist.Delete();
            _auditLog.AuditDelete(CfgItemType.AudioFeed, key);
            return NoContent();
        }

        /// <summary>
        /// The multipart limit is 10485760 bytes, which is 10 × 1024 × 1024.
        /// </summary>
        [RequestFormLimits(MultipartBodyLengthLimit = 10485760L)]
        [HttpPost("xapi/v1/Playlists/{key}/Files")]
        [ODataIgnored]
        public ActionResult UploadToFiles([Required][FromRoute] string key, [Required] IFormFile file)
        {
            if (!CustomPromptsController.IsValidMediaFile(file))
            {
                return StatusCode(StatusCodes.Status415UnsupportedMediaType);
            }
            using var playlist = GetPlaylistBySource(key);
            if (playlist == null)
            {
                return NotFound();
            }
            var sourcePath = GetFullSourcePath(playlist);
            if (sourcePath == null)
            {
                return Problem("WARNINGS.XAPI.PLAYLIST_NO_SOURCE");
            }
            // GetFileName drops any client-supplied directory part, so "x/y.wav" becomes "y.wav".
            var fileName = Path.GetFileName(file.FileName);
            var filePath = Path.GetFullPath(Path.Combine(sourcePath, fileName ?? string.Empty));
            // Trimming the trailing separator lets this be compared with GetDirectoryName, which
            // never returns one.
            var fullSourcePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath));
            // A name such as ".." survives GetFileName but resolves to the parent folder, so its
            // directory differs from the playlist folder and the request gets 400.
            if (string.IsNullOrEmpty(fileName)
                || !string.Equals(Path.GetDirectoryName(filePath), fullSourcePath, StringComparison.Ordinal))
            {
                ModelState.AddModelError(nameof(file), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
            // The folder may not exist yet for a playlist without files; CreateDirectory does
            // nothing if it already does.
            Directory.CreateDirectory(sourcePath);
            using var fileStream = file.OpenReadStream();
            using var localFile = System.IO.File.Create(filePath);
            fileStream.CopyTo(localFile);
            _auditLog.AuditAction(AuditActionType.Edit, CfgItemType.AudioFeed, playlist.Source);
            return NoContent();
        }

        [HttpPost]
        public IActionResult DeletePlaylistFile([Required][FromODataBody][LongString] string playlistKey, [Required][FromODataBody][ValidFilename] string fileName)
        {
            using var playlist = GetPlaylistBySource(playlistKey);
            if (playlist == null)
            {
                return NotFound();
            }
            // DeleteFiles returns null on success, which becomes 204 here.
            return DeleteFiles(playlist, [fileName]) ?? NoContent();
        }

        [HttpGet]
        [AllowTokenInQuery]
        public IActionResult DownloadPlaylistFile([Required][LongString] string playlistKey, [Required] string fileName)
        {
            // The name is checked before the playlist is looked up, so an invalid name gets 400
            // even when the playlist does not exist.
            if (!Utilities.IsValidFilename(fileName))
            {
                ModelState.AddModelError(nameof(fileName), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
            using var playlist = GetPlaylistBySource(playlistKey);
            if (playlist == null)
            {
                return NotFound();
            }
            var sourcePath = GetFullSourcePath(playlist);
            if (sourcePath == null)
            {
                return BadRequest("WARNINGS.XAPI.PLAYLIST_NO_SOURCE");
            }
            string filePath = Path.Combine(sourcePath, fileName);
            if (!System.IO.File.Exists(filePath) || GetFiles(playlist).FirstOrDefault(path => EqualsIgnoreCase(path, fileName)) == null)
            {
                return NotFound(filePath);
            }
            try
            {
                // The third argument sets the download name the client sees.
                return PhysicalFile(filePath, "audio/x-wav", Path.GetFileName(fileName));
            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }
        }

        private IArrayDisposer<AudioFeed> GetPlaylists()
        {
            return _phoneSystem.GetAllPlaylists(_tenant).GetDisposer();
        }

        /// <summary>
        /// Callers own the returned feed and dispose it with using; null means no Source matched.
        /// </summary>
        private AudioFeed GetPlaylistBySource(string source)
        {
            return _phoneSystem.GetAllPlaylists(_tenant)
                .ExtractFirstOrDefault(p => EqualsIgnoreCase(p.Source, source));
        }

        private async Task<ActionResult> ValidateAndSave(AudioFeed playlist, Delta<XPlaylist> delta, bool isNew)
        {
            var model = delta.GetInstance();
            // A snapshot taken before any change, so the audit entry can record old and new
            // values; a new playlist has none.
            var original = isNew ? null : ToXAPI(playlist);
            if (!TryValidateModel(model) || !TryValidateModelCustom(model, playlist))
            {
                return BadRequest(ModelState);
            }
            // Captured before Source changes so that a rename can find and move the old folder.
            // For a new playlist Source is empty, the path is null, Directory.Exists(null) is
            // false, and no move happens.
            var oldSourcePath = GetFullSourcePath(playlist);
            if (model.Name != null)
            {
                playlist.Source = model.Name;
            }
            if (model.AutoGain.HasValue)
            {
                playlist.AutoGain = model.AutoGain.Value;
            }
            // Type is rewritten only when Shuffle is sent or the type is still None. A new
            // playlist without Shuffle becomes OrderedFiles; Shuffle=false also gives
            // OrderedFiles, and Shuffle=true gives RandomFiles.
            if (model.Shuffle.HasValue || playlist.Type == AudioFeedType.None)
            {
                playlist.Type = model.Shuffle == true ? AudioFeedType.RandomFiles : AudioFeedType.OrderedFiles;
            }
            if (model.MaxVolumePercent.HasValue)
            {
                playlist.MaxVolume = model.MaxVolumePercent.Value;
            }
            var newSourcePath = GetFullSourcePath(playlist);
            if (newSourcePath == null)
            {
                return BadRequest("WARNINGS.XAPI.PLAYLIST_NO_SOURCE");
            }
            // On a rename from "a" to "b", the folder Playlist/a moves to Playlist/b, and any
            // folder left at the old path is removed; both steps get retries.
            if (newSourcePath != oldSourcePath && Directory.Exists(oldSourcePath))
            {
                await Retry(() => Directory.Move(oldSourcePath, newSourcePath));
                await Retry(() =>
                {
                    if (!EqualsIgnoreCase(oldSourcePath, newSourcePath) && Directory.Exists(oldSourcePath))
                    {
                        Directory.Delete(oldSourcePath, true);
                    }
                });
            }
            if (model.Files != null)
            {
                // Files is the list of names to keep. With a.wav and b.wav on disk and Files
                // ["a.wav"], only b.wav is deleted; an empty list deletes every .wav file, while
                // omitting Files leaves them all.
                var filesToDelete = GetFiles(playlist)
                    .Where(file => !model.Files.Contains(file))
                    .ToArray();
                var error = DeleteFiles(playlist, filesToDelete);
                if (error != null)
                {
                    return error;
                }
            }
            // The record is saved only after the folder work succeeds, so a failed move or delete
            // leaves the stored playlist unchanged.
            playlist.Save();
            _auditLog.AuditAction(
                isNew ? AuditActionType.New : AuditActionType.Edit,
                CfgItemType.AudioFeed,
                playlist.Source,
                original,
                model);
            if (isNew)
            {
                // Reloading by Source returns the stored state rather than the in-memory object.
                using var created = GetPlaylistBySource(playlist.Source);
                return created != null
                    ? Created(ToXAPI(created))
                    : throw new Exception($"Could not create playlist {nameof(AudioFeed)} '{playlist.Source}'");
            }
            return NoContent();
        }

        private bool TryValidateModelCustom(XPlaylist model, AudioFeed playlist)
        {
            // Name is checked only when the client sends it. The conflict test skips the playlist
            // being edited, so changing only the case of its own name is allowed.
            if (model.Name != null)
            {
                if (!FileNameRegex().IsMatch(model.Name))
                {
                    ModelState.AddModelError(nameof(model.Name), "WARNINGS.XAPI.INVALID");
                    return false;
                }
                using var conflictingAudioFeed = _phoneSystem.GetAllPlaylists(_tenant)
                    .ExtractFirstOrDefault(p => p.Name != playlist.Name && EqualsIgnoreCase(p.Source, model.Name));
                if (conflictingAudioFeed != null)
                {
                    ModelState.AddModelError(nameof(model.Name), "WARNINGS.XAPI.ALREADY_IN_USE");
                    return false;
                }
            }
            return true;
        }

        private XPlaylist ToXAPI(AudioFeed playlist)
        {
            return new()
            {
                Name = playlist.Source,
                Shuffle = playlist.Type == AudioFeedType.RandomFiles,
                AutoGain = playlist.AutoGain,
                MaxVolumePercent = playlist.MaxVolume,
                RepositoryPath = GetFullSourcePath(playlist),
                PromptName = GetPromptName(playlist),
                Files = GetFiles(playlist),
            };
        }

        private string[] GetFiles(AudioFeed playlist)
        {
            string sourcePath = GetFullSourcePath(playlist);
            if (!Directory.Exists(sourcePath))
            {
                return [];
            }
            // The matcher yields paths relative to the folder, so the results are plain file names
            // that can be compared with client-supplied names.
            return WavFileMatcher.Execute(new DirectoryInfoWrapper(new DirectoryInfo(sourcePath)))
                .Files
                .Select(file => file.Path)
                .ToArray();
        }

        private string GetFullSourcePath(AudioFeed playlist)
        {
            // For example, Source "music1" maps to the prompt path plus "Playlist/music1"; an
            // empty Source or a missing prompt path gives null.
            return !string.IsNullOrEmpty(playlist?.Source) && _ivrPromptPath != null
                ? Path.Combine(_ivrPromptPath, "Playlist", playlist.Source)
                : null;
        }

        private ActionResult DeleteFiles(AudioFeed playlist, string[] fileNames)
        {
            // An empty list returns at once, so no audit entry is written when nothing is removed.
            if (fileNames.Length == 0)
            {
                return null;
            }
            var sourcePath = GetFullSourcePath(playlist);
            if (sourcePath == null)
            {
                return BadRequest("WARNINGS.XAPI.PLAYLIST_NO_SOURCE");
            }
            var filePaths = fileNames.Select(fileName => Path.Combine(sourcePath, fileName));
            // Every path is checked before any file is deleted, so one missing name gives 404 with
            // that path and deletes nothing.
            var nonExistingFile = filePaths.FirstOrDefault(filePath => !System.IO.File.Exists(filePath));
            if (nonExistingFile != null)
            {
                return NotFound(nonExistingFile);
            }
            filePaths.ForEach(System.IO.File.Delete);
            _auditLog.AuditAction(AuditActionType.Edit, CfgItemType.AudioFeed, playlist.Source);
            return null;
        }

        private AudioFeed CreatePlaylist()
        {
            var playlist = _phoneSystem.CreateAudioFeed();
            string[] existingNames;
            using (var existingPlaylists = GetPlaylists())
            {
                existingNames = existingPlaylists.Select(playlist => playlist.Name).ToArray();
            }
            // The first unused number is taken: with numbers 0 and 1 already used, the new
            // playlist gets number 2.
            int i = 0;
            do
            {
                playlist.Name = $"tcxplaylist{i++}";
            } while (existingNames.Contains(playlist.Name));
            return playlist;
        }

        private static Matcher MatcherByPattern(string pattern)
        {
            Matcher matcher = new(StringComparison.OrdinalIgnoreCase);
            matcher.AddIncludePatterns([pattern]);
            return matcher;
        }

        /// <summary>
        /// The helper makes up to five attempts with 500 ms between them, about 2 seconds of
        /// waiting in total. Success stops the loop, and the last failure is rethrown to the
        /// caller.
        /// </summary>
        private static async Task Retry(Action action, int totalTries = 5, int timeoutMSec = 500)
        {
            for (int i = 0; i < totalTries; i++)
            {
                try
                {
                    action.Invoke();
                    break;
                }
                catch
                {
                    if (i == totalTries - 1)
                    {
                        throw;
                    }
                    await Task.Delay(timeoutMSec);
                }
            }
        }

        private static bool EqualsIgnoreCase(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The name takes the named-pipe path form so it can be compared with the names
        /// GetUsedPrompts reports in Delete.
        /// </summary>
        private static string GetPromptName(AudioFeed playlist) => @"\\.\pipe\" + playlist.Name;
    }
}
