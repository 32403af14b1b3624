/*
 * Reads and updates the ten music-on-hold prompt file parameters and the two shuffle flags. Get
 * builds the model from parameters and passes each file path through GetSanitizedPromptPath. Patch
 * validates the request and snapshots the old settings. It stages only the supplied fields in one
 * named batch, commits them, and audits only when the commit reports no explanation.
 */
using ConfigurationManagementModel;
using GenericUtilsNet;
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using ExtensionUtils;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed class MusicOnHoldSettingsController : ODataController
    {
        private readonly IRequestAudit _auditLog;
        private readonly IPhoneSystem _phoneSystem;

        public MusicOnHoldSettingsController(IRequestAudit _auditLog, IPhoneSystem _phoneSystem)
        {
            this._auditLog = _auditLog;
            this._phoneSystem = _phoneSystem;
        }

        public IActionResult Get()
        {
            return Ok(GetSavedSettings());
        }

        /// <summary>
        /// Unlike the Teams controller, all writes here go through one batch, and they take effect
        /// at Commit.
        /// </summary>
        public IActionResult Patch([FromBody][Required] Delta<XMusicOnHoldSettings> delta)
        {
            var model = delta.GetInstance();
            if (!TryValidateModel(model))
            {
                return BadRequest(ModelState);
            }
            // The snapshot is taken after validation, so an invalid request reads nothing, and
            // before the batch, so it holds the pre-change values.
            var oldModel = GetSavedSettings();
            using (var saver = _phoneSystem.CreateBatch("MusicOnHoldSettingsUpdate"))
            {
                new (StringParameterObj, string)[]
                {
                    (ParameterDefinitions.MusicOnHoldFile, model.MusicOnHold),
                    (ParameterDefinitions.MusicOnHoldFile1, model.MusicOnHold1),
                    (ParameterDefinitions.MusicOnHoldFile2, model.MusicOnHold2),
                    (ParameterDefinitions.MusicOnHoldFile3, model.MusicOnHold3),
                    (ParameterDefinitions.MusicOnHoldFile4, model.MusicOnHold4),
                    (ParameterDefinitions.MusicOnHoldFile5, model.MusicOnHold5),
                    (ParameterDefinitions.MusicOnHoldFile6, model.MusicOnHold6),
                    (ParameterDefinitions.MusicOnHoldFile7, model.MusicOnHold7),
                    (ParameterDefinitions.MusicOnHoldFile8, model.MusicOnHold8),
                    (ParameterDefinitions.MusicOnHoldFile9, model.MusicOnHold9)
                }.ForEach(field =>
                {
                    // Only null is skipped; an empty string is not null, so it is written to the
                    // parameter.
                    if (field.Item2 is not null)
                    {
                        _phoneSystem.SetParameter(field.Item1, field.Item2, saver);
                    }
                });

                new (BoolParameterObj, bool?)[]
                {
                    (ParameterDefinitions.MusicOnHoldRandomize, model.MusicOnHoldRandomize),
                    (ParameterDefinitions.RandomMusicPerCall, model.MusicOnHoldRandomizePerCall)
                }.ForEach(field =>
                {
                    // A flag left null in the delta keeps its stored value.
                    if (field.Item2.HasValue)
                    {
                        _phoneSystem.SetParameter(field.Item1, field.Item2.Value, saver);
                    }
                });

                // The commit result is disposed at the end of the block; a non-empty Explanation
                // becomes a Problem response, which by default has status 500, and nothing is
                // audited.
                using var result = saver.Commit();
                if (result is not null && !string.IsNullOrEmpty(result.Explanation))
                {
                    return Problem(result.Explanation);
                }

                // The new object is the request model rather than a re-read, so unsupplied fields
                // show as null here while oldModel holds the sanitized saved paths.
                _auditLog.AuditUpdate(CfgItemType.MUSIC_ON_HOLD, null, oldModel, model);
                return NoContent();
            }
        }

        /// <summary>
        /// File paths are returned through GetSanitizedPromptPath rather than raw, while the two
        /// flags are returned as stored.
        /// </summary>
        private XMusicOnHoldSettings GetSavedSettings()
        {
            return new XMusicOnHoldSettings()
            {
                MusicOnHold = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile)),
                MusicOnHold1 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile1)),
                MusicOnHold2 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile2)),
                MusicOnHold3 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile3)),
                MusicOnHold4 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile4)),
                MusicOnHold5 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile5)),
                MusicOnHold6 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile6)),
                MusicOnHold7 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile7)),
                MusicOnHold8 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile8)),
                MusicOnHold9 = _phoneSystem.GetSanitizedPromptPath(_phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldFile9)),
                MusicOnHoldRandomizePerCall = _phoneSystem.GetParameter(ParameterDefinitions.RandomMusicPerCall),
                MusicOnHoldRandomize = _phoneSystem.GetParameter(ParameterDefinitions.MusicOnHoldRandomize),
            };
        }
    }
}
