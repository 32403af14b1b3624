/*
 * Gathers edited extensions and DID-to-extension routes per external line, then applies them all
 * in one configuration batch in Save. Routes are added with LoadFrom and turned into new or
 * repointed inbound rules before the extensions themselves are updated. If the commit reports an
 * explanation or throws, Rollback deletes the SBCs listed in NewRouterSbcs, because those are not
 * part of the batch.
 */
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.SBC;
using ExtensionUtils.Passwords;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SOLLAVEX.Configuration;

namespace XAPI.Services.ImportExport;

public class ExtensionBulkUpdate(ISbcService sbcService, ILogger<ExtensionBulkUpdate> logger, IPhoneSystem phoneSystem) : IExtensionBulkUpdate
{
    /// <summary>
    /// bulk set of extensions to be changed
    /// </summary>
    public List<Extension> Extensions { get; set; } = new();

    /// <summary>
    /// set of DID rules to be changed/added per line
    /// </summary>
    public Dictionary<ExternalLine, List<Tuple<Extension, string>>> Updates { get; set; } = new();

    /// <summary>
    /// remote sbc we need to delete on the rollback
    /// </summary>
    public List<string> NewRouterSbcs { get; set; } = [];

    /// <summary>
    /// Counts lines, not DIDs, so ten numbers on one line count as a single update.
    /// </summary>
    public int UpdatesCount => Extensions.Count + Updates.Count;

    public bool HasUpdates => UpdatesCount > 0;

    /// <summary>
    /// Shared settings given to every newly appended rule: all call types, a schedule that always
    /// matches and no holiday destination.
    /// </summary>
    private readonly RuleCondition Condition = new(RuleConditionType.NumberDialed, "", "");
    private readonly RuleCallType CallType = new(RuleCallTypeType.ctAny);
    private readonly Schedule Schedule = new(SetAs.AlwaysMatch, 0);
    private readonly DestinationStruct Holiday = new(DestinationType.None, null, "");

    private readonly IPhoneSystem _phoneSystem = phoneSystem;

    public void LoadFrom(Dictionary<string, Tuple<ExternalLine, Extension>> routes)
    {
        // Groups routes by line; for example, {"100": (L1, E1), "101": (L1, E2)} gives Updates[L1]
        // = [(E1, "100"), (E2, "101")]. A route with no extension is skipped.
        foreach (var (number, (line, ext)) in routes)
        {
            if (ext is null)
                continue;
            if (!Updates.TryGetValue(line, out var ruleList))
            {
                ruleList = new();
                Updates.Add(line, ruleList);
            }
            ruleList.Add(Tuple.Create(ext, number));
        }
    }

    public bool Save(ImportResult res)
    {
        if (!HasUpdates)
        {
            res.WarningLines.Add(new ImportWarning("No changes have been applied"));
            return false;
        }

        try
        {

            // The extension disposer is set up before the batch, so it is disposed after the batch
            // when the using blocks end.
            using (Extensions.ToArray().GetDisposer())
            using (var tran = _phoneSystem.CreateBatch("ExtensionImport"))
            {
                // DID rules are processed first because SetDestination attaches each rule to its
                // extension before the extensions are added to the batch.
                foreach (var (line, updates) in Updates)
                    ProcessLineDIDs(tran, line, updates);

                foreach (var ext in Extensions)
                    ext.UpgradeOldPassword(_phoneSystem);

                tran.AppendUpdate(Extensions.ToArray());

                var sw = Stopwatch.StartNew();
                using (var result = tran.Commit())
                    if (result is not null && !string.IsNullOrEmpty(result.Explanation))
                    {
                        res.Exception = result.Explanation;
                        Rollback();
                        return false;
                    }
                // Counts only extensions; DID rule changes are not included.
                res.importCount = Extensions.Count;
                logger.LogInformation("Commit of {Count} extensions took {Elapsed}", Extensions.Count, sw.Elapsed);
            }
            return true;
        }
        catch
        {
            // Rolls back on any exception, then rethrows so the caller still sees the failure.
            Rollback();
            throw;
        }
    }

    private void Rollback()
    {
        foreach (var sbc in NewRouterSbcs)
        {
            try
            {
                // Each deletion is attempted on its own; one failure is ignored so the other SBCs
                // are still deleted.
                sbcService.Delete(sbc);
            }
            catch { }
        }
    }

    private void ProcessLineDIDs(IOMTransaction tran, ExternalLine line, List<Tuple<Extension, string>> updates)
    {
        var rules = line.RoutingRules;
        var mergedUpdates = new List<Tuple<Extension, string>>();
        foreach (var upd in updates)
        {
            var extension = upd.Item1;
            var did = upd.Item2;
            // A DID that already has a NumberDialed rule on the line is only pointed at the new
            // extension and needs no new rule.
            var rule = rules.Where(IsDIDRule).FirstOrDefault(r => r.Data == did);
            if (rule is null)
            {
                mergedUpdates.Add(upd);
                continue;
            }

            SetDestination(extension, rule);
        }

        if (mergedUpdates.Count == 0)
            return;

        // Adds one rule per unmatched DID; the code expects at least mergedUpdates.Count + 1
        // elements.
        var newRules = line.AppendRules(mergedUpdates.Count);

        // The first element goes to the batch as a whole, and the new rules are read from index 1
        // onward; two unmatched DIDs use newRules[1] and newRules[2].
        tran.AppendUpdate(new[] { newRules[0] });

        var current = 1;
        foreach (var (Ext, RuleDID) in mergedUpdates)
        {
            var newRule = newRules[current++];
            newRule.Data = RuleDID;
            newRule.Conditions.Condition = Condition;
            newRule.Conditions.CallType = CallType;
            newRule.Hours = Schedule;
            var destinations = newRule.ForwardDestinations;
            // Out-of-office routing is enabled so the extension set by SetDestination is used out
            // of hours too, while holidays keep the line's behaviour.
            destinations.AlterDestinationDuringOutOfOfficeHours = true;
            destinations.AlterDestinationDuringHolidays = false;
            destinations.HolidaysDestination = Holiday;
            SetDestination(Ext, newRule);
        }
    }

    static void SetDestination(Extension ext, ExternalLineRule rule)
    {
        var destination = new DestinationStruct(DestinationType.Extension, ext, "");

        // set destination
        rule.ForwardDestinations.OfficeHoursDestination = destination;
        // The same extension destination is used in and out of office hours.
        rule.ForwardDestinations.OutOfOfficeHoursDestination = destination;

        // Ties the rule to the extension's save, so the rule is saved together with the extension
        // update.
        ext.AttachOnSave(rule);
    }

    /// <summary>
    /// A rule with no condition is not a DID rule.
    /// </summary>
    public static bool IsDIDRule(ExternalLineRule rule) => rule.Conditions.Condition?.Type == RuleConditionType.NumberDialed;
}
