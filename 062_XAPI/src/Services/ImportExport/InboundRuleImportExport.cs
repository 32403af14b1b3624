/*
 * Converts a phone system's inbound routing rules between CSV and live trunk configuration.
 * Caller-ID rules use a five-column format: ExportCallerIdRules writes them, and
 * ImportCallerIdRulesAsync reads them back and gives every new rule one destination. Full rules
 * use the importColumns format: Export writes them, and ImportAsync reads them back with schedules
 * and separate in-office and out-of-office destinations. Both imports run the same way. They read
 * and validate each row, group the valid rows by trunk number, record bad rows in
 * ImportResult.ErrorLines, and then send every changed trunk in one batch commit.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using _BRIVOLIA.Configuration.Services.Extensions;

namespace XAPI.Services.ImportExport
{
    public static class InboundRuleImportExport
    {
        /// <summary>
        /// Numeric values match System.DayOfWeek, with SUN = 0 like DayOfWeek.Sunday, so casting
        /// either way between the two enums keeps the day.
        /// </summary>
        private enum ShortDOW
        {
            MON = 1,
            TUE = 2,
            WED = 3,
            THU = 4,
            FRI = 5,
            SAT = 6,
            SUN = 0
        }

        /// <summary>
        /// The header that ImportCallerIdRulesAsync validates against, and the header line that
        /// ExportCallerIdRules writes.
        /// </summary>
        private static readonly string[] importCallerIdColumns = [
            "TRUNK_NUMBER", "NAME", "CALLER_ID", "DESTINATION_TYPE", "DESTINATION_NUMBER"
        ];

        /// <summary>
        /// Only these destination types make an empty DESTINATION_NUMBER a REQUIRED error during
        /// caller-ID import.
        /// </summary>
        private static readonly SOLLAVEX.Configuration.DestinationType[] destinationTypesThatRequireNumber = [
            SOLLAVEX.Configuration.DestinationType.DestExtension, SOLLAVEX.Configuration.DestinationType.DestRing, SOLLAVEX.Configuration.DestinationType.DestTransfer,
            SOLLAVEX.Configuration.DestinationType.DestWakeUp, SOLLAVEX.Configuration.DestinationType.DestAnswering, SOLLAVEX.Configuration.DestinationType.DestRingGroup
        ];

        /// <summary>
        /// The header that Export writes and ImportAsync validates against, one name for each cell
        /// of an exported row, in its order.
        /// </summary>
        private static readonly string[] importColumns = [
            "PRIORITY", "NAME", "TYPE", "MASK", "PORTS", "INOFFICE_DEST_TYPE", "INOFFICE_DEST_NUMBER", "SAME_DEST_AS_INOFFICE",
            "SPECIFIC_HOURS", "SPECIFIC_HOURS_TIME", "INCLUDE_HOLIDAYS", "OUTOFOFFICE_DEST_TYPE", "OUTOFOFFICE_DEST_NUMBER", "PLAY_HOLIDAY_PROMPT"
        ];

        /// <summary>
        /// Writes only the rules where IsCallerIdRule() holds. Each row carries the office-hours
        /// destination alone, because caller-ID import copies one destination to all three slots.
        /// </summary>
        public static async Task ExportCallerIdRules(IEnumerable<SOLLAVEX.Configuration.ExternalLineRule> externalLineRules, System.IO.Stream outputStream, CancellationToken cancellationToken)
        {
            // leaveOpen keeps the caller's stream usable after the writer is disposed and flushed.
            await using var writer = new StreamWriter(outputStream, leaveOpen: true);
            await writer.WriteLineAsync(string.Join(",", importCallerIdColumns));

            foreach (var rule in externalLineRules.Where(rule => rule.IsCallerIdRule()))
            {
                // First destination is office hours destination (always used)
                var officeHoursDest = rule.ForwardDestinations.OfficeHoursDestination;
                // The type is written as its integer, so import can read it back through
                // Enum.TryParse. A voicemail, external or transfer destination exports its External
                // text, an internal destination exports its DN number, and anything else exports an
                // empty cell.
                var lineToExport = new string[] { 
                    rule.Line.Number, rule.RuleName, rule.Data, ((int)officeHoursDest.To).ToString("d"),
                    officeHoursDest.To is SOLLAVEX.Configuration.DestinationType.DestVoicemail or SOLLAVEX.Configuration.DestinationType.DestExternal or SOLLAVEX.Configuration.DestinationType.DestTransfer ? officeHoursDest.External : officeHoursDest.Internal != null ? officeHoursDest.Internal.Number : ""
                }.Select(item => item.EscapeForCSV());
                string lineString = string.Join(",", lineToExport);
                await writer.WriteLineAsync(lineString.AsMemory(), cancellationToken);
            }
        }

        /// <summary>
        /// Rows that fail validation are only reported and never stop the import. A CSV parse
        /// failure or any exception outside the per-row handler ends the run before the batch
        /// commit, so no rules are saved.
        /// </summary>
        public static async Task<ImportResult> ImportCallerIdRulesAsync(IPhoneSystem phoneSystem, ITenant tenant, Stream csvStream)
        {
            // Caches each trunk the first time its number appears, together with the rule data
            // parsed for that trunk so far. Later rows for the same trunk then skip the lookup.
            Dictionary<string, (ExternalLine trunk, List<CallerIdRuleData> rulesData)> newRulesDataPerTrunk = [];
            ImportResult res = new();
            int currentLine = 1;
            using TextReader reader = new StreamReader(csvStream);
            using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound = null
            }, false);

            try
            {
                // Checks the header against importCallerIdColumns before any data row is read.
                await ExportTools.ReadHeaderAndValidate(csv, importCallerIdColumns);

                while (await csv.ReadAsync())
                {
                    try
                    {
                        // The counter goes up before any validation, so every skipped row still
                        // keeps its own line number.
                        ++currentLine;
                        csv.TryGetField("TRUNK_NUMBER", out string trunkNumber);
                        trunkNumber = ExportTools.SanitizeNumber(trunkNumber)?.MaxLen(255) ?? string.Empty;
                        if (string.IsNullOrEmpty(trunkNumber))
                        {
                            res.ErrorLines.Add(new ImportError(currentLine, "TRUNK_NUMBER", "WARNINGS.XAPI.REQUIRED"));
                            continue;
                        }

                        // On a cache miss, trunkAndData stays at its default tuple. Its null trunk
                        // then gives the NOT_FOUND error below.
                        if (!newRulesDataPerTrunk.TryGetValue(trunkNumber, out var trunkAndData))
                        {
                            var trunkDN = tenant.GetDNByNumber(trunkNumber);
                            // A DN that is not an ExternalLine is disposed if it is disposable and
                            // is not cached. A later row with the same number looks it up again.
                            if (trunkDN is ExternalLine matchingTrunk)
                            {
                                // Stores the entry in the cache and assigns it to trunkAndData in
                                // one step, so this row adds its rule to the same list.
                                trunkAndData = newRulesDataPerTrunk[trunkNumber] = (matchingTrunk, new());
                            }
                            else
                            {
                                (trunkDN as IDisposable)?.Dispose();
                            }
                        }
                        if (trunkAndData.trunk == null)
                        {
                            res.ErrorLines.Add(new ImportError(currentLine, "TRUNK_NUMBER", "WARNINGS.XAPI.NOT_FOUND"));
                            continue;
                        }

                        csv.TryGetField("NAME", out string name);
                        // The name is optional. An empty name passes through as an empty rule
                        // name.
                        name = ExportTools.SanitizeNumber(name)?.MaxLen(50) ?? string.Empty;
                        // Name could be missing
                        csv.TryGetField("CALLER_ID", out string callerId);
                        callerId = ExportTools.SanitizeNumber(callerId)?.MaxLen(50) ?? string.Empty;
                        if (string.IsNullOrEmpty(callerId))
                        {
                            res.ErrorLines.Add(new ImportError(currentLine, "CALLER_ID", "WARNINGS.XAPI.REQUIRED"));
                            continue;
                        }
                        if (!csv.TryGetField("DESTINATION_TYPE", out string destinationTypeStr) || string.IsNullOrEmpty(destinationTypeStr))
                        {
                            res.ErrorLines.Add(new ImportError(currentLine, "DESTINATION_TYPE", "WARNINGS.XAPI.REQUIRED"));
                            continue;
                        }
                        // Enum.TryParse also accepts numeric text such as "999". IsDefined rejects
                        // numbers that have no named member.
                        if (!Enum.TryParse(destinationTypeStr, out SOLLAVEX.Configuration.DestinationType destinationType) || !Enum.IsDefined(destinationType))
                        {
                            res.ErrorLines.Add(new ImportError(currentLine, "DESTINATION_TYPE", "WARNINGS.XAPI.INVALID"));
                            continue;
                        }
                        csv.TryGetField("DESTINATION_NUMBER", out string destinationNumber);
                        destinationNumber = ExportTools.SanitizeNumber(destinationNumber)?.MaxLen(50) ?? string.Empty;

                        // Types outside destinationTypesThatRequireNumber may have an empty
                        // number. ExtractDestinationStructFromData then decides whether the row
                        // can be used.
                        if (string.IsNullOrEmpty(destinationNumber) && IsDestinationNumberRequired(destinationType))
                        {
                            res.ErrorLines.Add(new ImportError(currentLine, "DESTINATION_NUMBER", "WARNINGS.XAPI.REQUIRED"));
                            continue;
                        }
                        // Create destination or retrieve DN object from number
                        SOLLAVEX.Configuration.DestinationStruct officeHourDest;
                        // A null result means the number did not resolve to a DN for a type that
                        // needs one.
                        if (ExtractDestinationStructFromData(tenant, destinationType, destinationNumber) is SOLLAVEX.Configuration.DestinationStruct destination)
                        {
                            officeHourDest = destination;
                        }
                        else
                        {
                            res.ErrorLines.Add(new ImportError(currentLine, "DESTINATION_NUMBER", "WARNINGS.XAPI.NOT_FOUND"));
                            continue;
                        }

                        trunkAndData.rulesData.Add(new CallerIdRuleData
                        {
                            RuleName = name,
                            CallerId = callerId,
                            InOfficeDest = officeHourDest
                        });
                    }
                    catch (Exception ex)
                    {
                        // An unexpected exception only fails this row. Its message takes the place
                        // of the column name in the error.
                        res.ErrorLines.Add(new ImportError(currentLine, ex.Message, null));
                        continue;
                    }
                }

                using var batch = phoneSystem.CreateBatch("ImportCallerIdInboundRules");
                // Trunks with no valid rows are skipped, so they are never updated.
                foreach (var (trunk, rulesData) in newRulesDataPerTrunk.Where(x => x.Value.rulesData.Count > 0).Select(keyValuePair => keyValuePair.Value))
                {
                    res.importCount += rulesData.Count;
                    // The Select is lazy, so CreateRoutingRule runs only when the ToArray call
                    // below enumerates it.
                    var newRules = rulesData.Select(newCallerIdRuleData =>
                    {
                        var externalLineRule = trunk.CreateRoutingRule();
                        externalLineRule.RuleName = newCallerIdRuleData.RuleName;
                        externalLineRule.Data = newCallerIdRuleData.CallerId;
                        externalLineRule.ForwardDestinations.OfficeHoursDestination = newCallerIdRuleData.InOfficeDest;
                        // Caller-ID rules route the same way at all times, so one destination
                        // fills the office-hours, out-of-hours and holiday slots.
                        externalLineRule.ForwardDestinations.OutOfOfficeHoursDestination = newCallerIdRuleData.InOfficeDest;
                        externalLineRule.ForwardDestinations.HolidaysDestination = newCallerIdRuleData.InOfficeDest;
                        externalLineRule.Conditions.CallType = phoneSystem.GetRuleCallTypeByType(SOLLAVEX.Configuration.RuleCallTypeType.RuleCallTypeExternalLine);
                        externalLineRule.Conditions.Condition = phoneSystem.GetRuleConditionByType(SOLLAVEX.Configuration.RuleConditionType.RuleRegisterAsCallerIdCondition);
                        externalLineRule.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours = true;
                        externalLineRule.ForwardDestinations.AlterDestinationDuringHolidays = false;
                        return externalLineRule;
                    });
                    // The new rules go ahead of the trunk's existing rules, keeping the file's row
                    // order among themselves.
                    trunk.RoutingRules = newRules.Concat(trunk.RoutingRules).ToArray();
                    batch.AppendUpdate(trunk);
                }

                using var batchResult = batch.Commit();
                // A commit that returns an explanation is reported as the import exception. The
                // rows counted in importCount are still included.
                if (batchResult != null && !string.IsNullOrEmpty(batchResult.Explanation))
                {
                    res.Exception = batchResult.Explanation;
                }
            }
            catch (BadDataException bde)
            {
                // A corrupted CSV record stops reading. The raw text is stored with the last line
                // number reached.
                res.ErrorLines.Add(new ImportError(currentLine, "WARNINGS.CSV_LINE_CORRUPTED", bde.RawRecord));
            }
            catch (Exception ex)
            {
                res.Exception = ex.Message.ToString();
            }

            return res;
        }

        /// <summary>
        /// Used only by the caller-ID import to decide whether an empty destination number is an
        /// error.
        /// </summary>
        private static bool IsDestinationNumberRequired(SOLLAVEX.Configuration.DestinationType destinationType)
        {
            return destinationTypesThatRequireNumber.Contains(destinationType);
        }

        /// <summary>
        /// Builds the destination one of three ways. Voicemail, external and transfer keep the
        /// typed text. Extension resolves a DN and keeps the given type. Ring group, ring,
        /// answering, wake-up, holiday and conditional choice resolve a DN and use the DN-only
        /// constructor. Any other type gets no DN. A failed DN lookup returns null.
        /// </summary>
        private static SOLLAVEX.Configuration.DestinationStruct? ExtractDestinationStructFromData(ITenant tenant, SOLLAVEX.Configuration.DestinationType destinationType, string destinationNumber)
        {
            switch (destinationType)
            {
                case SOLLAVEX.Configuration.DestinationType.DestVoicemail:
                case SOLLAVEX.Configuration.DestinationType.DestExternal:
                case SOLLAVEX.Configuration.DestinationType.DestTransfer:
                    return new SOLLAVEX.Configuration.DestinationStruct(destinationType, null, destinationNumber);
                case SOLLAVEX.Configuration.DestinationType.DestExtension:
                    if (tenant.GetDNByNumber(destinationNumber) is SOLLAVEX.Configuration.DN internalDN)
                    {
                        return new SOLLAVEX.Configuration.DestinationStruct(destinationType, internalDN, "");
                    }
                    else
                    {
                        return null;
                    }
                case SOLLAVEX.Configuration.DestinationType.DestRingGroup:
                case SOLLAVEX.Configuration.DestinationType.DestRing:
                case SOLLAVEX.Configuration.DestinationType.DestAnswering:
                case SOLLAVEX.Configuration.DestinationType.DestWakeUp:
                case SOLLAVEX.Configuration.DestinationType.DestHoliday:
                case SOLLAVEX.Configuration.DestinationType.DestConditionalChoice:
                    if (tenant.GetDNByNumber(destinationNumber) is SOLLAVEX.Configuration.DN destinationDN)
                    {
                        return new SOLLAVEX.Configuration.DestinationStruct(destinationDN);
                    }
                    else
                    {
                        return null;
                    }
                default:
                    return new SOLLAVEX.Configuration.DestinationStruct(destinationType, null, "");
            }
        }

        /// <summary>
        /// Appends two cells, type and number, each followed by a comma. For example, an internal
        /// destination of type 1 to DN 100 gives "1,100,", and a destination with neither gives
        /// "0,,".
        /// </summary>
        private static void ExportForwardInfo(System.Text.StringBuilder sb, SOLLAVEX.Configuration.DestinationStruct dest)
        {
            // Voicemail, external and transfer destinations keep their typed number in External
            if (dest.To is SOLLAVEX.Configuration.DestinationType.DestVoicemail or SOLLAVEX.Configuration.DestinationType.DestExternal or SOLLAVEX.Configuration.DestinationType.DestTransfer)
                sb.Append((int)dest.To).Append(',').Append(dest.External).Append(',');
            else if (dest.Internal != null)
                sb.Append((int)dest.To).Append(',').Append(dest.Internal.Number).Append(',');
            else
                sb.Append(0).Append(",,");
        }

        /// <summary>
        /// A null or empty ids array exports every inbound rule. Otherwise only rules whose ID is
        /// listed are written. The returned list holds exactly the rules that were written.
        /// </summary>
        public static async Task<List<SOLLAVEX.Configuration.ExternalLineRule>> Export(IPhoneSystem ps, int[] ids, System.IO.Stream outputStream)
        {
            var exportedIds = new List<SOLLAVEX.Configuration.ExternalLineRule>(ids?.Length ?? 0);
            // Disposing this writer also closes outputStream, unlike the caller-ID export.
            using var writer = new System.IO.StreamWriter(outputStream) { NewLine = "\r\n" };

            await writer.WriteLineAsync(string.Join(",", importColumns));
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Pre-incremented before each row is written.
            int priority = 1;
            foreach (var rule in ConfigurationManagementModel.PhoneSystemExtension.GetInboundRules(ps))
            {
                if (ids == null || ids.Length == 0 || Array.IndexOf(ids, rule.ID) != -1)
                {
                    exportedIds.Add(rule);
                    // Priority
                    sb.Append(++priority).Append(',');
                    // Rule name
                    sb.Append(rule.RuleName.EscapeForCSV()).Append(',');
                    // Condition type
                    sb.Append((int)rule.RuleType() + 1).Append(',');
                    // Mask
                    sb.Append(rule.Data.EscapeForCSV()).Append(',');
                    // Ext number
                    sb.Append('[').Append(rule.Line.Number).Append(']').Append(',');
                    // Office hours destination type, dest number
                    ExportForwardInfo(sb, rule.ForwardDestinations.OfficeHoursDestination);
                    // Individual hours, with or without holidays, is the only case that writes
                    // time ranges and an include-holidays value. Otherwise those two cells stay
                    // empty.
                    var type = rule.HoursType();
                    var hasIndHours = type == RuleHoursType.HoursTypeIndividualHours || type == RuleHoursType.HoursTypeIndividualHoursWithHoliday;
                    var includeHolidays = rule.HoursType() == RuleHoursType.HoursTypeIndividualHoursWithHoliday;
                    // Written as SAME_DEST_AS_INOFFICE: 0, so import reads the out-of-office cells.
                    sb.Append(0).Append(',');
                    // Written as SPECIFIC_HOURS, which ImportAsync compares with "1".
                    sb.Append(hasIndHours ? 1 : 0).Append(',');
                    // Specific hours times
                    if (hasIndHours) AppendTimeRanges(sb, rule.Hours);
                    sb.Append(',');
                    // Include holidays
                    if (hasIndHours) sb.Append(includeHolidays ? 1 : 0);
                    sb.Append(',');
                    // Out of office destination type, number
                    ExportForwardInfo(sb, rule.OutOfOffice());
                    // Alternative Holiday destination
                    sb.Append(rule.ForwardDestinations.AlterDestinationDuringHolidays ? 1 : 0);

                    // One row per rule. The StringBuilder is reused and cleared after every row.
                    await writer.WriteLineAsync(sb.ToString());
                    sb.Clear();
                }
            }
            return exportedIds;
        }

        /// <summary>
        /// Writes every period as "[DAY:hh:mm-hh:mm]" with no separator. For example, Monday 09:00
        /// to 17:00 followed by Tuesday gives "[MON:09:00-17:00][TUE:...]", the form that
        /// ImportAsync splits on ']'.
        /// </summary>
        private static void AppendTimeRanges(StringBuilder sb, SOLLAVEX.Configuration.Schedule schedule)
        {
            foreach (var daysAndSchedule in schedule)
            {
                foreach (var periodInDay in daysAndSchedule.Value)
                {
                    sb.Append('[').Append((ShortDOW)daysAndSchedule.Key).Append(':').Append(periodInDay.begin.ToString(@"hh\:mm", DateTimeFormatInfo.InvariantInfo)).Append('-').Append(periodInDay.end.ToString(@"hh\:mm", DateTimeFormatInfo.InvariantInfo)).Append(']');
                }
            }
        }

        /// <summary>
        /// Expects one piece left after splitting on ']', such as "[MON:09:00-17:00". The first ':'
        /// is at index 4, so the day is "MON", and the rest splits on '-' into "09:00" and "17:00".
        /// An unknown day name falls back to Monday. A malformed time throws, and the caller
        /// reports that row.
        /// </summary>
        private static TimeRange MakeTimeRange(string timeRange)
        {
            var startOfTime = timeRange.IndexOf(':');
            string day = timeRange.Substring(1, startOfTime - 1);
            string[] hours = timeRange.Substring(startOfTime + 1).Split('-');
            return new TimeRange { Day = Enum.TryParse(day, true, out ShortDOW shortDow) ? (DayOfWeek)shortDow : DayOfWeek.Monday, From = TimeSpan.ParseExact(hours[0], @"hh\:mm", DateTimeFormatInfo.InvariantInfo), To = TimeSpan.ParseExact(hours[1], @"hh\:mm", DateTimeFormatInfo.InvariantInfo) };
        }

        /// <summary>
        /// The type text must be an integer DestinationType value, or int.Parse throws. Null type
        /// or number throws as well, as does a number that matches no DN, and the caller's
        /// per-row handler turns each into a row error.
        /// </summary>
        private static DestinationStruct DestinationStructFromData(IPhoneSystem ps, string type, string num)
        {
            ArgumentNullException.ThrowIfNull(type, nameof(type));
            ArgumentNullException.ThrowIfNull(num, nameof(num));
            var destType = (DestinationType)int.Parse(type);
            switch (destType)
            {
                case DestinationType.DestNone:
                    return new DestinationStruct(destType, null, "");
                case DestinationType.DestVoicemail:
                case DestinationType.DestExternal:
                case DestinationType.DestTransfer:
                    return new DestinationStruct(destType, null, num);
                default:
                    // Any other type is resolved through GetDNByNumber. An empty number gives no
                    // DN, and a number that matches no DN fails the row.
                    return new DestinationStruct(destType, num == "" ? null : ps.GetDNByNumber(num) ?? throw new InvalidOperationException("WARNINGS.XAPI.NOT_FOUND"), "");
            }
        }

        /// <summary>
        /// Imports full inbound rules and groups them by trunk. Rows are rejected for an unknown
        /// trunk or for a mask that already exists on the trunk or earlier in the file. All trunks
        /// are updated in one batch, and route-on-number masks are also added to the trunk's DID
        /// list.
        /// </summary>
        public static async Task<ImportResult> ImportAsync(IPhoneSystem ps, System.IO.Stream csvStream)
        {
            var updated = new Dictionary<string, Tuple<SOLLAVEX.Configuration.ExternalLine, List<RuleData>>>();
            ImportResult res = new ImportResult();
            using TextReader reader = new System.IO.StreamReader(csvStream);
            using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound = null
            }, false);

            try
            {
                await ExportTools.ReadHeaderAndValidate(csv, importColumns);

                int currentLine = 1;
                while (await csv.ReadAsync())
                {
                    ++currentLine;

                    // Failures up to the per-row try below are not caught per row. They end the
                    // import through the outer handler, and nothing is committed.
                    var ports = csv.GetField("PORTS");
                    if (ports == null)
                        throw new ArgumentNullException("ports");
                    var mask = csv.GetField("MASK");
                    // Remove "[]"
                    var trunk = ports.Substring(1, ports.Length - 2).Split(',')[0];

                    if (!updated.TryGetValue(trunk, out Tuple<SOLLAVEX.Configuration.ExternalLine, List<RuleData>> trunkData))
                    {
                        var trunkDN = ps.GetDNByNumber(trunk);
                        if (trunkDN is SOLLAVEX.Configuration.ExternalLine valueOfType)
                        {
                            trunkData = updated[trunk] = new Tuple<SOLLAVEX.Configuration.ExternalLine, List<RuleData>>(valueOfType, new());
                        }
                        else
                        {
                            (trunkDN as IDisposable)?.Dispose();
                        }
                    }
                    if (trunkData == null)
                    {

                        res.ErrorLines.Add(new ImportError(currentLine, "PORTS/MASK", null));
                        continue;
                    }
                    // A mask that matches an existing rule's Data on this trunk is rejected, so a
                    // re-import does not create duplicates.
                    if (trunkData.Item1.RoutingRules.Any(x => x.Data == mask))
                    {
                        res.ErrorLines.Add(new ImportError(currentLine, "PORTS/MASK", null));
                        continue;
                    }
                    // Also rejects a mask repeated within this file for the same trunk. The first
                    // such row wins.
                    if (trunkData.Item2.Any(x => x.Mask == mask))
                    {
                        res.ErrorLines.Add(new ImportError(currentLine, "PORTS/MASK", null));
                        continue;
                    }

                    try
                    {
                        // Splitting "[MON:09:00-17:00][TUE:10:00-12:00]" on ']' gives two pieces,
                        // each still starting with '['. An absent field gives no ranges.
                        var time = csv.GetField("SPECIFIC_HOURS_TIME")?.Split(']', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();

                        var ranges = new TimeRange[time.Length];
                        for (int i = 0; i < time.Length; i++)
                        {
                            ranges[i] = MakeTimeRange(time[i]);
                        }
                        var inoffice = DestinationStructFromData(ps, ExportTools.SanitizeNumber(csv.GetField("INOFFICE_DEST_TYPE")), ExportTools.SanitizeNumber(csv.GetField("INOFFICE_DEST_NUMBER")));
                        // A SAME_DEST_AS_INOFFICE value of "1" reuses the in-office destination.
                        // The out-of-office columns are then not read.
                        var outoffice =
                                    ExportTools.SanitizeNumber(csv.GetField("SAME_DEST_AS_INOFFICE")) == "1" ? inoffice :
                                    DestinationStructFromData(ps, ExportTools.SanitizeNumber(csv.GetField("OUTOFOFFICE_DEST_TYPE")), ExportTools.SanitizeNumber(csv.GetField("OUTOFOFFICE_DEST_NUMBER")));
                        // Only a TYPE of 2 selects a caller-ID condition. Any other value,
                        // including non-numeric or missing, gives route on number. The schedule
                        // type comes from SPECIFIC_HOURS and INCLUDE_HOLIDAYS, with office hours
                        // when SPECIFIC_HOURS is not "1".
                        var rd = new RuleData
                        {
                            RuleName = csv.GetField("NAME"),
                            Mask = mask,
                            setHolidayDestination = ExportTools.SanitizeNumber(csv.GetField("PLAY_HOLIDAY_PROMPT")) == "1",
                            ConditionType = int.TryParse(ExportTools.SanitizeNumber(csv.GetField("TYPE")), out int tmp) && tmp == 2 ? SOLLAVEX.Configuration.RuleConditionType.RuleRegisterAsCallerIdCondition : SOLLAVEX.Configuration.RuleConditionType.RuleRouteOnNumberCondition,
                            schedule = TimeRange.ToSchedule(ranges, csv.GetField("SPECIFIC_HOURS") == "1" ? (csv.GetField("INCLUDE_HOLIDAYS") == "1" ? SOLLAVEX.Configuration.RuleHoursType.HoursTypeIndividualHoursWithHoliday : SOLLAVEX.Configuration.RuleHoursType.HoursTypeIndividualHours) : SOLLAVEX.Configuration.RuleHoursType.HoursTypeOfficeHours),
                            InOfficeDest = inoffice,
                            OutOfOfficeDest = outoffice
                        };
                        trunkData.Item2.Add(rd);
                    }
                    catch (Exception ex)
                    {
                        res.ErrorLines.Add(new ImportError(currentLine, ex.Message, null));
                        continue;
                    }
                }

                using var batch = ps.CreateBatch("ImportInboundRules");
                // Drops trunks where every row failed, so they are not updated.
                updated = updated.Where(x => x.Value.Item2.Count > 0).ToDictionary(x => x.Key, x => x.Value);
                foreach (var data in updated.Values)
                {
                    // Add new rules to the ext
                    res.importCount += data.Item2.Count;
                    // Asks the trunk for this many additional rules. The returned array is treated
                    // as holding the trunk's rules, with the new ones having ID 0.
                    var created = data.Item1.AppendRules(data.Item2.Count);
                    // The new rules start at the first element with ID 0. newRules[i] is paired
                    // with the i-th parsed row, so the count and order must match.
                    var newRules = created.SkipWhile(x => x.ID != 0).ToArray(); // x.ID == 0 indicates rule has been recently created

                    for (int i = 0; i < data.Item2.Count; i++)
                    {
                        var rule = newRules[i];
                        var rd = data.Item2[i];
                        rule.RuleName = rd.RuleName;
                        rule.Conditions.Condition = ps.GetRuleConditionByType(rd.ConditionType);
                        rule.Conditions.CallType = ps.GetRuleCallTypeByType(SOLLAVEX.Configuration.RuleCallTypeType.RuleCallTypeExternalLine);// external line only
                        rule.Data = rd.Mask;
                        rule.Hours = rd.schedule;
                        var destinations = rule.ForwardDestinations;
                        destinations.AlterDestinationDuringOutOfOfficeHours = true;
                        destinations.OfficeHoursDestination = rd.InOfficeDest;
                        destinations.OutOfOfficeHoursDestination = rd.OutOfOfficeDest;
                        // Every imported rule gets the holiday destination resolved from the fixed
                        // number "HOL". Whether the rule switches to it depends on
                        // PLAY_HOLIDAY_PROMPT.
                        destinations.HolidaysDestination = new SOLLAVEX.Configuration.DestinationStruct(ps.GetDNByNumber("HOL"));
                        destinations.AlterDestinationDuringHolidays = rd.setHolidayDestination;
                    }
                    batch.AppendUpdate(created);

                    // Add phone numbers
                    var oldNumbers = data.Item1.DIDNumbers.Split(",").ToHashSet<string>();
                    // Only route-on-number masks are added as numbers. Caller-ID masks never are.
                    var newNumbers = data.Item2.Where(x => x.ConditionType == SOLLAVEX.Configuration.RuleConditionType.RuleRouteOnNumberCondition).Select(x => x.Mask).ToHashSet<string>();
                    newNumbers.ExceptWith(oldNumbers); // Return only different values
                    if (newNumbers.Count > 0)
                    {
                        // Keeps the existing text and adds only numbers not already present. For
                        // example, DIDs "100,200" with masks {200, 300} become "100,200,300". An
                        // empty existing list is skipped, so no leading comma appears.
                        data.Item1.DIDNumbers = string.Join(",", new string[] { data.Item1.DIDNumbers }.Where(x => !string.IsNullOrEmpty(x)).Union(newNumbers));
                        batch.AppendUpdate(data.Item1);
                    }
                }

                // Any commit exception is caught below. As in the caller-ID import, a returned
                // explanation is reported as the import exception.
                using var batchResult = batch.Commit();
                if (batchResult != null && !string.IsNullOrEmpty(batchResult.Explanation))
                {
                    res.Exception = batchResult.Explanation;
                }
            }
            catch (Exception ex)
            {
                res.Exception = ex.Message.ToString();
            }
            return res;
        }
    }
}
