/*
 * Serves the OData endpoints that list, create, patch, reorder, delete and purge outbound call
 * routing rules, keeping emergency rules apart from regular ones. Every change that can touch
 * emergency rules calls UpdateEmergencyNumbers on the phone system afterwards. Audit entries use
 * ObjectName and AuditItemType, so emergency rules are logged under their own item type with the
 * prefix stripped from the name. Creating an emergency rule gives it priority 0 and shifts
 * conflicting rules down in one batch. MoveUpDown swaps the priorities of two neighbouring rules
 * in the same category. On hosted multi-company installs, a per-group limit is checked before any
 * rule is created.
 */
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.Authorization;
using Group = SOLLAVEX.Configuration.Group;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;
using ConfigurationManagementModel;
using ExtensionUtils;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Validators;
using XAPI.Wizards;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.OutboundRules")]
    public partial class OutboundRulesController : BaseEntityController<OutboundRule, XOutboundRule>
    {
        /// <summary>
        /// Phone system used for lookups, batches and emergency-number refreshes.
        /// </summary>
        private readonly IPhoneSystem phoneSystem;

        /// <summary>
        /// Tenant from the constructor, used by Get, GetEmergencyOutboundRules and
        /// IsOutboundRuleLimitReached; Patch, Post, Delete and Purge use their own injected tenant
        /// parameter instead.
        /// </summary>
        private readonly ExtensionUtils.Tenants.ITenant tenant;

        public OutboundRulesController(IPhoneSystem _phoneSystem, ExtensionUtils.Tenants.ITenant _tenant)
        {
            phoneSystem = _phoneSystem;
            tenant = _tenant;
        }

        /// <summary>
        /// Default audit category; AuditItemType replaces it for emergency rules.
        /// </summary>
        protected override Enum AuditType => ExtensionUtils.CfgItemType.OutboundRule;

        /// <summary>
        /// Returns the name used in audit entries: for emergency rules the first PREFIX.Length
        /// characters are dropped without checking them, so "EM_No_112" becomes "112", and other
        /// rules keep their full name.
        /// </summary>
        protected override string ObjectName(OutboundRule om)
        {
            // remove EM_No_ part from om.Name
            const string PREFIX = "EM_No_";
            return om.IsEmergencyRule() ? om.Name.Substring(PREFIX.Length, om.Name.Length - PREFIX.Length) : om.Name;
        }

        protected override Enum AuditItemType(OutboundRule om) => om.IsEmergencyRule() ? ExtensionUtils.CfgItemType.EmergencyOutboundRule : AuditType;

        /// <summary>
        /// Original validation rules result in ErrorMap constants being shown in UI in place of validation
        /// error messages. This function will add additional validation to handle those cases by setting
        /// them to ERRORS.GENERIC.INVALID_VALUE.
        /// </summary>
        private bool TryCustomValidateModel(XOutboundRule model)
        {
            // Only emergency rules get these checks; for a regular rule it returns true without
            // adding any errors.
            if (model.EmergencyRule == true)
            {
                var prefix = model.Prefix;

                // make sure prefix is specified
                if (string.IsNullOrEmpty(prefix))
                {
                    ModelState.AddModelError(nameof(XOutboundRule.Prefix), VALIDATION.REQUIRED);
                    return false;
                }

                // ensure only '+' and digits specified in prefix
                if (!PrefixRegex().IsMatch(prefix))
                {
                    ModelState.AddModelError(nameof(XOutboundRule.Prefix), VALIDATION.INVALID);
                    return false;
                }

                // prefix does not conflict with extensions
                if (phoneSystem.GetDNByNumber(prefix) != null)
                {
                    ModelState.AddModelError(nameof(XOutboundRule.Prefix), VALIDATION.ERRORS.DUPLICATE_TITLE);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the custom checks on the instance built from the delta before the base patch, then
        /// refreshes emergency numbers so a changed prefix or emergency flag takes effect.
        /// </summary>
        public override IActionResult Patch([Required] int key, [Required][FromBody] Delta<XOutboundRule> delta, [FromServices] ExtensionUtils.Tenants.ITenant tenant)
        {
            var updated = delta.GetInstance();

            if (!TryCustomValidateModel(updated))
            {
                return BadRequest(ModelState);
            }

            // The base result is returned unchanged, and the refresh below runs whatever that
            // result was.
            var result = base.Patch(key, delta, tenant);
            ConfigurationManagementModel.PhoneSystemExtension.UpdateEmergencyNumbers(phoneSystem);

            return result;
        }

        /// <summary>
        /// No Emergency outbound rules
        /// </summary>
        [EnableQuery]
        public override IEnumerable<XOutboundRule> Get([FromServices] IReaderService<OutboundRule, XOutboundRule> reader, ODataQueryOptions<XOutboundRule> queryOptions)
        {
            // Filters in memory before projecting, so OData query options only ever apply to
            // non-emergency rules.
            return tenant.GetAll<OutboundRule>().Where(r => !r.IsEmergencyRule()).Select(val => reader.ToXAPI(val));
        }

        /// <summary>
        /// Only Emergency outbound rules
        /// </summary>
        [HttpGet("GetEmergencyOutboundRules")]
        [EnableQuery]
        public IEnumerable<XOutboundRule> GetEmergencyOutboundRules([FromServices] IReaderService<OutboundRule, XOutboundRule> reader, ODataQueryOptions<XOutboundRule> queryOptions)
        {
            // Mirror of Get that keeps only emergency rules, so each endpoint sees one category.
            return tenant.GetAll<OutboundRule>().Where(r => r.IsEmergencyRule()).Select(val => reader.ToXAPI(val));
        }

        [TypeFilter(typeof(OutboundRuleCreateLock))]
        public IActionResult Post([FromBody][Required] Delta<XOutboundRule> delta, [FromServices] ExtensionUtils.Tenants.ITenant tenant)
        {
            // The new rule object is created before any check and is disposed when the method
            // returns, including on early error returns.
            using var om = tenant.CreateOutboundRule();
            var model = delta.GetInstance();

            // check plan limit on outbound rules for hosted
            if (IsOutboundRuleLimitReached(model))
            {
                return Problem("WARNINGS.XAPI.OUTBOUND_RULES_LIMIT_REACHED");
            }

            // The emergency path is taken only when the delta explicitly carries EmergencyRule as
            // boolean true; a missing, null or false value takes the regular path.
            if (delta.TryGetPropertyValue(nameof(XOutboundRule.EmergencyRule), out var value) && value is bool @bool && @bool)
            {
                // emergency outbound rule
                if (!TryValidateModel(model) || !TryCustomValidateModel(model))
                {
                    return BadRequest(ModelState);
                }

                // must have at least 1 sip trunk
                if (!phoneSystem.GetRoutableExternalLines().Any())
                {
                    // An emergency rule needs at least one routable external line.
                    return Problem("WARNINGS.XAPI.CREATE_1_SIP_TRUCK_EMERGENCY");
                }

                // The existing rules are captured before the new rule is written, so the list does
                // not contain the new rule.
                using var existingRules = phoneSystem.GetOutboundRules().GetDisposer();
                var rulesList = existingRules.ToList();

                // Copies the model onto the new rule and collects errors into ModelState; the
                // returned action is run only on the error path before the bad request is
                // returned.
                var writeAction = Writer.ToPhoneSystem(new ModelStack(ModelState), om, model);
                if (!ModelState.IsValid)
                {
                    writeAction?.Invoke();
                    return BadRequest(ModelState);
                }

                using (var batch = phoneSystem.CreateBatch("CreateEmergencyRule"))
                {
                    // sort the rules by priority in ascending order
                    rulesList.Sort((x, y) => x.Priority.CompareTo(y.Priority));
                    var newRulesList = new List<OutboundRule>();

                    // set the priority of the new emergency rule to 0
                    om.Priority = 0;
                    newRulesList.Add(om);

                    // Walks the rules in ascending priority and clones each one whose priority is
                    // already taken, one step lower. Example: existing priorities 0, 1, 3 with the
                    // new rule at 0 give 0→1, then 1→2 because 1 is now taken, and 3 stays
                    // unchanged because 3 is free.
                    foreach (var rule in rulesList)
                    {
                        // If the priority of a new emergency outbound rule conflicts with existing rules,
                        // shift the other rules to the next in priority
                        if (newRulesList.Select(item => item.Priority).Contains(rule.Priority))
                        {
                            var shiftedRule = (OutboundRule)rule.Clone();
                            shiftedRule.Priority++;
                            newRulesList.Insert(0, shiftedRule);
                        }
                    }

                    // The new rule and the shifted clones go into one batch; rules that did not
                    // need shifting are not included.
                    batch.AppendUpdate(newRulesList.ToArray());

                    // Execute the batch and handle any errors.
                    using var result = batch.Commit();
                    // A non-empty Explanation from the commit is treated as failure; in that case
                    // the emergency-number refresh and the audit below are skipped.
                    if (!string.IsNullOrEmpty(result?.Explanation))
                    {
                        return Problem(result.Explanation);
                    }
                }

                ConfigurationManagementModel.PhoneSystemExtension.UpdateEmergencyNumbers(phoneSystem);

                Auditor.AuditCreate(AuditItemType(om), ObjectName(om), model);
                return Created(Reader.ToXAPI(om));
            }
            else
            {
                // Only a Priority that is present and explicitly null is replaced; an omitted
                // Priority is left to Saved.
                if (delta.TryGetPropertyValue(nameof(XOutboundRule.Priority), out var priority) && priority == null)
                {
                    // generate a new priority
                    using var existingRules = phoneSystem.GetOutboundRules().GetDisposer();
                    // Next priority after the current highest, for example existing priorities 2
                    // and 5 give 6, or 0 when there are no rules.
                    var nextPriority = existingRules.Length > 0 ? existingRules.Max(rule => rule.Priority) + 1 : 0;
                    delta.TrySetPropertyValue(nameof(XOutboundRule.Priority), nextPriority);
                }

                ConfigurationManagementModel.PhoneSystemExtension.UpdateEmergencyNumbers(phoneSystem);
                return this.Saved(om, delta);
            }
        }

        /// <summary>
        /// Returns true only on hosted installs in multi-company mode where the tenant has its own
        /// group and the model carries GroupIds; every other case allows creation.
        /// </summary>
        private bool IsOutboundRuleLimitReached(XOutboundRule outboundRule)
        {
            if (ExtensionUtils.PhonesystemExtensions.IsHosted3CX(phoneSystem) && ExtensionUtils.PhonesystemExtensions.IsMultiCompanyMode(phoneSystem))
            {
                // In multi-company mode (MSP), we need to check whether the limit has been reached for the *new* outbound rule being created,
                // else we allow creating any number of outbound rules.
                if (tenant.MyGroup != null)
                {
                    // on-premises tenant group or cloud company
                    var myGroup = tenant.MyGroup;

                    var groupIds = outboundRule.GroupIds;
                    if (groupIds != null)
                    {
                        // Within this branch MyGroup is non-null, so groups holds just the
                        // tenant's own group.
                        var groups = (myGroup != null ? [myGroup] : groupIds.Select(tenant.GetByID<Group>)).ToArray();

                        // check tenant/company groups
                        using var rules = tenant.GetAll<OutboundRule>().GetDisposer();
                        // True when any group in the list has reached its limit; IndexOf gives a
                        // non-negative index for the first such group.
                        return groups.IndexOf(g => CheckGroupRuleCount(g, rules)) >= 0;
                    }
                }
            }
            return false;

            static bool CheckGroupRuleCount(Group group, IEnumerable<OutboundRule> rules)
            {
                var maxCount = ConfigurationManagementModel.GroupExtension.OutboundRuleMaxCount;
                // The group's configured maximum is capped at 20. For example, a setting of 50
                // gives a limit of 20, and a setting of 5 gives 5, so a group already used by 5
                // rules blocks creation.
                var limit = Math.Min(group.GetProperty(maxCount), 20);

                // check outbound rule count
                return rules.Count(r => r.DNGroups.Any(g => g.ID == group.ID)) >= limit;
            }
        }


        /// <summary>
        /// Deletes the rule in a batch, letting OnBeforeDelete add its own entries to the same
        /// batch first, and then refreshes emergency numbers and writes an audit entry.
        /// </summary>
        public override IActionResult Delete([FromServices] ExtensionUtils.Tenants.ITenant tenant, [Required] int key)
        {
            using var om = tenant.GetByID<OutboundRule>(key);
            if (om == null)
            {
                return NotFound();
            }

            // delete the object
            using var batch = phoneSystem.CreateBatch("Delete");
            // Called before AppendDelete, so entries it adds come ahead of the delete in the
            // batch.
            OnBeforeDelete(batch, om);

            batch.AppendDelete(om);

            using var result = batch.Commit();
            if (!string.IsNullOrEmpty(result?.Explanation))
            {
                return Problem(result.Explanation);
            }

            ConfigurationManagementModel.PhoneSystemExtension.UpdateEmergencyNumbers(phoneSystem);

            Auditor.AuditDelete(AuditItemType(om), ObjectName(om));

            return NoContent();
        }

        /// <summary>
        /// Bulk delete by ID list. Each rule is deleted on its own rather than in a batch, and a
        /// single generic audit action is logged instead of one entry per rule.
        /// </summary>
        [HttpPost]
        public IActionResult Purge([Required][FromODataBody] XOutboundRulePurge purgeObject, [FromServices] ExtensionUtils.Tenants.ITenant tenant, [FromServices] _BRIVOLIA.AuditLog.IRequestAudit _auditLog)
        {
            var ids = purgeObject.Ids;
            // A body without Ids is rejected; IDs that match no rule are ignored.
            if (ids == null)
            {
                return BadRequest(ModelState);
            }

            // delete all rules with the selected ids
            var rules = tenant.GetAll<OutboundRule>().Where(rule => ids.Contains(rule.ID));
            foreach (var rule in rules)
            {
                rule.Delete();
            }

            ConfigurationManagementModel.PhoneSystemExtension.UpdateEmergencyNumbers(phoneSystem);
            _auditLog.AuditAction(_BRIVOLIA.AuditLog.AuditActionType.Delete, AuditType);

            return NoContent();
        }

        /// <summary>
        /// Swaps a rule with its neighbour in priority order, within the rule's own category only,
        /// so an emergency rule is never swapped with a regular rule.
        /// </summary>
        [HttpPost("MoveUpDown")]
        [Authorize(Policy = "X.Admin")]
        public IActionResult MoveUpDown([Required][FromODataBody] int id, [Required][FromODataBody] bool up, [FromServices] _BRIVOLIA.AuditLog.IRequestAudit auditLog)
        {
            using var rules = phoneSystem.GetOutboundRules().GetDisposer();

            var rule = rules.FirstOrDefault((rule) => rule.ID == id);
            if (rule == null)
            {
                return NotFound();
            }

            // Only rules of the same kind as the chosen rule are considered, so the move stays
            // inside that group's ordering.
            var sortedRules = rule.IsEmergencyRule() ? rules.Where(rule => rule.IsEmergencyRule()).ToList() : rules.Where(rule => !rule.IsEmergencyRule()).ToList();

            // With fewer than two rules there is no neighbour to swap with.
            if (sortedRules.Count < 2)
            {
                return BadRequest(ModelState);
            }

            // sort the rules by priority in ascending order
            sortedRules.Sort((x, y) => x.Priority.CompareTo(y.Priority));

            // The position is taken in the ascending-priority order of the category, and the
            // highest priority value is taken over all rules, both kinds included.
            var ruleIndex = sortedRules.IndexOf(rule);
            // get the max priority value
            var max_priority = rules.Max(rule => rule.Priority) + 1;

            // Get the correct Outbound Rules and their valid indices
            OutboundRule clone;
            OutboundRule lowerRule;
            OutboundRule higherRule;
            int lowerIndex;
            int higherIndex;
            // For up, the pair is the previous rule and this one; for down, it is this rule and
            // the next. A move past either end is rejected.
            if (up)
            {
                if (ruleIndex <= 0)
                {
                    return BadRequest(ModelState);
                }

                lowerRule = sortedRules[ruleIndex - 1];
                higherRule = sortedRules[ruleIndex];
                lowerIndex = ruleIndex + 1;
                higherIndex = ruleIndex;
            }
            else
            {
                if (ruleIndex >= sortedRules.Count - 1)
                {
                    return BadRequest(ModelState);
                }

                lowerRule = sortedRules[ruleIndex];
                higherRule = sortedRules[ruleIndex + 1];
                lowerIndex = ruleIndex + 1;
                higherIndex = ruleIndex + 2;
            }

            // Example with category priorities 1, 4, 7, moving the middle rule up: the rules at 1
            // and 4 exchange values, and the clone of the higher rule is given the overall maximum
            // plus one.
            clone = (OutboundRule)higherRule.Clone();
            int lowerValue = lowerRule.Priority;
            int upperValue = higherRule.Priority;

            using var batch = phoneSystem.CreateBatch("SwitchOutboundRules");
            clone.Priority = max_priority;
            lowerRule.Priority = upperValue;
            higherRule.Priority = lowerValue;

            // The clone and both swapped rules are committed together, and a non-empty Explanation
            // returns a problem before anything is audited.
            batch.AppendUpdate(clone, lowerRule, higherRule);
            using var result = batch.Commit();
            if (!string.IsNullOrEmpty(result?.Explanation))
            {
                return this.Problem(result.Explanation);
            }

            // The position change is audited using lowerIndex and higherIndex as computed in the
            // branches above.
            auditLog.AuditUpdate(AuditItemType(rule), ObjectName(rule), lowerIndex, higherIndex, "position");

            return NoContent();
        }

        /// <summary>
        /// Emergency prefixes may contain only digits and '+' and must have at least one character.
        /// </summary>
        [GeneratedRegex("^[0-9+]+$")]
        private static partial Regex PrefixRegex();
    }
}
