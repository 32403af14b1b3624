/*
 * Serves the client app settings to admins: GET returns the saved values, and POST applies a
 * partial update inside one named batch, then audits the change. Both paths use GetSavedSettings,
 * which builds the full settings object from stored parameters, with the two branding images
 * returned as base64 data URIs. SetImage handles both image fields: it decodes, checks type and
 * size, writes a new file and points the parameter at the new name in the batch; the old file is
 * deleted once the batch commits. The POST snapshots the old settings before writing, so the audit
 * can compare old against new.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.ExtensionUtils;
using ConfigurationManagementModel;
using ExtensionUtils;
using GenericUtilsNet;
using ImageSizeReader.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Helpers;
using _BRIVOLIA.ExtensionUtils.Models;
using XAPI.Validators;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed class GeneralSettingsForAppsController : ODataController
    {
        /// <summary>
        /// Passed to CheckImageDimensions when checking BrandLogoImage; the main logo uses the
        /// larger 512 by 512 size below.
        /// </summary>
        private static readonly Size ACCEPTABLE_SMALL_LOGO_DIMENSIONS = new Size(128, 128);
        private static readonly Size ACCEPTABLE_MAIN_LOGO_DIMENSIONS = new Size(512, 512);
        /// <summary>
        /// Only PNG and JPEG uploads pass CheckImageType, and ReadFileToDataURL likewise only turns
        /// these two types back into data URIs.
        /// </summary>
        private static readonly ImageType[] ACCEPTABLE_LOGO_TYPES = { ImageType.Png, ImageType.Jpeg    };

        private IPhoneSystem _phoneSystem;
        private readonly IRequestAudit _auditor;
        private readonly IUserImageService _userImageService;

        public GeneralSettingsForAppsController(IPhoneSystem _phoneSystem, IRequestAudit _auditor, IUserImageService userImageService)
        {
            this._phoneSystem = _phoneSystem;
            this._auditor = _auditor;
            this._userImageService = userImageService;
        }

        /// <summary>
        /// Returns the Configuration of the PBX
        /// </summary>
        /// <response code="200">OK</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="403">User is not Administrator</response>
        /// <response code="404">Not Found</response>
        [HttpGet]
        public IActionResult Get()
        {
            // The image fields come back as data URIs or empty strings, so a client can post what
            // it read without losing the logos.
            return Ok(GetSavedSettings());
        }

        /// <summary>
        /// Updates one or more Configuration settings of the PBX
        /// </summary>
        /// <response code="204">No Content</response>
        /// <response code="400">Bad Request</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="403">User is not Administrator</response>
        /// <response code="404">Not Found</response>
        [HttpPost]
        public IActionResult Patch([FromBody][Required] Delta<XGeneralSettingsForApps> delta)
        {
            // Every field below is tested for null or HasValue before it is written, so a body
            // that sets only some properties changes only those parameters.
            XGeneralSettingsForApps settings = delta.GetInstance();

            // Validation runs before any batch is opened, so a rejected request touches no
            // settings.
            if (!TryValidateModel(settings))
            {
                return BadRequest(ModelState);
            }

            // Built over ModelState with an empty prefix; image errors are added through it before
            // the ModelState.IsValid check further down.
            var mStack = new ModelStack(ModelState, "");

            // Taken before any write so the audit entry records the values as they were.
            var previousSettings = GetSavedSettings();
            // Image files the batch replaces or removes; they are deleted only after it commits.
            var oldImages = new List<string>();

            using (var tx = _phoneSystem.CreateBatch("GeneralSettingsForAppsUpdate"))
            {
                // A missing AutoSchedulerSettings object leaves all four scheduler parameters as
                // they are; inside it each member is again optional.
                if (settings.AutoSchedulerSettings != null)
                {
                    XAutoSchedulerSettings autoSchedulerSettings = settings.AutoSchedulerSettings;
                    if (autoSchedulerSettings.Enabled.HasValue)
                    {
                        bool v = autoSchedulerSettings.Enabled.GetValueOrDefault();
                        _phoneSystem.SetParameter(ParameterDefinitions.AutoSchedulerEnabled, v, tx);
                    }

                    string profAvail = autoSchedulerSettings.ProfileAvailable;
                    if (profAvail != null)
                    {
                        _phoneSystem.SetParameter(ParameterDefinitions.SchedulerProfileAvailable, profAvail, tx);
                    }

                    string profAway = autoSchedulerSettings.ProfileAway;
                    if (profAway != null)
                    {
                        _phoneSystem.SetParameter(ParameterDefinitions.SchedulerProfileAway, profAway, tx);
                    }

                    string profDND = autoSchedulerSettings.ProfileDND;
                    if (profDND != null)
                    {
                        _phoneSystem.SetParameter(ParameterDefinitions.SchedulerProfileDND, profDND, tx);
                    }
                }

                // Don't delete these custom names if the user forgot to supply them
                if (settings.NameOfCustomAvailableStatus != null)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.Custom1Name, settings.NameOfCustomAvailableStatus, tx);
                }

                if (settings.NameOfCustomOutOfOfficeStatus != null)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.Custom2Name, settings.NameOfCustomOutOfOfficeStatus, tx);
                }

                if (settings.EnableChat.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.ChatIsEnabled, settings.EnableChat.Value, tx);
                }

                if (settings.HideCRMContacts.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.HideCrmContacts, settings.HideCRMContacts.Value, tx);
                }

                // Uses a dedicated setter on the phone system instead of a ParameterDefinitions
                // entry, and is read back through GetHideSystemExtensions.
                if (settings.HideSystemExtensions.HasValue)
                {
                    _phoneSystem.SetHideSystemExtensions(settings.HideSystemExtensions.Value, tx);
                }

                if (settings.AllowChangePassword.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.AllowChangePasswords, settings.AllowChangePassword.Value, tx);
                }

                if (settings.HideInteractionHistory.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.HideInteractionHistory, settings.HideInteractionHistory.Value, tx);
                }

                if (settings.HideAbandonedQueueCalls.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.HideAbandonedQueueCalls, settings.HideAbandonedQueueCalls.Value, tx);
                }

                if (settings.AvatarStyle.HasValue)
                {
                    _phoneSystem.SetParameter(ParameterDefinitions.AvatarStyle, settings.AvatarStyle.Value, tx);
                }

                // Callers without the Branding role have BrandUrl and both images ignored without
                // any error, while their other fields still apply.
                if (User.IsInRole("Branding"))
                {
                    string brandUrl = settings.BrandUrl;
                    if (brandUrl != null)
                    {
                        _phoneSystem.SetParameter(ParameterDefinitions.BrandUrl, brandUrl, tx);
                    }

                    string brandLogoImage = settings.BrandLogoImage;
                    // Null skips the image, while an empty or whitespace string reaches SetImage
                    // and deletes it; a false result marks the field invalid.
                    if (brandLogoImage != null && !SetImage(ParameterDefinitions.BrandLogoImage, brandLogoImage, ACCEPTABLE_SMALL_LOGO_DIMENSIONS, tx, oldImages))
                    {
                        mStack.AddModelError(nameof(XGeneralSettingsForApps.BrandLogoImage), "WARNINGS.XAPI.INVALID");
                    }

                    string brandMainImage = settings.BrandMainImage;
                    if (brandMainImage != null && !SetImage(ParameterDefinitions.BrandMainImage, brandMainImage, ACCEPTABLE_MAIN_LOGO_DIMENSIONS, tx, oldImages))
                    {
                        mStack.AddModelError(nameof(XGeneralSettingsForApps.BrandMainImage), "WARNINGS.XAPI.INVALID");
                    }
                }

                // Reached after all parameters are queued; returning here skips Commit, so none of
                // the queued changes are committed and nothing is audited.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                using (var result = tx.Commit())
                {
                    // A non-empty Explanation becomes a Problem response, and the audit below is
                    // then skipped.
                    if (result != null && !string.IsNullOrEmpty(result.Explanation))
                    {
                        return Problem(result.Explanation);
                    }

                    // Records the snapshot against the request instance, whose unsupplied fields
                    // are null or unset.
                    _auditor.AuditUpdate(CfgItemType.GeneralSettingsForApps, null, previousSettings, settings);
                    oldImages.ForEach(image => _userImageService.DeleteImage(image));
                }
            }

            return NoContent();
        }

        /// <summary>
        /// Returns true when the image was deleted or stored, and false when the content is not
        /// base64, not PNG or JPEG, or fails the size check. For example
        /// "data:image/png;base64,AAAA" is reduced to "AAAA" before decoding.
        /// </summary>
        private bool SetImage(StringParameterObj param, string imageContent, Size dimensions, IOMTransaction tx, List<string> oldImages)
        {
            // If value is whitespace or empty, delete
            if (string.IsNullOrWhiteSpace(imageContent))
            {
                // Queues the file named by the current parameter value for deletion, and the
                // parameter's delete in the batch.
                oldImages.Add(_phoneSystem.GetParameter(param));
                _phoneSystem.DeleteParameter(param, tx);
                return true;
            }

            // Plain base64 without a data URI header is kept as it is; the payload is taken out
            // only when the header says base64 and type image and has data.
            var dataURI = DataUriModel.GetDataURI(imageContent); //if value is data:image/jpeg;base64,...
            if (dataURI.Encoding == "base64" && dataURI.Type == "image" && !string.IsNullOrEmpty(dataURI.Data))
            {
                imageContent = dataURI.Data;
            }

            // Theoretically the upper bound of our starting allocation to get rid of allocations due to resizing
            Span<byte> bytes = new Span<byte>(new byte[imageContent.Length]);

            // Check if base64 is a valid image
            int writtenBytes;
            // Decoded base64 is never longer than its text (8 characters give at most 6 bytes), so
            // the buffer sized to the string length is always large enough.
            if (!Convert.TryFromBase64String(imageContent, bytes, out writtenBytes))
            {
                return false;
            }

            // Sneak the byte[] out of the Span knowing that it's valid
            byte[] actualBytes = bytes.Slice(0, writtenBytes).ToArray();

            string fileExt;
            // Checks the decoded bytes rather than any declared type, and gives back the file
            // extension used for the new name.
            if (!_userImageService.CheckImageType(actualBytes, ACCEPTABLE_LOGO_TYPES, out fileExt))
            {
                return false;
            }

            if (!_userImageService.CheckImageDimensions(actualBytes, dimensions))
            {
                return false;
            }

            // Image is valid, save it
            var outGuid = UserImageServiceExtensions.GetNewFilename(_userImageService.ProfileImagePath, fileExt);
            // The new file is written under ProfileImagePath before the old one is deleted.
            System.IO.File.WriteAllBytes(Path.Combine(_userImageService.ProfileImagePath, outGuid), actualBytes);

            // Queue the old file for deletion and repoint the parameter at the new one in the batch
            oldImages.Add(_phoneSystem.GetParameter(param));
            _phoneSystem.SetParameter(param, outGuid, tx);
            return true;
        }

        /// <summary>
        /// Reads an image file and returns it as a data URI for JPEG or PNG; any other type, an
        /// unreadable file or any exception gives an empty string.
        /// </summary>
        private static string ReadFileToDataURL(string filepath)
        {
            byte[] b;
            ImageType fileType = default;
            try
            {
                b = System.IO.File.ReadAllBytes(filepath);

                // The type comes from the file's bytes, not its extension.
                if (ImageFormatExtractor.TryGetImageType(b, out fileType))
                {
                    if (fileType == ImageType.Jpeg)
                    {
                        return $"data:image/jpeg;base64,{Convert.ToBase64String(b)}";
                    }
                    else if (fileType == ImageType.Png)
                    {
                        return $"data:image/png;base64,{Convert.ToBase64String(b)}";
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing here
                // Errors may occur if file is not downloaded
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the full settings object for GET and for the audit snapshot; both images start as
        /// empty strings and stay empty when no stored file path is found.
        /// </summary>
        private XGeneralSettingsForApps GetSavedSettings()
        {
            string smallImageDataURI = "";
            string mainImageDataURI = "";

            if (_userImageService.TryGetProfileImagePath(_phoneSystem.GetParameter(ParameterDefinitions.BrandLogoImage), out string filepath1))
            {
                smallImageDataURI = ReadFileToDataURL(filepath1);
            }

            if (_userImageService.TryGetProfileImagePath(_phoneSystem.GetParameter(ParameterDefinitions.BrandMainImage), out string filepath2))
            {
                mainImageDataURI = ReadFileToDataURL(filepath2);
            }

            return new XGeneralSettingsForApps
            {
                AutoSchedulerSettings = new XAutoSchedulerSettings
                {
                    Enabled = _phoneSystem.GetParameter(ParameterDefinitions.AutoSchedulerEnabled),
                    ProfileAvailable = _phoneSystem.GetParameter(ParameterDefinitions.SchedulerProfileAvailable),
                    ProfileAway = _phoneSystem.GetParameter(ParameterDefinitions.SchedulerProfileAway),
                    ProfileDND = _phoneSystem.GetParameter(ParameterDefinitions.SchedulerProfileDND),
                },
                BrandLogoImage = smallImageDataURI,
                BrandMainImage = mainImageDataURI,
                BrandUrl = _phoneSystem.GetParameter(ParameterDefinitions.BrandUrl),
                NameOfCustomAvailableStatus = _phoneSystem.GetParameter(ParameterDefinitions.Custom1Name),
                NameOfCustomOutOfOfficeStatus = _phoneSystem.GetParameter(ParameterDefinitions.Custom2Name),
                EnableChat = _phoneSystem.GetParameter(ParameterDefinitions.ChatIsEnabled),
                HideCRMContacts = _phoneSystem.GetParameter(ParameterDefinitions.HideCrmContacts),
                HideSystemExtensions = _phoneSystem.GetHideSystemExtensions(),
                AllowChangePassword = _phoneSystem.GetParameter(ParameterDefinitions.AllowChangePasswords),
                HideInteractionHistory = _phoneSystem.GetParameter(ParameterDefinitions.HideInteractionHistory),
                HideAbandonedQueueCalls = _phoneSystem.GetParameter(ParameterDefinitions.HideAbandonedQueueCalls),
                AvatarStyle = _phoneSystem.GetParameter(ParameterDefinitions.AvatarStyle)
            };
        }
    }
}
