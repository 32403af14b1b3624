using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using _BRIVOLIA.AuditLog;
using Newtonsoft.Json;
using SOLLAVEX.Configuration;
using XAPI.Validators;

namespace XAPI.Services.ImportExport.BlockListIp;

/// <summary>
/// Imports an IP block list from a JSON array and saves only the entries the phone system does not
/// already hold. ImportFile parses the whole stream, then ToBlackListEntries checks each item in
/// order, records errors by its position and drops duplicates through the shared comparer. The
/// result is diffed against the current entries, written with UpdateBlackListEntries and audited. A
/// parse failure returns only a format error, and a later failure returns only the exception
/// message.
/// </summary>
public class BlockListIpImportExport : IBlockListIpImportExport
{
    private readonly IPhoneSystem _phoneSystem;
    private readonly IRequestAudit _auditLog;

    public BlockListIpImportExport(IPhoneSystem phoneSystem, IRequestAudit auditLog)
    {
        _phoneSystem = phoneSystem;
        _auditLog = auditLog;
    }

    public ImportResult ImportFile(StreamReader reader)
    {
        var result = new ImportResult();
        BlackListEntryViewModel[] allEntries;
        try
        {
            allEntries = JsonConvert.DeserializeObject<BlackListEntryViewModel[]>(reader.ReadToEnd()) ?? Array.Empty<BlackListEntryViewModel>();
            // An empty array or a JSON null is reported as the same format error as unreadable
            // text.
            if (allEntries.Length == 0) throw new Exception("Empty json file");
        }
        catch (Exception)
        {
            return new ImportResult {
                Exception = "WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT",
            };
        }

        try
        {
            // Per-item errors are added straight into result.ErrorLines.
            var entries = ToBlackListEntries(result.ErrorLines, allEntries);
            using var current = _phoneSystem.GetBlackListEntries().GetDisposer();
            // Except with the same comparer drops entries already present, so importCount counts
            // only new ones.
            var toImport = entries.Except(current, Comparer).ToArray();
            _phoneSystem.UpdateBlackListEntries(toImport);
            _auditLog.AuditAction(AuditActionType.ImportSettings, ExtensionUtils.CfgItemType.IpBlockList);
            result.importCount = toImport.Length;

            return result;
        }
        catch (Exception e)
        {
            // This returns a fresh result, so per-item errors gathered before the failure are not
            // returned.
            return new ImportResult
            {
                Exception = e.Message,
            };
        }
    }

    static readonly ExtensionUtils.BlackListEntryComparer Comparer = new ExtensionUtils.BlackListEntryComparer();
    private HashSet<BlackListEntry> ToBlackListEntries(List<ImportError> errors, BlackListEntryViewModel[] blackListEntries)
    {
        // The counter is the 1-based position in the JSON array, not a text line.
        int lineNumber = 0;
        var entries = new HashSet<BlackListEntry>(Comparer);
        // Taking the time once means every item is checked against the same instant.
        var now = DateTimeOffset.Now;
        (IPAddress Ip, IPAddress Mask) ipNetworkMask;
        foreach (var entry in blackListEntries)
        {
            lineNumber++;
            
            if (!ExtensionUtils.IpAddressFuncs.TryConvertCidrToIpMask(entry.IpAddress, out ipNetworkMask))
            {
                errors.Add(new ImportError(lineNumber, "ip", "WARNINGS.INVALID_IP_MASK"));
                continue;
            }

            // A Blocked item must carry an expiry, while other types may leave it out and get
            // WhitelistExpiresAt.
            if (entry.BlockType == BlockType.Blocked && entry.ExpirationDate == null)
            {
                errors.Add(new ImportError(lineNumber, "expirationDate", "WARNINGS.XAPI.REQUIRED"));
                continue;
            }

            if (entry.ExpirationDate != null && now > entry.ExpirationDate)
            {
                errors.Add(new ImportError(lineNumber, "expirationDate", "WARNINGS.ALREADY_EXPIRED"));
                continue;
            }

            var descriptionValidator = new NRLongStringAttribute();
            if (!descriptionValidator.IsValid(entry.Description))
            {
                errors.Add(new ImportError(lineNumber, "description", descriptionValidator.ErrorMessage));
                continue;
            }

            BlackListEntry blackListEntry = _phoneSystem.CreateBlackListEntry();
            blackListEntry.IPAddr = ipNetworkMask.Ip.ToString();
            blackListEntry.BlockType = (int)entry.BlockType;
            blackListEntry.Description = entry.Description ?? string.Empty;
            // Taking DateTime drops the offset and keeps the clock time as written in the JSON.
            if (entry.ExpirationDate != null) blackListEntry.ExpiresAt = entry.ExpirationDate.Value.DateTime;
            else blackListEntry.ExpiresAt = ExtensionUtils.BlackListConsts.WhitelistExpiresAt;
            blackListEntry.IPMask = ipNetworkMask.Mask.ToString();
            // If an equal entry is already in the set, the first one is kept and the new duplicate
            // is disposed.
            var added = entries.Add(blackListEntry);
            if (!added) blackListEntry.Dispose();
        }

        return entries;
    }
}
