/*
 * Serves the prompt set endpoints. Each action looks up a PromptSet through the phone system, then
 * reads or changes it, saves it and records the change with the auditor. The reader service turns
 * PromptSet objects into the XPromptSet shape that clients receive. The active set is not a flag
 * on the set but a phone system parameter that holds a folder name, so GetActive, Delete and
 * SetActive all compare set folders against that parameter. Prompt files live on disk under the
 * directory derived from a set's folder, and GetPromptFilePath is the only route from a set ID and
 * prompt ID to such a file for download, upload, play and record.
 */
using _BRIVOLIA.AuditLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Formatter;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Validators;
using SOLLAVEX.Configuration;
using XAPI.Wizards;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize]
    public partial class PromptSetsController : ODataController
    {
        /// <summary>
        /// Source of prompt sets and parameters, and the place where new sets are created and
        /// system calls are placed.
        /// </summary>
        private readonly IPhoneSystem _phoneSystem;
        /// <summary>
        /// Applies OData query options to the set list and converts a single PromptSet into its
        /// XPromptSet form.
        /// </summary>
        private readonly IReaderService<PromptSet, XPromptSet> _reader;
        private readonly _BRIVOLIA.AuditLog.IRequestAudit _auditor;
        /// <summary>
        /// Fallback set, looked up by exact name. GetActive returns it when no set owns the active
        /// folder, and Delete makes it active before removing the currently active set.
        /// </summary>
        private const string DEFAULT_PROMPT_SET_NAME = "Standard English Prompts Set";

        public PromptSetsController(IPhoneSystem phoneSystem, IReaderService<PromptSet, XPromptSet> reader, _BRIVOLIA.AuditLog.IRequestAudit auditor)
        {
            _phoneSystem = phoneSystem;
            _reader = reader;
            _auditor = auditor;
        }

        #region Public endpoints 

        /// <summary>
        /// Retrieves all prompt sets, minus the prompt files
        /// </summary>
        [HttpGet]
        [EnableQuery]
        public IEnumerable<XPromptSet> Get(ODataQueryOptions<XPromptSet> queryOptions)
        {
            // The query options are passed through, so filtering and paging are done by the reader
            // as it builds the list.
            return _reader.Get(queryOptions);
        }

        /// <summary>
        /// Retrieves a prompt set, minus the prompt files
        /// </summary>
        [HttpGet]
        public ActionResult<XPromptSet> Get([Required] int key)
        {
            // Sets from the phone system are disposed through using here and in the other actions;
            // ToXAPI runs inside that scope, before disposal.
            using var set = FindById(key);
            return set == null
                ? NotFound()
                : Ok(_reader.ToXAPI(set));
        }

        /// <summary>
        /// Retrieves the active prompt set, minus the prompt files
        /// </summary>
        [HttpGet]
        public ActionResult<XPromptSet> GetActive()
        {
            // The parameter holds the folder name of the active set, not its ID.
            string currentPromptFolder = GetActivePromptSetFolder();
            PromptSet set = FindPromptSet(set => set.Folder == currentPromptFolder);
            // When the parameter is empty or names a folder that no set has, the default set is
            // returned instead; NotFound only happens if that set is missing too.
            if (set == null)
            {
                set = FindPromptSet(set => set.PromptSetName == DEFAULT_PROMPT_SET_NAME);
            }
            // Disposes whichever of the two lookups succeeded; a null set is allowed by using.
            using (set)
                return set != null
                    ? Ok(_reader.ToXAPI(set))
                    : NotFound();
        }

        /// <summary>
        /// Retrieves prompts contained in a prompt set, specified by its ID
        /// </summary>
        [HttpGet]
        [EnableQuery]
        public ActionResult<IEnumerable<XPrompt>> GetPrompts([Required] int key)
        {
            using var set = FindById(key);
            // A set whose Prompts is null yields an empty array, so clients always receive a
            // collection.
            return set == null
                ? NotFound()
                : Ok(_reader.ToXAPI(set).Prompts ?? Array.Empty<XPrompt>());
        }

        /// <summary>
        /// Updates an existing prompt set using only the supplied property values
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "X.Admin")]
        public ActionResult Patch([Required] int key, [Required][FromBody] Delta<XPromptSet> delta)
        {
            // GetInstance gives an XPromptSet with the delta applied; a property that was not sent
            // stays null, which is read below as "not supplied".
            var overrides = delta.GetInstance();
            // Only UseAlternateNumberPronunciation is copied into the model that is validated and
            // applied; any other property in the patch body is ignored.
            var validationModel = new XPromptSet
            {
                UseAlternateNumberPronunciation = overrides.UseAlternateNumberPronunciation,
            };
            if (!TryValidateModel(validationModel))
            {
                return BadRequest(ModelState);
            }
            // Validation runs before the lookup, so an invalid body returns 400 even when the key
            // does not exist.
            using var dispset = FindById(key);
            if (dispset == null)
            {
                return NotFound();
            }
            // Snapshot taken before the change so the audit can show old and new values side by
            // side.
            var originalSet = _reader.ToXAPI(dispset);
            if (validationModel.UseAlternateNumberPronunciation.HasValue)
            {
                dispset.UseAlternateNumberPronunciation = validationModel.UseAlternateNumberPronunciation.Value;
            };
            // Save and the audit run even when no value was supplied.
            dispset.Save();
            _auditor.AuditUpdate(CfgItemType.PromptSet, dispset.PromptSetName, originalSet, validationModel);

            return NoContent();
        }

        /// <summary>
        /// Deletes a prompt set based on the supplied ID
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "X.Admin")]
        public ActionResult Delete([Required] int key)
        {
            using var set = FindById(key);
            if (set == null)
            {
                return NotFound();
            }
            // Removing the active set would leave the parameter pointing at a deleted folder, so
            // the default set is made active first. If that set is missing, or SetActivePrompt
            // returns false (empty folder or failed parameter write), the action returns Problem
            // and nothing is deleted.
            if (set.Folder == GetActivePromptSetFolder())
            {
                using var defaultSet = FindPromptSet(set => set.PromptSetName == DEFAULT_PROMPT_SET_NAME);
                if (defaultSet == null || !SetActivePrompt(defaultSet))
                {
                    return Problem("Could not delete active prompt set: default prompt set is either absent or active or invalid.");
                }
            }
            // The configuration record is removed first; the recursive delete then removes every
            // file and subfolder under the set's directory.
            set.Delete();
            if (!string.IsNullOrEmpty(set.Folder))
            {
                Directory.Delete(
                    ConfigurationManagementModel.CustomProperties.GetPromptSetDir(_phoneSystem, set.Folder),
                    recursive: true
                );
            }
            _auditor.AuditDelete(CfgItemType.PromptSet, set.PromptSetName);
            return NoContent();
        }

        /// <summary>
        /// Sets the indicated prompt set as the active one
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "X.Admin")]
        public ActionResult SetActive([Required] int key)
        {
            using var set = FindById(key);
            if (set == null)
            {
                return NotFound();
            }
            // SetActivePrompt returns false when the set has no folder or the parameter write
            // fails; Problem turns that into a 500 response.
            if (!SetActivePrompt(set))
            {
                return Problem("Prompt set is either active or invalid.");
            }
            return NoContent();
        }

        /// <summary>
        /// Sets the indicated prompt set to use the alternate number pronunciation
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "X.Admin")]
        public ActionResult SetAlternatePronunciation([Required] int key, [Required][FromODataBody] bool alternatePronunciation)
        {
            using var set = FindById(key);
            if (set == null)
            {
                return NotFound();
            }
            // The old value is kept for the audit. Both values are cast to bool? and passed with
            // the property label "AlternatePronunciation".
            var originalModeValue = set.UseAlternateNumberPronunciation;
            set.UseAlternateNumberPronunciation = alternatePronunciation;
            set.Save();
            _auditor.AuditUpdate(CfgItemType.PromptSet, set.PromptSetName, (bool?)originalModeValue, (bool?)alternatePronunciation, "AlternatePronunciation");
            return NoContent();
        }

        /// <summary>
        /// Copies indicated prompt set as a brand new one, with information overrides given in addition 
        /// </summary>
        /// <remarks>
        /// Allowed `overrides` properties: `PromptSetName`
        /// </remarks>
        [HttpPost]
        [Authorize(Policy = "X.Admin")]
        public ActionResult<XPromptSet> Copy([Required] int key, [Required][FromODataBody] XPromptSet overrides)
        {
            // Only the new name is required; a missing name returns 400 with the REQUIRED key.
            if (overrides.PromptSetName == null)
            {
                ModelState.AddModelError(nameof(overrides.PromptSetName), "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }
            // The whole list of sets is held in one using block. It serves both the name
            // uniqueness check and the lookup of the source set, and stays alive until the action
            // ends.
            using var phoneSystem = _phoneSystem.GetPromptSets().GetDisposer();
            // The name comparison is exact and case-sensitive. Because it runs before the source
            // lookup, a taken name returns 400 even for a key that does not exist.
            if (phoneSystem.Any(ps => ps.PromptSetName == overrides.PromptSetName))
            {
                ModelState.AddModelError("PromptSetName", "WARNINGS.XAPI.DUPLICATE");
                return BadRequest(ModelState);
            }
            var originalPromptSet = phoneSystem.Where(ps => ps.ID == key).FirstOrDefault();
            if (originalPromptSet == null)
            {
                return NotFound();
            }
            // The new set gets a fresh GUID string as its folder, which also becomes the ID
            // written into its metadata.
            var folder = Guid.NewGuid().ToString();
            var originalDirectory = ConfigurationManagementModel.CustomProperties.GetPromptSetDir(_phoneSystem, originalPromptSet.Folder);
            var newDirectory = ConfigurationManagementModel.CustomProperties.GetPromptSetDir(_phoneSystem, folder);
            //prompt sets copying directories & files
            Directory.CreateDirectory(newDirectory);
            foreach (string dirPath in Directory.GetDirectories(originalDirectory, "*", SearchOption.AllDirectories))
            {
                // Each path is mapped by replacing the source directory prefix with the new one,
                // e.g. <source>/sub becomes <new>/sub. The new folder and its subfolders are created
                // before any file is copied so the targets exist.
                Directory.CreateDirectory(dirPath.Replace(originalDirectory, newDirectory));
            }

            foreach (string newPath in Directory.GetFiles(originalDirectory, "*.*", SearchOption.AllDirectories))
            {
                // Files go to the same relative place under the new directory; overwrite is true.
                System.IO.File.Copy(newPath, newPath.Replace(originalDirectory, newDirectory), true);
            }
            // The metadata is read from the source directory. Its ID and name are changed in
            // memory and written back into the "info" element of the same document, which is then
            // saved over the copied SetInfo.xml; FileMode.Create replaces the copied file's
            // contents.
            var newPromptSetMetadataPath = System.IO.Path.Combine(originalDirectory, "SetInfo.xml");
            var newPromptSetMetadata = XDocument.Load(newPromptSetMetadataPath);
            ConfigurationManagementModel.PromptItems setInfo = ConfigurationManagementModel.PromptItems.FromXML(newPromptSetMetadata.Root);
            setInfo.ID = folder;
            setInfo.Name = overrides.PromptSetName;
            setInfo.SaveInfo(newPromptSetMetadata.Root.Element("info"));
            var promptSetMetadataCopyPath = System.IO.Path.Combine(newDirectory, "SetInfo.xml");
            using (var destinationFile = new FileStream(promptSetMetadataCopyPath, FileMode.Create))
            {
                newPromptSetMetadata.Save(destinationFile);
            }
            // Language and culture come from the source. The type comes from the override, else
            // the source. Alternate pronunciation comes from the override, else false, so it is
            // not inherited. Description and version are copied.
            using var newPromptSet = _phoneSystem.CreatePromptSet(overrides.PromptSetName, folder, originalPromptSet.LanguageCode, originalPromptSet.CultureCode);
            newPromptSet.PromptSetType = overrides.PromptSetType ?? originalPromptSet.PromptSetType;
            newPromptSet.Description = originalPromptSet.Description;
            newPromptSet.UseAlternateNumberPronunciation = overrides.UseAlternateNumberPronunciation ?? false;
            newPromptSet.Version = originalPromptSet.Version;
            // Each prompt is recreated through the new set with the same ID, file name and
            // transcription; the file names stay valid because the files were copied into the new
            // folder. A null Prompts list gives an empty array.
            newPromptSet.Prompts = (originalPromptSet.Prompts ?? Array.Empty<Prompt>())
                .Select(x =>
                {
                    Prompt copy = newPromptSet.CreatePrompt();
                    copy.Filename = x.Filename;
                    copy.ID = x.ID;
                    copy.Transcription = x.Transcription;
                    return copy;
                })
                .ToArray();
            newPromptSet.Save();
            // The copy is audited as a CREATE whose text names both the new and the source set.
            _auditor.AuditAction(_BRIVOLIA.AuditLog.AuditActionType.CREATE, CfgItemType.PromptSet, $"{overrides.PromptSetName} - copy from {originalPromptSet.PromptSetName}");

            // Returns 201 with the new set in client form.
            return Created(_reader.ToXAPI(newPromptSet));
        }

        /// <summary>
        /// Downloads a given prompt synchornizously
        /// </summary>
        [HttpGet("xapi/v1/PromptSets({key})/DownloadPrompt")]
        [ODataIgnored]
        [AllowTokenInQuery("access_token")]
        public ActionResult DownloadPrompt([Required][FromRoute] int key, [Required][FromQuery] string promptId)
        {
            // Null covers an unknown set, a set with no folder and a prompt ID the set does not
            // list; all become 404.
            string filename = GetPromptFilePath(key, promptId);
            if (filename == null)
            {
                return NotFound();
            }
            // The FileStreamResult takes the stream and disposes it after writing the response;
            // FileDownloadName sends the file as an attachment under its on-disk name.
            var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            return new FileStreamResult(stream, "application/octet-stream")
            {
                FileDownloadName = Path.GetFileName(filename)
            };
        }

        /// <summary>
        /// Uploads a prompt synchronously
        /// </summary>
        /// <remarks>`promptId` refers to a IVR prompt (such as IVR announcement, queue announcement or hold music).</remarks>
        [HttpPost("xapi/v1/PromptSets({key})/UploadPrompt")]
        [RequestFormLimits(MultipartBodyLengthLimit = 10485760L)]
        [ODataIgnored]
        [Authorize(Policy = "X.Admin")]
        public ActionResult UploadPrompt([Required][FromRoute] int key, [Required][FromQuery] string promptId, [Required] IFormFile file)
        {
            // Only a prompt the set already lists can be replaced; nothing here adds a new prompt.
            // The form limit caps the multipart body at 10485760 bytes (10 MiB).
            string filename = GetPromptFilePath(key, promptId);
            if (filename == null)
            {
                return NotFound();
            }

            using (var uploadedFile = file.OpenReadStream())
            {
                // An unreadable header makes TryRead return null, which counts as unsupported. The
                // position is reset so the copy below starts at the first byte, header included.
                var isSupportedAudio = WavHeader.TryRead(uploadedFile)?.IsSupportedAudio(SupportedAudioCheckReason.SYSTEM_PROMPT) ?? false;
                uploadedFile.Position = 0;
                // Both checks must pass: a .wav extension and a header the system accepts for
                // prompts.
                if (!IsAudioFile(file.FileName) || !isSupportedAudio)
                {
                    return BadRequest("WARNINGS.SUPPORTED_MEDIA_FORMAT_WAV");
                }
                // FileMode.Truncate requires the prompt file to already exist on disk.
                using (var localFile = new FileStream(filename, FileMode.Truncate))
                {
                    uploadedFile.CopyTo(localFile);
                    return NoContent();
                }
            }
        }

        /// <summary>
        /// Plays a given prompt in the indicated extension via system call queue
        /// </summary>
        [HttpPost]
        public ActionResult PlayPrompt([Required] int key, [Required][FromODataBody][LongString] string promptId, [Required][FromODataBody][ShortString] string extension)
        {
            // Unlike RecordPrompt, this action has no admin policy, so any authorized user may
            // play a prompt.
            return HandlePromptBySystemCall("PlayFile", key, promptId, extension);
        }

        /// <summary>
        /// Records a given prompt in the indicated extension via system call queue
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "X.Admin")]
        public ActionResult RecordPrompt([Required] int key, [Required][FromODataBody][LongString] string promptId, [Required][FromODataBody][ShortString] string extension)
        {
            // Same path as PlayPrompt, differing only in the call type name and the admin policy.
            return HandlePromptBySystemCall("RecordFile", key, promptId, extension);
        }

        #endregion Public endpoints

        #region Private 

        /// <summary>
        /// Resolves the prompt to its full file path and passes it, with the extension, to MakeCall
        /// under the given call type name. The response is 204 once MakeCall returns; no result
        /// from it is checked.
        /// </summary>
        private ActionResult HandlePromptBySystemCall(string systemCallType, int key, string promptId, string extension)
        {
            string filename = GetPromptFilePath(key, promptId);
            if (filename == null)
            {
                return NotFound();
            }
            var query = new Dictionary<string, string> {
                { "extension", extension },
                { "filename", filename }
            };
            _phoneSystem.MakeCall(systemCallType, query);
            return NoContent();
        }

        /// <summary>
        /// Callers treat a null result as "not found".
        /// </summary>
        private PromptSet FindById(int id)
        {
            return _phoneSystem.GetByID<PromptSet>(id);
        }

        /// <summary>
        /// Returns the first set that matches the condition, or null when none does.
        /// </summary>
        private PromptSet FindPromptSet(Func<PromptSet, bool> condition)
        {
            return _phoneSystem.GetPromptSets().ExtractFirstOrDefault(condition);
        }

        /// <summary>
        /// Resolves a prompt to a file path. For example, a set with folder "abc" listing prompt
        /// "P1" with file name "x.wav" gives GetPromptSetDir(phoneSystem, "abc") combined with
        /// "x.wav". The prompt ID match is exact.
        /// </summary>
        private string GetPromptFilePath(int promptSetId, string promptId)
        {
            using var set = FindById(promptSetId);

            if (set == null || string.IsNullOrEmpty(set.Folder))
            {
                return null;
            }

            var filename = set.Prompts?.FirstOrDefault(p => p.ID == promptId)?.Filename;
            if (string.IsNullOrEmpty(filename))
            {
                return null;
            }

            return Path.Combine(ConfigurationManagementModel.CustomProperties.GetPromptSetDir(_phoneSystem, set.Folder), filename);
        }

        /// <summary>
        /// May be empty when no set has been activated; GetActive then falls back to the default
        /// set.
        /// </summary>
        private string GetActivePromptSetFolder()
        {
            return _phoneSystem.GetParameter<string>(ParameterDefinitions.CurrPromptName);
        }

        /// <summary>
        /// Writes the new folder first and only on success looks up the previous set's name for the
        /// audit and stamps PromptDateTime with the local time as a string. An empty folder or a
        /// failed write returns false without auditing.
        /// </summary>
        private bool SetActivePrompt(PromptSet promptSet)
        {
            var prevFolder = _phoneSystem.GetParameter<string>(ParameterDefinitions.CurrPromptName);
            if (!string.IsNullOrEmpty(promptSet.Folder)
                    && _phoneSystem.SetParameter<string>(ParameterDefinitions.CurrPromptName, promptSet.Folder))
            {
                string oldSet = null;
                if (!string.IsNullOrEmpty(prevFolder))
                {
                    using var prevSet = FindPromptSet(s => s.Folder == prevFolder);
                    oldSet = prevSet?.PromptSetName;
                }
                _phoneSystem.SetParameter<string>(ParameterDefinitions.PromptDateTime, DateTime.Now.ToString());
                _auditor.AuditUpdate(CfgItemType.PromptSet, "Active Promptset", oldSet, promptSet.PromptSetName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the last extension counts and case is ignored, so "Hello.WAV" passes and
        /// "hello.wav.mp3" does not.
        /// </summary>
        private static bool IsAudioFile(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName), ".wav", StringComparison.CurrentCultureIgnoreCase);
        }

        #endregion
    }
}
