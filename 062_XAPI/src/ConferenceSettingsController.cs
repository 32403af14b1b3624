/*
 * Serves the administrator endpoints for conference and web-meeting settings, all read and written
 * through IPhoneSystem. Get and Patch use one settings model: GetSettings builds it from stored
 * parameters, and Patch writes back only the fields that were sent, after standard and cross-field
 * validation, then audits the change. The on-board MCU endpoints find the first external line that
 * is a web-meeting bridge and read JSON kept in named properties on it; a missing or unreadable
 * value gives an empty array or a BadRequest, not an exception. UpdateMCURequestStatus writes a
 * request record that expires after 60 seconds, and both request endpoints check that expiry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

using GenericUtilsNet;

using ConfigurationManagementModel;

using ExtensionUtils;

using ImageSizeReader.Model;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.OData.Query;

using XAPI.Validators;
using XAPI.Extensions;
using XAPI.Models;

using SOLLAVEX.Configuration;

using Wm.PortalServer;

using _BRIVOLIA.AuditLog;

using IFormFile = Microsoft.AspNetCore.Http.IFormFile;
using _BRIVOLIA.Mail;
using XAPI.Services.MCU;
using Newtonsoft.Json;
using System.Xml.Linq;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Authorize(Policy = "X.Admin")]
    [ElectronCorsPolicy]
    public sealed class ConferenceSettingsController : ODataController
    {
        private IPhoneSystem phoneSystem;

        private IRequestAudit requestAudit;

        private IAuditLogService auditLogService;

        /// <summary>
        /// Passed to CheckImageDimensions on upload; if that check fails, the response is
        /// FILE_IS_TOO_LARGE.
        /// </summary>
        private static readonly ImageSizeReader.Model.Size ACCEPTABLE_LOGO_DIMENSIONS = new ImageSizeReader.Model.Size { Width = 384f, Height = 384f };

        /// <summary>
        /// Only PNG, JPEG and GIF pass CheckImageType; any other content gets
        /// FILE_FORMAT_IS_INCORRECT.
        /// </summary>
        private static readonly ExtensionUtils.ImageType[] ACCEPTABLE_LOGO_TYPES = new ExtensionUtils.ImageType[] { ExtensionUtils.ImageType.Png, ExtensionUtils.ImageType.Jpeg, ExtensionUtils.ImageType.Gif };

        public ConferenceSettingsController(IPhoneSystem _phoneSystem, IRequestAudit _auditLog, IAuditLogService _auditSettings)
        {
            this.phoneSystem = _phoneSystem;
            this.requestAudit = _auditLog;
            this.auditLogService = _auditSettings;
        }

        [HttpGet]
        public IActionResult GetWebMeetingZones()
        {
            return base.Ok(XAPI.Validators.WebMeetingZoneAttribute.Zones);
        }
        [HttpGet]
        public IActionResult GenerateApiKey()
        {
            // The key has exactly 64 alphanumeric characters, since the minimum and maximum
            // lengths are both 64. Only the value from GetBasicAPIKeyHash is stored, so this
            // response is the only place the caller gets the plain key. The last argument is the
            // negation of ShowPasswords and controls how the audit records the value.
            string text = PasswordGenerator.GenerateRandomPassword(64, 64, PasswordGenerationOptions.AlphaNumeric);

            this
                .phoneSystem
                .SetParameter(ParameterDefinitions.WebMeetingApiKey, SecurityUtils.GetBasicAPIKeyHash(text), this.requestAudit, !this.auditLogService.ShowPasswords());

            return Ok(text);
        }
        [HttpPost]
        public IActionResult DeleteApiKey()
        {
            // Removes the stored key hash. Unlike GenerateApiKey, this call passes null where the
            // audit object would go.
            this
                .phoneSystem
                .DeleteParameter(ParameterDefinitions.WebMeetingApiKey, (IOMSnapshot)null);

            return NoContent();
        }
		[HttpGet]
		public IActionResult Get()
		{
			return this.Ok(this.GetSettings());
		}

        [HttpGet]
        public ActionResult<XMCURequestStatus> GetMCURequestStatus()
        {
            // The bridge is the first external line for which IsWebmeetingBridge is true. The line
            // and its property are both disposed through using blocks.
            using (ExternalLine? externalLine = this.phoneSystem.GetExternalLines().FirstOrDefault<ExternalLine>((ExternalLine x) => x.IsWebmeetingBridge()))
            {
                if (externalLine == null)
                {
                    return BadRequest("WARNINGS.MCU_WEBMEETING_BRIDGE_NOT_FOUND");
                }
                using (DNProperty? dnproperty = externalLine.GetPropertyByName(ParameterDefinitions.OnBoardMCURequest.Name))
                {
                    MCURequestStatus? mcurequestStatus = null;
                    // A missing property, an empty value and JSON that fails to parse all leave
                    // the status null. The exception is swallowed, so each of these cases returns
                    // MCU_REQUEST_NOT_FOUND.
                    if (dnproperty != null && !string.IsNullOrEmpty(dnproperty.Value))
                    {
                        try
                        {
                            mcurequestStatus = JsonConvert.DeserializeObject<MCURequestStatus>(dnproperty.Value);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (mcurequestStatus == null)
                    {
                        return BadRequest("WARNINGS.MCU_REQUEST_NOT_FOUND");
                    }
                    // Only Create requests can time out here. The match is a case-sensitive
                    // comparison with the enum name that UpdateMCURequestStatus stores. For
                    // example, with an expiration of 10:01:00 and a current time of 10:01:05,
                    // CompareTo is positive and the result is MCU_REQUEST_TIMEOUT. Other
                    // operations are returned whatever their expiration.
                    if (mcurequestStatus.Operation == "Create")
                    {
                        DateTimeOffset? requestExpiration = mcurequestStatus.RequestExpiration;
                        if (requestExpiration != null)
                        {
                            DateTimeOffset date = requestExpiration.Value;
                            if (DateTimeOffset.Now.CompareTo(date) > 0)
                            {
                                return BadRequest("WARNINGS.MCU_REQUEST_TIMEOUT");
                            }
                        }
                    }
                    // MCUReqToXAPI turns unrecognised operation or state strings into null instead
                    // of failing.
                    return this.Ok(MCUReqToXAPI(mcurequestStatus));
                }
            }
        }

        [HttpGet]
        public ActionResult<OnBoardMcuData[]> GetOnboardMcuData()
        {
            // The null-conditional call means a missing bridge line ends in the same empty array
            // as a missing or empty property.
            using (ExternalLine? externalLine = this.phoneSystem.GetExternalLines().FirstOrDefault((ExternalLine x) => x.IsWebmeetingBridge()))
            {
                using (DNProperty? dnproperty = externalLine?.GetPropertyByName(ParameterDefinitions.OnBoardMcus.Name))
                {
                    if (dnproperty != null)
                    {
                        if (dnproperty != null && !string.IsNullOrEmpty(dnproperty.Value))
                        {
                            try
                            {
                                Dictionary<string, OnBoardMcuData>? onBoardMcuData;
                                // Only the dictionary values are returned, and their keys are
                                // dropped. A parse error is swallowed and falls through to the
                                // empty array.
                                onBoardMcuData = OnBoardMcuDataCollection.Deserialize(dnproperty.Value);
                                if (onBoardMcuData != null)
                                {
                                    return onBoardMcuData.Values.ToArray();
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            return Array.Empty<OnBoardMcuData>();
        }

        [HttpGet]
        public ActionResult<OnBoardMeeting[]> GetOnboardMeetings()
        {
            using (ExternalLine? externalLine = this.phoneSystem.GetExternalLines().FirstOrDefault((ExternalLine x) => x.IsWebmeetingBridge()))
            {
                using (DNProperty? dnproperty = externalLine?.GetPropertyByName(ParameterDefinitions.OnBoardMeetings.Name))
                {
                    if (dnproperty != null)
                    {
                        if (dnproperty != null && !string.IsNullOrEmpty(dnproperty.Value))
                        {
                            try
						    {
								// Same fallback as GetOnboardMcuData: a missing line, a missing
								// property, an empty value or a parse failure all give an empty
								// array.
								Dictionary<string, OnBoardMeeting>? onBoardMeetings = OnBoardMeetingCollection.Deserialize(dnproperty.Value);
								if (onBoardMeetings != null)
								{
									return onBoardMeetings.Values.ToArray();
								}
							}
						    catch (Exception)
						    {
							}
                        }
                    }
                }
            }
            return Array.Empty<OnBoardMeeting>();
        }
        [HttpGet]
        public ActionResult<OnBoardMcuRow[]> GetMCURows()
        {
            return GetOnboardMcuRows();
        }

        [HttpGet]
        public ActionResult<OnBoardMcuRow> GetMCURow([Required] string guid)
        {
            // Linear search with exact, case-sensitive string equality on Guid. A missing bridge
            // or MCU list also ends here as NotFound, because GetOnboardMcuRows then returns an
            // empty array.
            OnBoardMcuRow? mcuRow = this.GetOnboardMcuRows().FirstOrDefault(x => x.Guid == guid);
            if (mcuRow == null)
            {
                return NotFound();
            }
            return Ok(mcuRow);
        }

        /// <summary>
        /// Shared by GetMCURows and GetMCURow. It reads the OnBoardMCUList property of the bridge
        /// line and returns an empty array whenever that value is missing, empty or fails to parse.
        /// </summary>
        private OnBoardMcuRow[] GetOnboardMcuRows()
        {
            using (ExternalLine? externalLine = this.phoneSystem.GetExternalLines().FirstOrDefault((ExternalLine x) => x.IsWebmeetingBridge()))
            {
                using (DNProperty? dnproperty = externalLine?.GetPropertyByName(ParameterDefinitions.OnBoardMCUList.Name))
                {
                    if (dnproperty != null)
                    {
                        if (dnproperty != null && !string.IsNullOrEmpty(dnproperty.Value))
                        {
                            try
                            {
                                Dictionary<string, OnBoardMcuRow>? onBoardMcus;
                                onBoardMcus = OnBoardMcuRowCollection.Deserialize(dnproperty.Value);
                                if (onBoardMcus != null)
                                {
                                    return onBoardMcus.Values.ToArray();
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            return Array.Empty<OnBoardMcuRow>();
        }


        [HttpPost]
        public ActionResult UpdateMCURequestStatus([Required, FromODataBody] XMCURequestStatus request)
        {
            using (ExternalLine? externalLine = this.phoneSystem.GetExternalLines().FirstOrDefault<ExternalLine>((ExternalLine x) => x.IsWebmeetingBridge()))
            {
                if (externalLine == null)
                {
                    return BadRequest("WARNINGS.MCU_WEBMEETING_BRIDGE_NOT_FOUND");
                }
                ExternalLine extLine = externalLine;
                using (DNProperty? extLineProp = extLine.GetPropertyByName(ParameterDefinitions.OnBoardMCURequest.Name))
                {
                    // A property that is missing or holds a null value gives a null status, and a
                    // null status never blocks a new request.
                    MCURequestStatus? mcurequestStatus = (extLineProp != null && extLineProp.Value != null) ? JsonConvert.DeserializeObject<MCURequestStatus>(extLineProp.Value) : null;
                    DateTimeOffset now = DateTimeOffset.Now;
                    DateTimeOffset? requestExpire = (mcurequestStatus != null) ? mcurequestStatus.RequestExpiration : null;
                    if (requestExpire != null)
                    {
                        DateTimeOffset date = requestExpire.Value;
                        // An existing request blocks a new one while its expiration is now or
                        // later, whatever its operation. For example, a request written at
                        // 10:00:00 expires at 10:01:00, so a second post at 10:00:30 is refused.
                        // After expiry the record is simply overwritten.
                        if (now.CompareTo(date) <= 0)
                        {
                            return BadRequest("WARNINGS.MCU_REQUEST_ALREADY_IN_PROGRESS");
                        }
                    }
                    McuOperation? operation = request.Operation;
                    McuOperation mcuOperation = McuOperation.Create;
                    // The limit applies only to Create. If two or more entries are already stored
                    // in OnBoardMcus, the request is refused; with one entry it goes ahead. An
                    // unreadable list is swallowed by the catch and does not block the request.
                    if (operation.GetValueOrDefault() == mcuOperation & operation != null)
                    {
                        using (DNProperty? dnproperty2 = extLine.GetPropertyByName(ParameterDefinitions.OnBoardMcus.Name))
                        {
                            try
                            {
                                string? value = (dnproperty2 != null) ? dnproperty2.Value : null;
                                Dictionary<string, OnBoardMcuData>? onboardMcus = (value != null && value != string.Empty) ? OnBoardMcuDataCollection.Deserialize(dnproperty2!.Value) : null;
                                if (onboardMcus != null && onboardMcus.Count > 1)
                                {
                                    return BadRequest("WARNINGS.MCU_LIMIT_REACHED");
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    operation = request.Operation;
                    string mcuRequestStatus;
                    if (operation != null)
                    {
                        // The new record expires 60 seconds from now and stores the operation as
                        // its enum name, with an empty state and error message. Sending no
                        // operation writes an empty string instead, which clears the request;
                        // GetMCURequestStatus then reports it as not found.
                        mcuRequestStatus = (JsonConvert.SerializeObject(new MCURequestStatus
                        {
                            RequestExpiration = new DateTimeOffset?(now.AddSeconds(60.0)),
                            Operation = ((request.Operation != null) ? request.Operation.Value.ToString() : string.Empty),
                            McuId = (request.McuId ?? string.Empty),
                            State = string.Empty,
                            ErrorMessage = string.Empty
                        }) ?? string.Empty);
                    }
                    else
                    {
                        mcuRequestStatus = string.Empty;
                    }
                    // The property is set on the line and Save is called on it inside the using
                    // block, before the line is disposed.
                    extLine.SetProperty(ParameterDefinitions.OnBoardMCURequest.Name, mcuRequestStatus, PropertyType.String, string.Empty);
                    extLine.Save();
                    return NoContent();
                }
            }
        }

        /// <summary>
        /// Both enum parses ignore case. A null or unknown string maps to null rather than
        /// throwing.
        /// </summary>
        private static XMCURequestStatus MCUReqToXAPI(MCURequestStatus status)
        {
            return new XMCURequestStatus
            {
                McuId = status.McuId,
                Operation = Enum.TryParse<McuOperation>(status.Operation, true, out McuOperation operation) ? new McuOperation?(operation) : null,
                State = Enum.TryParse<McuReqState>(status.State, true, out McuReqState state) ? new McuReqState?(state) : null,
                ErrorMessage = status.ErrorMessage,
                RequestExpiration = status.RequestExpiration
            };
        }

        /// <summary>
        /// Used both by Get and as the before snapshot for the audit in Patch. LogoPath is cut down
        /// to a file name, the same form that the upload response returns. Music on hold goes
        /// through GetSanitizedPromptPath before it is exposed.
        /// </summary>
        private XConferenceSettings GetSettings()
        {
            return new XConferenceSettings
            {
                EnablePin = new bool?(this.phoneSystem.GetParameter(ParameterDefinitions.EnableConferencePin)),
                PinNumber = this.phoneSystem.GetParameter(ParameterDefinitions.ConferenceExtPin),
                ExternalNumbers = this.phoneSystem.GetParameter(ParameterDefinitions.ConfMainNumber),
                AutoCallParticipants = new bool?(this.phoneSystem.GetParameter(ParameterDefinitions.ConfCallParticipants)),
                Extension = this.phoneSystem.GetConferenceNumber(),
                Zone = this.phoneSystem.GetParameter(ParameterDefinitions.WebMeetingZone),
                MusicOnHold = this.phoneSystem.GetSanitizedPromptPath(this.phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldConference)),
                LogoPath = Path.GetFileName(this.phoneSystem.GetParameter(ParameterDefinitions.ConferenceLogo)),
                EnableLocalMCU = new bool?(this.phoneSystem.GetParameter(ParameterDefinitions.WebMeetingCloudConfiguration))
            };
        }

        [HttpPost]
        public IActionResult Patch([FromBody][Required] Delta<XConferenceSettings> delta)
        {
            // The snapshot is taken before any write, so the audit can compare the old values with
            // the submitted ones.
            XConferenceSettings oldModel = this.GetSettings();
            XConferenceSettings instance = delta.GetInstance();
            // Custom validation runs only if standard validation passes. Both run before any
            // parameter is set, so a rejected request changes nothing.
            if (!base.TryValidateModel(instance) || !this.TryCustomValidateModel(instance))
            {
                return BadRequest(base.ModelState);
            }
            // A null property means the field was not sent and keeps its stored value. Each
            // non-null field is written by its own call.
            if (instance.EnablePin != null)
            {
                this.phoneSystem.SetParameter(ParameterDefinitions.EnableConferencePin, instance.EnablePin.Value, null);
            }
            if (instance.PinNumber != null)
            {
                this.phoneSystem.SetParameter(ParameterDefinitions.ConferenceExtPin, instance.PinNumber, null);
            }
            if (instance.ExternalNumbers != null)
            {
                this.phoneSystem.SetParameter(ParameterDefinitions.ConfMainNumber, instance.ExternalNumbers, null);
            }
            if (instance.EnableLocalMCU != null)
            {
                this.phoneSystem.SetParameter(ParameterDefinitions.WebMeetingCloudConfiguration, instance.EnableLocalMCU.Value, null);
            }
            if (instance.AutoCallParticipants != null)
            {
                this.phoneSystem.SetParameter(ParameterDefinitions.ConfCallParticipants, instance.AutoCallParticipants.Value, null);
            }
            if (instance.Extension != null)
            {
                this.phoneSystem.SetConferenceNumber(instance.Extension);
            }
            if (instance.Zone != null)
            {
                this.phoneSystem.SetParameter(ParameterDefinitions.WebMeetingZone, instance.Zone, null);
            }
            if (instance.MusicOnHold != null)
            {
                this.phoneSystem.SetParameter(ParameterDefinitions.MusicOnHoldConference, instance.MusicOnHold, null);
            }
            // Only an empty string clears the logo. Null leaves it unchanged, and a non-empty
            // LogoPath is ignored, because a logo is set only through UploadToLogo.
            if (instance.LogoPath == string.Empty)
            {
                this.phoneSystem.SetConferenceLogo(string.Empty);
            }
            // The submitted instance has nulls for fields that were not sent, and those nulls are
            // what the audit compares against the full old snapshot.
            this.requestAudit.AuditUpdate(CfgItemType.ConferenceSettings, null, oldModel, instance, null);
            return NoContent();
        }

        /// <summary>
        /// The limit of 2097152 bytes (2 MiB) is set on the multipart body and checked again on the
        /// file length below.
        /// </summary>
        [HttpPost("xapi/v1/ConferenceSettings/Logo/Upload")]
        [RequestFormLimits(MultipartBodyLengthLimit = 2097152L)]
        [ODataIgnored]
        public ActionResult UploadToLogo([Required] IFormFile fileInput, [FromServices] IUserImageService userImages)
        {
            if (fileInput == null)
            {
                return BadRequest("WARNINGS.XAPI.REQUIRED");
            }
            IFormFile inputFile = fileInput;
            // The file name is checked before any content is read.
            if (!inputFile.FileName.IsValidFilename())
            {
                return BadRequest("WARNINGS.XAPI.INVALID_FILE_NAME");
            }
            if (inputFile.Length > 2097152L)
            {
                return BadRequest("WARNINGS.XAPI.FILE_IS_TOO_LARGE");
            }
            using (Stream stream = inputFile.OpenReadStream())
            {
                // The whole file is read into memory; the length checks above keep it to at most 2
                // MiB.
                byte[] bytes = stream.ReadAllBytes();
                string imageExtension;
                // The image type comes from the file bytes, not the name. The extension it reports
                // is the one used in the saved path.
                if (userImages.CheckImageType(bytes, ACCEPTABLE_LOGO_TYPES, out imageExtension))
                {
                    if (!userImages.CheckImageDimensions(bytes, ACCEPTABLE_LOGO_DIMENSIONS))
                    {
                        return BadRequest("WARNINGS.XAPI.FILE_IS_TOO_LARGE");
                    }
                    // The service builds the path from the detected extension and the uploaded
                    // name. The bytes are written to that path before the phone system is pointed
                    // at it, and only the file name is sent back.
                    string filePath = userImages.GetImagePath(imageExtension, inputFile.FileName);
                    System.IO.File.WriteAllBytes(filePath, bytes);
                    this.phoneSystem.SetConferenceLogo(filePath);
                    return base.Ok(new { Name = Path.GetFileName(filePath) });
                }
                return BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
            }
        }

        private bool TryCustomValidateModel(XConferenceSettings model)
        {
            // Checked only when the request sends EnablePin or PinNumber. For each of the two
            // values, the one sent takes the place of the stored one. Example: with a stored PIN
            // of "1234", sending EnablePin=true alone passes. With the PIN already enabled,
            // sending PinNumber="" fails, because an empty string is not null and so replaces the
            // stored PIN.
            if ((model.EnablePin != null || model.PinNumber != null) && ((model.EnablePin != null) ? model.EnablePin.GetValueOrDefault() : this.phoneSystem.GetParameter(ParameterDefinitions.EnableConferencePin)) && string.IsNullOrEmpty(model.PinNumber ?? this.phoneSystem.GetParameter(ParameterDefinitions.ConferenceExtPin)))
            {
                base.ModelState.AddModelError("PinNumber", "WARNINGS.XAPI.REQUIRED");
                return false;
            }
            // Sending the current conference number again passes the used-number check. The
            // emergency-number check is not limited to a changed extension, so an extension that
            // is an emergency number is always rejected.
            if ((model.Extension != null && model.Extension != this.phoneSystem.GetConferenceNumber() && this.phoneSystem.IsUsedDN(model.Extension)) || this.phoneSystem.GetEmergencyNumbers().Contains(model.Extension))
            {
                base.ModelState.AddModelError("Extension", "WARNINGS.XAPI.ALREADY_IN_USE");
                return false;
            }
            return true;
        }
    }
}
