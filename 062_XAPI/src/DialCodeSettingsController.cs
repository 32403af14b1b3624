/*
 * Reads and updates the feature dial codes stored as system parameters. Get returns the current
 * values. Patch takes a partial body, validates it and rejects a code that is already used or that
 * equals either echo-test code. It then writes every submitted code in one batch transaction.
 * After the commit, the park and unpark DNs are renumbered to match the new codes, and an audit
 * entry is written from a snapshot taken before the change. Only non-null submitted codes are
 * written, and the hotdesking code is considered only with a professional license.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using QuareZa;
using XAPI.Models;
using XAPI.Extensions;
using _BRIVOLIA.AuditLog;

namespace XAPI
{
    /// <summary>
    /// Restricted to callers that meet the admin authorization policy; the attributes stack onto
    /// the sealed class below.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]

    public sealed class DialCodeSettingsController : ODataController
    {
        readonly IPhoneSystem phoneSystem;

        /// <summary>
        /// Names of the parameters that hold the two echo-test codes; Patch reads their current
        /// values and refuses any dial code equal to either one.
        /// </summary>
        public const string EchoTestParameter = "ECHOTEST";
        public const string EchoTestCBParameter = "CBTEST";

        public DialCodeSettingsController(IPhoneSystem _phoneSystem) => phoneSystem = _phoneSystem;

        /// <summary>
        /// The same snapshot that Patch stores as the "before" state for the audit.
        /// </summary>
        [HttpGet]
        public ActionResult<XDialCodeSettings> Get()
        {
            return GetOriginalSettings();
        }

        /// <summary>
        /// Although it is named Patch, it is routed as a POST. A Delta body lets the client send
        /// only the codes it wants to change.
        /// </summary>
        [HttpPost]
        public ActionResult Patch([FromBody, Required] Delta<XDialCodeSettings> delta, [FromServices] ILicenseService license, [FromServices] IRequestAudit auditor)
        {
            // Properties the client did not send stay at their defaults, which is null for these
            // codes, and the null filter below relies on that.
            var settings = delta.GetInstance();

            // Model validation runs first, so attribute rules on the model reject bad input before
            // any duplicate lookup or write happens.
            if (!TryValidateModel(settings))
                return BadRequest(ModelState);

            //update related props in one batch
            var allProps = new[]
            {
                (ParameterDefinitions.DialCodePark,                     settings.DialCodePark,                  nameof(settings.DialCodePark)),
                (ParameterDefinitions.DialCodeUnpark,                   settings.DialCodeUnpark,                nameof(settings.DialCodeUnpark)),
                (ParameterDefinitions.DialCodePickup,                   settings.DialCodePickup,                nameof(settings.DialCodePickup)),
                (ParameterDefinitions.DialCodeProfileStatus,            settings.DialCodeProfileStatus,         nameof(settings.DialCodeProfileStatus)),
                (ParameterDefinitions.DialCodeVMail,                    settings.DialCodeVMail,                 nameof(settings.DialCodeVMail)),
                (ParameterDefinitions.DialCodeLoggedInQueue,            settings.DialCodeLoggedInQueue,         nameof(settings.DialCodeLoggedInQueue)),
                (ParameterDefinitions.DialCodeLoggedOutQueue,           settings.DialCodeLoggedOutQueue,        nameof(settings.DialCodeLoggedOutQueue)),
                (ParameterDefinitions.DialCodeIntercom,                 settings.DialCodeIntercom,              nameof(settings.DialCodeIntercom)),
                (ParameterDefinitions.DialCodeBillingCode,              settings.DialCodeBillingCode,           nameof(settings.DialCodeBillingCode)),
                (ParameterDefinitions.DialCodeOutOffice,                settings.DialCodeOutOffice,             nameof(settings.DialCodeOutOffice)),
                (ParameterDefinitions.DialCodeHideCallerID,             settings.DialCodeHideCallerID,          nameof(settings.DialCodeHideCallerID)),
                (ParameterDefinitions.DialCodeHotelAccess,              settings.DialCodeHotelAccess,           nameof(settings.DialCodeHotelAccess)),
            };

            // Without a professional license the hotdesking entry is never checked or written, so
            // a submitted value for it is ignored.
            if (license.IsProfessional)
                allProps = allProps.Append((ParameterDefinitions.DialCodeHotdesking, settings.DialCodeHotdesking, nameof(settings.DialCodeHotdesking))).ToArray();

            // Keeps only the codes that were sent. The keys are distinct parameter definitions, so
            // ToDictionary cannot meet a duplicate key.
            var submittedProps = allProps.Where(prop => prop.Item2 is not null).ToDictionary(prop => prop.Item1, prop => prop.Item2);

            // Checks every entry, including unsent ones, and passes the submitted set so each code
            // is judged against the new values as well. Item3 gives the property name of the first
            // clash, or null when all pass.
            var isAlreadyUsed = allProps.FirstOrDefault(prop => !phoneSystem.IsUniqueDialCode(prop.Item1, prop.Item2, submittedProps)).Item3;

            if (isAlreadyUsed is not null)
            {
                // The error is keyed by the property name, so the client can mark the field that
                // clashed.
                ModelState.AddModelError(isAlreadyUsed, "WARNINGS.XAPI.ALREADY_IN_USE");
                return BadRequest(ModelState);
            }

            var echoTestIVR = phoneSystem.GetParameterValue(EchoTestParameter);
            var echoTestCBIVR = phoneSystem.GetParameterValue(EchoTestCBParameter);
            // The null guard stops an unsent code from matching; for example, if the echo test is
            // 777, sending DialCodePickup = 777 is refused.
            var isForbiddenCode = allProps.FirstOrDefault(prop => prop.Item2 is not null && (prop.Item2 == echoTestIVR || prop.Item2 == echoTestCBIVR)).Item3;

            if (isForbiddenCode is not null)
            {
                ModelState.AddModelError(isForbiddenCode, "WARNINGS.XAPI.FORBIDDEN_CHANGE");
                return BadRequest(ModelState);
            }

            // Both DNs are found by the current, pre-update codes, before the batch changes the
            // parameters. GetDialCodeDN throws if either code has no DN.
            using (DN parkDn = GetDialCodeDN(ParameterDefinitions.DialCodePark))
            using (DN parkBackDn = GetDialCodeDN(ParameterDefinitions.DialCodeUnpark))
            {
                // Captured before the batch commits, so the audit records the old values.
                XDialCodeSettings originalSettings = GetOriginalSettings();

                // All parameter writes go into one transaction, so none is applied until Commit
                // runs.
                using (IOMTransaction saver = phoneSystem.CreateBatch("DialCodeSettingsUpdate"))
                {
                    submittedProps.ForEach(prop => phoneSystem.SetParameter(prop.Key, prop.Value, saver));

                    using (IOMTransactionResult result = saver.Commit())
                    {
                        // A non-empty explanation from the commit is returned as a problem
                        // response, and the DN renumbering and audit are skipped.
                        if (result is not null && !string.IsNullOrEmpty(result.Explanation))
                            return Problem(result.Explanation);

                        // The DN renumbering happens after the commit and outside the transaction.
                        // For example, with park 700 and unpark 701, sending park=701 and
                        // unpark=700 first renames the unpark DN to tmp_701. This frees 701 for
                        // the park DN, and the unpark block then sets its number to 700.
                        if (submittedProps.TryGetValue(ParameterDefinitions.DialCodePark, out var parkCode))
                        {
                            if (parkCode == parkBackDn.Number)
                            {
                                parkBackDn.Number = "tmp_" + parkBackDn.Number;
                                parkBackDn.Save();
                            }
                            parkDn.Number = parkCode;
                            parkDn.Save();
                        }

                        // Runs after the park block, so in a swap the temporary number is replaced
                        // here.
                        if (submittedProps.TryGetValue(ParameterDefinitions.DialCodeUnpark, out var parkBackCode))
                        {
                            parkBackDn.Number = parkBackCode;
                            parkBackDn.Save();
                        }

                        // The new state is the posted settings object, in which unsent codes are
                        // null.
                        auditor.AuditUpdate(CfgItemType.SystemIVR, null, originalSettings, settings);

                        return NoContent();
                    }
                }
            }
        }

        /// <summary>
        /// Reads every code, including hotdesking, whatever the license, so the response and the
        /// audit snapshot always have all fields.
        /// </summary>
        private XDialCodeSettings GetOriginalSettings()
        {
            return new XDialCodeSettings
            {
                DialCodePark = phoneSystem.GetParameter(ParameterDefinitions.DialCodePark),
                DialCodeUnpark = phoneSystem.GetParameter(ParameterDefinitions.DialCodeUnpark),
                DialCodePickup = phoneSystem.GetParameter(ParameterDefinitions.DialCodePickup),
                DialCodeProfileStatus = phoneSystem.GetParameter(ParameterDefinitions.DialCodeProfileStatus),
                DialCodeVMail = phoneSystem.GetParameter(ParameterDefinitions.DialCodeVMail),
                DialCodeLoggedInQueue = phoneSystem.GetParameter(ParameterDefinitions.DialCodeLoggedInQueue),
                DialCodeLoggedOutQueue = phoneSystem.GetParameter(ParameterDefinitions.DialCodeLoggedOutQueue),
                DialCodeIntercom = phoneSystem.GetParameter(ParameterDefinitions.DialCodeIntercom),
                DialCodeBillingCode = phoneSystem.GetParameter(ParameterDefinitions.DialCodeBillingCode),
                DialCodeOutOffice = phoneSystem.GetParameter(ParameterDefinitions.DialCodeOutOffice),
                DialCodeHideCallerID = phoneSystem.GetParameter(ParameterDefinitions.DialCodeHideCallerID),
                DialCodeHotdesking = phoneSystem.GetParameter(ParameterDefinitions.DialCodeHotdesking),
                DialCodeHotelAccess = phoneSystem.GetParameter(ParameterDefinitions.DialCodeHotelAccess),
            };
        }

        /// <summary>
        /// Looks up the DN whose number equals the parameter's current value, and throws when no DN
        /// has that number, which fails the request.
        /// </summary>
        private DN GetDialCodeDN(StringParameterObj dialCodeParameter)
        {
            string dnNumber = phoneSystem.GetParameter(dialCodeParameter);
            return phoneSystem.GetDNByNumber(dnNumber) ?? throw new($"DN is not found by number '{dnNumber}' from '${dialCodeParameter.Name}'.");
        }
    }
}
